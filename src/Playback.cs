/*
 * Runs ffplay as a separate process to preview the trimmed range of a source, then embeds the
 * player's window in a host control. Play builds the command line through Arguments, starts the
 * process and reads its standard error asynchronously. ReadStatus turns status lines into a
 * playback position and keeps other lines as error text, both guarded by the lock on log. The
 * caller then polls Attach until the player window exists; only after that do Resize and SetPaused
 * do anything. Stop, which Play and Dispose also call, kills the process and clears all per-run
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
namespace Velmevan.Media {
    sealed class Playback : IDisposable {
        [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr handle);
        [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr handle, IntPtr parent);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetStyle(IntPtr handle, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetStyle(IntPtr handle, int index, int style);
        [DllImport("user32.dll")] static extern bool EnableWindow(IntPtr handle, bool enabled);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll", EntryPoint = "PostMessageW")] static extern bool PostMessage(IntPtr handle, uint message, IntPtr key, IntPtr flags);
        /// <summary>
        /// Window style index and bits for turning the player's top-level window into a child: the
        /// frame and popup bits are cleared and the child and clip-siblings bits are set.
        /// </summary>
        const int WindowStyle = -16, Child = 0x40000000, ClipSiblings = 0x04000000, Popup = unchecked((int)0x80000000), TopLevelFrame = 0x00CF0000;
        /// <summary>
        /// FrameChanged is added only on the first SetWindowPos in Attach, so the style change made
        /// just before it takes effect.
        /// </summary>
        const uint ResizeChild = 0x0010 | 0x0004, FrameChanged = 0x0020;
        /// <summary>
        /// Also serves as the lock for position, because ErrorDataReceived runs on a thread other
        /// than the UI thread.
        /// </summary>
        readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Restarted only after a successful process start; Attach uses it to give up after 8
        /// seconds without a player window.
        /// </summary>
        readonly Stopwatch startup = new Stopwatch();
        Process process;
        IntPtr window;
        /// <summary>
        /// Seconds relative to the source start. Status lines can only raise it until the next Play
        /// resets it.
        /// </summary>
        double position;
        public bool Running { get { return process != null && !process.HasExited; } }
        public bool Attached { get { return window != IntPtr.Zero; } }
        public bool Paused { get; private set; }
        public double Position { get { lock (log) return position; } }
        public string Error { get { lock (log) return log.ToString(); } }
        /// <summary>
        /// Clamps a requested position into [Start, end - minimum duration], with Start winning if
        /// the range is shorter than that. For example, with Start 2, End 10 and a minimum duration
        /// of 0.5, a position of 9.8 becomes 9.5 and 1 becomes 2.
        /// </summary>
        static double StartAt(MediaInfo media, ConversionSettings settings, double position) {
            var end = settings.End > 0 ? settings.End : media.Duration;
            return Math.Max(settings.Start, Math.Min(position, end - ConversionSettings.MinimumDuration(media)));
        }
        /// <summary>
        /// An End of zero means the source's full duration. The window starts at -32000,-32000 so
        /// it stays off screen until Attach reparents it.
        /// </summary>
        public static List<string> Arguments(MediaInfo media, ConversionSettings settings, double position, int volume, Size viewport) {
            var end = settings.End > 0 ? settings.End : media.Duration;
            var start = StartAt(media, settings, position);
            // The trim and atrim bounds add media.StartTime, while -ss and -t below use the plain
            // clip-relative start and length.
            var range = "=start=" + Tools.Number(media.StartTime + start) + ":end=" + Tools.Number(media.StartTime + end);
            var muted = settings.Mute || settings.Format == "GIF";
            // For audio-only sources, a muted preview keeps its audio stream so the waves view
            // still draws, and only the volume drops to zero.
            if (muted && !media.HasVideo) volume = 0;
            var arguments = new List<string> {
                "-hide_banner", "-loglevel", "error", "-stats", "-protocol_whitelist", "file,pipe", "-autoexit", "-sn",
                "-volume", volume.ToString(CultureInfo.InvariantCulture),
                "-left", "-32000", "-top", "-32000", "-window_title", "DorveFen preview",
                "-x", Math.Max(1, viewport.Width).ToString(CultureInfo.InvariantCulture),
                "-y", Math.Max(1, viewport.Height).ToString(CultureInfo.InvariantCulture),
                "-ss", Tools.Number(start), "-t", Tools.Number(end - start)
            };
            if (media.HasVideo) {
                var filter = "trim" + range;
                // HDR sources get whatever scale filter Converter.Scale returns for a 1080p
                // setting, appended after the trim.
                if (media.Hdr) filter += "," + Converter.Scale(media, new ConversionSettings { Resolution = "1080p" }, false);
                arguments.AddRange(new[] { "-vst", media.VideoIndex.ToString(CultureInfo.InvariantCulture), "-vf", filter });
            } else arguments.AddRange(new[] { "-vn", "-showmode", "waves" });
            // When muted, the default audio stream is chosen instead of the user's AudioIndex,
            // because it only feeds the silent waveform.
            if (media.Audio.Count == 0 || (media.HasVideo && muted)) arguments.Add("-an");
            else arguments.AddRange(new[] { "-ast", (muted ? media.DefaultAudio : settings.AudioIndex).ToString(CultureInfo.InvariantCulture), "-af", "atrim" + range });
            arguments.Add(media.Path);
            return arguments;
        }
        /// <summary>
        /// Throws IOException if ffplay.exe or the source file is missing, before any process
        /// starts. The raw position is passed on to Arguments, which clamps it the same way as
        /// this.position.
        /// </summary>
        public void Play(MediaInfo media, ConversionSettings settings, double position, int volume, Size viewport) {
            Stop();
            string player = Path.Combine(Tools.Root, "ffplay.exe");
            if (!File.Exists(player)) throw new IOException("The preview player is missing. Extract the complete portable ZIP or reinstall the app.");
            if (!File.Exists(media.Path)) throw new IOException("The source file no longer exists.");
            lock (log) {
                log.Clear();
                this.position = StartAt(media, settings, position);
            }
            var arguments = Arguments(media, settings, position, volume, viewport);
            var start = new ProcessStartInfo(player, string.Join(" ", arguments.Select(Tools.Quote))) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
            };
            // Sets SDL's DPI awareness and turns off its DPI scaling, so the -x and -y sizes and
            // the later SetWindowPos sizes use the same pixel units.
            start.EnvironmentVariables["SDL_WINDOWS_DPI_AWARENESS"] = "system";
            start.EnvironmentVariables["SDL_WINDOWS_DPI_SCALING"] = "0";
            process = new Process { StartInfo = start };
            process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) {
                if (e.Data != null) ReadStatus(e.Data, media.StartTime);
            };
            try {
                process.Start();
                process.BeginErrorReadLine();
                startup.Restart();
            } catch {
                // A failed start still goes through Stop, so process is disposed and left null
                // before the exception is rethrown.
                Stop();
                throw;
            }
        }
        /// <summary>
        /// Removes a terminal escape sequence and leading spaces. A line counts as a status line
        /// when its first space comes before fd=, aq=, vq= and sq= markers. Any other non-empty
        /// line is logged until the log reaches 16000 characters.
        /// </summary>
        void ReadStatus(string line, double origin) {
            var message = line.Replace("\x1b[2K", "").TrimStart();
            var space = message.IndexOf(' ');
            lock (log) {
                if (space > 0 && message.IndexOf(" fd=", StringComparison.Ordinal) > space && message.IndexOf(" aq=", StringComparison.Ordinal) > space && message.IndexOf(" vq=", StringComparison.Ordinal) > space && message.IndexOf(" sq=", StringComparison.Ordinal) > space) {
                    double value;
                    // The first token is the player clock. Subtracting the source start time and
                    // keeping the maximum means a clock of 12.5 with origin 0.5 gives 12, and a
                    // later smaller reading never moves the position back.
                    if (double.TryParse(message.Substring(0, space), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value)) position = Math.Max(position, value - origin);
                } else if (message.Length > 0 && log.Length < 16000) log.AppendLine(message);
            }
        }
        /// <summary>
        /// Meant to be polled after Play. It returns false while the player has no main window yet
        /// and throws once more than 8 seconds have passed.
        /// </summary>
        public bool Attach(Control host) {
            if (Attached) return true;
            // Process caches MainWindowHandle, so it must be refreshed to see a window created
            // since the last poll.
            process.Refresh();
            var handle = process.MainWindowHandle;
            if (handle == IntPtr.Zero) {
                if (startup.ElapsedMilliseconds > 8000) throw new IOException("The preview player did not open in time.");
                return false;
            }
            SetStyle(handle, WindowStyle, (GetStyle(handle, WindowStyle) & ~TopLevelFrame & ~Popup) | Child | ClipSiblings);
            var owner = host.Handle;
            SetParent(handle, owner);
            // Reparenting is checked by reading the parent back; an unattached player would keep
            // running off screen.
            if (GetParent(handle) != owner) throw new IOException("The player could not attach to the preview area.");
            window = handle;
            // Disabling the player window means clicks and keys reach the host instead of the
            // player.
            EnableWindow(window, false);
            SetWindowPos(window, IntPtr.Zero, 0, 0, host.ClientSize.Width, host.ClientSize.Height, FrameChanged | ResizeChild);
            return true;
        }
        public void Resize(Control host) {
            if (Attached) SetWindowPos(window, IntPtr.Zero, 0, 0, host.ClientSize.Width, host.ClientSize.Height, ResizeChild);
        }
        /// <summary>
        /// Posts a key-down and then a key-up message for a single key to the player window. Paused
        /// records the state requested through this method and does not read anything from the
        /// player.
        /// </summary>
        public void SetPaused(bool paused) {
            if (!Attached || paused == Paused) return;
            var key = new IntPtr(0x50);
            if (!PostMessage(window, 0x100, key, new IntPtr(1 | (0x19 << 16)))) throw new IOException("Could not control preview playback.");
            PostMessage(window, 0x101, key, new IntPtr(unchecked((int)0xC0190001)));
            Paused = paused;
        }
        /// <summary>
        /// Safe to call repeatedly: it returns at once when no process exists.
        /// InvalidOperationException from the process calls is ignored, and the finally block
        /// always clears the window handle, pause flag and startup timer.
        /// </summary>
        public void Stop() {
            if (process == null) return;
            try {
                if (!process.HasExited) {
                    process.Kill();
                    // The parameterless WaitForExit after a successful timed wait also waits for
                    // the asynchronous standard error handler to finish.
                    if (process.WaitForExit(3000)) process.WaitForExit();
                } else process.WaitForExit();
            } catch (InvalidOperationException) {
            } finally {
                process.Dispose();
                process = null;
                window = IntPtr.Zero;
                Paused = false;
                startup.Reset();
            }
        }
        public void Dispose() { Stop(); }
    }
}
