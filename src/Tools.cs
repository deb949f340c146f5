/*
 * Launches the bundled command-line tools and collects their output. Run resolves a tool name to
 * an .exe beside the application and passes it to RunExecutable. RunExecutable quotes every
 * argument, streams stdout and stderr lines to the optional callbacks, and polls for cancellation
 * and timeout. It converts a failed start or a nonzero exit into a ToolException, whose message is
 * meant for the user and whose Details hold the raw text. Number formats values for tool arguments
 * without regard to the current culture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Velmevan.Media
{
    internal sealed class ToolException : Exception
    {
        /// <summary>
        /// Holds raw diagnostic text, such as stderr or an executable path, kept apart from the
        /// message shown to the user.
        /// </summary>
        public readonly string Details;
        public ToolException(string message, string details) : base(message) { Details = details; }
    }

    internal sealed class ToolResult { public string Output, Error; }

    internal static class Tools
    {
        public static string Root = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Wraps every argument in double quotes, even an empty one, which gives two quote
        /// characters. Inside the quotes, backslashes stay literal unless a quote follows them.
        /// Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static string Quote(string value)
        {
            var output = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') slashes++;
                else
                {
                    // Backslashes before a literal quote are doubled, and one more is added to
                    // escape the quote itself. Backslashes before any other character are copied
                    // as they are.
                    output.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                    output.Append(c);
                    slashes = 0;
                }
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote.
            output.Append('\\', slashes * 2);
            output.Append('"');
            return output.ToString();
        }

        public static ToolResult Run(string tool, IEnumerable<string> args, CancellationToken token, Action<string> line = null, int timeoutSeconds = 0, Action<string> diagnostic = null, string workingDirectory = null)
        {
            token.ThrowIfCancellationRequested();
            return RunExecutable(Path.Combine(Root, tool + ".exe"), args, token, line, timeoutSeconds, diagnostic, workingDirectory);
        }

        internal static ToolResult RunExecutable(string exe, IEnumerable<string> args, CancellationToken token, Action<string> line, int timeoutSeconds, Action<string> diagnostic = null, string workingDirectory = null)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(exe)) throw new ToolException("A bundled media tool is missing. Extract the complete ZIP or reinstall the app.", exe);
            var output = new StringBuilder(); var error = new StringBuilder();
            var sync = new object();
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote))) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8};
                if (workingDirectory != null)
                    process.StartInfo.WorkingDirectory = workingDirectory;
                process.OutputDataReceived += (sender, e) => {
                    if (e.Data == null) return;
                    // Saved stdout stops growing at about 4 M characters, but the line callback
                    // still receives every line.
                    lock (sync) if (output.Length < 4 * 1024 * 1024) output.AppendLine(e.Data);
                    if (line != null) line(e.Data);
                };
                process.ErrorDataReceived += (sender, e) => {
                    if (e.Data == null) return;
                    lock (sync)
                    {
                        error.AppendLine(e.Data);
                        // Once stderr passes 24000 characters, only the last 16000 are kept, so
                        // the most recent messages survive.
                        if (error.Length > 24000) error.Remove(0, error.Length - 16000);
                    }
                    if (diagnostic != null) diagnostic(e.Data);
                };
                try { process.Start(); }
                catch (Exception ex) { throw new ToolException("The media tool could not start.", ex.Message); }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                var timer = Stopwatch.StartNew();
                try
                {
                    // Waits in 80 ms slices so cancellation and the timeout are checked while the
                    // tool runs; a timeoutSeconds of zero or less means no limit.
                    while (!process.WaitForExit(80))
                    {
                        token.ThrowIfCancellationRequested();
                        if (timeoutSeconds > 0 && timer.Elapsed.TotalSeconds > timeoutSeconds)
                            throw new ToolException("Reading this file took too long.", "Timed out running " + Path.GetFileName(exe));
                    }
                    // The wait with no timeout lets the asynchronous output handlers finish before
                    // the buffers are read.
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0)
                    {
                        string details = error.ToString();
                        string message = "The media tool could not process this file. Check the file and conversion settings.";
                        // Checks known stderr phrases in order and uses the first match to choose
                        // a friendlier message; otherwise the general message stays.
                        if (details.IndexOf("No such file", StringComparison.OrdinalIgnoreCase) >= 0)
                            message = "A source file or a file it refers to could not be found.";
                        else if (details.IndexOf("No space left", StringComparison.OrdinalIgnoreCase) >= 0)
                            message = "The output drive is full. Free some space or choose another folder.";
                        else if (details.IndexOf("Permission denied", StringComparison.OrdinalIgnoreCase) >= 0)
                            message = "The file or output folder cannot be accessed. Check its permissions or choose another folder.";
                        else if (details.IndexOf("Invalid data found", StringComparison.OrdinalIgnoreCase) >= 0)
                            message = "This file appears damaged or is not a supported media file.";
                        else if (details.IndexOf("not on whitelist", StringComparison.OrdinalIgnoreCase) >= 0)
                            message = "This file refers to an online source. Only local media is supported.";
                        throw new ToolException(message, details);
                    }
                    return new ToolResult { Output = output.ToString(), Error = error.ToString() };
                }
                finally { try { if (!process.HasExited) { process.Kill(); process.WaitForExit(); } } catch (InvalidOperationException) { } }
            }
        }

        /// <summary>
        /// Uses invariant culture with up to six decimals and no trailing zeros: 2 gives "2", 1.5
        /// gives "1.5", and 0.1234567 gives "0.123457".
        /// </summary>
        public static string Number(double n) { return n.ToString("0.######", CultureInfo.InvariantCulture); }
    }

    internal sealed class AudioTrack
    {
        public int Index;
        public string Name;
        public bool Default;
        /// <summary>
        /// Returns Name so that controls which display items through ToString show the track name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
