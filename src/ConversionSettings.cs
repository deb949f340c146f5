/*
 * One job's conversion choices. Copy gives an independent copy; Validate throws a message for the
 * user when these choices cannot convert the given media.
 */
using System;

namespace Velmevan.Media
{
    internal sealed class ConversionSettings
    {
        public static readonly string[] Formats = { "MP4", "MKV", "MOV", "WebM", "GIF", "MP3", "M4A", "Ogg", "WAV", "FLAC" };
        public static readonly string[] AudioFormats = { "MP3", "M4A", "Ogg", "WAV", "FLAC" };

        public string Format = "MP4", Destination = "", Resolution = "Original";
        public int Quality = 1, Width = 1280, Height = 720, GifWidth = 480, GifFps = 12, AudioIndex = -1, SmoothFps;
        public double TargetMB, Start, End;
        public bool Mute;
        public VideoAI VideoAI = VideoAI.Off;
        public PhotoEnhanceStrength EnhanceStrength = PhotoEnhanceStrength.Gentle;
        public FilmRestoration Restoration;

        public bool VideoOutput { get { throw new NotImplementedException(); } }
        public bool CanTarget { get { throw new NotImplementedException(); } }
        public bool Lossless { get { throw new NotImplementedException(); } }
        public int AudioKbps { get { throw new NotImplementedException(); } }
        public static double MinimumDuration(MediaInfo media) { throw new NotImplementedException(); }
        public double Duration(MediaInfo media) { throw new NotImplementedException(); }
        public string OutputFolder(MediaInfo media) { throw new NotImplementedException(); }
        public void Validate(MediaInfo media) { throw new NotImplementedException(); }
        public ConversionSettings Copy() { return (ConversionSettings)MemberwiseClone(); }
    }
}
