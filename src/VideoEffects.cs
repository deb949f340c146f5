/*
 * Rules and shared FFmpeg arguments for the video effects: AI upscaling, smoothing to a higher
 * frame rate and film restoration.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace Velmevan.Media
{
    internal static class VideoEffects
    {
        public static bool Active(ConversionSettings settings) { return settings.VideoAI != VideoAI.Off || settings.SmoothFps > 0 || settings.Restoration.Active; }
        public static bool Compatible(MediaInfo media, ConversionSettings settings) { return media.HasVideo && settings.VideoOutput; }
        /// <summary>
        /// Empty when the mode can run. The AI works on the cropped frame, so a 1920×1080 source
        /// with Upscale 4× would make 7680 × 4320 and is refused.
        /// </summary>
        public static string AiIssue(MediaInfo media, VideoAI mode, FilmRestoration restoration)
        {
            if (mode == VideoAI.Off) return "";
            if (!media.HasVideo) return "Video AI needs a video source.";
            Size crop = restoration.CropFor(media).Size;
            long width = (long)crop.Width * (int)mode, height = (long)crop.Height * (int)mode;
            if (WithinLimits(width, height)) return "";
            return (mode == VideoAI.Enhance ? "Enhance" : "Upscale " + (int)mode + "×") + " would make " + width + " × " + height +
                ". Output exceeds 3,840 pixels on the longest edge or 8.3 megapixels.";
        }
        /// <summary>
        /// Empty when smoothing to rate can run: the source must be slower than the rate (59.94 fps
        /// may go to 60) and the retained range must hold at least two frames. A null count means
        /// the frames are still being counted.
        /// </summary>
        public static string SmoothingIssue(MediaInfo media, int rate, int? retained)
        {
            if (rate == 0) return "";
            if (!media.HasVideo || media.FrameRate <= 0) return "Smoothing needs a video with a known frame rate.";
            if (media.FrameRate >= rate) return "Smoothing to " + rate + " fps needs a video below " + rate + " fps; this one plays at " + media.FrameRate.ToString("0.##") + " fps.";
            if (retained == null) return "Counting the retained video frames…";
            if (retained < 2) return "Smoothing needs at least two video frames in the retained range.";
            return "";
        }
        /// <summary>
        /// Counts video packets whose times fall in [Start, Start + duration) from the media start,
        /// the frames a conversion keeps. Packets are read without decoding, so this is fast.
        /// </summary>
        public static int CountRetainedFrames(MediaInfo media, ConversionSettings settings, CancellationToken token)
        {
            double start = settings.Start, end = settings.Start + settings.Duration(media);
            // Packets come in decoding order, so frames shown before the end may be read after
            // it; the reading goes on for a second and 16 frames more.
            double margin = 1 + 16 * media.FrameDuration;
            int frames = 0;
            Tools.Run("ffprobe", new[] {
                "-v", "error", "-protocol_whitelist", "file,pipe", "-select_streams", media.VideoIndex.ToString(CultureInfo.InvariantCulture),
                "-read_intervals", Tools.Number(start + media.StartTime) + "%" + Tools.Number(end + margin + media.StartTime),
                "-show_entries", "packet=pts_time", "-of", "csv=p=0", media.Path
            }, token, line => {
                double time;
                // Keyframe seeking starts before the range, so earlier packets are skipped here.
                if (double.TryParse(line.Trim().TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out time) &&
                    time - media.StartTime >= start - 0.0000005 && time - media.StartTime < end - 0.0000005) frames++;
            });
            return frames;
        }
        /// <summary>
        /// The output size and frame rate, e.g. "3840 × 2160 · 59.94 → 60 fps" when smoothing.
        /// </summary>
        public static string Summary(MediaInfo media, ConversionSettings settings)
        {
            Size size = Converter.OutputSize(media, settings);
            return size.Width + " × " + size.Height + (media.FrameRate > 0 ? " · " + media.FrameRate.ToString("0.##") +
                (settings.SmoothFps > 0 ? " → " + settings.SmoothFps : "") + " fps" : "");
        }
        /// <summary>
        /// A new list each time, so callers may add their own arguments.
        /// </summary>
        public static List<string> Ffmpeg(string logLevel) { return new List<string> { "-hide_banner", "-loglevel", logLevel, "-nostdin", "-y" }; }
        /// <summary>
        /// Reads only the retained range, so output times start near zero.
        /// </summary>
        public static void ClipInput(List<string> args, MediaInfo media, ConversionSettings settings)
        {
            args.AddRange(new[] { "-protocol_whitelist", "file,pipe", "-ss", Tools.Number(settings.Start), "-t", Tools.Number(settings.Duration(media)), "-i", media.Path });
        }
        /// <summary>
        /// At most 3840 pixels on the longest edge and 3840 × 2160 pixels in all.
        /// </summary>
        public static bool WithinLimits(long width, long height) { return width > 0 && height > 0 && Math.Max(width, height) <= 3840 && width * height <= 3840L * 2160; }
    }
}
