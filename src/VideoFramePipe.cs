/*
 * Runs video frames through separate processes joined by pipes. An FFmpeg decoder writes raw BGRA
 * frames to stdout and prints each frame's timestamp on stderr, and a blocking queue hands those
 * timestamps to the main loop. Each frame then goes either to an AI worker process, one frame at a
 * time, or through in-memory scratch repair. BgraMatroska wraps the results as a live Matroska
 * stream that an FFmpeg FFV1 encoder reads. Render tries GPU providers before falling back to the
 * CPU, starting fresh processes for each attempt, and every process is killed on cancellation or
 * disposal, so exit codes must be checked before the using blocks end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Velmevan.Media
{
    // Streams raw BGRA frames from FFmpeg through an AI worker process into a lossless FFV1 file.
    internal static class VideoFramePipe
    {
        /// <summary>
        /// Marks a failure in the exchange with the AI worker only, which Render answers by
        /// retrying with the next provider; decoder and encoder failures use ToolException instead
        /// and end the render without a retry.
        /// </summary>
        private sealed class InferenceFailure : Exception
        {
            public InferenceFailure(string message) : base(message) { }
        }

        /// <summary>
        /// Wraps one child process whose stderr is always collected in the background; standard
        /// input and output are redirected only when requested, so Input or Output may only be used
        /// on a stream that was redirected.
        /// </summary>
        private sealed class PipeProcess : IDisposable
        {
            private readonly Process process;
            private readonly CancellationTokenRegistration cancellation;
            private readonly CancellationToken token;
            /// <summary>
            /// Written from the stderr event thread and read through Error from the main thread,
            /// hence the lock on every access.
            /// </summary>
            private readonly StringBuilder messages = new StringBuilder();

            public Stream Input { get { return process.StandardInput.BaseStream; } }
            public Stream Output { get { return process.StandardOutput.BaseStream; } }
            public string Error { get { lock (messages) return messages.ToString(); } }

            public PipeProcess(string executable, IEnumerable<string> args, bool input, bool output,
                CancellationToken token, Action<string> diagnostic = null, string workingDirectory = null)
            {
                this.token = token;
                // Checked before starting so that a render cancelled in the meantime never
                // launches the tool.
                token.ThrowIfCancellationRequested();
                process = new Process
                {
                    StartInfo = new ProcessStartInfo(executable, string.Join(" ", args.Select(Tools.Quote)))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = input,
                        RedirectStandardOutput = output,
                        RedirectStandardError = true,
                        StandardErrorEncoding = Encoding.UTF8
                    }
                };
                if (workingDirectory != null) process.StartInfo.WorkingDirectory = workingDirectory;
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (messages)
                        {
                            messages.AppendLine(e.Data);
                            // Once the text passes 24000 characters the oldest part is cut so that
                            // the last 16000 remain, which bounds memory while keeping the latest
                            // errors.
                            if (messages.Length > 24000) messages.Remove(0, messages.Length - 16000);
                        }
                    }
                    // The callback also receives the final null that marks the end of stderr,
                    // which ReadTimestamp uses to complete its queue.
                    if (diagnostic != null) diagnostic(e.Data);
                };
                try
                {
                    process.Start();
                    // Registered only after Start succeeds, so cancellation kills a running
                    // process; if the token is already cancelled, Register runs Kill at once.
                    cancellation = token.Register(Kill);
                    process.BeginErrorReadLine();
                }
                catch
                {
                    // If Start threw, the registration is still the default value, and disposing
                    // it does nothing.
                    cancellation.Dispose();
                    Kill();
                    process.Dispose();
                    throw;
                }
            }

            private void Kill()
            {
                // Ignores a process that has already exited or cannot be killed, so Kill can run
                // repeatedly from cancellation, a failed start and Dispose.
                try { if (!process.HasExited) process.Kill(); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }

            /// <summary>
            /// Waits for the process, then reports cancellation ahead of the exit code, so a
            /// process killed by the token surfaces as a cancellation rather than a tool failure; a
            /// non-zero exit carries the collected stderr.
            /// </summary>
            public void CheckExit(string message)
            {
                process.WaitForExit();
                token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new ToolException(message, Error);
            }

            /// <summary>
            /// Always kills the process, so a normal run must close the input and call CheckExit
            /// before disposal; disposing mid-stream ends the tool without letting it finish its
            /// output.
            /// </summary>
            public void Dispose()
            {
                cancellation.Dispose();
                Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }

        /// <summary>
        /// Fills the whole buffer from repeated reads, since a pipe can return less than asked. It
        /// returns false only when the stream ends exactly at a frame boundary, and throws
        /// EndOfStreamException when it ends partway through a frame.
        /// </summary>
        public static bool ReadFrame(Stream stream, byte[] frame)
        {
            int offset = 0;
            while (offset < frame.Length)
            {
                int read = stream.Read(frame, offset, frame.Length - offset);
                if (read == 0)
                {
                    if (offset == 0) return false;
                    throw new EndOfStreamException("The pipe ended in the middle of a video frame.");
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Tries the wide-tile DirectML mode when PhotoAI.UseWideVideoTiles allows it, then plain
        /// DirectML, then the CPU; forceCpu skips straight to the CPU. Only an InferenceFailure
        /// moves on to the next provider.
        /// </summary>
        public static void Render(MediaInfo media, ConversionSettings settings, Size size, string path,
            CancellationToken token, Action<double> progress, Action<string> status,
            bool forceCpu, string scratchVideo = null, string folder = null)
        {
            string providerStatus = "Using CPU";
            if (!forceCpu)
            {
                if (PhotoAI.UseWideVideoTiles(media.Width, media.Height))
                {
                    status("Using DirectML · larger tiles");
                    try
                    {
                        RenderWithProvider(media, settings, size, path, "gpu-wide", token, progress, scratchVideo, folder);
                        return;
                    }
                    catch (InferenceFailure)
                    {
                        // Cancellation is checked first so that a worker killed by the token is
                        // not taken as a provider failure, and the partial output is deleted
                        // before the next attempt writes to the same path.
                        token.ThrowIfCancellationRequested();
                        if (File.Exists(path)) File.Delete(path);
                    }
                }
                status("Using DirectML");
                try
                {
                    RenderWithProvider(media, settings, size, path, "gpu", token, progress, scratchVideo, folder);
                    return;
                }
                catch (InferenceFailure)
                {
                    // Each attempt starts a fresh worker process.
                    token.ThrowIfCancellationRequested();
                    if (File.Exists(path)) File.Delete(path);
                    // Sets the status message used for the CPU attempt to note the failed GPU
                    // attempts.
                    providerStatus = "DirectML unavailable · using CPU";
                }
            }
            status(providerStatus);
            // A worker failure on the CPU becomes a ToolException here; any other exception from
            // any attempt passes straight through.
            try { RenderWithProvider(media, settings, size, path, "cpu", token, progress, scratchVideo, folder); }
            catch (InferenceFailure ex) { throw new ToolException("Video AI processing failed on the CPU.", ex.Message); }
        }

        /// <summary>
        /// Starts decoder, worker and encoder together and runs one frame at a time through all
        /// three. Output timestamps are in milliseconds and strictly increasing.
        /// </summary>
        private static void RenderWithProvider(MediaInfo media, ConversionSettings settings, Size size, string path,
            string provider, CancellationToken token, Action<double> progress, string scratchVideo, string folder)
        {
            string ffmpeg = Path.Combine(Tools.Root, "ffmpeg.exe");
            Rectangle crop = settings.Restoration.CropFor(media);
            Size processing = crop.Size;
            // The AI works at the cropped size; with restoration active its filter chain is used,
            // otherwise the source is scaled to that size.
            string filter = settings.Restoration.Active
                ? settings.Restoration.Filters(media, scratchVideo == null)
                : Converter.Scale(media, processing, true);
            List<string> decode = DecodeArguments(media, settings, scratchVideo, filter);
            // The worker is this program's own executable in worker mode, given the processing
            // size, the numeric VideoAI value, the provider name and the strength word.
            var infer = new List<string>
            {
                "--video-ai-worker",
                Invariant(processing.Width), Invariant(processing.Height),
                Invariant((int)settings.VideoAI), provider,
                settings.EnhanceStrength == PhotoEnhanceStrength.Strong ? "strong" : "gentle"
            };
            // The frame timestamps are carried in the Matroska stream.
            List<string> encode = VideoEffects.Ffmpeg("error");
            // Reads the live Matroska stream from stdin and writes BGRA FFV1 to path, keeping
            // every frame with the timing written into the stream.
            encode.AddRange(new[]
            {
                "-copyts", "-f", "matroska", "-i", "pipe:0", "-map", "0:v:0", "-fps_mode", "passthrough",
                "-enc_time_base", "filter", "-c:v", "ffv1", "-pix_fmt", "bgra", path
            });
            Action<string> log = null;
            // The decoder's stderr thread adds one timestamp per showinfo line, and the main loop
            // takes one for each frame it reads.
            using (var timestamps = new BlockingCollection<long>())
            {
                log = line => ReadTimestamp(line, timestamps);
                using (var decoder = new PipeProcess(ffmpeg, decode, false, true, token, log, folder))
                using (var worker = new PipeProcess(typeof(Program).Assembly.Location, infer, true, true, token))
                using (var encoder = new PipeProcess(ffmpeg, encode, true, false, token))
                {
                    // small holds one decoded frame at the processing size and large one worker
                    // output frame at size, four bytes per pixel; checked makes an oversized frame
                    // throw instead of wrapping.
                    byte[] small = new byte[checked(processing.Width * processing.Height * 4)];
                    byte[] large = new byte[checked(size.Width * size.Height * 4)];
                    var output = new BgraMatroska(encoder.Input, size,
                        media.FrameRate > 0 ? media.FrameRate : 30, 1000000);
                    int frames = 0;
                    long previous = -1;
                    try
                    {
                        while (ReadFrame(decoder.Output, small))
                        {
                            token.ThrowIfCancellationRequested();
                            long time = NextTimestamp(timestamps, token);
                            try
                            {
                                // Frames are exchanged in lockstep: one frame is sent and flushed,
                                // then exactly one output frame is read back before the next is
                                // sent.
                                worker.Input.Write(small, 0, small.Length);
                                worker.Input.Flush();
                                if (!ReadFrame(worker.Output, large))
                                    throw new EndOfStreamException("The model stopped before writing a video frame.");
                            }
                            catch (IOException ex)
                            {
                                token.ThrowIfCancellationRequested();
                                throw new InferenceFailure(ex.Message + Environment.NewLine + worker.Error);
                            }
                            // Decoder times are in microseconds; adding 500 and dividing by 1000
                            // rounds to milliseconds, e.g. 1,266,700 gives 1267. The first frame
                            // is written at 0, and each later stamp is at least one more than the
                            // one before.
                            long stamp = frames == 0 ? 0 : Math.Max(previous + 1, (time + 500) / 1000);
                            output.WriteFrame(stamp, large);
                            previous = stamp;
                            frames++;
                            // Reports the written position in seconds.
                            progress(stamp / 1000.0);
                        }
                        // Shutdown order: the decoder is checked, the worker's input is closed so
                        // it sees the end and exits, then the encoder's input is closed so it
                        // finishes the file before its exit code is read.
                        decoder.CheckExit("Decoding video for AI failed.");
                        worker.Input.Close();
                        try { worker.CheckExit("The AI worker failed."); }
                        catch (ToolException ex) { throw new InferenceFailure(ex.Details); }
                        encoder.Input.Close();
                        encoder.CheckExit("Saving the processed video frames failed.");
                        // An empty range is reported only after all three processes have exited
                        // normally.
                        if (frames == 0) throw new IOException("No video frames are inside the retained range.");
                    }
                    catch (IOException ex)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new ToolException(ex.Message, decoder.Error + Environment.NewLine + encoder.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the decoder command: a null input means the source clip is read through
        /// ClipInput, otherwise a scratch file. The output is raw BGRA on stdout with per-frame
        /// timing printed on stderr.
        /// </summary>
        private static List<string> DecodeArguments(MediaInfo media, ConversionSettings settings, string input, string filter)
        {
            // The decoder uses "info" where the encoders use "error", because the showinfo lines
            // it must print are info-level messages.
            List<string> args = VideoEffects.Ffmpeg("info");
            // The source path maps the media's own video stream index; a scratch file maps its
            // first video stream.
            if (input == null) VideoEffects.ClipInput(args, media, settings);
            else args.AddRange(new[] { "-i", input });
            args.AddRange(new[]
            {
                "-map", input == null ? "0:" + media.VideoIndex : "0:v:0", "-an", "-sn", "-dn",
                "-vf", (string.IsNullOrEmpty(filter) ? "" : filter + ",") + "format=bgra,settb=1/1000000,showinfo=checksum=0",
                "-pix_fmt", "bgra", "-fps_mode", "passthrough", "-enc_time_base", "filter",
                "-c:v", "rawvideo", "-threads", "2", "-f", "rawvideo", "pipe:1"
            });
            return args;
        }

        /// <summary>
        /// Takes the number between " pts:" and " pts_time:" on showinfo lines and queues it,
        /// ignoring all other lines. A null line, sent when stderr ends, completes the queue so a
        /// waiting take stops at once.
        /// </summary>
        private static void ReadTimestamp(string line, BlockingCollection<long> timestamps)
        {
            if (line == null)
            {
                timestamps.CompleteAdding();
                return;
            }
            if (!line.StartsWith("[Parsed_showinfo", StringComparison.Ordinal)) return;
            int pts = line.IndexOf(" pts:", StringComparison.Ordinal);
            int start = pts < 0 ? -1 : pts + 5;
            int end = line.IndexOf(" pts_time:", StringComparison.Ordinal);
            long value;
            if (start >= 0 && end > start && long.TryParse(line.Substring(start, end - start),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) timestamps.Add(value);
        }

        private static long NextTimestamp(BlockingCollection<long> timestamps, CancellationToken token)
        {
            long value;
            // Waits up to ten seconds for each timestamp; a timeout, or a completed and empty
            // queue, becomes an IOException, and a cancelled token throws a cancellation instead.
            if (!timestamps.TryTake(out value, 10000, token))
                throw new IOException("The decoder did not report a timestamp for a video frame.");
            return value;
        }

        // Decodes the clip, repairs film scratches frame by frame and writes a lossless intermediate.
        internal static long RepairScratches(MediaInfo media, ConversionSettings settings, string path, bool show,
            CancellationToken token, Action<double> progress, out long firstTimestamp)
        {
            // Returns the sum of Repair's results over all frames and reports the first frame's
            // microsecond timestamp through firstTimestamp.
            firstTimestamp = 0;
            string ffmpeg = Path.Combine(Tools.Root, "ffmpeg.exe");
            var size = new Size(media.Width, media.Height);
            // Frames stay at the source size; only HDR sources get a scaling filter, to that same
            // size, ahead of the BGRA conversion.
            List<string> decode = DecodeArguments(media, settings, null, media.Hdr ? Converter.Scale(media, size, true) : null);
            // Lossless FFV1 with passthrough keeps every frame and its timestamp.
            List<string> encode = VideoEffects.Ffmpeg("error");
            encode.AddRange(new[]
            {
                "-copyts", "-f", "matroska", "-i", "pipe:0", "-map", "0:v:0", "-fps_mode", "passthrough",
                "-enc_time_base", "filter", "-c:v", "ffv1", "-threads", "4", "-pix_fmt", "bgra", "-f", "nut", path
            });
            Action<string> log = null;
            using (var timestamps = new BlockingCollection<long>())
            {
                log = line => ReadTimestamp(line, timestamps);
                using (var decoder = new PipeProcess(ffmpeg, decode, false, true, token, log))
                using (var encoder = new PipeProcess(ffmpeg, encode, true, false, token))
                {
                    var analysis = new FilmScratches(size.Width, size.Height);
                    // A timecode scale of 1000 matches the decoder's microsecond timestamps, so
                    // they are written unchanged.
                    var output = new BgraMatroska(encoder.Input, size, media.FrameRate > 0 ? media.FrameRate : 30, 1000);
                    byte[] pixels = new byte[checked(size.Width * size.Height * 4)];
                    // The three buffers rotate through previous, current and free, so at most
                    // three frames are ever allocated.
                    FilmScratches.Frame previous = null, current = null;
                    FilmScratches.Frame free = analysis.NewFrame();
                    long repaired = 0;
                    try
                    {
                        // Each frame is repaired once the frame after it has been analysed.
                        while (ReadFrame(decoder.Output, free.Pixels))
                        {
                            token.ThrowIfCancellationRequested();
                            // Negative decoder timestamps are clamped to zero.
                            free.Time = Math.Max(0, NextTimestamp(timestamps, token));
                            analysis.Analyze(free, token);
                            if (current != null)
                            {
                                // With frames A, B, C: reading A only records firstTimestamp;
                                // reading B repairs and writes A with no previous frame; reading C
                                // repairs B using A and C and hands A's buffer to free.
                                repaired += analysis.Repair(previous, current, free, pixels, show, token);
                                output.WriteFrame(current.Time, pixels);
                                progress(current.Time / 1000000.0);
                            }
                            else firstTimestamp = free.Time;
                            // The oldest frame is reused rather than allocating a new one.
                            FilmScratches.Frame recycle = previous;
                            previous = current;
                            current = free;
                            free = recycle ?? analysis.NewFrame();
                        }
                        decoder.CheckExit("Decoding video for scratch removal failed.");
                        if (current == null) throw new IOException("No video frames are inside the retained range.");
                        // The last frame has no following frame to compare against, so its pixels
                        // are written as decoded.
                        output.WriteFrame(current.Time, current.Pixels);
                        encoder.Input.Close();
                        encoder.CheckExit("Saving the scratch removal pass failed.");
                        return repaired;
                    }
                    catch (IOException ex)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new ToolException(ex.Message, decoder.Error + Environment.NewLine + encoder.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Formats command-line numbers without culture-specific digits or separators.
        /// </summary>
        private static string Invariant(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes a minimal Matroska stream straight into the encoder's stdin. A fixed header, an
        /// unknown-size segment and the track description come first, then one self-sized element
        /// per frame holding its timestamp and raw pixels, so nothing is ever seeked or patched.
        /// </summary>
        private sealed class BgraMatroska
        {
            private readonly Stream stream;

            public BgraMatroska(Stream stream, Size size, double frameRate, int timecodeScale = 1000000)
            {
                this.stream = stream;
                byte[] header = Element(0x1A45DFA3, UInt(0x4286, 1), UInt(0x42F7, 1), UInt(0x42F2, 4),
                    UInt(0x42F3, 8), Text(0x4282, "matroska"), UInt(0x4287, 4), UInt(0x4285, 2));
                Write(header);
                // An unknown-size Segment lets the stream be written live.
                Write(new byte[] { 0x18, 0x53, 0x80, 0x67, 0xFF });
                Write(Element(0x1549A966, UInt(0x2AD7B1, timecodeScale),
                    Text(0x4D80, "DorveFen"), Text(0x5741, "DorveFen")));
                byte[] bitmap;
                using (var data = new MemoryStream())
                using (var writer = new BinaryWriter(data))
                {
                    // A 40-byte bitmap info header: width, a negative height that marks rows as
                    // stored top to bottom, one plane, 32 bits per pixel, and 24 zero bytes for
                    // the remaining fields.
                    writer.Write(40); writer.Write(size.Width); writer.Write(-size.Height); writer.Write((short)1);
                    writer.Write((short)32); writer.Write(new byte[24]); bitmap = data.ToArray();
                }
                // Declares a single video track whose default duration is 1e9 divided by the frame
                // rate and rounded, e.g. 30 fps gives 33,333,333, with the pixel size and the
                // bitmap header as private data.
                Write(Element(0x1654AE6B, Element(0xAE, UInt(0xD7, 1), UInt(0x73C5, 1), UInt(0x83, 1),
                    UInt(0x23E383, (long)Math.Round(1000000000.0 / frameRate)), Text(0x86, "V_MS/VFW/FOURCC"),
                    Element(0xE0, UInt(0xB0, size.Width), UInt(0xBA, size.Height)), Element(0x63A2, bitmap))));
            }

            /// <summary>
            /// Each frame's outer size adds up the timestamp element, the block's own header, its
            /// four fixed prefix bytes and the pixels, so every pixels array must have the same
            /// length as the frame size given to the constructor.
            /// </summary>
            public void WriteFrame(long timestamp, byte[] pixels)
            {
                byte[] time = UInt(0xE7, timestamp), payload = Header(0xA3, pixels.Length + 4);
                Write(Header(0x1F43B675, time.Length + payload.Length + 4 + pixels.Length));
                Write(time); Write(payload);
                Write(new byte[] { 0x81, 0, 0, 0x80 });
                Write(pixels);
            }

            private void Write(byte[] data) { stream.Write(data, 0, data.Length); }
            private static byte[] UInt(int id, long value) { return Element(id, BigEndian(value)); }
            private static byte[] Text(int id, string value) { return Element(id, Encoding.ASCII.GetBytes(value)); }
            private static byte[] Element(int id, params byte[][] data)
            {
                // An element is its header followed by the concatenated bodies of its parts, which
                // is how nested elements are built.
                return Header(id, data.Sum(part => part.Length)).Concat(data.SelectMany(part => part)).ToArray();
            }
            /// <summary>
            /// Encodes the ID and then the size as a variable-length number whose leading marker
            /// bit grows by seven bits until the size fits. For example, 100 gives 128 + 100, one
            /// byte 0xE4, and 200 needs the next width, 16384 + 200, two bytes 0x40 0xC8.
            /// </summary>
            private static byte[] Header(int id, int size)
            {
                long bit = 1 << 7;
                while (size >= bit - 1) bit <<= 7;
                return BigEndian(id).Concat(BigEndian(bit + size)).ToArray();
            }
            /// <summary>
            /// Emits the fewest bytes for a non-negative value, most significant first; zero still
            /// gives one byte, and 0x4286 gives 0x42 0x86.
            /// </summary>
            private static byte[] BigEndian(long value)
            {
                var bytes = new List<byte>();
                do { bytes.Add((byte)value); value >>= 8; } while (value > 0);
                bytes.Reverse();
                return bytes.ToArray();
            }
        }
    }
}
