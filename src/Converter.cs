/*
 * Encodes queued jobs with FFmpeg: Convert runs one whole job, Encode is the plain encode that
 * Split uses, Preview renders one frame, and Scale builds the scaling filter chain.
 */
using System;
using System.Drawing;
using System.Threading;

namespace Velmevan.Media
{
    internal static class Converter
    {
        public static string Convert(MediaInfo media, ConversionSettings settings, CancellationToken token, Action<double> progress, Action<string> stage) { throw new NotImplementedException(); }
        public static void Encode(MediaInfo media, ConversionSettings settings, string output, string passLog, CancellationToken token, Action<double> progress) { throw new NotImplementedException(); }
        public static byte[] Preview(MediaInfo media, double time, CancellationToken token, bool exact) { throw new NotImplementedException(); }
        public static string Scale(MediaInfo media, ConversionSettings settings, bool rgb) { throw new NotImplementedException(); }
        public static string Scale(MediaInfo media, Size size, bool rgb) { throw new NotImplementedException(); }
    }
}
