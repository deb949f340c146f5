/*
 * Holds a photo's edit settings and turns them into an FFmpeg filter chain, along with per-photo
 * overrides and export settings. Photo.Effective starts from a copy of the shared default
 * PhotoEdits and replaces each adjustment whose HasOverride flag is set, and the filter when
 * HasFilterOverride is set. PhotoEdits.Filters then builds the chain: it converts to RGBA, adds
 * the film filter, a lookup curve for exposure, contrast and highlight softening, a saturation
 * matrix and sharpening, and always ends by converting back to RGBA. PhotoExport maps the export
 * choices to a format, a destination folder and output dimensions.
 */
using System;
using System.Drawing;
using System.Linq;
namespace Velmevan.Media
{
    sealed class PhotoEdits
    {
        /// <summary>
        /// Indexes 0 to 5 of the indexer match these six adjustments, and Photo.HasOverride has one
        /// flag per index.
        /// </summary>
        public const int AdjustmentCount = 6;
        public const int ColorizeField = 5;
        public decimal Exposure;
        public decimal Contrast;
        public decimal HighlightSoftening;
        public decimal Saturation;
        public decimal Sharpening;
        public decimal Colorize;
        public PhotoFilter Filter;
        /// <summary>
        /// True only when every adjustment is zero and no filter is chosen.
        /// </summary>
        public bool IsNeutral
        {
            get
            {
                return Exposure == 0 && Contrast == 0 && HighlightSoftening == 0 && Saturation == 0 && Sharpening == 0
                    && Colorize == 0 && Filter.Kind == PhotoFilterKind.None;
            }
        }
        public PhotoEdits Copy() { return (PhotoEdits)MemberwiseClone(); }

        public decimal this[int field]
        {
            get
            {
                switch (field)
                {
                    case 0: return Exposure;
                    case 1: return Contrast;
                    case 2: return HighlightSoftening;
                    case 3: return Saturation;
                    case 4: return Sharpening;
                    case 5: return Colorize;
                }
                throw new ArgumentOutOfRangeException("field");
            }
            set
            {
                switch (field)
                {
                    case 0: Exposure = value; break;
                    case 1: Contrast = value; break;
                    case 2: HighlightSoftening = value; break;
                    case 3: Saturation = value; break;
                    case 4: Sharpening = value; break;
                    case 5: Colorize = value; break;
                    default: throw new ArgumentOutOfRangeException("field");
                }
            }
        }

        public string Filters(Photo photo)
        {
            // Exposure is in stops: 1 doubles each value and -1 halves it.
            var exposureMultiplier = Math.Pow(2, (double)Exposure);
            var contrastMultiplier = 1 + (double)Contrast / 100;
            var saturation = 1 + (double)Saturation / 100;
            var filters = new System.Collections.Generic.List<string> { "format=rgba" };
            var filmFilter = Filter.Filters(photo);
            if (filmFilter != null) filters.Add(filmFilter);
            if (Exposure != 0 || Contrast != 0 || HighlightSoftening != 0)
            {
                // Per channel value from 0 to 255, the curve scales by exposure and then stretches
                // around 127.5 by contrast. With Exposure 0 and Contrast 50, a value of 100
                // becomes (100 - 127.5) * 1.5 + 127.5 = 86.25.
                var curve = "(val*" + Tools.Number(exposureMultiplier) + "-127.5)*" + Tools.Number(contrastMultiplier) + "+127.5";
                if (HighlightSoftening != 0)
                {
                    // The backslash escapes the comma so the filter graph parser keeps it inside
                    // the expression.
                    string excess = "max(" + curve + "-200\\,0)";
                    // Values at or below 200 are untouched; above that, h/100 * t*t/(t+55) is
                    // subtracted. With HighlightSoftening 100, an output of 255 has t = 55 and
                    // drops by 55 * 55 / 110 = 27.5, to 227.5.
                    curve += "-" + Tools.Number((double)HighlightSoftening / 100) + "*" + excess + "*" + excess + "/(" + excess + "+55)";
                }
                filters.Add("lutrgb=r=" + curve + ":g=" + curve + ":b=" + curve);
            }
            if (Saturation != 0)
            {
                // Each row mixes the channel with Rec. 709 luma weights. Saturation 0 gives the
                // identity matrix, and -100 makes every row equal to the luma weights, which gives
                // greyscale.
                var sr = 0.2126 * (1 - saturation);
                var sg = 0.7152 * (1 - saturation);
                var sb = 0.0722 * (1 - saturation);
                filters.Add("colorchannelmixer=" + string.Join(":", new double[] { sr + saturation, sg, sb, 0, sr, sg + saturation, sb, 0, sr, sg, sb + saturation }
                    .Select(Tools.Number)));
            }
            // Converting to yuva444p first lets unsharp sharpen luma only, with aa=0 so alpha is
            // left as is.
            if (Sharpening != 0) filters.Add("format=yuva444p,unsharp=la=" + Tools.Number((double)Sharpening / 100) + ":aa=0");
            // The chain always ends in RGBA, drops frame side data and sets square pixels, even
            // when no edit is active.
            return string.Join(",", filters) + ",format=rgba,sidedata=mode=delete,setsar=1";
        }
    }

    sealed class Photo
    {
        public readonly string Path;
        public byte[] Thumbnail { get; private set; }
        public void SetThumbnail(byte[] thumbnail)
        {
            Thumbnail = thumbnail;
            // The film base estimate is computed on first read of EstimatedFilmBase and recomputed
            // for each new thumbnail; it stays null until a thumbnail is set.
            estimatedFilmBase = new Lazy<Color?>(() => PhotoFilm.Estimate(thumbnail));
        }
        public bool HasFilterOverride;
        public Size Dimensions;
        public Color? EstimatedFilmBase { get { return estimatedFilmBase == null ? (Color?)null : estimatedFilmBase.Value; } }
        public string ImportError, Status, Output;
        internal string SourceFilter;
        internal bool Grid, ManualOrientation;
        public readonly PhotoEdits Overrides = new PhotoEdits();
        public readonly bool[] HasOverride = new bool[PhotoEdits.AdjustmentCount];
        private Lazy<Color?> estimatedFilmBase;
        public Photo(string path) { Path = path; }
        public PhotoFilter EffectiveFilter(PhotoEdits defaults) { return HasFilterOverride ? Overrides.Filter : defaults.Filter; }
        public PhotoEdits Effective(PhotoEdits defaults)
        {
            var edits = defaults.Copy();
            edits.Filter = EffectiveFilter(defaults);
            // Adjustments without an override keep the default value.
            for (var i = 0; i < HasOverride.Length; i++) if (HasOverride[i]) edits[i] = Overrides[i];
            return edits;
        }
    }

    sealed class PhotoExport
    {
        /// <summary>
        /// Formats and Extensions are parallel arrays that share the Format index; index 2 is WebP.
        /// </summary>
        internal static readonly string[] Formats = { "JPEG", "PNG", "WebP", "TIFF", "BMP" };
        internal static readonly string[] Extensions = { ".jpg", ".png", ".webp", ".tiff", ".bmp" };
        public int Format;
        public PhotoResize Resize;
        public Size Bounds;
        public string Destination;
        public PhotoMetadata Metadata;
        public PhotoEnhanceStrength EnhanceStrength;

        public int AiScale
        {
            // Returns 0 when no AI resize is chosen; AiEnhance uses scale 1, so the size stays the
            // same.
            get { return Resize == PhotoResize.AiEnhance ? 1 : Resize == PhotoResize.AiTwice ? 2 : Resize == PhotoResize.AiFourTimes ? 4 : 0; }
        }
        public bool AI { get { return AiScale != 0; } }
        /// <summary>
        /// With no destination set, output goes to a Converted folder beside the source photo.
        /// </summary>
        public string FolderFor(Photo photo) { return string.IsNullOrEmpty(Destination) ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(photo.Path), "Converted") : Destination; }
        public string SizeError(Size size)
        {
            return Format == 2 && (size.Width > 16383 || size.Height > 16383) ? "WebP supports at most 16,383 pixels on either side." : null;
        }
        public Size Dimensions(Size original)
        {
            switch (Resize)
            {
                case PhotoResize.Fit: return Photos.Fit(original, Bounds, false);
                // AI and plain resizing at the same factor give the same pixel size.
                case PhotoResize.Twice: case PhotoResize.AiTwice: return new Size(original.Width * 2, original.Height * 2);
                case PhotoResize.FourTimes: case PhotoResize.AiFourTimes: return new Size(original.Width * 4, original.Height * 4);
                default: return original;
            }
        }
    }
}
