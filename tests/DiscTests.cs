/*
 * Tests scanning and importing folders, VIDEO_TS trees and audio CD tables. It also tests creating
 * audio CD folders and DVD images from clips, including refusals that must leave no output folder.
 * Clip probes a file and wraps it with MP4 or MP3 settings on its default audio track. WriteWave
 * is driven by a fake sector reader so that read failures can be injected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Velmevan.Media.Tests
{
    public class DiscTests : IDisposable
    {
        readonly TestMedia media = new TestMedia();
        public void Dispose() { media.Dispose(); }

        MediaClip Clip(string path, bool mute = false)
        {
            var info = MediaInfo.Probe(path, CancellationToken.None);
            return new MediaClip(new Job { Media = info, Settings = new ConversionSettings { Format = info.HasVideo ? "MP4" : "MP3", AudioIndex = info.DefaultAudio, Mute = mute } });
        }

        [Fact]
        public void ScansAFolderAndImportsItsMedia()
        {
            media.Video("a.mp4");
            Directory.CreateDirectory(media.Path("sub"));
            media.Make("sub/b.wav", "-f lavfi -i sine=duration=1");
            File.WriteAllText(media.Path("notes.txt"), "");
            var entries = Discs.Scan(media.Folder, DiscImportKind.AutoDetect, CancellationToken.None);
            // The subfolder is searched, the text file is skipped, and entries come back in this
            // order.
            Assert.Equal(new[] { "a.mp4", "b.wav" }, entries.Select(e => e.Name));
            var imported = Discs.Import(entries, media.Path("out"), CancellationToken.None, null);
            Assert.Equal(new[] { "a.mp4", "b.wav" }, imported.Select(Path.GetFileName));
            // The imported copy has the source's byte length.
            Assert.Equal(new FileInfo(media.Path("a.mp4")).Length, new FileInfo(imported[0]).Length);
        }

        [Fact]
        public void ScansAVideoTsAndImportsItsProgram()
        {
            string title = media.Make("t.mpg", "-f lavfi -i testsrc=size=320x240:rate=25:duration=3 -f lavfi -i sine=duration=3 -target pal-dvd");
            string disc = media.Path("disc");
            // dvdauthor runs twice: first to add the title, then with -T to write the table of
            // contents.
            foreach (string args in new[] { "-o \"" + disc + "\" -t \"" + title + "\"", "-o \"" + disc + "\" -T" })
            {
                var info = new ProcessStartInfo("dvdauthor", args) { UseShellExecute = false, RedirectStandardError = true };
                info.EnvironmentVariables["VIDEO_FORMAT"] = "PAL";
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // dvdauthor.
                using (var process = Process.Start(info)) { process.StandardError.ReadToEnd(); process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
            }
            var entry = Assert.Single(Discs.Scan(disc, DiscImportKind.AutoDetect, CancellationToken.None));
            // The scanned entry joins the title set and program names with a middle dot.
            Assert.Equal("VTS_01 · Program 01", entry.Name);
            Assert.InRange(entry.Duration, 2, 3);
            string imported = Assert.Single(Discs.Import(new[] { entry }, media.Path("out"), CancellationToken.None, null));
            // The imported file swaps the dot for a hyphen, takes .mpg and matches the VOB's
            // length.
            Assert.Equal("VTS_01 - Program 01.mpg", Path.GetFileName(imported));
            Assert.Equal(new FileInfo(Path.Combine(disc, "VIDEO_TS", "VTS_01_1.VOB")).Length, new FileInfo(imported).Length);
        }

        [Fact]
        public void CreatesAnAudioCd()
        {
            var clip = Clip(media.Make("tone.m4a", "-f lavfi -i sine=duration=5"));
            var project = Discs.Create(new[] { clip }, 1, true, Discs.CD, media.Path("out"), CancellationToken.None, null);
            Assert.Equal(media.Path("out/Audio CD"), project.Folder);
            string track = Assert.Single(project.Audio);
            Assert.Equal("Track 01.wav", Path.GetFileName(track));
            // The wave data is a whole number of 2352-byte CD sectors.
            Assert.Equal(0, Discs.WaveData(track).Item2 % 2352);
            Assert.Contains("TRACK 01 AUDIO", File.ReadAllText(Path.Combine(project.Folder, "Audio CD.cue")));
        }

        [Fact]
        public void CreatesADvdVideoImage()
        {
            var project = Discs.Create(new[] { Clip(media.Video()) }, 2, true, Discs.DVD, media.Path("out"), CancellationToken.None, null);
            Assert.Equal(media.Path("out/Video DVD.iso"), project.Image);
            Assert.True(new FileInfo(project.Image).Length > 0);
            // Only the image remains; no working folder is left in out.
            Assert.Empty(Directory.GetDirectories(media.Path("out")));
        }

        [Fact]
        public void CreateRefusesClipsTheDiscCannotHold()
        {
            string folder = media.Path("out");
            var tone = media.Make("tone.wav", "-f lavfi -i sine=duration=5");
            var error = Assert.Throws<ArgumentException>(() => Discs.Create(new MediaClip[0], 2, true, Discs.DVD, folder, CancellationToken.None, null));
            Assert.Contains("Add or select files", error.Message);
            error = Assert.Throws<ArgumentException>(() => Discs.Create(new[] { Clip(tone) }, 2, true, Discs.DVD, folder, CancellationToken.None, null));
            Assert.Contains("needs video", error.Message);
            error = Assert.Throws<ArgumentException>(() => Discs.Create(new[] { Clip(media.Video(), true) }, 1, true, Discs.CD, folder, CancellationToken.None, null));
            Assert.Contains("enabled audio track", error.Message);
            // Each 2400 s clip is 40 minutes, so two reach the 80 minutes the message must name.
            // 8-bit mono at 1000 Hz keeps each file near 2.4 MB.
            var hour = Clip(media.Make("hour.wav", "-f lavfi -i anullsrc=r=1000:cl=mono -t 2400 -c:a pcm_u8"));
            error = Assert.Throws<ArgumentException>(() => Discs.Create(new[] { hour, hour }, 1, true, Discs.CD, folder, CancellationToken.None, null));
            Assert.Contains("80 minutes", error.Message);
            // None of the refusals may create the output folder.
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void ImportRefusesNothingAndAnOpeningSkipAsLongAsATrack()
        {
            string folder = media.Path("out");
            Assert.Throws<ArgumentException>(() => Discs.Import(new DiscEntry[0], folder, CancellationToken.None, null));
            var track = new DiscEntry { Name = "Track 01", Path = "D:\\", Track = 1, FirstSector = 0, EndSector = 750 };
            // 750 sectors at the CD rate of 75 per second is 10 s, so an opening skip of 10 is as
            // long as the track.
            var error = Assert.Throws<ArgumentException>(() => Discs.Import(new[] { track }, folder, CancellationToken.None, null, null, true, 10));
            Assert.Equal("The opening skip must be shorter than Track 01.", error.Message);
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void ParsesAnAudioCdTable()
        {
            // Head, tracks 1 and 2 (audio), track 3 (data), lead-out; each entry's address is
            // minute, second and frame.
            var table = new byte[] { 0, 34, 1, 3, 0, 0x10, 1, 0, 0, 0, 2, 0, 0, 0x10, 2, 0, 0, 1, 0, 0, 0, 0x14, 3, 0, 0, 2, 0, 0, 0, 0x10, 0xAA, 0, 0, 3, 0, 0 };
            var tracks = AudioCd.ParseTable(table, table.Length, "D:\\");
            Assert.Equal(new[] { "Track 01", "Track 02" }, tracks.Select(t => t.Name));
            Assert.Equal(new[] { 0, 4350, 4350, 8850 }, tracks.SelectMany(t => new[] { t.FirstSector, t.EndSector }));
            // 58 s is the track's 4350 sectors divided by 75 sectors per second.
            Assert.Equal(58, tracks[0].Duration);
            // A length of 28, shorter than the table, must raise InvalidDataException.
            Assert.Throws<InvalidDataException>(() => AudioCd.ParseTable(table, 28, "D:\\"));
        }

        [Fact]
        public void WritesAWaveAndSilencesAnUnreadableSector()
        {
            var entry = new DiscEntry { Name = "Track 01", Track = 1, FirstSector = 100, EndSector = 120 };
            int lowest = int.MaxValue;
            // The fake reader records the lowest sector requested and returns code 23 for any read
            // that covers sector 110. Otherwise it fills each 2352-byte sector with its own
            // number.
            Func<int, int, byte[], int> read = (sector, count, data) =>
            {
                lowest = Math.Min(lowest, sector);
                if (sector <= 110 && sector + count > 110) return 23;
                for (int i = 0; i < count; i++) for (int b = 0; b < 2352; b++) data[i * 2352 + b] = (byte)(sector + i);
                return 0;
            };
            var output = new MemoryStream();
            Assert.Equal(3, AudioCd.WriteWave(entry, new BinaryWriter(output), read, CancellationToken.None, null, true, 2));
            byte[] wave = output.ToArray();
            // The output is 44 header bytes plus all 20 sectors, so skipped or failed sectors
            // still take their full size.
            Assert.Equal(44 + 20 * 2352, wave.Length);
            // Reading starts at sector 102, two past FirstSector.
            Assert.Equal(102, lowest);
            // Byte 7 of each sector is checked. The first two sectors are silent, sector 110 is
            // silenced after its read fails, and the rest carry their sector number.
            Assert.Equal(new byte[] { 0, 0, 102, 109, 0, 111, 119 }, new[] { 0, 1, 2, 9, 10, 11, 19 }.Select(s => wave[44 + s * 2352 + 7]));
            // With false, the same failure is raised as an IOException naming the sector.
            var error = Assert.Throws<IOException>(() => AudioCd.WriteWave(entry, new BinaryWriter(new MemoryStream()), read, CancellationToken.None, null, false));
            Assert.Contains("sector 110", error.Message);
        }
    }
}
