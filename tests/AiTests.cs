/*
 * Runs the AI enlargement and colour passes on generated media and checks the results pixel by
 * pixel. Stills go through PhotoDependencies in process, while raw BGRA frames are piped through
 * the program started as a separate video worker.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace Velmevan.Media.Tests
{
    public class AiTests : System.IDisposable
    {
        private readonly TestMedia media = new TestMedia();
        public void Dispose() { media.Dispose(); }

        [Fact]
        public void PhotoWorkerFallsBackToCpuAndEnlarges()
        {
            string input = media.Make("in.png", "-f lavfi -i testsrc=size=100x60 -frames:v 1"), output = media.Path("out.png");
            var status = new List<string>();
            // Statuses are collected in order through the callback, and the asserts need both the
            // CPU fallback notice and the report for tile 2 of 2.
            PhotoDependencies.ProcessAI(input, output, 2, PhotoEnhanceStrength.Strong, CancellationToken.None, status.Add);
            Assert.Contains("GPU unavailable. Using CPU", status);
            Assert.Contains("Using CPU · tile 2 / 2", status);
            using (var source = new Bitmap(input))
            using (var result = new Bitmap(output))
            {
                Assert.Equal(new Size(200, 120), result.Size);
                // With a factor of 2, the 200 × 120 result must hold each source pixel (x, y) at
                // (2x + 1, 2y + 1), so source (0, 0) is compared with result (1, 1).
                for (int y = 0; y < 60; y++)
                    for (int x = 0; x < 100; x++)
                        Assert.Equal(source.GetPixel(x, y), result.GetPixel(x * 2 + 1, y * 2 + 1));
            }
        }

        [Fact]
        public void ColorWorkerTintsGreyPhoto()
        {
            string input = media.Make("grey.png", "-f lavfi -i color=gray:size=64x48 -frames:v 1"), output = media.Path("color.png");
            PhotoDependencies.ProcessColor(input, output, 100, CancellationToken.None, null, true);
            // The input is flat grey, so a red channel more than 10 above blue at the centre shows
            // that a tint was added.
            using (var result = new Bitmap(output))
                Assert.True(result.GetPixel(32, 24).R > result.GetPixel(32, 24).B + 10);
        }

        [Fact]
        public void VideoWorkerEnlargesFrames()
        {
            byte[] frames = File.ReadAllBytes(media.Make("frames.bgra", "-f lavfi -i testsrc=size=64x48 -frames:v 2 -f rawvideo -pix_fmt bgra"));
            var info = new ProcessStartInfo(typeof(Program).Assembly.Location, "--video-ai-worker 64 48 2 cpu strong") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var worker = Process.Start(info))
            {
                worker.StandardInput.BaseStream.Write(frames, 0, frames.Length);
                worker.StandardInput.Close();
                var output = new MemoryStream();
                worker.StandardOutput.BaseStream.CopyTo(output);
                worker.WaitForExit();
                Assert.Equal(0, worker.ExitCode);
                byte[] result = output.ToArray();
                // The output is four times the input length, because each 64 × 48 frame comes back
                // as 128 × 96 at 4 bytes per pixel.
                Assert.Equal(frames.Length * 4, result.Length);
                for (int i = 0; i < result.Length; i++)
                {
                    // Example: byte i = 4 × (128 × 3 + 5) of frame 0 is output pixel 389, at row 3
                    // and column 5. It must equal source row 1, column 2 (pixel 66), so every
                    // source pixel fills a 2 × 2 block, and i % 4 keeps the BGRA channel.
                    int frame = i / (128 * 96 * 4), pixel = i / 4 % (128 * 96);
                    Assert.Equal(frames[(frame * 64 * 48 + pixel / 128 / 2 * 64 + pixel % 128 / 2) * 4 + i % 4], result[i]);
                }
            }
        }
    }
}
