/*
 * MediaClip is a snapshot of one queued job for Split, Join and the disc projects; ClipPart is one
 * range of a clip, in seconds from the start of its media.
 */
using System.IO;

namespace Velmevan.Media
{
    internal sealed class MediaClip
    {
        public readonly MediaInfo Media;
        public readonly ConversionSettings Settings;
        public MediaClip(Job job) { Media = job.Media; Settings = job.Settings.Copy(); }
        /// <summary>
        /// Shown in list boxes as the file name and the retained duration.
        /// </summary>
        public override string ToString()
        {
            return Path.GetFileName(Media.Path) + "  ·  " + MediaInfo.Time(Settings.Duration(Media)).Substring(0, 8);
        }
    }

    internal sealed class ClipPart
    {
        public double Start, End;
        public double Duration { get { return End - Start; } }
    }
}
