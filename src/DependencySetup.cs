/*
 * Makes sure a fixed set of tool files exists beside the program, and runs a modal setup window
 * when any are missing. The window's download button downloads three packages one after another
 * into a private staging folder inside the program folder. Each package is checked against a
 * SHA-256 digest, then unpacked and checked again. Only a complete staged set is copied into the
 * program folder. Three things share state through closures: a cancellation source, the working
 * and completed flags, and the staging path. Both the Cancel button and closing the window turn
 * into cancellation while work runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

namespace Velmevan.Media;

internal static class DependencySetup
{
    /// <summary>
    /// Expected SHA-256 digests as lowercase hex, matching the format Verify produces; each file is
    /// checked against its digest after download and again before extraction.
    /// </summary>
    internal const string FFmpegHash = "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba";
    internal const string DiscHash = "99b74055e9b5cceae29b153158563e454905531c966f3cdbe98ea390a6a0e713";
    internal const string ExtractHash = "6989342c9b026a00a72a38f23b62a8e6a22cc5de69805cf47d68ac2fec993065";

    /// <summary>
    /// Relative paths that define a complete install; Ready, Extract and Publish all iterate this
    /// list, and entries prefixed "disc-tools/" are the ones taken from the installer package.
    /// </summary>
    internal static readonly string[] Files = {
        "ffmpeg.exe", "ffprobe.exe", "ffplay.exe",
        "disc-tools/dvdauthor.exe", "disc-tools/mkisofs.exe",
        "disc-tools/libxml2-2.dll", "disc-tools/libiconv-2.dll",
        "disc-tools/liblzma-5.dll", "disc-tools/zlib1.dll"
    };

    /// <summary>
    /// Returns false at the first missing file, so true means every listed path exists; file
    /// contents are not checked.
    /// </summary>
    internal static bool Ready(string folder)
    {
        foreach (var name in Files)
            if (!File.Exists(Path.Combine(folder, name))) return false;
        return true;
    }

    /// <summary>
    /// Returns true at once if the tools are already present, otherwise true only after a setup run
    /// has published them; closing or stopping the window yields false.
    /// </summary>
    internal static bool Ensure()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        if (Ready(folder)) return true;
        using var dialog = new Form {
            Text = "Set up DorveFen",
            ClientSize = new Size(530, 285),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            Font = new Font("Segoe UI", 10)
        };
        using CancellationTokenSource cancellation = new CancellationTokenSource();
        var explanation = new Label {
            Text = "Download media tools once, then work offline.\r\n\r\n" +
                "Setup downloads about 145 MB from the official FFmpeg, DVDStyler and innoextract providers and verifies their SHA-256 checksums. Allow about 500 MB of free disk space.\r\n\r\n" +
                "Your media files are never uploaded. Internet is needed for this setup and optional update checks.",
            Location = new Point(20, 15), Size = new Size(490, 160)
        };
        var status = new Label { Text = "Ready to download.", Location = new Point(20, 180),
            Size = new Size(490, 35) };
        var download = Theme.Button("Download media tools", true);
        var close = Theme.Button("Cancel", false);
        download.Location = new Point(20, 230);
        close.Location = new Point(390, 230);
        dialog.Controls.AddRange(new Control[] { explanation, status, download, close });
        // Shared by the handlers below: working blocks a plain close during a run, and completed
        // becomes the return value.
        bool working = false, completed = false;
        close.Click += delegate { if (working) cancellation.Cancel(); else dialog.Close(); };
        // Closing mid-run is refused and turned into a cancel request; the finally block of the
        // download handler closes the window once the run unwinds.
        dialog.FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (!working) return;
            cancellation.Cancel();
            e.Cancel = true;
            status.Text = "Stopping setup…";
        };
        download.Click += async delegate
        {
            working = true; download.Enabled = false;
            // A fresh folder name per attempt, using 32 hex digits with no dashes, so a retry
            // never reuses leftovers from an earlier run.
            string stage = Path.Combine(folder, ".media-tools-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(stage);
                // Created on the UI thread, so reports are posted back to it; Download resumes on
                // pool threads because of ConfigureAwait(false), so status must not be set
                // directly there.
                var progress = new Progress<string>(delegate(string s)
                {
                    if (!dialog.IsDisposed) status.Text = s;
                });
                await Prepare(stage, delegate(string s) { ((IProgress<string>)progress).Report(s); }, cancellation.Token);
                // A cancel that arrives after extraction finished still prevents anything from
                // being copied into the program folder.
                cancellation.Token.ThrowIfCancellationRequested();
                Publish(stage, folder);
                completed = true;
            }
            catch (OperationCanceledException) { status.Text = "Setup stopped. You can retry."; }
            catch (Exception ex) {
                // The full error text goes into the message box, while the status line keeps a
                // short summary.
                status.Text = "Setup failed. Check your connection or use a writable folder.";
                MessageBox.Show(dialog, ex.GetBaseException().Message, "Media tools",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                working = false; download.Enabled = true;
                // Staging is removed on every outcome; failures to delete are ignored so they
                // can't hide the real result.
                try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
                // After a failure the window stays open so the user can press Download again.
                if (completed || cancellation.IsCancellationRequested) dialog.Close();
            }
        };
        dialog.ShowDialog();
        // ShowDialog blocks until the window closes, so completed holds the final outcome here.
        return completed;
    }

    internal static async Task Prepare(string stage, Action<string> progress, CancellationToken token)
    {
        string ffmpeg = Path.Combine(stage, "ffmpeg.zip");
        string disc = Path.Combine(stage, "disc.exe");
        string extractor = Path.Combine(stage, "extract.zip");
        // Packages are fetched in order with byte limits of 150, 50 and 10 million; any failure
        // stops the remaining steps.
        await Download("https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip",
            ffmpeg, FFmpegHash, 150000000, progress, token);
        await Download("https://downloads.sourceforge.net/project/dvdstyler/dvdstyler/3.2.1/DVDStyler-3.2.1-win64.exe",
            disc, DiscHash, 50000000, progress, token);
        await Download("https://constexpr.org/innoextract/files/innoextract-1.9-windows.zip",
            extractor, ExtractHash, 10000000, progress, token);
        progress("Extracting and preparing media tools…");
        // Extraction blocks on file I/O and on waiting for a child process, so it runs on the
        // thread pool to keep the window responsive.
        await Task.Run(delegate { Extract(ffmpeg, disc, extractor, stage, token); }, token);
    }

    internal static async Task Download(string url, string file, string hash, long limit,
        Action<string> progress, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        using HttpClientHandler handler = new HttpClientHandler();
        // Redirect targets are validated explicitly before opening the next URL.
        handler.AllowAutoRedirect = false; handler.UseCookies = false;
        using HttpClient http = new HttpClient(handler);
        // The linked source fires on either a user cancel or 20 minutes in total, covering all
        // redirects and the whole body read.
        timeout.CancelAfter(TimeSpan.FromMinutes(20));
        Uri next = new Uri(url);
        // Up to 8 redirects are followed; a 9th redirect response ends the loop and throws below.
        for (int redirects = 0; redirects <= 8; redirects++)
        {
            using HttpResponseMessage response = await http.GetAsync(next,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
            {
                if (response.Headers.Location == null)
                    throw new IOException("The provider returned an invalid redirect.");
                // A relative Location is resolved against the current address, and each hop is
                // checked before it is requested.
                next = new Uri(next, response.Headers.Location);
                if (next.Scheme != Uri.UriSchemeHttps || next.UserInfo.Length != 0)
                    throw new IOException("The download provider must use HTTPS.");
                continue;
            }
            response.EnsureSuccessStatusCode();
            // A declared oversize length is rejected before reading; a missing length is caught by
            // the running total below.
            if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength > limit)
                throw new IOException("The download is larger than expected.");
            using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using Stream sink = File.Create(file);
            byte[] buffer = new byte[65536];
            long total = 0; int count;
            while ((count = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
            {
                total += count;
                if (total > limit) throw new IOException("The download is larger than expected.");
                await sink.WriteAsync(buffer, 0, count, timeout.Token).ConfigureAwait(false);
                // Integer division shows whole megabytes, e.g. 2,500,000 bytes reads as "2 MB".
                progress("Downloading " + Path.GetFileName(file) + " · " + (total / 1000000) + " MB");
            }
            // Both streams are disposed before hashing so the file is complete and no longer open
            // for writing when Verify reads it.
            sink.Dispose(); source.Dispose();
            Verify(file, hash);
            return;
        }
        throw new IOException("Too many redirects from the download provider.");
    }

    internal static void Verify(string file, string expected)
    {
        using SHA256 hash = SHA256.Create();
        using Stream input = File.OpenRead(file);
        // BitConverter gives "AB-CD-…"; removing dashes and lowercasing yields the same
        // 64-character form as the constants.
        string actual = BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        if (actual != expected) throw new IOException("Media tool checksum verification failed. No downloaded program was run.");
    }

    internal static void Extract(string ffmpeg, string disc, string extractor, string stage, CancellationToken token)
    {
        // The files are checked again right before they are opened or run, so anything changed on
        // disk since download is rejected.
        Verify(ffmpeg, FFmpegHash); Verify(disc, DiscHash); Verify(extractor, ExtractHash);
        string notices = Path.Combine(stage, "licenses"); Directory.CreateDirectory(notices);
        using (ZipArchive zip = ZipFile.OpenRead(ffmpeg))
        {
            // Only the three programs and two text files are taken from the archive, at fixed
            // paths inside it.
            foreach (string name in new[] { "ffmpeg.exe", "ffprobe.exe", "ffplay.exe" })
                zip.GetEntry("ffmpeg-9.0.2-essentials_build/bin/" + name).ExtractToFile(Path.Combine(stage, name));
            zip.GetEntry("ffmpeg-9.0.2-essentials_build/LICENSE")
                .ExtractToFile(Path.Combine(notices, "FFmpeg-GPLv3.txt"));
            zip.GetEntry("ffmpeg-9.0.2-essentials_build/README.txt")
                .ExtractToFile(Path.Combine(notices, "FFmpeg-build-and-library-versions.txt"));
        }
        string tools = Path.Combine(stage, "extractor");
        string unpacked = Path.Combine(stage, "unpacked");
        ZipFile.ExtractToDirectory(extractor, tools);
        // Cancellation is checked before starting the external process, which is the longest step.
        token.ThrowIfCancellationRequested();
        // The include filters limit unpacking to the licence text and the disc-tool files under
        // app\bin, all taken from Files.
        string include = " -I " + Tools.Quote("app\\COPYING");
        foreach (var name in Files)
            if (name.StartsWith("disc-tools/", StringComparison.Ordinal))
                include += " -I " + Tools.Quote("app\\bin\\" + Path.GetFileName(name));
        ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(tools, "innoextract.exe"),
            "-q" + include + " -d " + Tools.Quote(unpacked) + " " + Tools.Quote(disc));
        startInfo.UseShellExecute = false; startInfo.CreateNoWindow = true;
        using (Process process = Process.Start(startInfo))
        {
            // Polls every 100 ms so a cancel can kill the process; after the kill it waits for
            // exit, then throws.
            while (!process.WaitForExit(100))
            {
                if (!token.IsCancellationRequested) continue;
                try { process.Kill(); } catch (InvalidOperationException) { }
                process.WaitForExit(); token.ThrowIfCancellationRequested();
            }
            // A nonzero exit code counts as failure even if some files were written.
            if (process.ExitCode != 0) throw new IOException("The disc tools could not be extracted.");
        }
        Directory.CreateDirectory(Path.Combine(stage, "disc-tools"));
        // Copies each disc-tool file from the unpacked installer into staging under its path from
        // Files.
        foreach (var name in Files)
            if (name.StartsWith("disc-tools/", StringComparison.Ordinal))
                File.Copy(Path.Combine(unpacked, "app", "bin", Path.GetFileName(name)), Path.Combine(stage, name));
        File.Copy(Path.Combine(unpacked, "app", "COPYING"), Path.Combine(notices, "DVDStyler-GPL.txt"));
        // A last check over the staging folder, using the same list the program folder is checked
        // with.
        if (!Ready(stage)) throw new IOException("The media tools are incomplete.");
    }

    /// <summary>
    /// Overwrites any existing copies, so files left by an earlier partial setup are replaced; runs
    /// only after the staged set passed Ready.
    /// </summary>
    internal static void Publish(string stage, string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "disc-tools"));
        Directory.CreateDirectory(Path.Combine(folder, "licenses"));
        foreach (var name in Files)
            File.Copy(Path.Combine(stage, name), Path.Combine(folder, name), true);
        foreach (string file in System.IO.Directory.GetFiles(Path.Combine(stage, "licenses")))
            File.Copy(file, Path.Combine(folder, "licenses", Path.GetFileName(file)), true);
    }
}
