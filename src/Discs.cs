/*
 * Finds importable media under a drive or folder, copies the chosen items into a destination
 * folder, and builds burn-ready disc projects. Scan decides between three readers: audio CD tracks
 * (AudioCd), DVD-Video programs parsed from the title-set IFO files, or a recursive search for
 * known media extensions. Import copies, rips or extracts each entry to a temporary file, probes
 * it, then renames it to a unique final name with Publish. Create validates the clips against the
 * disc type, encodes them with FFmpeg into a private work folder, and then either pads the WAV
 * tracks and writes a cue sheet, or builds an ISO. It moves the result out of the work folder only
 * after every check passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Velmevan.Media
{
    /// <summary>
    /// One selectable item from Scan. Audio CD tracks have Track above zero and a sector span. DVD
    /// programs carry Vobs and Ranges. Plain files carry only Name and Path. Import uses exactly
    /// these fields to pick how to extract each one.
    /// </summary>
    internal sealed class DiscEntry
    {
        public string Name;
        public string Path;
        /// <summary>
        /// A value above zero marks an audio CD track and makes Import use AudioCd.Extract and a
        /// .wav temp file.
        /// </summary>
        public int Track;
        public int FirstSector;
        /// <summary>
        /// Exclusive end. Import treats EndSector - FirstSector as the track length in sectors.
        /// </summary>
        public int EndSector;
        public List<string> Vobs;
        /// <summary>
        /// Sector spans as (start, exclusive end), counted over the title set's numbered VOB files
        /// taken as one continuous stream.
        /// </summary>
        public List<Tuple<long, long>> Ranges;
        public double Duration;
        /// <summary>
        /// The duration suffix is added only when Duration is positive, so plain files found by
        /// Scan show just their name.
        /// </summary>
        public override string ToString()
        {
            return Name + (Duration > 0 ? "  ·  " + MediaInfo.Time(Duration) : "");
        }
    }
    /// <summary>
    /// Result of Create. Folder is always set. Image is set only for ISO projects and Audio only
    /// for audio CD projects.
    /// </summary>
    internal sealed class DiscProject
    {
        public string Folder;
        public string Image;
        public List<string> Audio = new List<string>();
        public long Capacity;
    }
    internal static class Discs
    {
        public const long CD = 734003200, DVD = 4700000000L, DVD9 = 8500000000L;

        /// <summary>
        /// Membership is case-insensitive, so ".MP4" and ".mp4" both match the value returned by
        /// Path.GetExtension.
        /// </summary>
        static readonly HashSet<string> Extensions = new HashSet<string>(
            ".mp4 .mkv .mov .avi .webm .wmv .m4v .mpg .mpeg .ts .mts .m2ts .3gp .mp3 .m4a .aac .wav .flac .ogg .opus .wma .aiff .aif .amr .gif .vob .dat".Split(' '),
            StringComparer.OrdinalIgnoreCase);

        public static List<DiscEntry> Scan(string path, DiscImportKind kind, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose a disc drive or media folder.");
            path = path.Trim();
            // A bare drive letter such as "D:" would resolve to the current directory on that
            // drive. Appending the separator makes it the drive root "D:\".
            if (path.Length == 2 && path[1] == ':') path += Path.DirectorySeparatorChar;
            path = Path.GetFullPath(path);

            // In Auto mode the audio CD reader wins only when HasAudioCdTracks sees .cda files at
            // a CD drive root. Otherwise a VIDEO_TS folder is tried, then the plain file search.
            if (kind == DiscImportKind.AudioCd || kind == DiscImportKind.AutoDetect && HasAudioCdTracks(path))
                return AudioCd.ReadTable(path);

            // Accepts either the disc root, which holds VIDEO_TS, or the VIDEO_TS folder itself.
            var video = Directory.Exists(Path.Combine(path, "VIDEO_TS")) ? Path.Combine(path, "VIDEO_TS") : path;
            if (File.Exists(Path.Combine(video, "VIDEO_TS.IFO"))) return DvdPrograms(video, token);

            // Depth-first walk with an explicit stack. Files are sorted within each folder, but
            // subfolders come out in reverse of the order they were pushed.
            var result = new List<DiscEntry>();
            var folders = new Stack<string>();
            folders.Push(path);
            while (folders.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string folder = folders.Pop();
                foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    if (Extensions.Contains(Path.GetExtension(file)))
                        result.Add(new DiscEntry { Name = Path.GetFileName(file), Path = file });
                foreach (string child in Directory.GetDirectories(folder))
                    if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) folders.Push(child);
            }
            return result;
        }

        /// <summary>
        /// True only when the path is exactly a drive root like "D:\" (three characters), the drive
        /// is a CD-ROM drive, and the root lists at least one .cda file.
        /// </summary>
        static bool HasAudioCdTracks(string path)
        {
            string root = Path.GetPathRoot(path);
            // The extension is checked again exactly because a three-letter wildcard like "*.cda"
            // can also match files whose extension only starts with those letters.
            return root.Length == 3 && string.Equals(path, root, StringComparison.OrdinalIgnoreCase) &&
                   new DriveInfo(root).DriveType == DriveType.CDRom &&
                   Directory.EnumerateFiles(root, "*.cda").Any(file => string.Equals(Path.GetExtension(file), ".cda", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Big-endian reads, as the IFO data stores them. For example, bytes 0x01 0x02 give 258.
        /// </summary>
        static int U16(byte[] data, int at) { Bounds(data, at, 2); return (data[at] << 8) | data[at + 1]; }
        static int U32(byte[] data, int at)
        {
            Bounds(data, at, 4);
            uint value = ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];
            // Values above int.MaxValue are rejected so every offset stays a non-negative int.
            // Later arithmetic on them uses checked, so overflow throws instead of wrapping.
            if (value > int.MaxValue) throw new InvalidDataException("DVD navigation data is too large.");
            return (int)value;
        }
        static void Bounds(byte[] data, int at, int size)
        {
            // Written as at > Length - size rather than at + size > Length, so a large at cannot
            // overflow the test.
            if (at < 0 || at > data.Length - size) throw new InvalidDataException("Incomplete DVD navigation data.");
        }
        /// <summary>
        /// Two decimal digits packed into nibbles. For example, 0x59 gives 5 * 10 + 9 = 59.
        /// </summary>
        static int Bcd(int n) { return (n >> 4) * 10 + (n & 15); }

        /// <summary>
        /// Parses each VTS_??_0.IFO and returns one entry per program that has cells and no flagged
        /// cells. Sector ranges are checked against the total size of the title set's VOB files.
        /// Throws when nothing usable is found.
        /// </summary>
        public static List<DiscEntry> DvdPrograms(string folder, CancellationToken token)
        {
            var result = new List<DiscEntry>();
            foreach (string ifo in Directory.GetFiles(folder, "VTS_??_0.IFO").OrderBy(f => f))
            {
                token.ThrowIfCancellationRequested();
                byte[] data = File.ReadAllBytes(ifo);
                // At least 208 bytes are needed because the next read takes four bytes at offset
                // 204.
                if (data.Length < 208 || Encoding.ASCII.GetString(data, 0, 12) != "DVDVIDEO-VTS")
                    throw new InvalidDataException("Invalid DVD title set.");
                // The stored value counts 2048-byte sectors. checked turns an oversized product
                // into an exception rather than a wrapped offset. Zero means the title set has no
                // such table and is skipped.
                int pgc = checked(U32(data, 204) * 2048);
                if (pgc == 0) continue;
                int count = U16(data, pgc);
                if (count > 999) throw new InvalidDataException("Too many DVD programs.");
                // Takes the first six characters of the IFO name, for example "VTS_01" from
                // "VTS_01_0.IFO", to find the matching VOB files.
                string set = Path.GetFileName(ifo).Substring(0, 6);
                // Keeps only eight-character names ending in 1 to 9, such as VTS_01_1. VTS_01_0 is
                // left out. The ordinal order makes the files line up as one stream for
                // ExtractDvd.
                var vobs = Directory.GetFiles(folder, set + "_*.VOB")
                    .Where(f => Path.GetFileNameWithoutExtension(f).Length == 8 &&
                                Path.GetFileNameWithoutExtension(f)[7] >= '1' &&
                                Path.GetFileNameWithoutExtension(f)[7] <= '9')
                    .OrderBy(f => f).ToList();
                if (vobs.Count == 0) continue;
                // Whole sectors across all VOBs. It is the upper bound for every cell end below.
                long sectors = vobs.Sum(f => new FileInfo(f).Length / 2048);
                for (int i = 0; i < count; i++)
                {
                    // Each offset-table entry is 8 bytes. Its second 32-bit field is the program's
                    // offset relative to the table start.
                    int at = checked(pgc + U32(data, pgc + 8 + i * 8 + 4));
                    // 236 bytes covers the duration bytes at +4..+6 and the 16-bit cell-table
                    // offset at +232.
                    Bounds(data, at, 236);
                    int cells = data[at + 3]; if (cells == 0) continue;
                    int playback = checked(at + U16(data, at + 232));
                    var ranges = new List<Tuple<long, long>>();
                    bool blockedCell = false;
                    for (int c = 0; c < cells; c++)
                    {
                        // Cell records are 24 bytes. The first sector is at +8 and the last sector
                        // at +20, and 1 is added to make the end exclusive.
                        int cell = checked(playback + c * 24);
                        Bounds(data, cell, 24);
                        // If any cell has a bit of 0x30 set, the whole program is dropped after
                        // the loop. The cells are still bounds-checked first.
                        blockedCell |= (data[cell] & 0x30) != 0;
                        long start = U32(data, cell + 8), end = U32(data, cell + 20) + 1L;
                        if (end <= start || end > sectors) throw new InvalidDataException("DVD cell points outside the title files.");
                        ranges.Add(Tuple.Create(start, end));
                    }
                    if (blockedCell) continue;
                    // Hours, minutes and seconds in BCD. For example, 0x01, 0x23, 0x45 gives 3600
                    // + 1380 + 45 = 5025 seconds. The byte at +7 is not used.
                    double duration = Bcd(data[at + 4]) * 3600 + Bcd(data[at + 5]) * 60 + Bcd(data[at + 6]);
                    result.Add(new DiscEntry { Name = set + " · Program " + (i + 1).ToString("00"), Path = folder, Vobs = vobs, Ranges = ranges, Duration = duration });
                }
            }
            if (result.Count == 0) throw new InvalidDataException("No supported DVD programs found. Multi-angle DVDs and encrypted discs are not supported.");
            return result;
        }
        /// <summary>
        /// Imports entries in order. Each one is written to a temp file, probed, then renamed.
        /// Failures are wrapped with the entry name. Items already published stay, and the temp
        /// file is always removed.
        /// </summary>
        public static List<string> Import(IList<DiscEntry> entries, string destination, CancellationToken token,
            Action<double, string> report, Action<string> imported = null, bool recoverAudio = false, int skipOpeningSeconds = 0)
        {
            if (entries.Count == 0) throw new ArgumentException("Select at least one item.");
            // Converts seconds to sectors at 75 per second, so a 10-second skip is 750 sectors. It
            // must be shorter than every selected track, and that is checked before anything is
            // written.
            int recoveredSkip = recoverAudio ? checked(skipOpeningSeconds * 75) : 0;
            foreach (DiscEntry entry in entries.Where(entry => entry.Track > 0))
                if (recoveredSkip < 0 || recoveredSkip >= entry.EndSector - entry.FirstSector)
                    throw new ArgumentException("The opening skip must be shorter than " + entry.Name + ".");
            Directory.CreateDirectory(destination);
            var imports = new List<string>();
            for (int d = 0; d < entries.Count; d++)
            {
                token.ThrowIfCancellationRequested();
                DiscEntry entry = entries[d];
                int index = d;
                // Maps progress for one item onto the whole run. With 4 entries, item index 1 at
                // half done reports (1 + 0.5) / 4 = 0.375.
                Action<double> item = v => { if (report != null) report((index + v) / entries.Count, entry.Name); };
                // A random temp name in the destination keeps partial output apart from real
                // files. The final rename then stays on the same volume. The extension follows the
                // extraction path.
                string temp = Path.Combine(destination, ".velmevan-disc-" + Guid.NewGuid().ToString("N") + (entry.Track > 0 ? ".wav" : entry.Vobs != null ? ".mpg" : Path.GetExtension(entry.Path)));
                try
                {
                    int recovered = 0;
                    if (entry.Track > 0) recovered = AudioCd.Extract(entry, temp, token, item,
                        recoverAudio, recoveredSkip,
                        sector => { if (report != null) { double p = (double)(sector - entry.FirstSector) / (entry.EndSector - entry.FirstSector); report((index + p) / entries.Count, entry.Name + " · Waiting for drive at sector " + sector); } });
                    else if (entry.Vobs != null) ExtractDvd(entry, temp, token, item);
                    else using (var input = File.OpenRead(entry.Path)) using (var output = File.Create(temp))
                            Copy(input, output, input.Length, token, item);
                    token.ThrowIfCancellationRequested();
                    // The file is probed before it is published. If Probe throws, the catch wraps
                    // the error and finally deletes the temp file, so nothing reaches the
                    // destination.
                    MediaInfo.Probe(temp, token);
                    string label = entry.Track > 0 || entry.Vobs != null ? entry.Name : Path.GetFileNameWithoutExtension(entry.Path);
                    if (recovered > 0) label += " (recovered)";
                    // Disc-style names such as "VTS_01 · Program 02" become "VTS_01 - Program 02"
                    // before sanitising.
                    string final = Publish(temp, destination, label.Replace(" · ", " - "), Path.GetExtension(temp));
                    imports.Add(final);
                    if (imported != null) imported(final);
                    item(1);
                }
                catch (Exception ex)
                {
                    // Cancellation passes through unwrapped so callers can tell it apart from
                    // failures.
                    if (ex is OperationCanceledException) throw;
                    throw new IOException("Could not import " + entry.Name + ". Completed imports are kept. " + ex.Message, ex);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            return imports;
        }

        /// <summary>
        /// Concatenates the program's sector ranges from the VOB files. Each range is mapped onto
        /// the files by a running byte offset. For example, with a first file of 1,073,741,824
        /// bytes, a range from 1,073,000,000 to 1,074,000,000 copies 741,824 bytes from the first
        /// file and 258,176 bytes from the start of the second.
        /// </summary>
        static void ExtractDvd(DiscEntry entry, string target, CancellationToken token, Action<double> progress)
        {
            long total = entry.Ranges.Sum(r => r.Item2 - r.Item1) * 2048L, written = 0;
            using (var output = File.Create(target))
                foreach (var range in entry.Ranges)
                {
                    long start = range.Item1 * 2048L, end = range.Item2 * 2048L, baseOffset = 0;
                    foreach (string file in entry.Vobs)
                    {
                        token.ThrowIfCancellationRequested();
                        long fileLength = new FileInfo(file).Length;
                        // The overlap of this range with the current file, in file-local bytes. It
                        // is empty when the range lies wholly before or after the file.
                        long from = Math.Max(0, start - baseOffset), to = Math.Min(fileLength, end - baseOffset);
                        if (to > from) using (var source = File.OpenRead(file))
                            {
                                source.Position = from;
                                long baseDone = written;
                                // baseDone captures the bytes written before this chunk, so
                                // progress rises steadily over the program's total.
                                Copy(source, output, to - from, token, v => progress((baseDone + v * (to - from)) / total));
                                written += to - from;
                            }
                        baseOffset += fileLength;
                        // Later files start past the range end, so scanning them would copy
                        // nothing.
                        if (baseOffset >= end) break;
                    }
                }
        }
        /// <summary>
        /// Copies exactly length bytes in chunks of up to 1 MiB, checking for cancellation before
        /// each read. A source that ends early throws rather than leaving a short file.
        /// </summary>
        internal static void Copy(Stream input, Stream output, long length, CancellationToken token, Action<double> progress)
        {
            var buffer = new byte[1024 * 1024]; long done = 0;
            while (done < length)
            {
                token.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length - done));
                if (read == 0) throw new EndOfStreamException("The source ended before all data could be read.");
                output.Write(buffer, 0, read); done += read;
                if (progress != null) progress(done / (double)Math.Max(1L, length));
            }
        }
        /// <summary>
        /// Sanitises the name, keeps up to 100 characters, and falls back to "Disc" when nothing is
        /// left. It then tries "name", "name (1)", "name (2)" and so on. Any other IOException is
        /// rethrown.
        /// </summary>
        internal static string Publish(string temp, string folder, string name, string extension)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Trailing dots are trimmed because Windows does not keep them at the end of file
            // names.
            name = name.Trim().TrimEnd('.');
            if (name.Length == 0) name = "Disc";
            if (name.Length > 100) name = name.Substring(0, 100);
            for (int i = 0; ; i++)
            {
                string final = Path.Combine(folder, name + (i == 0 ? "" : " (" + i + ")") + extension);
                try { File.Move(temp, final); return final; }
                catch (IOException) { if (!File.Exists(final)) throw; }
            }
        }
        /// <summary>
        /// kind 0 copies files into a data ISO, kind 1 builds audio CD tracks with a cue sheet, and
        /// kind 2 builds a DVD-Video ISO. Everything is built in a hidden work folder that is
        /// always deleted. The finished folder or image is moved out only at the end.
        /// </summary>
        public static DiscProject Create(IList<MediaClip> clips, int kind, bool pal, long capacity, string folder,
            CancellationToken token, Action<double, string> report)
        {
            if (clips.Count == 0) throw new ArgumentException("Add or select files in the main queue first.");
            if (kind < 0 || kind > 2) throw new ArgumentException("Choose a disc type.");
            if (kind != 0)
                foreach (MediaClip clip in clips)
                {
                    clip.Settings.Validate(clip.Media);
                    if (kind == 2 && !clip.Media.HasVideo) throw new ArgumentException("DVD-Video needs video in every source.");
                    if (kind == 1 && (clip.Settings.Mute || clip.Media.Audio.Count == 0)) throw new ArgumentException("Audio CD needs an enabled audio track in every source.");
                }
            double seconds = clips.Sum(c => c.Settings.Duration(c.Media));
            if (kind == 2 && clips.Count > 99) throw new ArgumentException("DVD-Video supports at most 99 titles.");
            // 4800 seconds is 80 minutes, and each track is counted with 2 extra seconds for its
            // gap. For example, 20 tracks of 230 s give 4600 + 40 = 4640, which is accepted.
            if (kind == 1 && (clips.Count > 99 || clips.Any(c => c.Settings.Duration(c.Media) < 4) || seconds + clips.Count * 2 > 4800))
                throw new ArgumentException("Audio CD allows up to 99 tracks, at least 4 seconds each, and 80 minutes including track gaps.");
            // Leaves 2 MiB of the capacity free for file-system overhead in the image.
            if (kind == 0 && clips.Sum(c => new FileInfo(c.Media.Path).Length) > capacity - 2L * 1024 * 1024)
                throw new ArgumentException("The source files exceed the selected disc capacity.");
            // Video bits per second that fill 92% of the disc after a 224,000 b/s allowance,
            // capped at 8,000,000. For 7200 s on DVD: 4.7e9 * 0.92 * 8 / 7200 - 224000 ≈
            // 4,580,444. For 3600 s the result is about 9.38 million, so the cap applies.
            int bitsPerSecond = (int)Math.Min(8e6, capacity * 0.92 * 8 / Math.Max(1, seconds) - 224000);
            // Below 1,000,000 b/s the DVD build is refused before any encoding starts.
            if (kind == 2 && bitsPerSecond < 1000000) throw new ArgumentException("These clips are too long for this DVD. Choose a larger disc or shorten the selection.");
            Directory.CreateDirectory(folder);
            string work = Path.Combine(folder, ".velmevan-disc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var result = new DiscProject { Capacity = capacity };
            // ready becomes true only once the output has been published. The finally block uses
            // it to decide whether the returned audio list is still valid.
            bool ready = false;
            try
            {
                var tracks = new List<string>();
                for (int i = 0; i < clips.Count && kind != 0; i++)
                {
                    MediaClip clip = clips[i]; int index = i;
                    string track = Path.Combine(work, "Track " + (i + 1).ToString("00") + (kind == 1 ? ".wav" : ".mpg"));
                    // -ss placed before -i seeks the input, and -t limits output to the clip's
                    // trimmed duration. Progress lines go to standard output and are parsed below.
                    var args = new List<string> { "-hide_banner", "-v", "error", "-nostdin", "-protocol_whitelist", "file,pipe",
                        "-ss", Tools.Number(clip.Settings.Start), "-i", clip.Media.Path, "-t", Tools.Number(clip.Settings.Duration(clip.Media)) };
                    if (kind == 1)
                        args.AddRange(new[] { "-map", "0:" + clip.Settings.AudioIndex, "-vn", "-ar", "44100", "-ac", "2", "-c:a", "pcm_s16le" });
                    else
                    {
                        args.AddRange(new[] { "-map", "0:" + clip.Media.VideoIndex });
                        bool hasAudio = !clip.Settings.Mute && clip.Media.Audio.Count > 0;
                        if (hasAudio) args.AddRange(new[] { "-map", "0:" + clip.Settings.AudioIndex });
                        else args.Add("-an");
                        // First fits the picture into 1280x720 with centred padding, then squeezes
                        // it to 720 wide. The SAR restores 16:9: 720 * 64/45 = 1024 and 1024/576 =
                        // 16/9, while 720 * 32/27 ≈ 853 and 853/480 ≈ 16/9.
                        string scale = "scale=1280:720:force_original_aspect_ratio=decrease:force_divisible_by=2:reset_sar=1," +
                                       "pad=1280:720:(ow-iw)/2:(oh-ih)/2,scale=720:" + (pal ? "576" : "480") + ",setsar=" + (pal ? "64/45" : "32/27");
                        // HDR sources are tone-mapped to BT.709 in 8-bit 4:2:0 before the same
                        // scaling chain runs.
                        if (clip.Media.Hdr) scale = "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709," +
                            "tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p," + scale;
                        args.AddRange(new[] { "-target", pal ? "pal-dvd" : "ntsc-dvd", "-b:v", bitsPerSecond.ToString(CultureInfo.InvariantCulture),
                            "-maxrate:v", "8000000", "-vf", scale, "-aspect", "16:9" });
                        if (hasAudio) args.AddRange(new[] { "-c:a", "ac3", "-b:a", "192k", "-ac", "2" });
                    }
                    args.AddRange(new[] { "-progress", "pipe:1", "-y", track });
                    Tools.Run("ffmpeg", args, token, line =>
                    {
                        double microseconds;
                        if (line.StartsWith("out_time_us=") && double.TryParse(line.Substring(12), NumberStyles.Float, CultureInfo.InvariantCulture, out microseconds) && report != null)
                            report(0.8 * (index + Math.Min(1, microseconds / 1e6 / clip.Settings.Duration(clip.Media))) / clips.Count, "Preparing track " + (index + 1));
                    });
                    tracks.Add(track);
                }
                if (kind == 1)
                {
                    var cue = new StringBuilder();
                    for (int i = 0; i < tracks.Count; i++)
                    {
                        // Each WAV is padded before the cue sheet is written, so every file in it
                        // is a whole number of audio sectors. Each FILE line starts a new track at
                        // index 00:00:00.
                        PadWave(tracks[i]);
                        cue.AppendLine("FILE \"" + Path.GetFileName(tracks[i]) + "\" WAVE");
                        cue.AppendLine("  TRACK " + (i + 1).ToString("00") + " AUDIO");
                        cue.AppendLine("    INDEX 01 00:00:00");
                    }
                    File.WriteAllText(Path.Combine(work, "Audio CD.cue"), cue.ToString(), Encoding.ASCII);
                    token.ThrowIfCancellationRequested();
                    // Moving the whole work folder publishes the tracks and cue sheet together.
                    // The track paths are then remapped into the new folder.
                    result.Folder = PublishDirectory(work, folder, "Audio CD");
                    result.Audio = tracks.Select(p => Path.Combine(result.Folder, Path.GetFileName(p))).ToList();
                    ready = true;
                }
                else
                {
                    string image;
                    // Optical.CreateIso receives the original source paths. Clip trims and
                    // settings are not applied on the data-disc path.
                    if (kind == 0) image = Optical.CreateIso(clips.Select(c => c.Media.Path).ToList(), work, capacity, token, report);
                    else
                    {
                        string video = Path.Combine(work, "DVD"); Directory.CreateDirectory(video);
                        string project = Path.Combine(work, "dvd.xml");
                        // Writes a dvdauthor project with an empty menu domain and one titleset.
                        // Each track becomes its own title whose post command jumps to the next
                        // title, and the last one exits.
                        using (XmlWriter xml = XmlWriter.Create(project, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                        {
                            xml.WriteStartElement("dvdauthor"); xml.WriteAttributeString("dest", "DVD");
                            xml.WriteStartElement("vmgm"); xml.WriteStartElement("menus"); xml.WriteStartElement("video"); xml.WriteAttributeString("format", pal ? "pal" : "ntsc"); xml.WriteEndElement(); xml.WriteEndElement(); xml.WriteEndElement();
                            xml.WriteStartElement("titleset"); xml.WriteStartElement("titles"); xml.WriteStartElement("video"); xml.WriteAttributeString("format", pal ? "pal" : "ntsc"); xml.WriteAttributeString("aspect", "16:9"); xml.WriteEndElement();
                            for (int i = 0; i < tracks.Count; i++) { xml.WriteStartElement("pgc"); xml.WriteStartElement("vob"); xml.WriteAttributeString("file", Path.GetFileName(tracks[i])); xml.WriteEndElement(); xml.WriteElementString("post", i + 1 < tracks.Count ? "jump title " + (i + 2) + ";" : "exit;"); xml.WriteEndElement(); }
                            xml.WriteEndElement(); xml.WriteEndElement(); xml.WriteEndElement();
                        }
                        if (report != null) report(0.82, "Building DVD navigation");
                        // Both tools run with the work folder as the current directory, so the
                        // relative names dvd.xml, DVD and Disc.iso all resolve inside it.
                        Tools.Run(Path.Combine("disc-tools", "dvdauthor"), new[] { "-x", "dvd.xml" }, token, null, 0, null, work);
                        token.ThrowIfCancellationRequested();
                        image = Path.Combine(work, "Disc.iso");
                        if (report != null) report(0.9, "Creating DVD-Video ISO");
                        Tools.Run(Path.Combine("disc-tools", "mkisofs"), new[] { "-dvd-video", "-udf", "-V", "VELMEVAN_DVD", "-o", "Disc.iso", "DVD" }, token, null, 0, null, work);
                    }
                    // The finished image is checked against the capacity too, because the bitrate
                    // estimate does not bound the final size.
                    if (new FileInfo(image).Length > capacity) throw new IOException("The finished image exceeds the disc capacity. Shorten the selection or choose a larger disc.");
                    token.ThrowIfCancellationRequested();
                    result.Image = Publish(image, folder, kind == 0 ? "Data disc" : "Video DVD", ".iso");
                    result.Folder = folder; ready = true;
                }
                if (report != null) report(1, "Ready");
                return result;
            }
            finally
            {
                // On success the audio CD work folder has already been moved away, so this deletes
                // only leftovers and intermediate files.
                if (Directory.Exists(work)) Directory.Delete(work, true);
                if (!ready) { result.Audio.Clear(); }
            }
        }
        /// <summary>
        /// Same collision-retry scheme as Publish, applied to a whole folder.
        /// </summary>
        static string PublishDirectory(string work, string folder, string name)
        {
            for (int i = 0; ; i++)
            {
                string final = Path.Combine(folder, name + (i == 0 ? "" : " (" + i + ")"));
                try { Directory.Move(work, final); return final; } catch (IOException) { if (!Directory.Exists(final)) throw; }
            }
        }

        /// <summary>
        /// Walks the RIFF chunks and returns the data chunk's byte offset and length. The data
        /// chunk counts only after a fmt chunk has declared 44.1 kHz stereo 16-bit PCM, whose byte
        /// rate is 44100 * 4 = 176400 and block align is 4.
        /// </summary>
        internal static Tuple<long, long> WaveData(string path)
        {
            using (var input = File.OpenRead(path)) using (var reader = new BinaryReader(input))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Invalid WAV file.");
                reader.ReadUInt32(); if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid WAV file.");
                bool pcm = false;
                while (input.Position + 8 <= input.Length)
                {
                    string id = new string(reader.ReadChars(4)); uint count = reader.ReadUInt32(); long next = input.Position;
                    if (next + count > input.Length) throw new InvalidDataException("Truncated WAV file.");
                    if (id == "fmt ")
                    {
                        if (count < 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 2 || reader.ReadUInt32() != 44100 ||
                            reader.ReadUInt32() != 176400 || reader.ReadUInt16() != 4 || reader.ReadUInt16() != 16)
                            throw new InvalidDataException("Audio CD needs stereo 44.1 kHz / 16-bit PCM.");
                        pcm = true;
                    }
                    if (id == "data" && pcm) return Tuple.Create(next, (long)count);
                    // Jumps to the next chunk whatever was read. Odd-sized chunks carry one pad
                    // byte, so a 17-byte chunk is skipped as 18.
                    input.Position = next + count + (count & 1);
                }
            }
            throw new InvalidDataException("No PCM audio in WAV file.");
        }
        /// <summary>
        /// Rounds the audio data up to a multiple of 2352 bytes and rewrites both RIFF size fields.
        /// For example, 1000 bytes become (1000 + 2351) / 2352 * 2352 = 2352, and the extra bytes
        /// are zero-filled.
        /// </summary>
        static void PadWave(string path)
        {
            Tuple<long, long> data = WaveData(path);
            long padded = (data.Item2 + 2351) / 2352 * 2352;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite)) using (var writer = new BinaryWriter(stream))
            {
                // Setting the length also drops any chunks after the data chunk. The data size
                // field sits in the four bytes just before the data.
                stream.SetLength(data.Item1 + padded); stream.Position = data.Item1 - 4; writer.Write((uint)padded);
                stream.Position = 4; writer.Write((uint)(stream.Length - 8));
            }
        }
    }
}
