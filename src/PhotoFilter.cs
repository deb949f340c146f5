/*
 * Describes a colour filter as a kind plus, for colour film, an optional film-base colour, and
 * turns it into a filter string in FFmpeg syntax for a photo. PhotoFilm measures film-base colours
 * in two ways: an automatic estimate over a whole thumbnail, and a manual sample around a clicked
 * point. Both go through the same per-channel histogram percentile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Velmevan.Media
{
    internal struct PhotoFilter : IEquatable<PhotoFilter>
    {
        public static readonly string[] Names =
        {
            "None", "Black & white", "Sepia", "Invert colors",
            "B&W film to positive", "Color film to positive"
        };

        public readonly PhotoFilterKind Kind;
        public readonly Color? Sample;

        public PhotoFilter(PhotoFilterKind kind, Color? sample = null)
        {
            Kind = kind;
            // A sample is kept only for colour film, so other kinds never carry one and compare
            // equal whatever sample was passed.
            Sample = kind == PhotoFilterKind.ColorFilm ? sample : null;
        }

        public bool Equals(PhotoFilter other)
        {
            // Samples are compared only when both are present, so two same-kind filters without
            // samples are equal.
            return Kind == other.Kind &&
                   Sample.HasValue == other.Sample.HasValue &&
                   (!Sample.HasValue ||
                    Sample.GetValueOrDefault() == other.Sample.GetValueOrDefault());
        }

        public override bool Equals(object other)
        {
            return other is PhotoFilter filter && Equals(filter);
        }

        public override int GetHashCode()
        {
            // A missing Sample hashes to 0, leaving just the kind.
            return (int)Kind ^ Sample.GetHashCode();
        }

        private Color? FilmBase(Photo photo)
        {
            // A chosen sample overrides the photo's estimate; null when neither exists.
            return Sample ?? photo.EstimatedFilmBase;
        }

        public bool UsesInversionFallback(Photo photo)
        {
            // True when colour film has no film base, in which case Filters falls back to a plain
            // inversion.
            return Kind == PhotoFilterKind.ColorFilm && !FilmBase(photo).HasValue;
        }

        public string Filters(Photo photo)
        {
            // Each output channel gets the same weighted sum of R, G and B, giving a gray image.
            const string luminance = "colorchannelmixer=.2126:.7152:.0722:0:" +
                ".2126:.7152:.0722:0:.2126:.7152:.0722";
            switch (Kind)
            {
                case PhotoFilterKind.Grayscale: return luminance;
                case PhotoFilterKind.Sepia: return "colorchannelmixer=.393:.769:.189:0:" +
                    ".349:.686:.168:0:.272:.534:.131";
                case PhotoFilterKind.Invert: return "lutrgb=r=negval:g=negval:b=negval";
                case PhotoFilterKind.BlackAndWhiteFilm:
                    return luminance + ",lutrgb=r=negval:g=negval:b=negval";
                case PhotoFilterKind.ColorFilm:
                {
                    Color? film = FilmBase(photo);
                    if (!film.HasValue) return "lutrgb=r=negval:g=negval:b=negval";
                    // Each channel maps its film-base value to 0 and darker values upward: with a
                    // base of 200 and maxval 255, a value of 100 becomes 255-100*255/200 = 127.5.
                    return "lutrgb=r=" + Positive(film.Value.R) +
                        ":g=" + Positive(film.Value.G) +
                        ":b=" + Positive(film.Value.B);
                }
                default: return null;
            }
        }

        private static string Positive(int filmBase)
        {
            // The divisor is held at 8 or more, so a black film base cannot divide by zero.
            return "maxval-val*maxval/" + Math.Max(8, filmBase);
        }
    }

    internal static class PhotoFilm
    {
        public static Color? Estimate(byte[] thumbnail)
        {
            if (thumbnail == null) return null;
            using (var stream = new MemoryStream(thumbnail))
            using (var image = new Bitmap(stream))
            {
                // Takes the 0.99 percentile over the whole thumbnail, skipping near-black and
                // near-white clipped pixels, so the brightest unclipped values set the base.
                return Measure(image, new Rectangle(Point.Empty, image.Size), 0.99, true);
            }
        }

        public static Color? Sample(Bitmap image, Point point)
        {
            // A 9×9 square centred on the point, trimmed to the image and measured by its median;
            // near an edge fewer pixels count, and a point outside gives an empty area and null.
            var area = new Rectangle(point.X - 4, point.Y - 4, 9, 9);
            return Measure(image, Rectangle.Intersect(area,
                    new Rectangle(Point.Empty, image.Size)), 0.5, false);
        }

        private static Color? Measure(Bitmap image, Rectangle area,
            double quantile, bool skipClipping)
        {
            var histograms = new[] { new int[256], new int[256], new int[256] };
            int count = 0;
            for (int y = area.Top; y < area.Bottom; y++)
                for (int x = area.Left; x < area.Right; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    // Fully transparent pixels never count.
                    if (pixel.A == 0) continue;
                    if (skipClipping &&
                        ((pixel.R <= 4 && pixel.G <= 4 && pixel.B <= 4) ||
                         (pixel.R >= 251 && pixel.G >= 251 && pixel.B >= 251)))
                        continue;
                    histograms[0][pixel.R]++;
                    histograms[1][pixel.G]++;
                    histograms[2][pixel.B]++;
                    count++;
                }
            if (count == 0) return null;
            return Color.FromArgb(
                Photos.Percentile(histograms[0], count, quantile),
                Photos.Percentile(histograms[1], count, quantile),
                Photos.Percentile(histograms[2], count, quantile));
        }
    }
}
