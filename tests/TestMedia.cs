using System;
using System.Diagnostics;
using System.IO;

namespace Velmevan.Media.Tests
{
    /// <summary>
    /// Makes media for the tests with Debian's ffmpeg, in a fresh folder per test class.
    /// </summary>
    public sealed class TestMedia : IDisposable
    {
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorvefen-test-" + Guid.NewGuid().ToString("N"));
        public TestMedia() { Directory.CreateDirectory(Folder); }
        public string Path(string name) { return System.IO.Path.Combine(Folder, name); }
        /// <summary>
        /// Runs ffmpeg with the given arguments and returns the path of the named output.
        /// </summary>
        public string Make(string name, string arguments)
        {
            string output = Path(name);
            var info = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + arguments + " \"" + output + "\"") { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(error);
            }
            return output;
        }
        /// <summary>
        /// A short video with a test pattern and a tone.
        /// </summary>
        public string Video(string name = "clip.mp4", double seconds = 2)
        {
            return Make(name, "-f lavfi -i testsrc=size=320x240:rate=25:duration=" + seconds + " -f lavfi -i sine=frequency=440:duration=" + seconds + " -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest");
        }
        public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
    }
}
