/*
 * Suggests tone and colour edits from a small preview, and colourises a photo while keeping each
 * pixel's luminance. Suggest first gets preview bytes, rendering the current filter if one is set.
 * It then builds brightness, channel and saturation histograms and turns their percentiles into
 * edits. Exposure is computed first, and the contrast and highlight values are worked out on
 * exposure-scaled levels. PhotoColor.Run validates arguments and runs Predict on the primary
 * model, falling back to a second model when HasVisibleChroma finds too little colour. Apply then
 * resamples the two chroma planes onto the photo using the Coordinate grid and the shared lookup
 * tables.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Velmevan.Media
{
    internal static class PhotoAutoAdjust
    {
        /// <summary>
        /// With a filter set, the thumbnail would not show the filter's effect, so a preview is
        /// rendered with only that filter and analysed instead.
        /// </summary>
        public static PhotoEdits Suggest(Photo photo, PhotoEdits current, System.Threading.CancellationToken token)
        {
            if (current.Filter.Kind == PhotoFilterKind.None) return Suggest(photo.Thumbnail, current);
            using (var workspace = new PhotoWorkspace())
            {
                var preview = workspace.File("filtered.png");
                Photos.Render(photo, new PhotoEdits { Filter = current.Filter }, preview, token,
                    Photos.ThumbnailScale);
                // The bytes are read before the workspace is disposed, so the temporary file only
                // has to last for this block.
                return Suggest(System.IO.File.ReadAllBytes(preview), current);
            }
        }

        /// <summary>
        /// Returns null when there is no thumbnail or no pixel with alpha of at least 128;
        /// otherwise the result carries only the suggested values plus the current sharpening.
        /// </summary>
        public static PhotoEdits Suggest(byte[] thumbnail, PhotoEdits current)
        {
            if (thumbnail == null) return null;
            // brightness counts weighted luma, minimum and maximum count each pixel's lowest and
            // highest channel, and saturation counts the gap between them; every index stays
            // within 0 to 255.
            var brightness = new int[256]; var minimum = new int[256]; var maximum = new int[256]; var saturation = new int[256];
            var pixels = 0; int x, y;
            using (var stream = new System.IO.MemoryStream(thumbnail))
            using (var image = new Bitmap(stream))
            {
                for (y = 0; y < image.Height; y++) for (x = 0; x < image.Width; x++)
                {
                    var pixel = image.GetPixel(x, y);
                    if (pixel.A < 128) continue;
                    var low = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B));
                    var high = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B));
                    // The weights 54, 183 and 19 sum to 256, so after adding 128 and shifting by 8
                    // the index is the rounded weighted mean. For white, (256·255+128)>>8 is 255.
                    brightness[(54 * pixel.R + 183 * pixel.G + 19 * pixel.B + 128) >> 8]++;
                    minimum[low]++; maximum[high]++; saturation[high - low]++;
                    pixels++;
                }
            }
            if (pixels == 0) return null;
            var middle = Photos.Percentile(brightness, pixels, 0.50);
            var shadows = Photos.Percentile(brightness, pixels, 0.05);
            var highlights = Photos.Percentile(brightness, pixels, 0.95);
            var deepHighlights = Photos.Percentile(brightness, pixels, 0.98);
            var lowerMidtones = Photos.Percentile(brightness, pixels, 0.25);
            var channelHigh = Photos.Percentile(maximum, pixels, 0.99);
            var channelLow = Photos.Percentile(minimum, pixels, 0.01);
            var exposure = SuggestExposure(middle, lowerMidtones, highlights, channelHigh);
            // Moves smaller than 0.05 stops are dropped so that a well-exposed photo gets no
            // change.
            if (Math.Abs(exposure) < 0.05) exposure = 0;
            exposure = Math.Round(exposure, 2);
            var gain = Math.Pow(2, exposure);
            var spread = (highlights - shadows) * gain;
            // Spread is the 5–95 percentile brightness range after exposure gain. Below 12 the
            // image is treated as flat and gets no contrast. Otherwise, for example, a spread of
            // 85 gives (135−85)·0.12 = 6, and the result is clamped to 0–8.
            var contrast = spread < 12 ? 0 : Limit((135 - spread) * 0.12, 0, 8);
            if (contrast > 0)
            {
                // Takes the larger distance of the 1% lowest and 99% highest channel levels from
                // mid-grey 127.5, so the contrast cap below keeps both extremes within 0–255.
                var farthest = Math.Max(Math.Abs(channelLow * gain - 127.5), Math.Abs(channelHigh * gain - 127.5));
                // If the extreme level after gain is 250, its distance is 122.5 and the cap is
                // 100·(127.5/122.5−1) ≈ 4.08, which rounds to 4.
                contrast = Math.Min(contrast, Math.Max(0, 100 * (127.5 / Math.Max(1, farthest) - 1)));
            }
            contrast = Math.Round(contrast);
            // Projects the 98th-percentile brightness through the exposure gain and a contrast
            // stretch about 127.5.
            var projectedHighlight = (deepHighlights * gain - 127.5) * (1 + contrast / 100) + 127.5;
            // Softening starts once that projected level passes 210. A projected 234 gives
            // (234−210)·1.25 = 30, and the value is capped at 45.
            var highlightSoftening = Limit((projectedHighlight - 210) * 1.25, 0, 45);
            var typicalSaturation = Photos.Percentile(saturation, pixels, 0.50);
            var richSaturation = Photos.Percentile(saturation, pixels, 0.90);
            // Nearly grey images, with a median saturation under 10, and images with a clipped
            // channel near 250 get no boost. Otherwise a median of 20 and a 90th percentile of 40
            // give min(3, 3) = 3, clamped to 0–5.
            var saturationBoost = typicalSaturation < 10 || channelHigh >= 250 ? 0
                : Limit(Math.Min((32 - typicalSaturation) * 0.25, (55 - richSaturation) * 0.20), 0, 5);
            return new PhotoEdits
            {
                Exposure = (decimal)exposure, Contrast = (decimal)contrast,
                HighlightSoftening = (decimal)Math.Round(highlightSoftening),
                Saturation = (decimal)Math.Round(saturationBoost),
                Sharpening = current.Sharpening
            };
        }

        /// <summary>
        /// Returns an exposure change in stops: positive for dark images with a median under 110,
        /// and zero or negative otherwise.
        /// </summary>
        private static double SuggestExposure(double middle, double lowerMidtones, double highlights, double channelHigh)
        {
            if (middle < 110)
            {
                // A median of 55 gives 0.55·log2(110/55) = 0.55. The floor of 20 stops very dark
                // previews from asking for a huge lift.
                var lift = 0.55 * Math.Log(110 / Math.Max(20, middle), 2);
                // The lift is limited to the stops that would bring the 99% channel level up to
                // 250. A channel level of 200 allows about 0.32, and this value is never negative.
                var safeLift = Math.Max(0, Math.Log(250 / Math.Max(1, channelHigh), 2));
                return Math.Min(0.65, Math.Min(lift, safeLift));
            }
            // For a median between 110 and 170 the target is 170 and the result is zero. Brighter
            // images are judged by the lower of the median and the 25th percentile plus 20.
            var target = Math.Max(170, Math.Min(middle, lowerMidtones + 20));
            // Darkening applies in full only when the 95th percentile is at least 245. It fades
            // linearly to nothing at 225.
            var clearance = Limit((highlights - 225) / 20, 0, 1);
            // A target of 200 with full clearance gives −0.5·log2(200/170) ≈ −0.12, and darkening
            // is capped at 0.35 stops.
            return -Math.Min(0.35, 0.5 * Math.Log(target / 170, 2) * clearance);
        }

        /// <summary>
        /// Clamps value into the range; when minimum exceeds maximum, minimum wins.
        /// </summary>
        private static double Limit(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }

    internal static class PhotoColor
    {
        /// <summary>
        /// Edge length of the square grid the primary model works on; the fallback model uses
        /// FallbackSide instead.
        /// </summary>
        private const int Side = 512;
        private const int FallbackSide = 256;
        /// <summary>
        /// Weights that turn linear red, green and blue into relative luminance Y.
        /// </summary>
        private const double RedY = 0.2126729;
        private const double GreenY = 0.7151522;
        private const double BlueY = 0.0721750;
        /// <summary>
        /// CIE Lab threshold constant 6/29, shared by Lab and FromLab.
        /// </summary>
        private const double Delta = 6.0 / 29;
        /// <summary>
        /// Maps each 8-bit sRGB level to its linear value.
        /// </summary>
        private static readonly double[] Linear = new double[256];
        /// <summary>
        /// Maps a linear value quantised to steps of 1/16384 back to an 8-bit sRGB level; the extra
        /// entry covers the value 1.0 exactly.
        /// </summary>
        private static readonly byte[] Srgb = new byte[16385];

        static PhotoColor()
        {
            for (int i = 0; i < Linear.Length; i++)
            {
                var value = i / 255.0;
                Linear[i] = value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
            }
            for (int i = 0; i < Srgb.Length; i++)
                Srgb[i] = (byte)Math.Round(255 * Gamma(i / 16384.0));
        }

        /// <summary>
        /// Expects five arguments: the input image path at index 1, the output PNG path at 2, a
        /// strength of 1–100 at 3, and "gpu" or "cpu" at 4. It returns 2 for bad arguments, 1 for
        /// any exception (written to standard error), and 0 on success.
        /// </summary>
        public static int Run(string[] args)
        {
            // Both streams use UTF-8 without a byte-order mark and flush on every write.
            Console.SetOut(new System.IO.StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            Console.SetError(new System.IO.StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            try
            {
                if (args.Length != 5) return 2;
                var runtimePath = PhotoDependencies.RuntimeLocation;
                var modelPath = System.IO.Path.Combine(PhotoDependencies.ColorFolder, "ddcolor-tiny-fp16.onnx");
                var fallbackPath = System.IO.Path.Combine(PhotoDependencies.FallbackColorFolder, "colorization-siggraph-17.onnx");
                int strength;
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // pass.
                if (!int.TryParse(args[3], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out strength)
                    || strength < 1 || strength > 100 || (args[4] != "gpu" && args[4] != "cpu")) return 2;
                var gpu = args[4] == "gpu";
                using (var source = Photos.LoadBitmap(args[1]))
                {
                    var chroma = Predict(source, runtimePath, modelPath, Side, 3, gpu);
                    var modelSide = Side;
                    // The second model is tried only when its file exists. Its output replaces the
                    // first only if it shows colour, so modelSide must follow whichever chroma is
                    // kept.
                    if (!HasVisibleChroma(chroma) && System.IO.File.Exists(fallbackPath))
                    {
                        Console.WriteLine("Trying the second color model");
                        var fallback = Predict(source, runtimePath, fallbackPath, FallbackSide, 1, gpu);
                        if (HasVisibleChroma(fallback)) { chroma = fallback; modelSide = FallbackSide; }
                    }
                    Apply(source, chroma, strength, modelSide);
                    source.Save(args[2], ImageFormat.Png);
                }
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return 1;
            }
        }

        /// <summary>
        /// Returns two planes of side×side chroma values, the first plane followed by the second,
        /// already checked and clamped by ValidateChroma.
        /// </summary>
        private static float[] Predict(Bitmap source, string runtimePath, string model, int side, int channels, bool gpu)
        {
            var chroma = new float[2 * side * side];
            using (var inference = new PhotoInference(runtimePath, gpu, false, model))
                inference.Infer(ModelInput(source, side, channels), side, side, chroma, 2, 1, channels);
            ValidateChroma(chroma, gpu);
            return chroma;
        }

        /// <summary>
        /// True once at least a tenth of the pixels, and never fewer than one, have a chroma
        /// magnitude of 3 or more. On a 256 grid, 65536 pixels need 6553 such pixels.
        /// </summary>
        internal static bool HasVisibleChroma(float[] chroma)
        {
            var pixels = chroma.Length / 2;
            var visible = 0;
            var required = Math.Max(1, pixels / 10);
            for (int i = 0; i < pixels; i++)
            {
                var a = chroma[i];
                var b = chroma[i + pixels];
                if (a * a + b * b >= 9f && ++visible >= required) return true;
            }
            return false;
        }

        /// <summary>
        /// Throws on any NaN or infinite value, and on GPU runs also on any magnitude over 1024.
        /// Every remaining value is clamped in place to −128…127.
        /// </summary>
        internal static void ValidateChroma(float[] chroma, bool gpu)
        {
            for (int i = 0; i < chroma.Length; i++)
            {
                var value = chroma[i];
                if (float.IsNaN(value) || float.IsInfinity(value) || (gpu && Math.Abs(value) > 1024f))
                    throw new System.IO.IOException("DDColor returned invalid chroma values.");
                chroma[i] = (float)Math.Max(-128, Math.Min(127, value));
            }
        }

        /// <summary>
        /// Standard sRGB encoding from linear light to the 0–1 gamma scale.
        /// </summary>
        private static double Gamma(double linear)
        {
            return linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
        }

        /// <summary>
        /// CIE Lab f function: a cube root above (6/29)³, with a linear segment below.
        /// </summary>
        private static double Lab(double value)
        {
            return value > Delta * Delta * Delta
                ? Math.Pow(value, 1.0 / 3)
                : value / (3 * Delta * Delta) + 4.0 / 29;
        }

        /// <summary>
        /// Inverse of Lab: cubes values above 6/29 and undoes the linear segment below.
        /// </summary>
        private static double FromLab(double value)
        {
            return value > Delta ? value * value * value : 3 * Delta * Delta * (value - 4.0 / 29);
        }

        /// <summary>
        /// Reads a pixel stored blue, green, red, alpha from offset i and returns its linear
        /// luminance.
        /// </summary>
        private static double Y(byte[] pixels, int i)
        {
            return RedY * Linear[pixels[i + 2]] + GreenY * Linear[pixels[i + 1]] + BlueY * Linear[pixels[i]];
        }

        /// <summary>
        /// Stretches the photo to a side×side square without keeping its aspect ratio. The
        /// single-channel input is L* (0–100); the three-channel input repeats gamma-encoded
        /// luminance in three planes.
        /// </summary>
        private static float[] ModelInput(Bitmap source, int side, int channels)
        {
            var pixels = side * side;
            var input = new float[channels * pixels];
            using (var scaled = new Bitmap(side, side, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(scaled))
                {
                    // Transparent parts of the source end up grey instead of black.
                    graphics.Clear(Color.Gray);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, new Rectangle(0, 0, side, side), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
                }
                var data = scaled.LockBits(new Rectangle(0, 0, side, side), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[side * 4];
                    for (int y = 0; y < side; y++)
                    {
                        // Rows are copied one at a time because Stride may be wider than side·4
                        // bytes.
                        System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < side; x++)
                        {
                            var i = y * side + x;
                            var luminance = Y(row, x * 4);
                            if (channels == 1) input[i] = (float)(116 * Lab(luminance) - 16);
                            else input[i] = input[i + pixels] = input[i + 2 * pixels] = (float)Gamma(luminance);
                        }
                    }
                }
                finally { scaled.UnlockBits(data); }
            }
            return input;
        }

        /// <summary>
        /// Bilinear sample from one chroma plane, where plane is the offset of that plane in the
        /// array.
        /// </summary>
        private static double Interpolate(float[] chroma, int plane, int side, 
            Coordinate x, Coordinate y)
        {
            var first = plane + side * y.First;
            var second = plane + side * y.Second;
            var top = chroma[first + x.First] * (1 - x.Weight) + chroma[first + x.Second] * x.Weight;
            var bottom = chroma[second + x.First] * (1 - x.Weight) + chroma[second + x.Second] * x.Weight;
            return top * (1 - y.Weight) + bottom * y.Weight;
        }

        /// <summary>
        /// Returns the fraction of the distance from gray to color that keeps the channel within
        /// 0–1. For gray 0.4 and color −0.2 it gives 0.4/0.6, so the scaled channel lands exactly
        /// on 0.
        /// </summary>
        private static double Gamut(double gray, double color)
        {
            return color < 0 ? gray / (gray - color) : color > 1 ? (1 - gray) / (color - gray) : 1;
        }

        /// <summary>
        /// Clamps to 0–1 before indexing, so the Srgb lookup stays in range.
        /// </summary>
        private static byte Channel(double linear)
        {
            return Srgb[(int)Math.Round(Math.Max(0, Math.Min(1, linear)) * 16384)];
        }

        /// <summary>
        /// Colourises the bitmap in place; side must match the grid the chroma was predicted on.
        /// </summary>
        internal static void Apply(Bitmap photo, float[] chroma, int strength, int side = Side)
        {
            if (strength == 0) return;
            var columns = new Coordinate[photo.Width];
            var plane = side * side;
            for (int x = 0; x < columns.Length; x++) columns[x] = new Coordinate(x, photo.Width, side);
            var data = photo.LockBits(new Rectangle(Point.Empty, photo.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var colorBlend = strength / 100.0;
            try
            {
                var row = new byte[photo.Width * 4];
                for (int y = 0; y < photo.Height; y++)
                {
                    var address = IntPtr.Add(data.Scan0, y * data.Stride);
                    System.Runtime.InteropServices.Marshal.Copy(address, row, 0, row.Length);
                    var rows = new Coordinate(y, photo.Height, side);
                    for (int x = 0; x < columns.Length; x++)
                    {
                        int i = x * 4;
                        // Fully transparent pixels are left untouched.
                        if (row[i + 3] == 0) continue;
                        var luminance = Math.Min(1, Y(row, i));
                        var gray = Lab(luminance);
                        var sampledA = Interpolate(chroma, 0, side, columns[x], rows);
                        var sampledB = Interpolate(chroma, plane, side, columns[x], rows);
                        // These are the Lab f-values for X and Z, derived from the pixel's own Y
                        // f-value and the sampled chroma scaled by the blend. At full strength, a
                        // sampled 50 shifts the first value by 0.1.
                        var fx = gray + colorBlend * sampledA / 500;
                        var fz = gray - colorBlend * sampledB / 200;
                        // Below full strength, a pixel that already has colour keeps (1 − blend)
                        // of its own X and Z offset from grey; grey pixels take only the model's
                        // colour.
                        if (strength < 100 && (row[i] != row[i + 1] || row[i + 1] != row[i + 2]))
                        {
                            var linearRed = Linear[row[i + 2]];
                            var linearGreen = Linear[row[i + 1]];
                            var linearBlue = Linear[row[i]];
                            var sourceX = 0.4124564 * linearRed + 0.3575761 * linearGreen + 0.1804375 * linearBlue;
                            var sourceZ = 0.0193339 * linearRed + 0.1191920 * linearGreen + 0.9503041 * linearBlue;
                            var sourceFx = Lab(sourceX / 0.95047);
                            var sourceFz = Lab(sourceZ / 1.08883);
                            fx += (1 - colorBlend) * (sourceFx - gray);
                            fz += (1 - colorBlend) * (sourceFz - gray);
                        }
                        // Change chroma but deliberately keep luminance L = input Lab.
                        var x0 = 0.95047 * FromLab(fx);
                        var z0 = 1.08883 * FromLab(fz);
                        // Standard XYZ to linear sRGB matrix, using the original luminance as Y.
                        var red = 3.2404542 * x0 - 1.5371385 * luminance - 0.4985314 * z0;
                        var green = -0.9692660 * x0 + 1.8760108 * luminance + 0.0415560 * z0;
                        var blue = 0.0556434 * x0 - 0.2040259 * luminance + 1.0572252 * z0;
                        // Preserve the equal-luminance RGB cube exactly.
                        var factor = Math.Min(Gamut(luminance, red), Math.Min(Gamut(luminance, green), Gamut(luminance, blue)));
                        // Writes back in blue, green, red order, with red at offset 2, and leaves
                        // alpha unchanged.
                        row[i + 2] = Channel(luminance + (red - luminance) * factor);
                        row[i + 1] = Channel(luminance + (green - luminance) * factor);
                        row[i] = Channel(luminance + (blue - luminance) * factor);
                    }
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, address, row.Length);
                }
            }
            finally { photo.UnlockBits(data); }
        }

        /// <summary>
        /// Maps a pixel position onto the model grid for bilinear sampling. With length 1024 and
        /// side 512, pixel 3 gives 3.5·0.5 − 0.5 = 1.25, so First is 1, Second is 2 and Weight is
        /// 0.25.
        /// </summary>
        private struct Coordinate
        {
            public readonly int First, Second;
            public readonly double Weight;
            public Coordinate(int pixel, int length, int side)
            {
                // Aligning pixel centres, and clamping to the edge of the grid, keeps both indices
                // within 0…side−1.
                var position = Math.Max(0, Math.Min(side - 1, (pixel + 0.5) * side / length - 0.5));
                First = (int)position;
                Second = Math.Min(First + 1, side - 1);
                Weight = position - First;
            }
        }
    }
}
