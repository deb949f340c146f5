/*
 * Enhances and optionally enlarges images by splitting them into square tiles, padding each with
 * Context pixels of neighbouring image, running every tile through an ONNX model whose output is
 * four times the tile's width and height, and keeping only each result's central core. Run turns
 * one image file into a PNG and prints progress, and RunVideo turns raw frames from standard input
 * into enhanced frames on standard output. Render calls FillTensor, PhotoInference.Infer and
 * WriteTile in that order for every tile, all sharing one TileBuffers set, so renders must not
 * overlap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;

namespace Velmevan.Media
{
    internal static class PhotoAI
    {
        private const int TileSize = 128;
        private const int WideTileSize = 256;
        /// <summary>
        /// Estimates a frame's work as tile count times pixels per tile, where tiles advance by
        /// their core. For 1920×1080, 128-pixel tiles (core 88) need 22×13 = 286 tiles, or
        /// 4,685,824 pixels, while 256-pixel tiles (core 216) need 9×5 = 45 tiles, or 2,949,120
        /// pixels, so UseWideVideoTiles returns true. An 88×88 frame needs one tile either way and
        /// keeps the small size.
        /// </summary>
        private static long TileWork(int width, int height, int size)
        {
            int core = size - Context * 2;
            return (width + core - 1L) / core * ((height + core - 1L) / core) * size * size;
        }
        public static bool UseWideVideoTiles(int width, int height)
        {
            return TileWork(width, height, WideTileSize) < TileWork(width, height, TileSize);
        }
        /// <summary>
        /// Border, in source pixels, added on each side of a tile core. The 80 in WriteTile equals
        /// this value times the model's factor of four and has to change with it.
        /// </summary>
        private const int Context = 20;
        /// <summary>
        /// Scratch arrays for one tile, reused for every tile and frame. Input holds three planes
        /// of Size×Size floats. Output is 16 times larger because the model returns four times each
        /// dimension. PhotoRow holds one output row of the core at scale 4, such as 88×4 pixels of
        /// 4 bytes, or 1408 bytes.
        /// </summary>
        private sealed class TileBuffers
        {
            public readonly int Size, Core;
            public readonly float[] Input, Output;
            public readonly byte[] PhotoRow;
            public TileBuffers(int size)
            {
                Size = size;
                Core = size - Context * 2;
                Input = new float[size * size * 3];
                Output = new float[Input.Length * 16];
                PhotoRow = new byte[Core * 4 * 4];
            }
        }
        /// <summary>
        /// Takes args[1] as the source path, args[2] as the PNG destination, args[3] as scale 1, 2
        /// or 4, args[4] as gpu or cpu, and args[5] as gentle or strong; args[0] is not read.
        /// Returns 2 for bad arguments, 1 after printing any exception, and 0 on success.
        /// </summary>
        public static int Run(string[] args)
        {
            // Output is written as UTF-8 without a byte order mark and flushed on every write, so
            // each progress line, middle dot included, appears as soon as its tile is done.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            try
            {
                if (args.Length != 6) return 2;
                string folder = PhotoDependencies.AiFolder;
                if ((args[3] != "1" && args[3] != "2" && args[3] != "4") || (args[4] != "gpu" && args[4] != "cpu") ||
                    (args[5] != "gentle" && args[5] != "strong")) return 2;
                bool gpu = args[4] == "gpu";
                int scale = int.Parse(args[3]);
                var strength = args[5] == "gentle" ? PhotoEnhanceStrength.Gentle : PhotoEnhanceStrength.Strong;
                // Photos.LoadBitmap copies the source and leaves its file free, so the result can
                // be saved over it. The inference session, source and result are disposed whether
                // the save succeeds or throws.
                using (var runtime = new PhotoInference(folder, gpu))
                using (var source = Photos.LoadBitmap(args[1]))
                using (var result = ProcessPhoto(source, scale, strength, runtime, gpu))
                    result.Save(args[2], ImageFormat.Png);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Takes width, height, scale, a provider of gpu, gpu-wide or cpu, and a strength; return
        /// codes match Run. Only standard error is replaced because frames go to standard output as
        /// raw bytes through its stream.
        /// </summary>
        public static int RunVideo(string[] args)
        {
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true });
            try
            {
                if (args.Length != 6) return 2;
                string folder = PhotoDependencies.AiFolder;
                var size = new Size(int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture));
                int scale = int.Parse(args[3], CultureInfo.InvariantCulture);
                bool wideTiles = args[4] == "gpu-wide";
                // The scaled size must pass VideoEffects.WithinLimits before any buffer is
                // allocated. gpu-wide also implies the GPU and selects 256-pixel tiles.
                if ((scale != 1 && scale != 2 && scale != 4) || size.Width < 1 || size.Height < 1 ||
                    !VideoEffects.WithinLimits((long)size.Width * scale, (long)size.Height * scale) ||
                    (!wideTiles && args[4] != "gpu" && args[4] != "cpu") ||
                    (args[5] != "gentle" && args[5] != "strong")) return 2;
                bool gpu = wideTiles || args[4] == "gpu";
                var strength = args[5] == "gentle" ? PhotoEnhanceStrength.Gentle : PhotoEnhanceStrength.Strong;
                var pixels = new byte[checked(size.Width * size.Height * 4)];
                // Each output frame holds scale² times as many bytes as its input: 640×360 at
                // scale 2 gives 921,600 bytes in and 3,686,400 bytes out. The checked products
                // make an oversized frame throw.
                var output = new byte[checked(pixels.Length * scale * scale)];
                var tiles = new TileBuffers(wideTiles ? WideTileSize : TileSize);
                using (var input = Console.OpenStandardInput())
                using (var stdoutput = Console.OpenStandardOutput())
                using (var runtime = new PhotoInference(folder, gpu, wideTiles))
                {
                    // Each frame is written and flushed before the next one is read. The loop ends
                    // when VideoFramePipe.ReadFrame returns false.
                    while (VideoFramePipe.ReadFrame(input, pixels))
                    {
                        Render(pixels, size, scale, strength, runtime, tiles, output, null, null);
                        stdoutput.Write(output, 0, output.Length);
                        stdoutput.Flush();
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Copies the bitmap one row at a time into an array packed at Width×4 bytes per row,
        /// because the locked Stride can differ from that. Bytes keep the in-memory order of
        /// Format32bppArgb: blue, green, red, alpha.
        /// </summary>
        private static byte[] ReadPixels(Bitmap bitmap)
        {
            var rectangle = new Rectangle(Point.Empty, bitmap.Size);
            var data = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int row = bitmap.Width * 4;
                var result = new byte[checked(row * bitmap.Height)];
                for (int y = 0; y < bitmap.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride),
                        result, y * row, row);
                return result;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Reads the core rectangle plus Context pixels on each side, clamping coordinates to the
        /// image so the border repeats edge pixels: for a core at x = 0, tile columns 0 through 20
        /// all read source column 0. Byte 2 goes to plane 0, byte 1 to plane 1 and byte 0 to plane
        /// 2, turning blue-green-red memory order into red, green and blue planes scaled to 0..1.
        /// </summary>
        private static void FillTensor(byte[] pixels, Size size, Rectangle core, TileBuffers tiles)
        {
            int wide = tiles.Size, plane = wide * wide;
            var input = tiles.Input;
            for (int y = 0; y < wide; y++)
            {
                int sourceY = Math.Max(0, Math.Min(size.Height - 1, core.Y + y - Context));
                int rowBase = sourceY * size.Width;
                for (int x = 0; x < wide; x++)
                {
                    int sourceX = Math.Max(0, Math.Min(size.Width - 1, core.X + x - Context));
                    int offset = (rowBase + sourceX) * 4, target = y * wide + x;
                    input[target] = pixels[offset + 2] / 255f;
                    input[plane + target] = pixels[offset + 1] / 255f;
                    input[plane * 2 + target] = pixels[offset] / 255f;
                }
            }
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to the nearest byte: 0.5 gives 127.5 + 0.5 = 128, and 1.2
        /// gives 255.
        /// </summary>
        private static byte Byte(float value)
        {
            return (byte)(Math.Min(1f, Math.Max(0f, value)) * 255f + 0.5f);
        }

        /// <summary>
        /// Bilinearly samples source alpha at the centre of output pixel (x, y), because the model
        /// returns colour only. At scale 2, x = 3 maps to 3.5 / 2 − 0.5 = 1.25, which blends
        /// columns 1 and 2 with weights 0.75 and 0.25. Coordinates are clamped to the image.
        /// </summary>
        private static float Alpha(byte[] pixels, Size size, int x, int y, int scale)
        {
            double sourceX = Math.Max(0, Math.Min(size.Width - 1, (x + .5) / scale - .5));
            double sourceY = Math.Max(0, Math.Min(size.Height - 1, (y + .5) / scale - .5));
            int x0 = (int)sourceX, y0 = (int)sourceY, x1 = Math.Min(x0 + 1, size.Width - 1), y1 = Math.Min(y0 + 1, size.Height - 1);
            double fx = sourceX - x0, fy = sourceY - y0;
            double top = pixels[(y0 * size.Width + x0) * 4 + 3] * (1 - fx) + pixels[(y0 * size.Width + x1) * 4 + 3] * fx;
            double bottom = pixels[(y1 * size.Width + x0) * 4 + 3] * (1 - fx) + pixels[(y1 * size.Width + x1) * 4 + 3] * fx;
            return (float)((top * (1 - fy) + bottom * fy) / 255);
        }

        /// <summary>
        /// Averages a step×step block of one output plane, where stride is the plane's row width,
        /// to shrink the fourfold model output. Step 2 averages 4 values for scale 2, and step 4
        /// averages 16 values for scale 1.
        /// </summary>
        private static float AverageBlock(float[] result, int start, int stride, int step)
        {
            float sum = 0;
            for (int y = 0; y < step; y++)
                for (int x = 0; x < step; x++)
                    sum += result[start + y * stride + x];
            return sum / (step * step);
        }

        /// <summary>
        /// Writes one tile's core at the requested scale, either straight into the packed video
        /// buffer or through PhotoRow, row by row, into the locked bitmap. Only one of video and
        /// bitmap is used. Rows start 80 samples in, skipping the Context border of the fourfold
        /// output, and each output pixel starts at every step-th sample.
        /// </summary>
        private static void WriteTile(BitmapData bitmap, byte[] video, byte[] source, Size size, Rectangle core, TileBuffers tiles, int scale, PhotoEnhanceStrength strength)
        {
            int wide = tiles.Size * 4, plane = wide * wide;
            int step = 4 / scale;
            // Blending with the source happens only at scale 1, the one case where sourceStart
            // addresses the source pixel behind each output pixel.
            bool gentle = scale == 1 && strength == PhotoEnhanceStrength.Gentle;
            byte[] row = video ?? tiles.PhotoRow;
            bool videoOutput = video != null;
            for (int y = 0; y < core.Height * scale; y++)
            {
                int rowBase = (80 + y * step) * wide + 80;
                // Video rows are Width×scale pixels wide, so a row begins at (core.Y×scale + y)
                // times that width, plus core.X×scale pixels, times 4 bytes. Photo rows always
                // begin at 0 in PhotoRow.
                int target = videoOutput ? (((core.Y * scale + y) * size.Width + core.X) * scale) * 4 : 0;
                for (int x = 0; x < core.Width * scale; x++)
                {
                    int sample = rowBase + x * step;
                    int to = target + x * 4;
                    int sourceStart = scale == 1 ? ((core.Y + y) * size.Width + core.X + x) * 4 : 0;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // Channel 0 is the blue byte and so reads plane 2, undoing the plane order
                        // FillTensor wrote.
                        int offset = (2 - channel) * plane + sample;
                        float average = step == 1 ? tiles.Output[offset] :
                            AverageBlock(tiles.Output, offset, wide, step);
                        byte enhanced = Byte(average);
                        // Gentle output is the rounded mean of model and source values, such as
                        // (200 + 101 + 1) / 2 = 151.
                        row[to + channel] = gentle ? (byte)((enhanced + source[sourceStart + channel] + 1) / 2) : enhanced;
                    }
                    // Video frames are always opaque. Photos copy source alpha at scale 1 and
                    // resample it with Alpha at other scales.
                    row[to + 3] = videoOutput ? (byte)255 : scale == 1 ? source[sourceStart + 3] :
                        Byte(Alpha(source, size, core.X * scale + x, core.Y * scale + y, scale));
                }
                if (!videoOutput) System.Runtime.InteropServices.Marshal.Copy(row, 0,
                    IntPtr.Add(bitmap.Scan0, (core.Y * scale + y) * bitmap.Stride + core.X * scale * 4), core.Width * scale * 4);
            }
        }

        /// <summary>
        /// Visits tiles left to right and top to bottom, clipping cores at the right and bottom
        /// edges. A 200×100 image with 88-pixel cores gives 3×2 = 6 tiles, with the last column 24
        /// wide and the last row 12 high. When progress is given, it is called with 0 first and
        /// then after each tile.
        /// </summary>
        private static void Render(byte[] pixels, Size size, int scale, PhotoEnhanceStrength strength,
            PhotoInference runtime, TileBuffers tiles, byte[] video, BitmapData bitmap, Action<int, int> progress)
        {
            int core = tiles.Core, total = ((size.Width + core - 1) / core) * ((size.Height + core - 1) / core), done = 0;
            if (progress != null) progress(0, total);

            for (int y = 0; y < size.Height; y += core)
            {
                for (int x = 0; x < size.Width; x += core)
                {
                    var rectangle = new Rectangle(x, y, Math.Min(core, size.Width - x), Math.Min(core, size.Height - y));
                    FillTensor(pixels, size, rectangle, tiles);
                    runtime.Infer(tiles.Input, tiles.Size, tiles.Size, tiles.Output);
                    WriteTile(bitmap, video, pixels, size, rectangle, tiles, scale, strength);
                    if (progress != null) progress(++done, total);
                }
            }
        }

        /// <summary>
        /// The checked size makes an overflowing width or height throw. The bitmap is unlocked
        /// before it is returned and is disposed if rendering fails.
        /// </summary>
        private static Bitmap ProcessPhoto(Bitmap source, int scale, PhotoEnhanceStrength strength,
            PhotoInference runtime, bool gpu)
        {
            var photo = checked(new Bitmap(source.Width * scale, source.Height * scale, PixelFormat.Format32bppArgb));
            string provider = gpu ? "Using DirectML" : "Using CPU";
            try
            {
                var bitmap = photo.LockBits(new Rectangle(Point.Empty, photo.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    Render(ReadPixels(source), source.Size, scale, strength, runtime, new TileBuffers(TileSize), null, bitmap,
                        (done, total) => Console.WriteLine(provider + " · tile " + done + " / " + total));
                }
                finally
                {
                    photo.UnlockBits(bitmap);
                }
                return photo;
            }
            catch
            {
                photo.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Loads onnxruntime.dll from the given folder and binds its functions through the API table.
    /// Holds an environment, one session, CPU memory information, an allocator, and the model's
    /// first input and output names until Dispose.
    /// </summary>
    internal sealed class PhotoInference : IDisposable
    {
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr library, string name);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr library);

        private static T Bind<T>(IntPtr function) where T : class
        {
            if (function == IntPtr.Zero) throw new IOException("An ONNX Runtime entry point is missing.");
            return (T)(object)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(function, typeof(T));
        }
        /// <summary>
        /// Reads the function pointer at position slot in the API table, where each entry is one
        /// pointer wide.
        /// </summary>
        private T Bind<T>(Api slot) where T : class
        {
            return Bind<T>(System.Runtime.InteropServices.Marshal.ReadIntPtr(api, (int)slot * IntPtr.Size));
        }

        /// <summary>
        /// Steps run in order because each one needs handles made by the steps before it. On any
        /// failure, the options and whatever was already created are released and the exception is
        /// rethrown. The options are released on success too, since nothing outside the constructor
        /// uses them.
        /// </summary>
        public PhotoInference(string folder, bool gpu, bool wide = false, string modelPath = null)
        {
            IntPtr options = IntPtr.Zero;
            try
            {
                library = LoadLibraryEx(System.IO.Path.Combine(folder, "onnxruntime.dll"), IntPtr.Zero, 0x1100);
                if (library == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                var apiBase = Bind<ApiBase>(GetProcAddress(library, "OrtGetApiBase"));
                // The first pointer in the structure returned by OrtGetApiBase is called with
                // version 17 to obtain the table. A zero result means that version is unavailable.
                api = Bind<ApiVersion>(System.Runtime.InteropServices.Marshal.ReadIntPtr(apiBase()))(17);
                if (api == IntPtr.Zero) throw new IOException("The ONNX Runtime API version is unavailable.");
                Check(Bind<CreateEnv>(Api.CreateEnv)(3, "Velmevan Photo tools", out environment));
                Check(Bind<Create>(Api.CreateOptions)(out options));
                Check(Bind<SetInt>(Api.SetThreads)(options, Math.Min(8, Environment.ProcessorCount)));
                if (gpu)
                {
                    Check(Bind<Change>(Api.DisableMemPattern)(options));
                    // The DirectML provider is bound by export name rather than from the table,
                    // and Bind throws if the library lacks that export.
                    Check(Bind<SetInt>(GetProcAddress(library, "OrtSessionOptionsAppendExecutionProvider_DML"))(options, 0));
                }
                string model = modelPath ?? System.IO.Path.Combine(folder, "real-esrgan.onnx");
                if (wide)
                {
                    // Wide tiles need a model whose fixed tile shape has been doubled, so the file
                    // is verified and patched in memory and the session is built from the bytes.
                    byte[] bytes = ReadWideModel(model);
                    Check(Bind<CreateSessionFromArray>(Api.CreateSessionFromArray)(environment, bytes, (UIntPtr)bytes.Length, options, out session));
                }
                else Check(Bind<CreateSession>(Api.CreateSession)(environment, model, options, out session));
                Check(Bind<CreateMemory>(Api.CreateCpuMemory)(1, 0, out memory));
                Check(Bind<Create>(Api.DefaultAllocator)(out allocator));
                Check(Bind<ReadName>(Api.InputName)(session, UIntPtr.Zero, allocator, out inputName));
                Check(Bind<ReadName>(Api.OutputName)(session, UIntPtr.Zero, allocator, out outputName));
            }
            catch
            {
                Drop(Api.ReleaseOptions, options);
                Dispose();
                throw;
            }
            Drop(Api.ReleaseOptions, options);
        }

        private static byte[] ReadWideModel(string path)
        {
            // This is the known model hash; arbitrary replacements are rejected.
            byte[] data = System.IO.File.ReadAllBytes(path);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (hash != "a7af4e385afb59470d4f01e80d2cce33d899f1b205c1a96e4ce6e47eaa054781")
                    throw new IOException("The installed AI model does not support larger tiles.");
            }
            // Double the fixed spatial dimensions of the graph:
            //   input H/W 128             -> 256
            //   scale-four output H/W 512 -> 1024
            byte[] exact = { 18, 18, 10, 2, 8, 1, 10, 2, 8, 0, 10, 3, 8, 0x80, 0, 10, 3, 8, 0x80, 0 };
            // Offsets 9, 14 and 19 of the template vary: offset 9 must be 48, 64 or 3, and offsets
            // 14 and 19 must both be 1 or both be 4. Those values are copied into the template
            // before the full comparison. On a match, both scale bytes are doubled and the scan
            // jumps past the match.
            int ones = 0, fours = 0;
            for (int i = 0; i <= data.Length - exact.Length; i++)
            {
                if (data[i] != exact[0] || data[i + 1] != exact[1]) continue;
                int value = data[i + 9];
                if (value != 48 && value != 64 && value != 3) continue;
                int scale = data[i + 14];
                if (scale != 1 && scale != 4) continue;
                if (data[i + 19] != scale) continue;
                exact[9] = (byte)value;
                exact[14] = exact[19] = (byte)scale;
                int j = 2;
                while (j < exact.Length && data[i + j] == exact[j]) j++;
                if (j != exact.Length) continue;
                data[i + 14] = data[i + 19] = (byte)(scale * 2);
                if (scale == 1) ones++; else fours++;
                i += exact.Length - 1;
            }
            // The patched data is returned only when exactly 68 matches had value 1 and exactly 3
            // had value 4; any other count throws.
            if (ones != 68 || fours != 3) throw new IOException("The AI model's expected tile shapes are missing.");
            return data;
        }

        /// <summary>
        /// A zero status means success. Otherwise the message is read before the status is
        /// released, then thrown as an IOException.
        /// </summary>
        private void Check(IntPtr status)
        {
            if (status == IntPtr.Zero) return;
            string message = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(Bind<GetMessage>(Api.ErrorMessage)(status));
            Drop(Api.ReleaseStatus, status);
            throw new IOException(message);
        }
        /// <summary>
        /// Does nothing for a zero handle, so partly built state can be released.
        /// </summary>
        private void Drop(Api release, IntPtr value)
        {
            if (value != IntPtr.Zero) Bind<Release>(release)(value);
        }

        /// <summary>
        /// Runs the model on a 1×inputChannels×height×width float tensor and copies the output into
        /// result, whose length must match the output's element count exactly. A 128-pixel tile
        /// with the defaults gives 1×3×512×512 = 786,432 floats, which is the length of
        /// TileBuffers.Output.
        /// </summary>
        public void Infer(float[] values, int width, int height, float[] result, int channels = 3, int scale = 4, int inputChannels = 3)
        {
            // Pinning keeps the array's address fixed while the native tensor refers to it; the
            // handle is freed in finally.
            var pins = System.Runtime.InteropServices.GCHandle.Alloc(values, System.Runtime.InteropServices.GCHandleType.Pinned);
            IntPtr input = IntPtr.Zero, shapeInfo = IntPtr.Zero;
            IntPtr[] outputs = new IntPtr[1];
            try
            {
                Check(Bind<CreateTensor>(Api.CreateTensor)(memory, pins.AddrOfPinnedObject(), (UIntPtr)(values.Length * 4), new long[] { 1, inputChannels, height, width }, (UIntPtr)4, 1, out input));
                Check(Bind<RunSession>(Api.Run)(session, IntPtr.Zero, new IntPtr[] { inputName }, new IntPtr[] { input }, (UIntPtr)1, new IntPtr[] { outputName }, (UIntPtr)1, outputs));
                Check(Bind<ReadPointer>(Api.TensorShape)(outputs[0], out shapeInfo));
                long[] shape = new long[4];
                Check(Bind<ReadDimensions>(Api.Dimensions)(shapeInfo, shape, (UIntPtr)4));
                UIntPtr count;
                Check(Bind<ReadSize>(Api.TensorSize)(shapeInfo, out count));
                // Any shape other than 1×channels×(height×scale)×(width×scale), or an element
                // count different from result.Length, throws before anything is copied.
                if (shape[0] != 1 || shape[1] != channels || shape[2] != height * scale || shape[3] != width * scale || (long)count.ToUInt64() != result.Length) throw new IOException("The AI model returned unexpected dimensions.");
                IntPtr data;
                Check(Bind<ReadPointer>(Api.TensorData)(outputs[0], out data));
                System.Runtime.InteropServices.Marshal.Copy(data, result, 0, result.Length);
            }
            finally
            {
                Drop(Api.ReleaseShape, shapeInfo);
                Drop(Api.ReleaseValue, outputs[0]);
                Drop(Api.ReleaseValue, input);
                pins.Free();
            }
        }

        /// <summary>
        /// Returns at once when no library is loaded, so later calls do nothing. Names are freed
        /// through the allocator before the memory, session and environment are released and the
        /// library is unloaded.
        /// </summary>
        public void Dispose()
        {
            if (library == IntPtr.Zero) return;
            if (inputName != IntPtr.Zero) Check(Bind<FreeName>(Api.AllocatorFree)(allocator, inputName));
            if (outputName != IntPtr.Zero) Check(Bind<FreeName>(Api.AllocatorFree)(allocator, outputName));
            Drop(Api.ReleaseMemory, memory);
            Drop(Api.ReleaseSession, session);
            Drop(Api.ReleaseEnv, environment);
            FreeLibrary(library);
            library = IntPtr.Zero;
        }

        private IntPtr library, api, environment, session, memory, allocator, inputName, outputName;
        /// <summary>
        /// Table positions read by Bind, one pointer width per slot; they must match the table of
        /// the requested version 17.
        /// </summary>
        private enum Api
        {
            ErrorMessage = 2, CreateEnv = 3, CreateSession = 7, CreateSessionFromArray = 8, Run = 9,
            CreateOptions = 10, DisableMemPattern = 17, SetThreads = 24, InputName = 36, OutputName = 37,
            CreateTensor = 49, TensorData = 51, Dimensions = 62, TensorSize = 64, TensorShape = 65,
            CreateCpuMemory = 69, AllocatorFree = 76, DefaultAllocator = 78, ReleaseEnv = 92,
            ReleaseStatus = 93, ReleaseMemory = 94, ReleaseSession = 95, ReleaseValue = 96,
            ReleaseShape = 99, ReleaseOptions = 100
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr ApiBase();
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr ApiVersion(uint version);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr Create(out IntPtr value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr Change(IntPtr value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr SetInt(IntPtr options, int value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr GetMessage(IntPtr status);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate void Release(IntPtr value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr CreateEnv(int level, string id, out IntPtr environment);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr CreateSession(IntPtr environment,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string path,
            IntPtr options, out IntPtr session);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr CreateSessionFromArray(IntPtr environment, byte[] model, UIntPtr length,
            IntPtr options, out IntPtr session);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr CreateMemory(int allocator, int memoryType, out IntPtr memory);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr ReadName(IntPtr session, UIntPtr index, IntPtr allocator, out IntPtr name);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr FreeName(IntPtr allocator, IntPtr name);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr CreateTensor(IntPtr memory, IntPtr data, UIntPtr bytes,
            long[] shape, UIntPtr rank, int type, out IntPtr value);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr RunSession(IntPtr session, IntPtr options,
            IntPtr[] inputNames, IntPtr[] inputs, UIntPtr inputCount,
            IntPtr[] outputNames, UIntPtr outputCount,
            [System.Runtime.InteropServices.Out] IntPtr[] outputs);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr ReadPointer(IntPtr value, out IntPtr pointer);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr ReadDimensions(IntPtr shape,
            [System.Runtime.InteropServices.Out] long[] dimensions, UIntPtr count);
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi)]
        private delegate IntPtr ReadSize(IntPtr shape, out UIntPtr count);
    }
}
