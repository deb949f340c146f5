/*
 * Rules and shared FFmpeg arguments for the video effects: AI upscaling, smoothing to a higher
 * frame rate and film restoration.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Velmevan.Media
{
    internal static class VideoEffects
    {
        public static bool Active(ConversionSettings settings) { throw new NotImplementedException(); }
        public static bool Compatible(MediaInfo media, ConversionSettings settings) { throw new NotImplementedException(); }
        public static string AiIssue(MediaInfo media, VideoAI mode, FilmRestoration restoration) { throw new NotImplementedException(); }
        public static string SmoothingIssue(MediaInfo media, int rate, int? retained) { throw new NotImplementedException(); }
        public static int CountRetainedFrames(MediaInfo media, ConversionSettings settings, CancellationToken token) { throw new NotImplementedException(); }
        public static string Summary(MediaInfo media, ConversionSettings settings) { throw new NotImplementedException(); }
        public static List<string> Ffmpeg(string logLevel) { throw new NotImplementedException(); }
        public static void ClipInput(List<string> args, MediaInfo media, ConversionSettings settings) { throw new NotImplementedException(); }
        public static bool WithinLimits(long width, long height) { throw new NotImplementedException(); }
    }
}
