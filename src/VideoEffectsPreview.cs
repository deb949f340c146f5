/*
 * Renders a short processed sample at the playhead and plays it, so the user can check the
 * effects before converting.
 */
using System;
using System.Windows.Forms;

namespace Velmevan.Media
{
    internal sealed class VideoEffectsPreview : Form
    {
        public bool HasPlayed { get; private set; }
        public VideoEffectsPreview(MediaInfo media, ConversionSettings settings, double position, bool restorationOnly) { throw new NotImplementedException(); }
    }
}
