/*
 * Entry point. A recognised first argument runs one update or worker mode and exits with its
 * result code before any window exists; otherwise it sets up Windows Forms, checks dependencies
 * and runs the main window with the same arguments.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace Velmevan.Media {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            if (args.Length > 0 && args[0] == "--apply-update") { Environment.ExitCode = AppUpdater.Apply(args); return; }
            if (args.Length > 0 && args[0] == "--photo-ai-worker") { Environment.ExitCode = PhotoAI.Run(args); return; }
            if (args.Length > 0 && args[0] == "--photo-color-worker") { Environment.ExitCode = PhotoColor.Run(args); return; }
            if (args.Length > 0 && args[0] == "--video-ai-worker") { Environment.ExitCode = PhotoAI.RunVideo(args); return; }
            // Must run before any control is created for visual styles to apply.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Unhandled exceptions on the UI thread show their message as a warning instead of
            // ending the app.
            Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs e) {
                MessageBox.Show(e.Exception.Message, "DorveFen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // If the dependency check fails, Main returns without opening the main window.
            if (!DependencySetup.Ensure()) return;
            Application.Run(new MainWindow(args));
        }
        /// <summary>
        /// Loads the embedded icon resource, taking its 256×256 image.
        /// </summary>
        public static Icon LoadIcon() { using (var stream = typeof(Program).Assembly.GetManifestResourceStream("Velmevan.Media.Icon")) return new Icon(stream, new Size(256, 256)); }
    }
}
