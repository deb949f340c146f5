/*
 * Splits one clip into several files and joins several clips into one file, both by running FFmpeg
 * into a hidden temporary file in the output folder and then moving it to a free name. PlanSplit
 * turns a mode and a text value into ordered part ranges inside the retained start and end. Split
 * encodes those parts one after another through Converter.Encode and maps each part's progress
 * onto the whole job. Join builds one filter graph that gives every clip the same frame, frame
 * rate and audio format, concatenates them, and reads FFmpeg's progress output through Report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
namespace Velmevan.Media {
internal static class MediaEditing {
public const int MaximumParts = 1000;
/// <summary>
/// Reads only "out_time_us=" lines, which are in microseconds, and turns them into a fraction of
/// the duration; for example 30000000 against 60 seconds gives 0.5. The value is capped at .999, so
/// 1 is reported only after the file is published.
/// </summary>
internal static void Report(string line, double duration, Action<double> progress) {
if (progress == null || !line.StartsWith("out_time_us=", StringComparison.Ordinal)) return;
double value;
if (double.TryParse(line.Substring(12), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
progress(Math.Max(0, Math.Min(.999, value / 1000000.0 / duration)));
}

/// <summary>
/// Accepts a plain number in the current culture, then in invariant culture, so "1,5" and "1.5" can
/// both parse; otherwise a TimeSpan such as 00:01:00 gives 60. Negative results are rejected.
/// </summary>
public static bool TryTime(string text, out double seconds) {
if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out seconds) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
return seconds >= 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds);
TimeSpan span;
if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out span)) { seconds = span.TotalSeconds; return seconds >= 0; }
return false;
}

public static List<ClipPart> PlanSplit(MediaClip clip, int mode, string value) {
// An end of zero or less means the clip is untrimmed, so the media duration is used.
double start = clip.Settings.Start, end = clip.Settings.End > 0 ? clip.Settings.End : clip.Media.Duration, minimum = ConversionSettings.MinimumDuration(clip.Media);
if (end - start < minimum * 2) throw new ArgumentException("The retained clip is too short to split.");
// The list holds the boundaries, starting with the retained start; end is added later, and each
// adjacent pair becomes one part.
List<double> cuts = new List<double>{start};
if (mode == 0) {
double length; double parts;
if (!TryTime(value, out length) || length < minimum) throw new ArgumentException("Enter a positive part duration, such as 60 or 00:01:00.");
// Example: start 0, end 150, length 60 gives 3 parts, with cuts at 60 and 120 and a last part of
// 30.
parts = Math.Ceiling((end - start) / length);
if (parts > MaximumParts) throw new ArgumentException("Choose longer parts (at most 1,000 parts).");
for (int i = 1; i < parts; i++) cuts.Add(start + length * i);
// A remainder shorter than the minimum is merged into the previous part; for example with range 0
// to 121, length 60 and minimum 2, the cut at 120 is dropped, giving 0 to 60 and 60 to 121.
if (cuts.Count > 1 && end - cuts.Last() < minimum) cuts.RemoveAt(cuts.Count - 1);
} else if (mode == 1) {
int parts;
if (!int.TryParse(value, out parts) || parts < 2 || parts > MaximumParts) throw new ArgumentException("Choose between 2 and 1,000 parts.");
// Equal parts; start 10, end 40 and 3 parts give cuts at 20 and 30.
for (int i = 1; i < parts; i++) cuts.Add(start + (end - start) * i / parts);
} else if (mode == 2) {
// Cut times are positions in the source, separated by semicolons or line breaks, and each must lie
// strictly inside the range.
foreach (string part in value.Split(new[]{';', '\n', '\r'}, StringSplitOptions.RemoveEmptyEntries)) {
double cut;
if (!TryTime(part.Trim(), out cut) || cut <= start || cut >= end) throw new ArgumentException("Every cut must be inside the retained range. Separate source times with semicolons, e.g. 00:00:10; 00:00:25.");
cuts.Add(cut);
// The list already holds the start, so more than 1,000 entries means more than 999 cuts.
if (cuts.Count > MaximumParts) throw new ArgumentException("Use at most 999 cuts.");
}
// Equal neighbouring cuts pass this order check and are rejected later by the minimum length
// check.
if (!cuts.Skip(1).SequenceEqual(cuts.Skip(1).OrderBy(x => x))) throw new ArgumentException("Enter cut positions in increasing order.");
} else throw new ArgumentException("Choose how to split the file.");
cuts.Add(end);
List<ClipPart> output = new List<ClipPart>();
for (int i=1;i<cuts.Count;i++) {
// The small tolerance absorbs rounding from the divisions above.
if (cuts[i] - cuts[i - 1] < minimum - .0000001) throw new ArgumentException("Every part needs a positive duration. Move a cut or choose another duration.");
output.Add(new ClipPart{Start=cuts[i-1],End=cuts[i]});
}
if (output.Count < 2) throw new ArgumentException("These settings make only one part. Choose a shorter duration or add a cut.");
return output;
}

/// <summary>
/// Tries "name", then "name (1)", "name (2)" and so on; a move that fails because the target
/// already exists moves on to the next number.
/// </summary>
internal static string Publish(string temporary, string folder, string name, string extension) {
if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0) throw new IOException("No output was produced.");
int attempt = 0; string result;
while (true) {
result = Path.Combine(folder, name + (attempt == 0 ? "" : " (" + attempt + ")") + extension);
try {
File.Move(temporary, result);
break;
} catch (IOException) {
// Rethrows when the failure was not caused by an existing target, so other errors do not loop.
if (!File.Exists(result)) throw;
}
attempt++;
}
return result;
}

/// <summary>
/// Rejects blank names, invalid filename characters and a trailing dot or space.
/// </summary>
private static string ValidName(string name) {
if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal)) throw new ArgumentException("Enter a filename without an extension or special path characters.");
return name;
}

/// <summary>
/// Publishes each part as soon as it is encoded and calls completed with its path. On cancellation
/// or failure, parts already published stay on disk.
/// </summary>
public static List<string> Split(MediaClip clip, IList<ClipPart> parts, ConversionSettings outputSettings, string folder, string name, CancellationToken token, Action<double> progress, Action<string> completed) {
ValidName(name);
if (parts.Count < 2 || parts.Count > MaximumParts) throw new ArgumentException("Choose between 2 and 1,000 parts.");
folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder);
List<string> outputs = new List<string>();
// The sum of part durations is the denominator for overall progress.
double total = parts.Sum(p=>p.Duration), completedTime=0;
for (int index=0;index<parts.Count;index++) {
token.ThrowIfCancellationRequested();
// Works on a copy so the caller's settings stay unchanged. The audio track and mute come from the
// clip.
ConversionSettings settings = outputSettings.Copy();
settings.Start = parts[index].Start; settings.End = parts[index].End; settings.AudioIndex = clip.Settings.AudioIndex; settings.Mute = clip.Settings.Mute; settings.Destination = folder;
// Example: parts of 30 and 60 seconds with the second half done report (30 + 60 × 0.5) / 90 ≈
// 0.67.
double offset = completedTime, length = parts[index].Duration;
string basePart = name + " - part " + (index + 1).ToString("000", CultureInfo.InvariantCulture);
settings.Validate(clip.Media);
// The dot-prefixed GUID name keeps temporary files apart from published ones and from each other.
string temporary = Path.Combine(folder, ".velmevan-split-"+Guid.NewGuid().ToString("N")+"."+settings.Format.ToLowerInvariant());
try {
 string passLog = temporary + "-pass";
 try {
  Converter.Encode(clip.Media,settings,temporary,passLog,token,v=>{ if(progress!=null)progress((offset+length*v)/total); });
  token.ThrowIfCancellationRequested();
  string output = Publish(temporary, folder, basePart, "."+settings.Format.ToLowerInvariant());
  outputs.Add(output); if (completed != null) completed(output);
 } finally {
  // Deletes every file whose name begins with the pass-log name, whatever suffix the encoder
  // added.
  foreach(string log in Directory.GetFiles(folder, Path.GetFileName(passLog)+"*")) File.Delete(log);
 }
} finally {
 if (File.Exists(temporary)) File.Delete(temporary);
}
 completedTime += length;
 if (progress != null) progress(completedTime / total);
}
 return outputs;
}

public static string Join(IList<MediaClip> clips, ConversionSettings outputSettings, string folder, string name, CancellationToken token, Action<double> progress) {
ValidName(name);
if (clips.Count < 2) throw new ArgumentException("Select at least two files to join.");
// Joins use fixed quality settings, so the target size is cleared.
ConversionSettings settings = outputSettings.Copy(); settings.TargetMB = 0;
if (settings.Format == "GIF") throw new ArgumentException("Choose a video or audio format to join files.");
if (settings.VideoOutput && clips.Any(c => !c.Media.HasVideo)) throw new ArgumentException("Video joins need video in every file. Choose an audio format to join audio and video sources as audio.");
if (!settings.VideoOutput && clips.Any(c => c.Media.Audio.Count == 0 || c.Settings.Mute)) throw new ArgumentException("Every file needs an enabled audio track for an audio join.");
foreach(MediaClip clip in clips){ if(!File.Exists(clip.Media.Path)) throw new IOException("A source file no longer exists."); clip.Settings.Validate(clip.Media); }
folder = Path.GetFullPath(folder); Directory.CreateDirectory(folder);
string temporary = Path.Combine(folder, ".velmevan-join-" + Guid.NewGuid().ToString("N") + "." + settings.Format.ToLowerInvariant());
List<string> arguments = new List<string>{"-hide_banner","-loglevel","warning","-nostdin","-y"};
// Each input gets its own -ss and -t, so only its retained range is read, and input number i
// matches the [i:...] labels in the filter.
foreach (MediaClip clip in clips) arguments.AddRange(new []{"-protocol_whitelist","file,pipe","-ss",Tools.Number(clip.Settings.Start),"-t",Tools.Number(clip.Settings.Duration(clip.Media)),"-i",clip.Media.Path});
// When some clips lack enabled audio, generated silence takes their place, so every concat segment
// has an audio stream.
bool audio = !settings.Mute && clips.Any(c => c.Media.Audio.Count > 0 && !c.Settings.Mute);
StringBuilder filter = new StringBuilder();
// Takes the "W:H" that Converter.Scale gives for the first clip, the text after the last "scale="
// up to the next comma; every clip is fitted into that frame.
string size = settings.VideoOutput ? Converter.Scale(clips[0].Media, settings, false).Split(new[]{"scale="},StringSplitOptions.None).Last().Split(',')[0] : "";
string[] box = size.Split(':');
for (int i=0;i<clips.Count;i++) {
var clip = clips[i]; string n = i.ToString(CultureInfo.InvariantCulture);
if (settings.VideoOutput) {
 ConversionSettings fitSettings = new ConversionSettings{Resolution="Custom", Width=int.Parse(box[0],CultureInfo.InvariantCulture), Height=int.Parse(box[1],CultureInfo.InvariantCulture)};
 // Each clip is scaled to fit the box, padded centred with black, and set to 30 fps, yuv420p and
 // zero-based timestamps so concat accepts the segments.
 filter.Append("[").Append(n).Append(":").Append(clip.Media.VideoIndex).Append("]").Append(Converter.Scale(clip.Media,fitSettings,false))
 .Append(",pad=").Append(size).Append(":(ow-iw)/2:(oh-ih)/2:black")
 .Append(",fps=30,format=yuv420p,settb=AVTB,setpts=PTS-STARTPTS[v").Append(n).Append("];");
}
if (audio) {
 // apad lengthens the audio and atrim cuts it to the clip's duration, so each audio segment
 // matches its picture segment.
 if (clip.Media.Audio.Count > 0 && !clip.Settings.Mute) filter.Append("[").Append(n).Append(":").Append(clip.Settings.AudioIndex).Append("]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad,atrim=duration=").Append(Tools.Number(clip.Settings.Duration(clip.Media))).Append(",asetpts=PTS-STARTPTS[a").Append(n).Append("];");
 else filter.Append("anullsrc=r=48000:cl=stereo,atrim=duration=").Append(Tools.Number(clip.Settings.Duration(clip.Media))).Append(",asetpts=PTS-STARTPTS[a").Append(n).Append("];");
}
}
// Concat takes its inputs per segment in order, as [v0][a0][v1][a1].
for (int i=0;i<clips.Count;i++) { if(settings.VideoOutput)filter.Append("[v").Append(i).Append(']'); if(audio)filter.Append("[a").Append(i).Append(']'); }
filter.Append("concat=n=").Append(clips.Count).Append(":v=").Append(settings.VideoOutput?1:0).Append(":a=").Append(audio?1:0);
if (settings.VideoOutput) filter.Append("[v]"); if(audio)filter.Append("[a]");
arguments.AddRange(new []{"-filter_complex",filter.ToString(),"-map_metadata","-1","-map_chapters","-1","-sn","-dn"});
if (settings.VideoOutput) {
 arguments.AddRange(new[]{"-map","[v]","-c:v",settings.Format=="WebM"?"libvpx-vp9":"libx264","-pix_fmt","yuv420p"});
 // Quality 0 to 2 picks the CRF; a higher index gives a lower CRF.
 if (settings.Format=="WebM") arguments.AddRange(new[]{"-b:v","0","-crf",new[]{"38","32","24"}[settings.Quality],"-deadline","good","-cpu-used","3"});
 else arguments.AddRange(new[]{"-preset","medium","-crf",new[]{"28","23","18"}[settings.Quality]});
} else arguments.Add("-vn");
if (audio) {
 arguments.AddRange(new[]{"-map","[a]","-c:a",settings.Format=="MP3"?"libmp3lame":settings.Format=="WAV"?"pcm_s16le":settings.Format=="FLAC"?"flac":settings.Format=="Ogg"?"libvorbis":settings.Format=="WebM"?"libopus":"aac"});
 if(settings.Format=="Ogg")arguments.AddRange(new[]{"-q:a",new[]{"3","5","7"}[settings.Quality]});
 else if(!settings.Lossless)arguments.AddRange(new[]{"-b:a",(settings.Format=="MP3"?new[]{128,192,320}[settings.Quality]:settings.AudioKbps)+"k"});
} else arguments.Add("-an");
// faststart puts the index at the start of MP4 and MOV files.
if (settings.Format=="MP4" || settings.Format=="MOV") arguments.AddRange(new[]{"-movflags","+faststart"});
arguments.AddRange(new[]{"-progress","pipe:1","-nostats",temporary});
try {
 // Progress is measured against the total retained duration of all clips.
 Tools.Run("ffmpeg",arguments,token,line=>Report(line,clips.Sum(c=>c.Settings.Duration(c.Media)),progress),0,null,null);
 token.ThrowIfCancellationRequested();
 string output = Publish(temporary,folder,name,"."+settings.Format.ToLowerInvariant());
 if(progress!=null)progress(1); return output;
} finally {if(File.Exists(temporary))File.Delete(temporary);}
}
}
}
