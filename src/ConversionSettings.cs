/*
 * One job's conversion choices. Copy gives an independent copy; Validate throws a message for the
 * user when these choices cannot convert the given media.
 */
using System;
using System.Linq;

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

        public bool VideoOutput { get { return Format == "MP4" || Format == "MKV" || Format == "MOV" || Format == "WebM"; } }
        public bool CanTarget { get { return Format == "MP4" || Format == "MKV" || Format == "MOV"; } }
        public bool Lossless { get { return Format == "WAV" || Format == "FLAC"; } }
        /// <summary>
        /// AAC bitrate by quality, or Opus for WebM, which needs less for the same quality.
        /// </summary>
        public int AudioKbps { get { return (Format == "WebM" ? new[] { 96, 128, 192 } : new[] { 128, 192, 256 })[Quality]; } }
        /// <summary>
        /// One frame for video, 50 ms for audio.
        /// </summary>
        public static double MinimumDuration(MediaInfo media) { return media.HasVideo ? media.FrameDuration : 0.05; }
        /// <summary>
        /// An End of zero or less means the end of the media.
        /// </summary>
        public double Duration(MediaInfo media) { return (End > 0 ? End : media.Duration) - Start; }
        /// <summary>
        /// A blank destination means the folder of the source. The folder is neither checked nor
        /// created here, and an invalid path throws.
        /// </summary>
        public string OutputFolder(MediaInfo media) { return Destination.Trim().Length == 0 ? System.IO.Path.GetDirectoryName(media.Path) : System.IO.Path.GetFullPath(Destination.Trim()); }
        /// <summary>
        /// Runs on every edit, so it reads nothing from disk. The main window marks a field by the
        /// words of the message: "target" marks the size, "format" the format, "audio track" the
        /// track, and any other message the folder.
        /// </summary>
        public void Validate(MediaInfo media)
        {
            if (Array.IndexOf(Formats, Format) < 0) throw new ArgumentException("Choose an output format.");
            if ((VideoOutput || Format == "GIF") && !media.HasVideo) throw new ArgumentException("This file has no video. Choose an audio format.");
            bool audioOutput = !VideoOutput && Format != "GIF";
            if (audioOutput && media.Audio.Count == 0) throw new ArgumentException("This file has no audio. Choose a video format.");
            if (audioOutput && Mute) throw new ArgumentException("Choose an audio track to export.");
            if (Format != "GIF" && !Mute && media.Audio.Count > 0 && !media.Audio.Any(track => track.Index == AudioIndex)) throw new ArgumentException("Choose an audio track from this file.");
            double duration = Duration(media);
            if (Start < 0 || Start >= media.Duration || End > media.Duration + 0.01 || duration < MinimumDuration(media)) throw new ArgumentException("Start must be before end, within the source duration.");
            if (TargetMB > 0)
            {
                if (!CanTarget) throw new ArgumentException("A target size needs MP4, MKV or MOV.");
                if (VideoKbps(media) < 32) throw new ArgumentException("The target size is too small for this length. Choose a larger size.");
            }
            try { OutputFolder(media); }
            catch (Exception) { throw new ArgumentException("Choose a valid output folder."); }
        }
        /// <summary>
        /// The video bitrate that a target size leaves after the audio: 8 MB over 60 seconds with
        /// 192 kbps audio gives 8 × 1024 × 1024 × 8 / 60 / 1000 − 192 ≈ 926 kbps.
        /// </summary>
        internal double VideoKbps(MediaInfo media) { return TargetMB * 1024 * 1024 * 8 / Duration(media) / 1000 - (Mute || media.Audio.Count == 0 ? 0 : AudioKbps); }
        public ConversionSettings Copy() { return (ConversionSettings)MemberwiseClone(); }
    }
}
