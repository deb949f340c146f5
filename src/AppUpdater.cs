/*
 * Checks a signed release description for a newer version, either from the menu or automatically.
 * The automatic check runs once after the window first shows, only when it is enabled, the copy is
 * installed and ten days have passed. Check fetches and verifies the description and records the
 * release in available. Offer downloads and verifies the installer into a fresh cache folder, then
 * starts a copy of the running executable there with --apply-update. Apply runs in that helper
 * copy: it re-verifies everything from disk, waits for the original process to exit, runs the
 * installer silently, confirms the installed version and restarts the application. The busy flag
 * keeps checks and installs from overlapping.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Velmevan.Media
{
    internal sealed class AppUpdater : IDisposable
    {
        /// <summary>
        /// Registry subkey under the current user holding Enabled, the checkbox state as 1 or 0,
        /// and LastAttempt, UTC ticks as an invariant string.
        /// </summary>
        private const string SettingsKey = @"Software\Velmevan\MediaConverter\Updates";
        private readonly Form owner;
        private readonly ToolStripMenuItem menu;
        private readonly ToolStripMenuItem check;
        private readonly ToolStripMenuItem automatic;
        private readonly ToolStripMenuItem notice;
        private readonly Func<bool> canInstall;
        /// <summary>
        /// Cancelled only by Dispose; every fetch links its token to this one, so closing the
        /// window aborts network work.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Latest newer release found by Check, kept so the notice item can reopen the offer
        /// without fetching again.
        /// </summary>
        private UpdateRelease available;
        /// <summary>
        /// Set while a check or install runs; Check and Offer return at once when it is set, so
        /// repeated clicks cannot start a second operation.
        /// </summary>
        private bool busy;
        private bool disposed;
        /// <summary>
        /// Each download gets its own GUID-named subfolder here, and Apply refuses any folder that
        /// is not under this root.
        /// </summary>
        private static string CacheRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velmevan", "Media", "Updates"); } }

        internal AppUpdater(Form owner, ToolStripMenuItem menu, Func<bool> canInstall)
        {
            this.owner = owner;
            this.menu = menu;
            this.canInstall = canInstall;
            check = new ToolStripMenuItem("Check for updates…");
            check.Click += async delegate { await Check(true); };
            automatic = new ToolStripMenuItem("Check for updates automatically") { Checked = AutoEnabled(), CheckOnClick = true };
            // Stored as 1 or 0 so AutoEnabled can read it back through Convert.ToInt32.
            automatic.Click += delegate { Save("Enabled", automatic.Checked ? 1 : 0); };
            menu.DropDownItems.Add(check);
            menu.DropDownItems.Add(automatic);
            notice = new ToolStripMenuItem { Visible = false };
            notice.Click += delegate { if (!busy && available != null) Offer(available); };
            menu.DropDownItems.Add(notice);
            // Closing the owner disposes the updater, which cancels lifetime and makes later async
            // continuations skip their UI work.
            owner.FormClosed += delegate { Dispose(); };
            owner.Shown += async delegate
            {
                await Task.Delay(4000);
                // disposed is checked again because the window may have closed during the
                // four-second delay.
                if (!disposed && automatic.Checked && Installed() && Due()) await Check(false);
            };
        }

        internal static bool Installed()
        {
            return IsInstalledAt(Application.ExecutablePath);
        }

        /// <summary>
        /// Normalizes both paths and compares the given executable, ignoring case, with InstallPath
        /// joined to the executable name; any registry or path error counts as not installed.
        /// </summary>
        internal static bool IsInstalledAt(string executable)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppInfo.RegistryPath))
                {
                    // A missing key or a non-string value gives null, which makes the copy count
                    // as portable.
                    string location = key == null ? null : key.GetValue("InstallPath") as string;
                    return location != null && string.Equals(Path.GetFullPath(executable), Path.Combine(Path.GetFullPath(location), "DorveFen.exe"), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        private static bool AutoEnabled()
        {
            // A missing key, or a key without Enabled, means enabled; a read or conversion error
            // turns automatic checks off.
            try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey)) return key == null || Convert.ToInt32(key.GetValue("Enabled", 1)) != 0; }
            catch { return false; }
        }

        private static bool Due()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                {
                    long previous;
                    // Due when no stamp exists, the stamp does not parse, it lies in the future,
                    // or at least ten days of ticks have passed. Example: a stamp nine days old is
                    // not due, while one ten days old is. A registry error returns false, so no
                    // automatic check runs.
                    return key == null || !long.TryParse(key.GetValue("LastAttempt", "").ToString(), out previous) || previous > DateTime.UtcNow.Ticks || DateTime.UtcNow.Ticks - previous >= TimeSpan.FromDays(10).Ticks;
                }
            }
            catch { return false; }
        }

        private static void Save(string name, object value)
        {
            // Write failures are ignored; without a stored stamp, Due simply reports the next
            // check as due.
            try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey)) key.SetValue(name, value); }
            catch (Exception) { }
        }

        /// <summary>
        /// Downloads into memory and reports the byte count after each chunk. It throws
        /// InvalidDataException once the advertised or received size exceeds limit. Redirects are
        /// not followed, so any status other than 200, including a redirect, throws IOException.
        /// The request stops after ten minutes or when cancellation fires.
        /// </summary>
        internal static async Task<byte[]> Fetch(Uri address, long limit, Action<long> progress, CancellationToken cancellation)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            using (HttpClient client = new HttpClient(handler))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
                client.DefaultRequestHeaders.UserAgent.ParseAdd("DorveFen/1.2.0");
                // ResponseHeadersRead returns before the body is read, so the Content-Length check
                // runs before any download.
                using (HttpResponseMessage response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("The update server returned HTTP " + (int)response.StatusCode + ".");
                    long? size = response.Content.Headers.ContentLength;
                    // A missing Content-Length compares as false, so such a response is bounded
                    // only by the check inside the loop.
                    if (size > limit) throw new InvalidDataException("The update response is too large.");
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream body = new MemoryStream())
                    {
                        byte[] buffer = new byte[32768];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
                        {
                            // Example: with limit 65536, 40000 bytes held and a 32768-byte chunk,
                            // the total is 72768, so the download stops before writing that chunk.
                            if (body.Length + read > limit) throw new InvalidDataException("The update response is too large.");
                            body.Write(buffer, 0, read);
                            if (progress != null) progress(body.Length);
                        }
                        return body.ToArray();
                    }
                }
            }
        }

        private async Task Check(bool manual)
        {
            if (busy || disposed) return;
            busy = true;
            check.Enabled = false;
            try
            {
                // The attempt is stamped before fetching, so a failing server still waits ten days
                // before the next automatic try.
                Save("LastAttempt", DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                byte[] envelope = await Fetch(new Uri("https://tools.velmevan.com/updates/media-converter/stable.json"), 65536, null, lifetime.Token);
                // The strict UTF-8 decoder throws on invalid bytes instead of substituting
                // characters; Parse is given the public key for the signature before any field is
                // used.
                UpdateRelease release = UpdateManifest.Parse(new UTF8Encoding(false, true).GetString(envelope), UpdateManifest.PublicKey());
                if (disposed) return;
                // Compared with the running version string; an equal or older release leaves
                // available and the menu unchanged.
                if (UpdateManifest.IsNewer(release.Version, AppInfo.Version))
                {
                    available = release;
                    menu.Text = "Updates (available)";
                    notice.Text = "Update available: " + release.Version;
                    notice.Visible = true;
                    // Cleared here because Offer returns at once while busy is set; the finally
                    // block clears it again for the other paths.
                    busy = false;
                    if (manual) Offer(release);
                }
                else if (manual) MessageBox.Show(owner, "DorveFen 1.2.0 is up to date.", "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException) { if (manual && !disposed) MessageBox.Show(owner, "The update check timed out. Please try again later.", "Updates"); }
            catch (Exception error) { if (manual && !disposed) MessageBox.Show(owner, "Could not check for updates. Your current version is ready to use.\r\n\r\n" + error.GetBaseException().Message, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally { busy = false; if (!disposed) check.Enabled = true; }
        }

        /// <summary>
        /// Starts nothing while canInstall refuses; portable copies only get a link to the website.
        /// </summary>
        private void Offer(UpdateRelease release)
        {
            if (busy || disposed) return;
            if (!canInstall()) { MessageBox.Show(owner, "Finish or stop current work and close the disc or join/split window before updating.", "Updates"); return; }
            if (!Installed())
            {
                if (MessageBox.Show(owner, "DorveFen " + release.Version + " is available.\r\n\r\nThis is a portable copy. Open the website to download the latest ZIP?", "Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo("https://tools.velmevan.com/en/") { UseShellExecute = true });
                return;
            }
            if (MessageBox.Show(owner, "DorveFen " + release.Version + " is available.\r\n\r\n" + release.Notes + "\r\n\r\nDownload and install it now? The converter will close and restart. The current queue will not be restored. Your original and converted files remain on disk.", "Update DorveFen", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            busy = true;
            check.Enabled = false;
            // A new folder for each attempt means files left by earlier attempts are never reused.
            string folder = Path.Combine(CacheRoot, Guid.NewGuid().ToString("N"));
            using (Form dialog = new Form { Text = "Updating DorveFen", Size = new Size(400, 150), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            using (CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                Label label = new Label { Text = "Downloading and verifying update…", Dock = DockStyle.Top, Height = 38, Padding = new Padding(14, 12, 0, 0) };
                ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Height = 18, Maximum = 100 };
                Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom, Height = 30 };
                dialog.Controls.Add(bar); dialog.Controls.Add(label); dialog.Controls.Add(cancel);
                cancel.Click += delegate { cancellation.Cancel(); };
                // downloaded records that both files were written; finished allows the dialog to
                // close.
                bool downloaded = false, finished = false;
                // Until the download task sets finished, a close request only triggers
                // cancellation and shows that it is cancelling.
                dialog.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!finished) { cancellation.Cancel(); e.Cancel = true; label.Text = "Cancelling…"; } };
                // Work starts on Shown, after the modal dialog is visible; its finally closes the
                // dialog, which ends ShowDialog below.
                dialog.Shown += async delegate
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                        // Progress posts reports to the UI thread it was created on, and the
                        // percentage is clamped at 100. Example: 3 MB of a 12 MB installer gives
                        // 25.
                        Progress<long> progress = new Progress<long>(delegate(long n) { if (!dialog.IsDisposed) bar.Value = (int)Math.Min(100, n * 100 / release.Bytes); });
                        // release.Bytes doubles as the size limit, so a larger download is
                        // refused.
                        byte[] installer = await Fetch(release.Download, release.Bytes, delegate(long n) { ((IProgress<long>)progress).Report(n); }, cancellation.Token);
                        // Verified in memory before anything is written, so an installer that
                        // fails verification never reaches disk.
                        using (MemoryStream verifyStream = new MemoryStream(installer)) UpdateManifest.VerifyInstaller(verifyStream, release);
                        // A cancel arriving after verification still prevents the files from being
                        // written.
                        cancellation.Token.ThrowIfCancellationRequested();
                        File.WriteAllBytes(Path.Combine(folder, "setup.exe"), installer);
                        // The signed description is stored beside the installer so the helper
                        // process can verify both again.
                        File.WriteAllText(Path.Combine(folder, "release.json"), release.Envelope, new UTF8Encoding(false));
                        downloaded = true;
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception error) { if (!disposed) MessageBox.Show(dialog, "The update could not be downloaded or verified. No changes were made.\r\n\r\n" + error.Message, "Updates", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    finally { finished = true; if (!dialog.IsDisposed) dialog.Close(); }
                };
                // Blocks until the download task closes the dialog.
                dialog.ShowDialog(owner);
                try
                {
                    if (downloaded && !disposed)
                    {
                        // The helper runs from a copy in the cache folder so the installer can
                        // replace the original executable; Apply requires it to run from exactly
                        // this folder.
                        string copied = Path.Combine(folder, "apply-update.exe");
                        File.Copy(Application.ExecutablePath, copied, false);
                        // Arguments in the order Apply reads them: the flag, the cache folder,
                        // this process id and this executable path.
                        string arguments = "--apply-update " + Quote(folder) + " " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + " " + Quote(Application.ExecutablePath);
                        Process.Start(new ProcessStartInfo(copied, arguments) { UseShellExecute = false, WorkingDirectory = folder });
                        // Closing the owner lets this process exit, which Apply waits for before
                        // installing.
                        owner.Close();
                    }
                }
                catch (Exception error) { if (!disposed) MessageBox.Show(owner, error.Message, "Updates"); }
                finally { busy = false; if (!disposed) check.Enabled = true; }
            }
        }

        /// <summary>
        /// Rejects a quote or a trailing backslash, since either would change how the quoted
        /// argument is split on the command line.
        /// </summary>
        private static string Quote(string value)
        {
            if (value.IndexOf('"') >= 0 || value.EndsWith("\\", StringComparison.Ordinal)) throw new InvalidDataException("Invalid update path.");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Entry point of the helper: args[0] is the flag, followed by the folder, the viewer
        /// process id and the installed executable path. Returns 0 once the new version is started,
        /// or 1 after showing why the update stopped.
        /// </summary>
        internal static int Apply(string[] args)
        {
            try
            {
                if (args.Length != 4) throw new InvalidDataException("Invalid update arguments.");
                string folder = Path.GetFullPath(args[1]);
                // The folder must lie under CacheRoot and also be the directory this helper runs
                // from.
                if (!folder.StartsWith(CacheRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetDirectoryName(Application.ExecutablePath), folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update cache directory.");
                string installed = Path.GetFullPath(args[3]);
                if (!IsInstalledAt(installed)) throw new InvalidDataException("The installed application could not be located.");
                // The description is verified again from disk instead of relying on the process
                // that started the helper.
                UpdateRelease release = UpdateManifest.Parse(File.ReadAllText(Path.Combine(folder, "release.json")), UpdateManifest.PublicKey());
                if (!UpdateManifest.IsNewer(release.Version, AppInfo.Version)) throw new InvalidDataException("The update must be newer than the running version.");
                int viewer;
                // The id must be positive and must not be this helper itself.
                if (!int.TryParse(args[2], out viewer) || viewer <= 0 || viewer == Process.GetCurrentProcess().Id) throw new InvalidDataException("Invalid viewer process.");
                // FileShare.Read denies writers while this handle is open, so the verified file
                // cannot be rewritten before setup launches.
                using (FileStream installer = File.Open(Path.Combine(folder, "setup.exe"), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    UpdateManifest.VerifyInstaller(installer, release);
                    Process running = null;
                    // GetProcessById throws ArgumentException when no process has that id, meaning
                    // the viewer has already exited.
                    try { running = Process.GetProcessById(viewer); }
                    catch (ArgumentException) { }
                    if (running != null)
                    {
                        using (running)
                        {
                            string runningPath = null;
                            // Reading MainModule throws InvalidOperationException if the process
                            // exits meanwhile; that case is ignored, and any other is rethrown.
                            try { if (!running.HasExited) runningPath = running.MainModule.FileName; }
                            catch (InvalidOperationException) { if (!running.HasExited) throw; }
                            // When the path is known it must be the installed executable, so an
                            // unrelated process id is refused.
                            if (runningPath != null && !string.Equals(runningPath, installed, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The viewer process does not match the installation.");
                            // Waits at most sixty seconds for the viewer to close before giving
                            // up.
                            if (!running.WaitForExit(60000)) throw new IOException("Close DorveFen and try updating again.");
                        }
                    }
                    // Compared with the version of the file installed now, which can differ from
                    // the version this helper was built from.
                    if (!UpdateManifest.IsNewer(release.Version, FileVersionInfo.GetVersionInfo(installed).ProductVersion.Trim())) throw new InvalidDataException("The installed application is already at this version or newer.");
                    // Silent install into the existing installation folder, with no reboot and
                    // without closing or restarting other applications.
                    string setupArguments = "/SILENT /SP- /NORESTART /NOCLOSEAPPLICATIONS /NOFORCECLOSEAPPLICATIONS /NORESTARTAPPLICATIONS /DIR=" + Quote(Path.GetDirectoryName(installed));
                    using (Process setup = Process.Start(new ProcessStartInfo(Path.Combine(folder, "setup.exe"), setupArguments) { UseShellExecute = false }))
                    {
                        // setup.exe stays open for reading while the installer runs.
                        setup.WaitForExit();
                        if (setup.ExitCode != 0) throw new IOException("The installer did not finish successfully (" + setup.ExitCode + "). Run the installer from tools.velmevan.com to retry.");
                    }
                }
                string actual = FileVersionInfo.GetVersionInfo(installed).ProductVersion.Trim();
                // The installed product version must equal the verified release version exactly.
                if (actual != release.Version) throw new IOException("The installed version did not match the verified update.");
                // The updated application is started before the downloaded files are removed; the
                // helper executable itself stays in the folder.
                Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(installed) });
                File.Delete(Path.Combine(folder, "setup.exe")); File.Delete(Path.Combine(folder, "release.json"));
                return 0;
            }
            catch (Exception error) { MessageBox.Show("The update was not completed. Your media files have not been changed.\r\n\r\n" + error.Message, "DorveFen update", MessageBoxButtons.OK, MessageBoxIcon.Information); return 1; }
        }

        public void Dispose()
        {
            if (disposed) return;
            // Set before cancelling, so continuations woken by the cancellation already see it.
            disposed = true;
            lifetime.Cancel();
        }
    }
}
