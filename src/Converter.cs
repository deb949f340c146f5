/*
 * Encodes queued jobs with FFmpeg: Convert runs one whole job, Encode is the plain encode that
 * Split uses, Preview renders one frame, and Scale builds the scaling filter chain. Convert writes
 * into a hidden file in the output folder and publishes it under a free name only when it is
 * complete. With video effects, Process runs them one after another in a work folder: scratch
 * repair, the jitter analysis, AI, and then the final encode, which adds film restoration,
 * scaling and smoothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Velmevan.Media
{
    internal static class Converter
    {
        /// <summary>
        /// Tone mapping of PQ and HLG sources to BT.709, as for DVD-Video.
        /// </summary>
        private const string ToneMap = "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p";

        public static string Convert(MediaInfo media, ConversionSettings settings, CancellationToken token, Action<double> progress, Action<string> stage)
        {
            settings.Validate(media);
            string folder = settings.OutputFolder(media), extension = "." + settings.Format.ToLowerInvariant();
            Directory.CreateDirectory(folder);
            // The dot-prefixed GUID name keeps the unfinished file apart from published ones.
            string temporary = Path.Combine(folder, ".velmevan-convert-" + Guid.NewGuid().ToString("N") + extension), passLog = temporary + "-pass";
            try
            {
                if (VideoEffects.Compatible(media, settings) && VideoEffects.Active(settings))
                    using (var work = new PhotoWorkspace(folder)) Process(media, settings, temporary, passLog, work.Folder, token, progress, stage);
                else Encode(media, settings, temporary, passLog, token, progress);
                token.ThrowIfCancellationRequested();
                string output = MediaEditing.Publish(temporary, folder, Path.GetFileNameWithoutExtension(media.Path), extension);
                progress(1);
                return output;
            }
            finally
            {
                foreach (string log in Directory.GetFiles(folder, Path.GetFileName(passLog) + "*")) File.Delete(log);
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Applies no video effects, crop included. GIF takes two runs: the palette, named passLog
        /// plus "-palette.png", fills the first 40% of the progress and the animation the rest.
        /// </summary>
        public static void Encode(MediaInfo media, ConversionSettings settings, string output, string passLog, CancellationToken token, Action<double> progress)
        {
            settings = settings.Copy();
            settings.Restoration = new FilmRestoration();
            if (settings.Format != "GIF")
            {
                Write(media, settings, null, 0, settings.VideoOutput ? Scale(media, settings, false) : null, output, passLog, null, token, progress);
                return;
            }
            string palette = passLog + "-palette.png", filter = "fps=" + settings.GifFps + "," +
                Scale(media, Photos.Fit(new Size(media.Width, media.Height), new Size(settings.GifWidth, media.Height), false), false);
            double duration = settings.Duration(media);
            List<string> args = VideoEffects.Ffmpeg("error");
            VideoEffects.ClipInput(args, media, settings);
            // The palette comes only at the end, so the frames also go to a null output, whose
            // times give the progress.
            args.AddRange(new[] { "-filter_complex", "[0:" + media.VideoIndex + "]" + filter + ",split[frames][colors];[colors]palettegen[palette]",
                "-progress", "pipe:1", "-nostats", "-map", "[palette]", "-update", "1", palette, "-map", "[frames]", "-f", "null", "NUL" });
            Tools.Run("ffmpeg", args, token, line => MediaEditing.Report(line, duration, v => progress(v * .4)));
            args = VideoEffects.Ffmpeg("error");
            VideoEffects.ClipInput(args, media, settings);
            args.AddRange(new[] { "-i", palette, "-filter_complex", "[0:" + media.VideoIndex + "]" + filter + "[frames];[frames][1:v]paletteuse",
                "-an", "-sn", "-dn", "-progress", "pipe:1", "-nostats", output });
            Tools.Run("ffmpeg", args, token, line => MediaEditing.Report(line, duration, v => progress(.4 + v * .6)));
        }

        /// <summary>
        /// Runs the effects and the final encode into output, using work for the intermediate
        /// files: scratch.nut, film.trf, which every later filter reads by relative name, and
        /// ai.mkv. Each step takes an equal share of the progress.
        /// </summary>
        internal static void Process(MediaInfo media, ConversionSettings settings, string output, string passLog, string work, CancellationToken token, Action<double> progress, Action<string> stage)
        {
            FilmRestoration restoration = settings.Restoration;
            bool jitter = restoration.Jitter && media.Width >= 64 && media.Height >= 64, ai = settings.VideoAI != VideoAI.Off;
            // The window prepares the AI files before converting; nothing is downloaded here.
            if (ai && !PhotoDependencies.AiReady) throw new IOException("Video AI is not set up. Convert again to download the AI files.");
            int steps = 1 + (restoration.Scratches ? 1 : 0) + (jitter ? 1 : 0) + (ai ? 1 : 0), step = 0;
            double duration = settings.Duration(media);
            Func<int, Action<double>> part = index => v => progress((index + Math.Max(0, Math.Min(1, v))) / steps);
            string video = null;
            long first = 0;
            if (restoration.Scratches)
            {
                stage("Removing scratches");
                video = Path.Combine(work, "scratch.nut");
                Action<double> report = part(step++);
                VideoFramePipe.RepairScratches(media, settings, video, false, token, seconds => report(seconds / duration), out first);
            }
            if (jitter)
            {
                stage("Stabilizing");
                FilmRestoration.AnalyzeJitter(media, settings, video, work, token);
                progress(++step / (double)steps);
            }
            if (ai)
            {
                // The AI applies the restoration filters itself and writes the cropped frame times
                // the factor.
                Rectangle crop = restoration.CropFor(media);
                string upscaled = Path.Combine(work, "ai.mkv");
                Action<double> report = part(step++);
                VideoFramePipe.Render(media, settings, new Size(crop.Width * (int)settings.VideoAI, crop.Height * (int)settings.VideoAI), upscaled, token,
                    seconds => report(seconds / duration), status => stage("Video AI · " + status), false, video, work);
                video = upscaled;
            }
            stage(settings.SmoothFps > 0 ? "Smoothing to " + settings.SmoothFps + " fps" : "");
            // HDR is tone-mapped once: by the scratch pass or the AI when they ran, else here.
            List<string> filters = new List<string>();
            if (!ai && restoration.Active) filters.Add(restoration.Filters(media, video == null));
            filters.Add(!ai && !restoration.Active ? Scale(media, settings, false) : Resize(OutputSize(media, settings)));
            if (settings.SmoothFps > 0) filters.Add("minterpolate=fps=" + settings.SmoothFps + ":mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1");
            filters.RemoveAll(string.IsNullOrEmpty);
            // The processed frames start at zero, so they are delayed by the first frame's time to
            // stay in step with the sound.
            Write(media, settings, video, first / 1000000.0, string.Join(",", filters), output, passLog, work, token, part(step));
        }

        /// <summary>
        /// One encode of the retained range into output; a target size takes two runs, each half
        /// the progress. A video other than the source, with its start moved by offset seconds,
        /// replaces the source's picture; the sound always comes from the source.
        /// </summary>
        private static void Write(MediaInfo media, ConversionSettings settings, string video, double offset, string filter, string output, string passLog, string folder, CancellationToken token, Action<double> progress)
        {
            bool audio = !settings.Mute && media.Audio.Count > 0, webm = settings.Format == "WebM";
            int passes = settings.VideoOutput && settings.TargetMB > 0 ? 2 : 1;
            double duration = settings.Duration(media);
            for (int pass = 1; pass <= passes; pass++)
            {
                int done = pass - 1;
                List<string> args = VideoEffects.Ffmpeg("error");
                VideoEffects.ClipInput(args, media, settings);
                if (video != null) args.AddRange(new[] { "-itsoffset", Tools.Number(offset), "-i", video });
                args.AddRange(new[] { "-sn", "-dn" });
                if (settings.VideoOutput)
                {
                    args.AddRange(new[] { "-map", video == null ? "0:" + media.VideoIndex : "1:v:0", "-vf", filter, "-c:v", webm ? "libvpx-vp9" : "libx264", "-pix_fmt", "yuv420p" });
                    // Quality 0 to 2 picks the CRF, as for joins; a target size sets the bitrate.
                    if (webm) args.AddRange(new[] { "-b:v", "0", "-crf", new[] { "38", "32", "24" }[settings.Quality], "-deadline", "good", "-cpu-used", "3" });
                    else if (passes == 2) args.AddRange(new[] { "-preset", "medium", "-b:v", Tools.Number(Math.Round(settings.VideoKbps(media))) + "k", "-fps_mode", "vfr", "-pass", pass.ToString(), "-passlogfile", passLog });
                    else args.AddRange(new[] { "-preset", "medium", "-crf", new[] { "28", "23", "18" }[settings.Quality] });
                }
                else args.Add("-vn");
                if (audio && pass == passes)
                {
                    string codec = settings.Format == "MP3" ? "libmp3lame" : settings.Format == "WAV" ? "pcm_s16le" : settings.Format == "FLAC" ? "flac" : settings.Format == "Ogg" ? "libvorbis" : webm ? "libopus" : "aac";
                    args.AddRange(new[] { "-map", "0:" + settings.AudioIndex, "-c:a", codec });
                    if (settings.Format == "Ogg") args.AddRange(new[] { "-q:a", new[] { "3", "5", "7" }[settings.Quality] });
                    else if (!settings.Lossless) args.AddRange(new[] { "-b:a", (settings.Format == "MP3" ? new[] { 128, 192, 320 }[settings.Quality] : settings.AudioKbps) + "k" });
                }
                else args.Add("-an");
                if (settings.Format == "MP4" || settings.Format == "MOV" || settings.Format == "M4A") args.AddRange(new[] { "-movflags", "+faststart" });
                args.AddRange(new[] { "-progress", "pipe:1", "-nostats" });
                // The first of two passes only writes the pass log.
                if (pass < passes) args.AddRange(new[] { "-f", "null", "NUL" });
                else args.Add(output);
                Tools.Run("ffmpeg", args, token, line => MediaEditing.Report(line, duration, v => progress((done + v) / passes)), 0, null, folder);
            }
        }

        /// <summary>
        /// Renders the frame that starts at time, seconds from the media start, as PNG bytes that
        /// fit 1280×720. Times are rounded to microseconds, so the seek starts half a millisecond
        /// early and keeps the first frame from there; without exact, the nearest keyframe
        /// before the time is shown.
        /// </summary>
        public static byte[] Preview(MediaInfo media, double time, CancellationToken token, bool exact)
        {
            using (var work = new PhotoWorkspace())
            {
                string path = work.File("frame.png");
                List<string> args = VideoEffects.Ffmpeg("error");
                args.AddRange(new[] { "-protocol_whitelist", "file,pipe" });
                if (!exact) args.Add("-noaccurate_seek");
                args.AddRange(new[] { "-ss", Tools.Number(Math.Max(0, time - 0.0005)), "-i", media.Path, "-map", "0:" + media.VideoIndex,
                    "-vf", Scale(media, Photos.Fit(new Size(media.Width, media.Height), new Size(1280, 720), false), false), "-frames:v", "1", "-update", "1", "-c:v", "png", path });
                Tools.Run("ffmpeg", args, token);
                return File.ReadAllBytes(path);
            }
        }

        /// <summary>
        /// Fits the cropped frame into the chosen resolution without enlarging it (see Fitted). The
        /// filter ends in "scale=W:H,setsar=1", which joins read back.
        /// </summary>
        public static string Scale(MediaInfo media, ConversionSettings settings, bool rgb) { return Scale(media, Fitted(media, settings), rgb); }

        /// <summary>
        /// Scales to exactly size after tone mapping HDR; with rgb the tone mapping ends in
        /// full-range RGB for frames taken as BGRA.
        /// </summary>
        public static string Scale(MediaInfo media, Size size, bool rgb)
        {
            return (media.Hdr ? (rgb ? ToneMap.Replace("m=bt709:r=tv,format=yuv420p", "m=gbr:r=full,format=gbrp") : ToneMap) + "," : "") + Resize(size);
        }

        private static string Resize(Size size) { return "scale=" + size.Width + ":" + size.Height + ",setsar=1"; }

        /// <summary>
        /// The cropped frame fitted into the chosen resolution, never enlarged, with even sides as
        /// the encoders need. The presets (1080p, 720p, 480p) turn for portrait video, so 1080p
        /// keeps a 1080×1920 phone video as it is.
        /// </summary>
        private static Size Fitted(MediaInfo media, ConversionSettings settings)
        {
            Size source = settings.Restoration.CropFor(media).Size;
            Size box = settings.Resolution == "1080p" ? new Size(1920, 1080) : settings.Resolution == "720p" ? new Size(1280, 720) :
                settings.Resolution == "480p" ? new Size(854, 480) : settings.Resolution == "Custom" ? new Size(settings.Width, settings.Height) : source;
            if (settings.Resolution.EndsWith("p", StringComparison.Ordinal) && source.Height > source.Width) box = new Size(box.Height, box.Width);
            Size size = Photos.Fit(source, box, false);
            return new Size(Math.Max(2, size.Width & ~1), Math.Max(2, size.Height & ~1));
        }

        /// <summary>
        /// The size of the converted video: the cropped frame times the AI factor, else Fitted.
        /// </summary>
        internal static Size OutputSize(MediaInfo media, ConversionSettings settings)
        {
            Size crop = settings.Restoration.CropFor(media).Size;
            int factor = (int)settings.VideoAI;
            return factor == 0 ? Fitted(media, settings) : new Size(Math.Max(2, crop.Width * factor & ~1), Math.Max(2, crop.Height * factor & ~1));
        }
    }
}
