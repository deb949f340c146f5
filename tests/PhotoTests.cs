/*
 * Covers the photo pipeline: reading and orienting stills, rendering filters and adjustments, and
 * exporting with format, size and metadata choices. It also covers batch edits with per-photo
 * overrides, auto adjustment, film-base sampling, slideshows and finding a HEIC alpha image. Read
 * generates and loads a one-frame image, Exif runs exiftool with each argument quoted, and Pixel
 * reads the centre pixel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Velmevan.Media.Tests
{
    public class PhotoTests : IDisposable
    {
        readonly TestMedia media = new TestMedia();
        public void Dispose() { media.Dispose(); }
        static readonly CancellationToken None = CancellationToken.None;

        Photo Read(string name, string source)
        {
            var photo = new Photo(media.Make(name, "-f lavfi -i " + source + " -frames:v 1"));
            Photos.Read(photo, None);
            return photo;
        }
        static string Exif(params string[] args)
        {
            var info = new ProcessStartInfo("exiftool", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info)) { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
        }
        static Color Pixel(string path) { using (var image = Photos.LoadBitmap(path)) return image.GetPixel(image.Width / 2, image.Height / 2); }

        [Fact]
        public void ReadOrientsEachKindAndRejectsOthers()
        {
            var jpeg = new Photo(media.Make("turned.jpg", "-f lavfi -i testsrc=size=64x48 -frames:v 1"));
            // Orientation 6 on the 64 × 48 JPEG must make Read report it turned, as 48 × 64; the
            // other formats keep 64 × 48.
            Exif("-overwrite_original", "-Orientation#=6", jpeg.Path);
            Photos.Read(jpeg, None);
            Assert.Equal(new Size(48, 64), jpeg.Dimensions);
            foreach (var name in new[] { "a.png", "a.webp", "a.tiff", "a.bmp" })
                Assert.Equal(new Size(64, 48), Read(name, "testsrc=size=64x48").Dimensions);
            Assert.NotNull(jpeg.Thumbnail);
            File.WriteAllText(media.Path("notes.png"), "not a photo");
            // A text file named .png must fail to read.
            Assert.ThrowsAny<Exception>(() => Photos.Read(new Photo(media.Path("notes.png")), None));
            Assert.False(Photos.IsPhoto("clip.mp4"));
        }

        [Fact]
        public void RenderAppliesEachFilterAndAdjustment()
        {
            // The base colour 0xC86432 is (200, 100, 50), and every result may differ by up to 2
            // per channel.
            var photo = Read("tone.png", "color=c=0xC86432:s=32x32,format=rgb24");
            Func<PhotoEdits, Color> render = edits => { string output = media.Path(Guid.NewGuid() + ".png"); Photos.Render(photo, edits, output, None); return Pixel(output); };
            Func<PhotoFilterKind, Color?, Color> filtered = (kind, sample) => render(new PhotoEdits { Filter = new PhotoFilter(kind, sample) });
            Action<int, int, int, Color> near = (r, g, b, c) => Assert.True(Math.Abs(c.R - r) <= 2 && Math.Abs(c.G - g) <= 2 && Math.Abs(c.B - b) <= 2, c.ToString());
            near(200, 100, 50, filtered(PhotoFilterKind.None, null));
            near(118, 118, 118, filtered(PhotoFilterKind.Grayscale, null));
            near(165, 147, 114, filtered(PhotoFilterKind.Sepia, null));
            // Invert subtracts each channel from 255, giving 55, 155 and 205.
            near(55, 155, 205, filtered(PhotoFilterKind.Invert, null));
            near(137, 137, 137, filtered(PhotoFilterKind.BlackAndWhiteFilm, null));
            near(51, 128, 128, filtered(PhotoFilterKind.ColorFilm, Color.FromArgb(250, 200, 100)));
            // Exposure 1 doubles each channel: 200 becomes 400 and clips to 255, 100 becomes 200,
            // and 50 becomes 100. Highlight softening then pulls red down to 243.
            near(255, 200, 100, render(new PhotoEdits { Exposure = 1 }));
            near(243, 200, 100, render(new PhotoEdits { Exposure = 1, HighlightSoftening = 100 }));
            // Sharpening leaves a flat colour unchanged, and saturation -100 matches the grayscale
            // result.
            near(200, 100, 50, render(new PhotoEdits { Sharpening = 50 }));
            near(118, 118, 118, render(new PhotoEdits { Saturation = -100 }));
            near(255, 72, 0, render(new PhotoEdits { Contrast = 100 }));
        }

        [Fact]
        public void ExportWritesEachFormatSizeAndMetadataMode()
        {
            var photo = new Photo(media.Make("dated shot.jpg", "-f lavfi -i color=c=0xC86432:s=40x30 -frames:v 1"));
            // The JPEG gets rotation, a capture date and a GPS latitude, so each metadata mode can
            // be told apart.
            Exif("-overwrite_original", "-Orientation#=6", "-DateTimeOriginal=2021:05:04 10:20:30", "-GPSLatitude=12.5", photo.Path);
            Photos.Read(photo, None);
            var settings = new PhotoExport { Bounds = new Size(16, 16), Destination = media.Path("out") };
            Directory.CreateDirectory(settings.Destination);
            Func<string> export = () => Photos.Export(photo, new PhotoEdits(), settings, None, s => { });
            for (settings.Format = 0; settings.Format < PhotoExport.Formats.Length; settings.Format++)
            {
                string output = export();
                Assert.Equal(PhotoExport.Extensions[settings.Format], Path.GetExtension(output));
                // Every format keeps the capture date except index 4.
                Assert.Equal(settings.Format == 4 ? "" : "2021:05:04 10:20:30", Exif("-s3", "-DateTimeOriginal", output).Trim());
            }
            settings.Format = 0;
            foreach (var resize in new[] { PhotoResize.Original, PhotoResize.Fit, PhotoResize.Twice, PhotoResize.FourTimes })
            {
                settings.Resize = resize;
                // Expected sizes start from 30 × 40, the 40 × 30 source as seen after orientation
                // 6.
                using (var image = Photos.LoadBitmap(export())) Assert.Equal(settings.Dimensions(new Size(30, 40)), image.Size);
            }
            settings.Metadata = PhotoMetadata.Compatible;
            string compatible = export();
            Assert.Contains("12 deg 30", Exif("-s3", "-GPSLatitude", compatible));
            // Compatible keeps GPS but drops the Orientation tag, and Strip removes both date and
            // GPS.
            Assert.Equal("", Exif("-s3", "-Orientation", compatible).Trim());
            settings.Metadata = PhotoMetadata.Strip;
            Assert.Equal("", Exif("-s3", "-DateTimeOriginal", "-GPSLatitude", export()).Trim());
            Assert.True(PhotoDependencies.ExifReady);
        }

        [Fact]
        public void ExportKeepsAlphaOrFlattensItOnWhite()
        {
            var photo = Read("clear.png", "color=c=black@0.5:s=32x32,format=rgba");
            var settings = new PhotoExport { Format = 1, Metadata = PhotoMetadata.Strip };
            // Format 1 keeps the half alpha, about 128 of 255.
            Assert.InRange(Pixel(Photos.Export(photo, new PhotoEdits(), settings, None, s => { })).A, 126, 130);
            settings.Format = 0;
            string flat = Photos.Export(photo, new PhotoEdits(), settings, None, s => { });
            Assert.Equal(Path.Combine(media.Folder, "Converted", "clear.jpg"), flat);
            // Format 0 flattens onto white, so half-opaque black gives green near 128. The default
            // folder is Converted, beside the source.
            Assert.InRange(Pixel(flat).G, 124, 131);
        }

        [Fact]
        public void ExportRulesForSizesAndFolders()
        {
            var settings = new PhotoExport { Bounds = new Size(1920, 1080), Resize = PhotoResize.Fit };
            // Fit scales into 1920 × 1080 by the tighter ratio, here height: 4000 × 1080 / 3000 =
            // 1440. The smaller 800 × 600 image is left as it is.
            Assert.Equal(new Size(1440, 1080), settings.Dimensions(new Size(4000, 3000)));
            Assert.Equal(new Size(800, 600), settings.Dimensions(new Size(800, 600)));
            settings.Resize = PhotoResize.AiFourTimes;
            // AI 4× multiplies each side by 4, so 10 × 8 becomes 40 × 32.
            Assert.Equal(new Size(40, 32), settings.Dimensions(new Size(10, 8)));
            Assert.Equal(4, settings.AiScale);
            settings.Format = 2;
            // For format 2, a width of 16384 yields a size error.
            Assert.NotNull(settings.SizeError(new Size(16384, 10)));
            // Without Destination, output goes to a Converted subfolder of the photo's folder;
            // with it, output goes to Destination itself.
            Assert.Equal(Path.Combine("/photos", "Converted"), settings.FolderFor(new Photo("/photos/a.jpg")));
            settings.Destination = "/elsewhere";
            Assert.Equal("/elsewhere", settings.FolderFor(new Photo("/photos/a.jpg")));
        }

        [Fact]
        public void EffectiveEditsFollowTheBatchUnlessOverridden()
        {
            var defaults = new PhotoEdits { Exposure = 1, Contrast = 20, Filter = new PhotoFilter(PhotoFilterKind.Sepia) };
            var photo = new Photo("a.jpg");
            photo.Overrides.Contrast = -5; photo.Overrides.Filter = new PhotoFilter(PhotoFilterKind.Invert);
            // Values in Overrides have no effect until their flag is set.
            Assert.Equal(20, photo.Effective(defaults).Contrast);
            Assert.Equal(PhotoFilterKind.Sepia, photo.Effective(defaults).Filter.Kind);
            // Index 1 of HasOverride switches on the Contrast override, while Exposure still comes
            // from the defaults.
            photo.HasOverride[1] = photo.HasFilterOverride = true;
            var edits = photo.Effective(defaults);
            Assert.Equal(new[] { 1m, -5m }, new[] { edits.Exposure, edits.Contrast });
            Assert.Equal(PhotoFilterKind.Invert, edits.Filter.Kind);
            // Effective must leave the defaults object unchanged.
            Assert.Equal(20, defaults.Contrast);
        }

        [Fact]
        public void AutoAdjustLiftsDarkPhotosAndJudgesTheFilteredImage()
        {
            var photo = Read("dark.png", "color=c=0x302820:s=64x48");
            Assert.True(PhotoAutoAdjust.Suggest(photo, new PhotoEdits(), None).Exposure > 0);
            var inverted = new PhotoEdits { Filter = new PhotoFilter(PhotoFilterKind.Invert), Sharpening = 7 };
            var suggestion = PhotoAutoAdjust.Suggest(photo, inverted, None);
            // The inverted dark photo is judged as shown, so exposure is not raised, and the
            // Sharpening of 7 is carried through.
            Assert.True(suggestion.Exposure <= 0);
            Assert.Equal(7, suggestion.Sharpening);
        }

        [Fact]
        public void FilmBaseIsEstimatedOrSampled()
        {
            // The left 72 columns are the dark box, and the right half keeps the light colour.
            var photo = Read("film.png", "color=c=0xE09060:s=144x108,drawbox=w=72:h=108:c=0x402010:t=fill");
            Assert.False(new PhotoFilter(PhotoFilterKind.ColorFilm).UsesInversionFallback(photo));
            Photos.Render(photo, new PhotoEdits(), media.Path("scan.png"), None);
            using (var image = Photos.LoadBitmap(media.Path("scan.png")))
            {
                // The estimate equals the light right half at (100, 50). Sample returns the pixel
                // at a point, or null outside the image.
                Assert.Equal(image.GetPixel(100, 50), photo.EstimatedFilmBase);
                Assert.Equal(image.GetPixel(5, 20), PhotoFilm.Sample(image, new Point(5, 20)));
                Assert.NotEqual(image.GetPixel(5, 20), image.GetPixel(100, 50));
                Assert.Null(PhotoFilm.Sample(image, new Point(-20, -20)));
            }
            // A photo that was never read makes ColorFilm use the inversion fallback.
            Assert.True(new PhotoFilter(PhotoFilterKind.ColorFilm).UsesInversionFallback(new Photo("none.png")));
        }

        [Fact]
        public void SlideshowJoinsPhotosWithCrossfadeAndMusic()
        {
            var photos = new[] { Read("one.png", "color=c=red:s=64x48"), Read("two.png", "color=c=blue:s=48x64") };
            var show = new PhotoSlideshow { FramesPerPhoto = 30, Crossfade = true, Music = media.Make("music.m4a", "-f lavfi -i sine=duration=5") };
            // Two photos of 30 frames each with a crossfade give 45 frames, so the overlap takes
            // 15.
            string output = show.Export(photos, new[] { new PhotoEdits(), new PhotoEdits() }, media.Path("show.mp4"), None, (i, s) => { }, true);
            var info = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type,width,height,nb_frames -of csv=p=0 \"" + output + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
                Assert.Matches("^video,960,540,45\naudio,", process.StandardOutput.ReadToEnd());
            Assert.Throws<ArgumentException>(() => show.Export(new Photo[0], new PhotoEdits[0], output, None, (i, s) => { }));
        }

        [Fact]
        public void HeicAlphaFindsTheAuxiliaryImageOfThePrimary()
        {
            // Builds a box: a 4-byte big-endian size that counts the 8-byte header, then the ASCII
            // type, then the concatenated parts.
            Func<string, byte[][], byte[]> box = (type, parts) =>
            {
                var body = parts.SelectMany(p => p).ToArray();
                int size = body.Length + 8;
                return new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size }.Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
            };
            byte[] flags = { 0, 0, 0, 0 };
            var auxC = box("auxC", new[] { flags, Encoding.ASCII.GetBytes("urn:mpeg:mpegB:cicp:systems:auxiliary:alpha\0") });
            var ipma = box("ipma", new[] { flags, new byte[] { 0, 0, 0, 1, 0, 2, 1, 0x82 } });
            var iref = box("iref", new[] { flags, box("auxl", new[] { new byte[] { 0, 2, 0, 1, 0, 1 } }) });
            // meta nests iprp, holding the property container and association table, followed by
            // iref.
            var meta = box("meta", new[] { flags, box("iprp", new[] { box("ipco", new[] { box("hvcC", new byte[0][]), auxC }), ipma }), iref });
            string path = media.Path("alpha.heic");
            File.WriteAllBytes(path, box("ftyp", new[] { Encoding.ASCII.GetBytes("heic") }).Concat(meta).ToArray());
            // Item 1's auxiliary alpha image is item 2, while item 3 has none and gives 0.
            Assert.Equal(2u, HeicAlpha.Find(path, 1, None));
            Assert.Equal(0u, HeicAlpha.Find(path, 3, None));
        }
    }
}
