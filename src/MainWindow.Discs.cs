using System.Collections.Generic;
using System.Threading.Tasks;

namespace Velmevan.Media
{
    partial class MainWindow
    {
        /// <summary>
        /// Opens the CD / DVD window on the selected jobs, or on the whole queue when none is
        /// selected; the files it imported then join the queue through AddFiles.
        /// </summary>
        async Task LoadDiscs()
        {
            if (Busy) return;
            StopPlayback();
            List<Job> chosen = Selected();
            string[] imported;
            using (DiscWindow window = new DiscWindow(chosen.Count > 0 ? chosen : jobs))
            {
                window.ShowDialog(this);
                imported = window.Imported.ToArray();
            }
            await AddFiles(imported);
        }
    }
}
