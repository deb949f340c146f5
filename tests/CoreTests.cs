/*
 * Checks the conversion core against media generated per test: probing, conversion to each format,
 * trimming, scaling, track choice, size targeting, splitting and joining, restoration, smoothing,
 * previews, validation, effect rules and time formatting. Convert sends output to the shared "out"
 * folder, asserts that every progress value lies in 0–1 and can record stage names. The
 * cancellation and AI-folder tests require that folder to stay empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Velmevan.Media.Tests
{
    public sealed class CoreTests : IDisposable
    {
        readonly TestMedia files = new TestMedia();
        public void Dispose() { files.Dispose(); }

        static MediaInfo Probe(string path) { return MediaInfo.Probe(path, CancellationToken.None); }
        string Convert(string source, ConversionSettings settings, List<string> stages = null)
        {
            // Destination is overwritten here, so any value the caller set is ignored.
            settings.Destination = files.Path("out");
            return Converter.Convert(Probe(source), settings, CancellationToken.None, v => Assert.InRange(v, 0, 1), s => { if (stages != null) stages.Add(s); });
        }
        /// <summary>
        /// Two seconds at 25 fps with a mono first track and a stereo, default second track.
        /// </summary>
        string TwoTracks()
        {
            // Stream 0 is the video and stream 1 a mono tone. Stream 2, the second audio stream,
            // is set to two channels and marked default.
            return files.Make("two.mkv", "-f lavfi -i testsrc=size=320x240:rate=25:duration=2 -f lavfi -i sine=duration=2 -f lavfi -i sine=duration=2 -map 0 -map 1 -map 2 -ac:a:1 2 -c:v libx264 -c:a aac -disposition:a:0 0 -disposition:a:1 default");
        }

        [Fact]
        public void ProbeReadsStreamsAndRejectsOtherFiles()
        {
            MediaInfo video = Probe(TwoTracks());
            // FrameDuration 0.04 is 1 / 25 s, and DefaultAudio names stream 2, the stereo track.
            Assert.Equal(new object[] { true, 320, 240, 25.0, 0.04, 0, 2 }, new object[] { video.HasVideo, video.Width, video.Height, video.FrameRate, video.FrameDuration, video.VideoIndex, video.DefaultAudio });
            Assert.InRange(video.Duration, 1.99, 2.05);
            Assert.Equal(new[] { 1, 2 }, video.Audio.Select(a => a.Index));
            Assert.Contains("stereo", video.Audio[1].Name);
            // The rotate tag of 90 makes the probe report 240 × 320, with width and height
            // swapped.
            MediaInfo turned = Probe(files.Make("turned.mp4", "-i " + files.Video() + " -c copy -metadata:s:v rotate=90"));
            Assert.Equal(new[] { 240, 320 }, new[] { turned.Width, turned.Height });
            MediaInfo audio = Probe(files.Make("tone.wav", "-f lavfi -i sine=duration=1"));
            Assert.False(audio.HasVideo);
            Assert.Equal(audio.Audio[0].Index, audio.DefaultAudio);
            File.WriteAllText(files.Path("notes.txt"), "not media");
            // A text file must be refused with a ToolException.
            Assert.Contains("not a supported media file", Assert.Throws<ToolException>(() => Probe(files.Path("notes.txt"))).Message);
        }

        [Fact]
        public void ConvertsToEveryFormat()
        {
            string source = files.Video();
            foreach (string format in ConversionSettings.Formats)
            {
                var settings = new ConversionSettings { Format = format, AudioIndex = 1 };
                string output = Convert(source, settings);
                MediaInfo result = Probe(output);
                // All outputs share one folder and are named after the source, with the format's
                // lowercase extension.
                Assert.Equal("clip." + format.ToLowerInvariant(), Path.GetFileName(output));
                Assert.Equal(settings.VideoOutput || format == "GIF", result.HasVideo);
                Assert.Equal(format != "GIF", result.Audio.Count == 1);
            }
            // There must be exactly one file per format, counting subfolders, so nothing else is
            // left behind.
            Assert.Equal(ConversionSettings.Formats.Length, Directory.GetFiles(files.Path("out"), "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void TrimsResizesAndPicksTheAudioTrack()
        {
            string source = TwoTracks();
            // Start 0.5 to End 1.5 keeps about one second. The 160 × 160 custom box fits the 320 ×
            // 240 source as 160 × 120, keeping 4:3.
            MediaInfo first = Probe(Convert(source, new ConversionSettings { Start = 0.5, End = 1.5, Resolution = "Custom", Width = 160, Height = 160, AudioIndex = 1 }));
            Assert.InRange(first.Duration, 0.95, 1.1);
            Assert.Equal(new[] { 160, 120 }, new[] { first.Width, first.Height });
            Assert.Contains("mono", first.Audio.Single().Name);
            Assert.Contains("stereo", Probe(Convert(source, new ConversionSettings { Format = "MKV", AudioIndex = 2 })).Audio.Single().Name);
            // Mute drops every audio track even when a track is chosen.
            Assert.Empty(Probe(Convert(source, new ConversionSettings { Mute = true, AudioIndex = 2 })).Audio);
        }

        [Fact]
        public void TargetSizeTakesTwoPasses()
        {
            string noise = files.Make("noise.mp4", "-f lavfi -i nullsrc=size=320x240:rate=25:duration=4,geq=random(1)*255:128:128 -c:v libx264 -crf 10");
            string output = Convert(noise, new ConversionSettings { TargetMB = 0.2 });
            // The size must land between 0.1 and 0.25 MiB around the 0.2 MB target.
            Assert.InRange(new FileInfo(output).Length, 0.1 * 1024 * 1024, 0.25 * 1024 * 1024);
            // Only the output may remain; nothing else written during the passes stays in the
            // folder.
            Assert.Single(Directory.GetFiles(files.Path("out")));
        }

        [Fact]
        public void SplitsAndJoins()
        {
            var job = new Job { Media = Probe(files.Video()), Settings = new ConversionSettings { AudioIndex = 1 } };
            var clip = new MediaClip(job);
            // This plan must yield two parts of about one second each in the parts folder.
            List<string> parts = MediaEditing.Split(clip, MediaEditing.PlanSplit(clip, 1, "2"), clip.Settings, files.Path("parts"), "clip", CancellationToken.None, null, null);
            Assert.All(parts, part => Assert.InRange(Probe(part).Duration, 0.95, 1.1));
            Assert.Equal(2, Directory.GetFiles(files.Path("parts")).Length);
            var clips = parts.Select(part => new MediaClip(new Job { Media = Probe(part), Settings = new ConversionSettings { AudioIndex = 1 } })).ToList();
            // The joined file runs about two seconds, the sum of the parts, at the source's 320 ×
            // 240.
            MediaInfo joined = Probe(MediaEditing.Join(clips, new ConversionSettings(), files.Path("parts"), "joined", CancellationToken.None, null));
            Assert.InRange(joined.Duration, 1.95, 2.1);
            Assert.Equal(new[] { 320, 240 }, new[] { joined.Width, joined.Height });
        }

        [Fact]
        public void RestoresFilmWithCropAndStabilizing()
        {
            MediaInfo media = Probe(files.Make("border.mp4", "-f lavfi -i testsrc=size=256x144:rate=25:duration=2 -vf pad=320:240:32:48:black -c:v libx264"));
            var settings = new ConversionSettings { Restoration = new FilmRestoration { Flicker = true, Jitter = true, Grain = true, Levels = 10, Warmth = 10 } };
            // The 256 × 144 pattern was padded to 320 × 240 with black at offset 32, 48, and
            // DetectCrop must find exactly that rectangle.
            settings.Restoration.Crop = FilmRestoration.DetectCrop(media, settings, CancellationToken.None);
            Assert.Equal(new Rectangle(32, 48, 256, 144), settings.Restoration.Crop);
            var stages = new List<string>();
            MediaInfo result = Probe(Convert(media.Path, settings, stages));
            // The output takes the crop's size, and Jitter shows up as a Stabilizing stage.
            Assert.Equal(new[] { 256, 144 }, new[] { result.Width, result.Height });
            Assert.Contains("Stabilizing", stages);
        }

        [Fact]
        public void SmoothsAndRepairsScratches()
        {
            string source = files.Make("ntsc.mp4", "-f lavfi -i testsrc=size=320x240:rate=30000/1001:duration=1 -c:v libx264");
            MediaInfo media = Probe(source);
            // One second at 30000/1001 fps retains 30 frames, and starting at 0.5 s halves that to
            // 15.
            Assert.Equal(30, VideoEffects.CountRetainedFrames(media, new ConversionSettings(), CancellationToken.None));
            Assert.Equal(15, VideoEffects.CountRetainedFrames(media, new ConversionSettings { Start = 0.5 }, CancellationToken.None));
            var stages = new List<string>();
            Assert.Equal(60, Probe(Convert(source, new ConversionSettings { SmoothFps = 60 }, stages)).FrameRate);
            MediaInfo repaired = Probe(Convert(source, new ConversionSettings { Format = "MKV", Restoration = new FilmRestoration { Scratches = true } }, stages));
            Assert.InRange(repaired.Duration, 0.99, 1.05);
            // Both conversions report into one list. The smoothing run adds only its stage, and
            // the scratch run adds its stage followed by an empty string.
            Assert.Equal(new[] { "Smoothing to 60 fps", "Removing scratches", "" }, stages);
        }

        [Fact]
        public void PreviewShowsTheFrameThatStartsAtTheTime()
        {
            MediaInfo media = Probe(files.Make("frames.mp4", "-f lavfi -i testsrc=size=320x240:rate=30:duration=1 -c:v libx264"));
            Func<double, byte[]> frame = time => Converter.Preview(media, time, CancellationToken.None, true);
            // 20/30 s is written rounded up, 0.666667, and must still give that frame.
            Assert.Equal(frame(0.65), frame(0.666667));
            // 0.65 lies between the starts of frame 19 (0.6333) and frame 20 (0.6667) yet matches
            // 0.666667. By contrast, 0.633333, which is 19/30 rounded down, must give a different
            // image.
            Assert.NotEqual(frame(0.633333), frame(0.666667));
            using (var image = Image.FromStream(new MemoryStream(frame(0))))
                Assert.Equal(new Size(320, 240), image.Size);
        }

        [Fact]
        public void ValidateNamesTheFieldToMark()
        {
            var media = new MediaInfo { Path = "/media/clip.mp4", Duration = 10, HasVideo = true, Width = 640, Height = 360, FrameDuration = 0.04, DefaultAudio = 1 };
            media.Audio.Add(new AudioTrack { Index = 1 });
            var audio = new MediaInfo { Path = "/media/tone.wav", Duration = 10, FrameDuration = 1 / 30.0 };
            // Each failure must be an ArgumentException whose message contains the given word.
            Action<MediaInfo, ConversionSettings, string> fails = (m, s, word) => Assert.Contains(word, Assert.Throws<ArgumentException>(() => s.Validate(m)).Message);
            // The audio-only info lists no tracks, so GIF and MP3 are both refused on format.
            fails(audio, new ConversionSettings { Format = "GIF" }, "format");
            fails(audio, new ConversionSettings { Format = "MP3" }, "format");
            // Track 2 is not listed, and MP3 with Mute is refused on the track.
            fails(media, new ConversionSettings { AudioIndex = 2 }, "audio track");
            fails(media, new ConversionSettings { Format = "MP3", Mute = true, AudioIndex = 1 }, "audio track");
            // A WebM target and a 0.1 MB target over 10 s are both refused on the target.
            fails(media, new ConversionSettings { Format = "WebM", TargetMB = 8, AudioIndex = 1 }, "target");
            fails(media, new ConversionSettings { TargetMB = 0.1, AudioIndex = 1 }, "target");
            // A 0.01 s span, shorter than the 0.04 s frame, still gets the start-before-end
            // message.
            fails(media, new ConversionSettings { Start = 5, End = 5.01, AudioIndex = 1 }, "Start must be before end");
            // These settings pass: muted with no track chosen, an 8 MB target, and a start 0.1 s
            // before the 10 s end.
            new ConversionSettings { Mute = true, TargetMB = 8, Start = 9.9 }.Validate(media);
            Assert.Equal("/media", new ConversionSettings().OutputFolder(media));
        }

        [Fact]
        public void EffectRules()
        {
            var media = new MediaInfo { Path = "/media/clip.mp4", Duration = 10, HasVideo = true, Width = 1920, Height = 1080, FrameRate = 59.94 };
            // Upscaling the 960 × 540 crop by 2 gives 1920 × 1080 and raises no issue; an empty
            // string means no issue.
            Assert.Equal("", VideoEffects.AiIssue(media, VideoAI.Upscale2, new FilmRestoration { Crop = new Rectangle(0, 0, 960, 540) }));
            // The full 1920 × 1080 frame at 4× reaches 7680 × 4320, which is reported.
            Assert.StartsWith("Upscale 4× would make 7680 × 4320.", VideoEffects.AiIssue(media, VideoAI.Upscale4, new FilmRestoration()));
            Assert.Equal("", VideoEffects.SmoothingIssue(media, 60, 2));
            Assert.NotEqual("", VideoEffects.SmoothingIssue(media, 30, 100));
            Assert.NotEqual("", VideoEffects.SmoothingIssue(media, 60, null));
            Assert.NotEqual("", VideoEffects.SmoothingIssue(media, 60, 1));
            Assert.Equal("1920 × 1080 · 59.94 → 60 fps", VideoEffects.Summary(media, new ConversionSettings { SmoothFps = 60 }));
            Assert.Equal("3840 × 2160 · 59.94 fps", VideoEffects.Summary(media, new ConversionSettings { VideoAI = VideoAI.Upscale2 }));
            var portrait = new MediaInfo { HasVideo = true, Width = 1080, Height = 1920 };
            // 720p on a portrait source applies to the shorter side, giving 720 × 1280.
            Assert.Equal("720 × 1280", VideoEffects.Summary(portrait, new ConversionSettings { Resolution = "720p" }));
            // Custom 640 × 480 fits the 1080 × 1920 portrait by height: 480 × 1080 / 1920 = 270.
            // The sample aspect is then reset to 1.
            Assert.EndsWith("scale=270:480,setsar=1", Converter.Scale(portrait, new ConversionSettings { Resolution = "Custom", Width = 640, Height = 480 }, false));
        }

        [Fact]
        public void TimesReadBack()
        {
            // Time rounds to milliseconds, so 83.4567 gives .457. Hours run past 24 without a day
            // part, and NaN shows as zero.
            Assert.Equal("00:01:23.457", MediaInfo.Time(83.4567));
            Assert.Equal("100:00:00.000", MediaInfo.Time(360000));
            Assert.Equal("00:00:00.000", MediaInfo.Time(double.NaN));
            foreach (double seconds in new[] { 83.456789, 90000.000001 })
            {
                TimeSpan span;
                // PreciseTime must parse back as an invariant-culture TimeSpan that matches to six
                // decimal places.
                Assert.True(TimeSpan.TryParse(MediaInfo.PreciseTime(seconds), System.Globalization.CultureInfo.InvariantCulture, out span));
                Assert.Equal(seconds, span.TotalSeconds, 6);
            }
            // 90000 s is one day and one hour, so the day comes first, followed by a dot, with six
            // fractional digits.
            Assert.Equal("1.01:00:00.000001", MediaInfo.PreciseTime(90000.000001));
            // Sizes use 1048576 bytes per MB: 47815065 / 1048576 ≈ 45.6.
            Assert.Equal("45.6 MB", MediaInfo.Size(47815065));
        }

        [Fact]
        public void CancelledConversionLeavesNoFile()
        {
            string source = files.Video("long.mp4", 20);
            var settings = new ConversionSettings { Format = "MKV", AudioIndex = 1, Destination = files.Path("out"), Restoration = new FilmRestoration { Scratches = true } };
            using (var cancel = new CancellationTokenSource())
                Assert.ThrowsAny<OperationCanceledException>(() => Converter.Convert(Probe(source), settings, cancel.Token, v => { if (v > 0) cancel.Cancel(); }, s => { }));
            // The folder must exist but hold nothing, since GetFileSystemEntries throws on a
            // missing folder.
            Assert.Empty(Directory.GetFileSystemEntries(files.Path("out")));
        }

        [Fact]
        public void VideoAiIsNotDownloadedWhileConverting()
        {
            string folder = PhotoDependencies.AiFolder;
            // AiFolder is static, so the original value is saved and restored in finally even when
            // the assert fails.
            PhotoDependencies.AiFolder = files.Path("no AI");
            // The conversion must fail with an IOException instead of downloading, and leave the
            // out folder empty.
            try { Assert.Throws<IOException>(() => Convert(files.Video(), new ConversionSettings { VideoAI = VideoAI.Enhance, AudioIndex = 1 })); }
            finally { PhotoDependencies.AiFolder = folder; }
            Assert.Empty(Directory.GetFileSystemEntries(files.Path("out")));
        }
    }
}
