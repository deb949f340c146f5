/*
 * Builds a 30 fps H.264 MP4. Each photo is rendered into a letterboxed frame PNG, and each one
 * gets its own segment, which, when crossfading, fades into the next photo's frame. The segments
 * are then joined with a concat stream copy, and optional music is muxed as AAC trimmed to the
 * slideshow length. Export swaps two PNG paths so every photo is composed exactly once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Velmevan.Media {
// 30 fps H.264 MP4 slideshow built from per-photo segments, with optional crossfades and music.
internal sealed class PhotoSlideshow {
 /// <summary>
 /// 15 frames at 30 fps is 0.5 s, matching the xfade duration in Segment.
 /// </summary>
 internal const int Fps = 30, FadeFrames = 15;
 public int FramesPerPhoto = 90; public bool Crossfade, Portrait;
 public string Music;
 public Size Frame { get { return Portrait ? new Size(1080, 1920) : new Size(1920, 1080); } }
 /// <summary>
 /// Each crossfade overlaps two photos by FadeFrames. Example: 3 photos at 90 frames with crossfade
 /// give 270 - 2*15 = 240 frames, so Duration is 8 s.
 /// </summary>
 public long Frames(int count) { return (long)FramesPerPhoto * count - (Crossfade ? Math.Max(0, count - 1) * FadeFrames : 0); }
 public double Duration(int count) { return Frames(count) / (double)Fps; }

 /// <summary>
 /// Flattens any alpha onto black, fits the photo inside the frame with even sides and the aspect
 /// ratio kept, centres it with black padding, and sets square pixels.
 /// </summary>
 public static void Compose(Photo photo, PhotoEdits edits, Size frame, string output, CancellationToken token) {
  string scale = "scale=" + frame.Width + ":" + frame.Height + ":force_original_aspect_ratio=decrease:force_divisible_by=2:flags=lanczos";
  string pad = "pad=" + frame.Width + ":" + frame.Height + ":(ow-iw)/2:(oh-ih)/2:black";
  Photos.Render(photo, edits, output, token, Photos.Flatten("black") + "," + scale + "," + pad + ",setsar=1");
 }

 /// <summary>
 /// Loops the still images. With a next image, xfade starts at (frames - 15) / 30 s, e.g. 90 frames
 /// gives 2.5 s, so the fade fills the segment's last 15 frames. Every segment uses the same codec,
 /// frame rate, colour tags and timescale so the concat step can copy streams without re-encoding.
 /// </summary>
 void Segment(string first, string next, string output, int frames, CancellationToken token) {
  List<string> args = new List<string> { "-nostdin", "-v", "error", "-y", "-xerror", "-filter_complex_threads", "2", "-loop", "1", "-framerate", "30", "-i", first };
  if (next != null) {
   string offset = Tools.Number((frames - FadeFrames) / (double)Fps);
   args.AddRange(new[] { "-loop", "1", "-framerate", "30", "-i", next, "-filter_complex", "[0:v]scale=out_color_matrix=bt709,format=yuv444p,setsar=1[a];[1:v]scale=out_color_matrix=bt709,format=yuv444p,setsar=1[b];[a][b]xfade=transition=fade:duration=0.5:offset=" + offset + ",format=yuv420p[v]", "-map", "[v]" });
  } else args.AddRange(new[] { "-map", "0:v", "-vf", "scale=out_color_matrix=bt709,format=yuv444p,setsar=1,format=yuv420p" });
  args.AddRange(new[] { "-frames:v", frames.ToString(), "-an", "-map_metadata", "-1", "-c:v", "libx264", "-threads", "4", "-preset", "veryfast", "-tune", "stillimage", "-crf", "19", "-bf", "0", "-r", "30", "-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709", "-video_track_timescale", "30000", output });
  Tools.Run("ffmpeg", args, token);
 }

 public string Export(IList<Photo> photos, IList<PhotoEdits> edits, string destination, CancellationToken token, Action<int, string> progress, bool preview = false) {
  if (photos.Count == 0) throw new ArgumentException("Include at least one photo.");
  if (FramesPerPhoto < Fps || photos.Count != edits.Count) throw new ArgumentException("Use at least one second per photo.");
  string folder = Path.GetDirectoryName(destination);
  Size frame = preview ? new Size(Frame.Width / 2, Frame.Height / 2) : Frame;
  using (PhotoWorkspace work = new PhotoWorkspace(folder)) {
   List<string> lines = new List<string>();
   string current = work.File("first.png"), next = work.File("next.png");
   Compose(photos[0], edits[0], frame, current, token);
   for (int index = 0; index < photos.Count; index++) {
    token.ThrowIfCancellationRequested();
    progress(index, "Rendering " + Path.GetFileName(photos[index].Path));
    bool fade = Crossfade && index + 1 < photos.Count;
    if (fade) Compose(photos[index + 1], edits[index + 1], frame, next, token);
    string name = "part-" + index + ".mp4";
    // With crossfade, every segment after the first drops 15 frames, because those frames already
    // played in the previous fade. Example: 3 photos at 90 frames give 90, 75 and 75, which sums
    // to Frames(3) = 240.
    Segment(current, fade ? next : null, work.File(name), FramesPerPhoto - (Crossfade && index > 0 ? FadeFrames : 0), token);
    lines.Add("file '" + name + "'");
    // Without a fade, the next photo is composed only here. Swapping the paths makes it the
    // current image and frees the other file for the photo after it.
    if (index + 1 < photos.Count) { if (!fade) Compose(photos[index + 1], edits[index + 1], frame, next, token); string swap = current; current = next; next = swap; }
   }
   progress(photos.Count, "Finishing MP4");
   // The list holds bare file names, which the concat demuxer resolves next to the list file, as
   // -safe 1 requires.
   File.WriteAllLines(work.File("segments.txt"), lines);
   string temporary = work.File("slideshow.mp4");
   List<string> args = new List<string> { "-nostdin", "-v", "error", "-y", "-xerror", "-f", "concat", "-safe", "1", "-i", work.File("segments.txt") };
   // asetpts makes the music start at zero and apad pads it with silence. -t then cuts the output
   // to the computed slideshow duration, so short or long tracks both match the video.
   if (!string.IsNullOrEmpty(Music)) args.AddRange(new[] { "-protocol_whitelist", "file,pipe", "-i", Music, "-map", "0:v:0", "-map", "1:a:0", "-c:a", "aac", "-b:a", "192k", "-af", "asetpts=PTS-STARTPTS,apad", "-t", Tools.Number(Duration(photos.Count)) });
   else args.AddRange(new[] { "-map", "0:v:0", "-an" });
   // Video is stream-copied. +faststart moves the index to the front of the file.
   args.AddRange(new[] { "-c:v", "copy", "-map_metadata", "-1", "-map_chapters", "-1", "-movflags", "+faststart", temporary });
   Tools.Run("ffmpeg", args, token); token.ThrowIfCancellationRequested();
   return MediaEditing.Publish(temporary, folder, Path.GetFileNameWithoutExtension(destination), ".mp4");
  }
 }
}
}
