/*
 * Probes each photo with ffprobe and turns the JSON into the front of an ffmpeg filter graph. That
 * graph picks the primary image or stitches HEIC grid tiles, orients it, converts HDR or
 * wide-gamut colour to sRGB and can merge an alpha mask. Read stores this prefix on the Photo,
 * then renders a thumbnail and parses the full size from the showinfo log, so Read must succeed
 * before Render or Export can use SourceFilter. Render adds the edit filters and an optional tail,
 * with an extra colorize pass through a PNG when asked. Export renders to PNG, optionally runs AI
 * processing, then encodes once and publishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Velmevan.Media {
// Photo decoding, editing, and export.
internal static class Photos {
 /// <summary>
 /// Extensions is built by stripping the leading "*" from each entry, so "*.jpg" becomes ".jpg".
 /// </summary>
 public const string Pattern = "*.jpg;*.jpeg;*.jpe;*.png;*.webp;*.tif;*.tiff;*.bmp;*.heic;*.heif;*.hif";
 /// <summary>
 /// Used as Read's thumbnail tail; it fits the image inside 144x108 without changing the aspect
 /// ratio.
 /// </summary>
 public const string ThumbnailScale = "scale=w=144:h=108:force_original_aspect_ratio=decrease:flags=lanczos";
 public const string FilmEstimateWarning = "Film base unavailable. Used simple inversion.";
 /// <summary>
 /// The match ignores case, so ".JPG" counts. FrameSize reads the "s:WxH" field of a showinfo log
 /// line, e.g. "s:4032x3024" gives groups 4032 and 3024.
 /// </summary>
 static readonly HashSet<string> Extensions = new HashSet<string>((Pattern.Split(';').Select(p => p.Substring(1))), StringComparer.OrdinalIgnoreCase); static readonly Regex FrameSize = new Regex(@"\bs:(\d+)x(\d+)\b");
 /// <summary>
 /// Indexed by settings.Format in Export, in the same order as PhotoExport.Extensions: 0 mjpeg, 1
 /// png, 2 lossless webp, 3 tiff, 4 bmp. Formats 0 and 4 have no alpha, so Export flattens them
 /// onto white first.
 /// </summary>
 static readonly string[][] Encoders = new string[][] { new string[] { "-c:v", "mjpeg", "-q:v", "2", "-pix_fmt", "yuvj444p" }, new string[] { "-c:v", "png", "-pix_fmt", "rgba" }, new string[] { "-c:v", "libwebp", "-lossless", "1", "-pix_fmt", "bgra" }, new string[] { "-c:v", "tiff", "-pix_fmt", "rgba" }, new string[] { "-c:v", "bmp", "-pix_fmt", "bgr24" } };

 /// <summary>
 /// Path.GetExtension keeps the dot and gives an empty string for a name with no extension, which
 /// never matches.
 /// </summary>
 public static bool IsPhoto(string path) { return Extensions.Contains(Path.GetExtension(path)); }

 /// <summary>
 /// Returns the first bin where the running count reaches ceil(samples * quantile). Example:
 /// histogram {2,3,5}, samples 10, quantile 0.5 gives a target of 5, which is used up after bins 0
 /// and 1, so the result is 1. If the counts never reach the target, the last bin is returned.
 /// </summary>
 internal static int Percentile(int[] histogram, int samples, double quantile) {
  int remaining = (int)Math.Ceiling(samples * quantile);
  for (int value = 0; value < histogram.Length; value++) { remaining -= histogram[value]; if (remaining <= 0) return value; }
  return histogram.Length - 1;
 }

 /// <summary>
 /// Scales both sides by the smaller of the two bound ratios, capped at 1 unless enlarge is true,
 /// and keeps each side at least 1. Example: 4000x3000 into 1920x1080 uses min(0.48, 0.36) = 0.36,
 /// giving 1440x1080.
 /// </summary>
 public static Size Fit(Size source, Size bounds, bool enlarge) {
  if (source.IsEmpty) return Size.Empty;
  double scale = Math.Min(bounds.Width / (double)source.Width, bounds.Height / (double)source.Height);
  if (!enlarge) scale = Math.Min(1, scale);
  return new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
 }

 /// <summary>
 /// JavaScriptSerializer gives dictionaries for JSON objects and object[] for arrays. These helpers
 /// turn missing or wrong-typed values into empty collections, 0 (Int) or an empty string (Str), so
 /// absent keys never throw.
 /// </summary>
 internal static Dictionary<string, object> Dict(object value) { return value as Dictionary<string, object> ?? new Dictionary<string, object>(); }
 internal static object Get(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) ? value : null; }
 internal static int Int(Dictionary<string, object> values, string key) { return Convert.ToInt32(Get(values, key)); }
 internal static string Str(Dictionary<string, object> values, string key) { return Convert.ToString(Get(values, key)); }
 internal static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> values, string key) { return (Get(values, key) as object[] ?? new object[0]).Select(Dict); }
 /// <summary>
 /// True only when the stream's disposition.default is 1.
 /// </summary>
 internal static bool Default(Dictionary<string, object> values) { return Int(Dict(Get(values, "disposition")), "default") == 1; }

 /// <summary>
 /// For PQ or HLG transfers it linearizes, fills unknown primaries or matrix with BT.2020,
 /// tone-maps with mobius, then converts to BT.709 primaries with the sRGB curve. BT.2020 or
 /// smpte432 streams with known matrix and transfer are converted without tone mapping. Anything
 /// else adds nothing. Each non-empty result ends in a comma so further filters can follow.
 /// </summary>
 static string ColorFilter(Dictionary<string, object> stream) {
  string transfer = Str(stream, "color_transfer"), primaries = Str(stream, "color_primaries"), space = Str(stream, "color_space");
  string range = Str(stream, "color_range") == "pc" ? ":rin=full" : ""; string pixels = Str(stream, "pix_fmt");
  if (transfer == "smpte2084" || transfer == "arib-std-b67") {
   string options = ":pin=" + ((primaries == "unknown" || primaries == "") ? "bt2020" : primaries) + ":min=" + ((space == "unknown" || space == "") ? "bt2020nc" : space) + ":tin=" + transfer;
   return "format=" + pixels + ",zscale=t=linear:m=gbr:r=full:npl=100" + options + range + ",format=gbrpf32le,tonemap=mobius:desat=2,zscale=p=709:t=iec61966-2-1:m=gbr:r=full,";
  }
  if ((primaries == "smpte432" || primaries == "bt2020") && space != "" && space != "unknown" && transfer != "" && transfer != "unknown")
   return "format=" + pixels + ",zscale=pin=" + primaries + ":min=" + space + ":tin=" + transfer + range + ":p=709:t=iec61966-2-1:m=gbr:r=full,format=gbrp,";
  return "";
 }

 /// <summary>
 /// Uses the Display Matrix side data. When the off-diagonal entry outweighs the diagonal, the
 /// image is turned 90 degrees, with the direction taken from the sign of xy and an hflip added for
 /// mirroring. Otherwise each negative diagonal entry becomes a flip. When the matrix cannot be
 /// parsed, it falls back to the rotation field, e.g. -90 gives "transpose=clock,".
 /// </summary>
 internal static string DisplayTransform(Dictionary<string, object> item) {
  Dictionary<string, object> data = Items(item, "side_data_list").FirstOrDefault(d => Str(d, "side_data_type") == "Display Matrix");
  if (data == null) return "";
  // Only lines with a colon are kept, and the text up to the first colon is dropped, so only the
  // signed integers after it fill each row.
  long[][] rows = Str(data, "displaymatrix").Split('\n').Where(l => l.Contains(":")).Select(l => Regex.Matches(l.Substring(l.IndexOf(':') + 1), @"-?\d+").Cast<Match>().Select(m => long.Parse(m.Value)).ToArray()).ToArray();
  if (rows.Length >= 2 && rows[0].Length >= 2 && rows[1].Length >= 2) {
   long xx = rows[0][0], xy = rows[0][1], yx = rows[1][0], yy = rows[1][1];
   if (Math.Abs(xy) > Math.Abs(xx)) return (xy > 0 ? (yx >= 0 ? "transpose=clock,hflip," : "transpose=clock,") : (yx <= 0 ? "transpose=cclock,hflip," : "transpose=cclock,"));
   return (xx < 0 ? "hflip," : "") + (yy < 0 ? "vflip," : "");
  }
  switch (Int(data, "rotation")) { case -90: case 270: return "transpose=clock,"; case 90: case -270: return "transpose=cclock,"; case 180: case -180: return "hflip,vflip,"; default: return ""; }
 }

 /// <summary>
 /// Each tile stream becomes an input label. xstack places the tiles at their offsets with black
 /// fill, and crop trims to the canvas size at the canvas offsets. Example: tiles at 0_0 and 512_0
 /// give "[0:1][0:2]xstack=inputs=2:layout=0_0|512_0:fill=black,crop=...". With one tile, xstack is
 /// skipped. firstStream returns the first tile's index for the colour metadata.
 /// </summary>
 static string GridSource(Dictionary<string, object> canvas, out int firstStream) {
  Dictionary<string, object>[] tiles = Items(canvas, "subcomponents").ToArray();
  int width = Int(canvas, "width"), height = Int(canvas, "height");
  if (tiles.Length == 0 || width <= 0 || height <= 0) throw new IOException("The HEIC image grid is incomplete.");
  firstStream = Int(tiles[0], "stream_index");
  string[] inputs = tiles.Select(t => "[0:" + Int(t, "stream_index") + "]").ToArray();
  string layout = string.Join("|", tiles.Select(t => Int(t, "tile_horizontal_offset") + "_" + Int(t, "tile_vertical_offset")));
  string stack = tiles.Length == 1 ? "" : "xstack=inputs=" + tiles.Length + ":layout=" + layout + ":fill=black,";
  return string.Concat(inputs) + stack + "crop=" + width + ":" + height + ":" + Int(canvas, "horizontal_offset") + ":" + Int(canvas, "vertical_offset") + ":exact=1,";
 }

 /// <summary>
 /// Parses a "0x"-prefixed hex id, e.g. "0x1f" gives 31. Returns 0 when the id is missing or
 /// unparsable; callers treat 0 as no item.
 /// </summary>
 static uint ItemId(Dictionary<string, object> item) { string id = Str(item, "id"); uint value; return id.StartsWith("0x", StringComparison.Ordinal) && uint.TryParse(id.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0U; }

 static string Source(Photo photo, CancellationToken token) {
  string probe = Tools.Run("ffprobe", new[] { "-v", "error", "-protocol_whitelist", "file,pipe", "-show_streams", "-show_stream_groups", "-of", "json", "-i", photo.Path }, token, null, 30).Output;
  Dictionary<string, object> root = Dict(new JavaScriptSerializer { MaxJsonLength = 4194304 }.DeserializeObject(probe));
  Dictionary<string, object>[] video = Items(root, "streams").Where(s => Str(s, "codec_type") == "video").ToArray();
  if (video.Length == 0) throw new IOException("No still image was found.");
  Dictionary<string, object> selected = video.FirstOrDefault(Default) ?? video[0];
  Dictionary<string, object>[] grids = Items(root, "stream_groups").Where(g => Str(g, "type") == "Tile Grid").ToArray();
  Dictionary<string, object> grid = grids.FirstOrDefault(Default);
  // canvas is the grid's first component, or the selected stream when there is no grid. Its size,
  // offsets and display matrix drive cropping, mask scaling and orientation.
  Dictionary<string, object> canvas = grid == null ? selected : Items(grid, "components").First();
  int first = Int(selected, "index");
  string source = grid == null ? "[0:" + first + "]" : GridSource(canvas, out first);
  // Colour tags come from the first tile for grids, otherwise from the selected stream.
  Dictionary<string, object> color = video.First(s => Int(s, "index") == first);
  // For grids the graph applies DisplayTransform itself, so ManualOrientation makes RenderBase
  // pass -noautorotate and the image is not rotated twice.
  photo.Grid = grid != null; photo.ManualOrientation = photo.Grid;
  string extension = Path.GetExtension(photo.Path).ToLowerInvariant();
  // The alpha lookup runs only for HEIC-family files with more than one video stream, keyed by the
  // grid's item id or else the selected stream's.
  uint alpha = (extension == ".heic" || extension == ".heif" || extension == ".hif") && video.Length > 1 ? HeicAlpha.Find(photo.Path, ItemId(grid ?? selected), token) : 0U;
  if (alpha != 0) {
   Dictionary<string, object> mask = video.FirstOrDefault(s => ItemId(s) == alpha), maskGrid = grids.FirstOrDefault(g => ItemId(g) == alpha);
   if (mask != null || maskGrid != null) {
    string maskSource = maskGrid == null ? "[0:" + Int(mask, "index") + "]" : GridSource(Items(maskGrid, "components").First(), out int unused);
    int width = Int(canvas, "width"), height = Int(canvas, "height"); photo.ManualOrientation = true;
    // The colour-converted base becomes rgba. The mask, a single stream or a grid, is scaled to
    // the canvas size at full range and made gray before alphamerge. Orientation comes after the
    // merge so image and mask turn together.
    return source + ColorFilter(color) + "format=rgba[base];" + maskSource + "scale=" + width + ":" + height + ":in_range=full:out_range=full,format=gray[mask];[base][mask]alphamerge," + DisplayTransform(canvas);
   }
  }
  // Single streams rely on ffmpeg's autorotation. Grids get DisplayTransform here, before the
  // colour conversion.
  return source + (photo.Grid ? DisplayTransform(canvas) : "") + ColorFilter(color);
 }

 // Probes the source, then renders a thumbnail and reads the photo's dimensions.
 public static void Read(Photo photo, CancellationToken token) {
  if (!File.Exists(photo.Path)) throw new IOException("The source file no longer exists.");
  photo.SourceFilter = Source(photo, token);
  using (PhotoWorkspace work = new PhotoWorkspace()) {
   string thumb = work.File("thumbnail.png");
   // showinfo sits before the thumbnail scale, so the logged size is the full oriented image. A
   // tail starting with showinfo also makes RenderBase log at info level, where that line appears.
   string result = Render(photo, new PhotoEdits(), thumb, token, "showinfo," + ThumbnailScale);
   Match match = FrameSize.Match(result);
   if (!match.Success) throw new IOException("The photo's dimensions could not be read.");
   photo.Dimensions = new Size(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
   photo.SetThumbnail(File.ReadAllBytes(thumb));
   photo.ImportError = null;
  }
 }

 // Renders the edited photo; colorizing runs as a separate pass before the tail filter.
 public static string Render(Photo photo, PhotoEdits edits, string output, CancellationToken token, string tail = null, Action<string> status = null) {
  // Without colorize this is a single ffmpeg pass. With colorize, the base render goes to a
  // full-size PNG and ProcessColor writes straight to output. When there is a tail, ProcessColor
  // writes to a temporary PNG that Encode then passes through the tail. The returned text is
  // always the base render's stderr.
  if (edits.Colorize == 0) return RenderBase(photo, edits, output, token, tail);
  using (PhotoWorkspace work = new PhotoWorkspace()) {
   string intermediate = work.File("full-photo.png");
   string result = RenderBase(photo, edits, intermediate, token, null);
   string target = tail == null ? output : work.File("colorized.png");
   PhotoDependencies.ProcessColor(intermediate, target, (int)edits.Colorize, token, status, false);
   if (tail != null) Encode(target, output, tail, new string[0], token);
   return result;
  }
 }

 static string RenderBase(Photo photo, PhotoEdits edits, string output, CancellationToken token, string tail) {
  // -xerror stops on the first error. The log stays at error level except for showinfo tails.
  List<string> args = new List<string> { "-hide_banner", "-nostdin", "-v", tail != null && tail.StartsWith("showinfo", StringComparison.Ordinal) ? "info" : "error", "-y", "-xerror", "-filter_complex_threads", "2", "-protocol_whitelist", "file,pipe", "-threads", "1" };
  if (photo.ManualOrientation) args.Add("-noautorotate");
  // The graph is SourceFilter, then the edit filters, then ",tail", all labelled [photo].
  // -map_metadata -1 drops source metadata; only Export writes it back. -update 1 writes one frame
  // to a fixed file name.
  args.AddRange(new[] { "-i", photo.Path, "-filter_complex", photo.SourceFilter + edits.Filters(photo) + (tail == null ? "" : "," + tail) + "[photo]", "-map", "[photo]", "-map_metadata", "-1", "-frames:v", "1", "-threads", "2", "-update", "1", output });
  return Tools.Run("ffmpeg", args, token).Error;
 }

 public static string Scale(Size size) { return "scale=" + size.Width + ":" + size.Height + ":flags=lanczos"; }

 /// <summary>
 /// Splits the image, turns one copy into an opaque rgb24 plate with every channel set to 255
 /// ("white") or 0 (any other value), and overlays the original onto it so transparency takes the
 /// background colour.
 /// </summary>
 public static string Flatten(string background) {
  string value = background == "white" ? "255" : "0";
  return "split[fg][base];[base]format=rgb24,lutrgb=r=" + value + ":g=" + value + ":b=" + value + "[bg];[bg][fg]overlay=format=rgb:shortest=1";
 }

 /// <summary>
 /// The filter is wrapped between the [0:v] input and the [result] output labels. The options go
 /// just before the output path, so encoder arguments apply to that file.
 /// </summary>
 public static void Encode(string input, string output, string filter, IEnumerable<string> options, CancellationToken token) {
  List<string> args = new List<string> { "-nostdin", "-v", "error", "-y", "-xerror", "-filter_complex_threads", "2", "-i", input, "-filter_complex", "[0:v]" + filter + "[result]", "-map", "[result]", "-map_metadata", "-1", "-frames:v", "1", "-threads", "2", "-update", "1" };
  args.AddRange(options); args.Add(output); Tools.Run("ffmpeg", args, token);
 }

 // Renders, optionally runs external AI processing on the optimized bitmap, and
 // then encodes the final image once.
 public static string Export(Photo photo, PhotoEdits edits, PhotoExport settings, CancellationToken token, Action<string> status) {
  token.ThrowIfCancellationRequested();
  if (photo.ImportError != null || photo.SourceFilter == null) Read(photo, token);
  Size size = settings.Dimensions(photo.Dimensions);
  string resizeError = settings.SizeError(size);
  if (resizeError != null) throw new ArgumentException(resizeError);
  string folder = settings.FolderFor(photo);
  using (PhotoWorkspace work = new PhotoWorkspace(folder)) {
   string optimized = work.File("edited.png"), export = work.File("output" + PhotoExport.Extensions[settings.Format]);
   status("Rendering");
   // The size is applied only when AI is off and the target differs from the photo's size. The AI
   // path keeps full size for its own scaling.
   Render(photo, edits, optimized, token, settings.AI || size == photo.Dimensions ? null : Scale(size), status);
   if (settings.AI) {
    string processed = work.File("ai.png");
    PhotoDependencies.ProcessAI(optimized, processed, settings.AiScale, settings.EnhanceStrength, token, status, false);
    optimized = processed;
   }
   status("Encoding");
   // "null" is a pass-through filter for the formats that keep alpha.
   string flatten = settings.Format == 0 || settings.Format == 4 ? Flatten("white") : "null";
   Encode(optimized, export, flatten, Encoders[settings.Format], token);
   // Metadata is copied from the source file unless the format is BMP or the setting is Strip.
   if (settings.Format != 4 && settings.Metadata != PhotoMetadata.Strip) { status("Writing metadata"); PhotoDependencies.WriteMetadata(photo.Path, export, settings.Metadata, token); }
   token.ThrowIfCancellationRequested();
   return MediaEditing.Publish(export, folder, Path.GetFileNameWithoutExtension(photo.Path), PhotoExport.Extensions[settings.Format]);
  }
 }

 /// <summary>
 /// Copying into a new Bitmap lets the stream and Image be disposed right away, since
 /// Image.FromStream needs its stream open for as long as the image lives.
 /// </summary>
 public static Bitmap LoadBitmap(string path) { using (FileStream stream = File.OpenRead(path)) using (Image image = Image.FromStream(stream)) return new Bitmap(image); }
}
}
