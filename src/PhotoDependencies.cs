/*
 * Downloads, hash-checks and installs ExifTool, the ONNX Runtime and DirectML libraries, the
 * Real-ESRGAN model and two colorization models into per-tool folders under local app data, then
 * uses them. Each Prepare method returns early when its folder already holds the required files,
 * downloads into a PhotoWorkspace, and builds a "prepared" folder that Publish moves into place as
 * a whole. ProcessAI and ProcessColor re-run this assembly as a worker process, first with "gpu"
 * and then with "cpu". WriteMetadata runs ExifTool through an argument file, either copying most
 * tag groups or rewriting only the capture date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Velmevan.Media {
    /// <summary>
    /// Static paths, readiness checks and install steps shared by the download UI and the photo
    /// workers; readiness is always recomputed from the files on disk, so no install state is
    /// cached.
    /// </summary>
    internal static class PhotoDependencies {
        /// <summary>
        /// Expected SHA-256 values passed to DependencySetup.Download and DependencySetup.Verify
        /// for each downloaded archive or model.
        /// </summary>
        internal const string ExifHash = "659efe69bd57751854193c1a05d40f09489db82d9b8157ae95754a0c2ff0d182";
        internal const string OrtHash = "57e9f11b73437bef7a309496135d4c1f96b1a8e9ddba60013fa27bfc1d788681";
        internal const string DmlHash = "4e7cb7ddce8cf837a7a75dc029209b520ca0101470fcdf275c1f49736a3615b9";
        internal const string ModelHash = "a7af4e385afb59470d4f01e80d2cce33d899f1b205c1a96e4ce6e47eaa054781";
        internal const string ColorHash = "2653da00dc15e54a45e5200b61dbf82ee9ceaf56b02bb9b9657569ac775e82e6";
        internal const string FallbackColorHash = "7db825910668ee321327d2e6b446e57cbc9c066e196e8be0e152bf76e1206eb7";
        private const string ColorUrl = "https://huggingface.co/edgetools/ddcolor/resolve/4755ae9f1f7a35a9e7693b96c2a88f3432cb6ab0/ddcolor-tiny-fp16.onnx";
        private const string FallbackColorUrl = "https://github.com/clibdev/colorization/releases/download/1.0.0/colorization-siggraph-17.onnx";
        private const string ExifUrl = "https://downloads.sourceforge.net/project/exiftool/exiftool-13.67_64.zip";
        private const string OrtUrl = "https://api.nuget.org/v3-flatcontainer/microsoft.ml.onnxruntime.directml/1.24.4/microsoft.ml.onnxruntime.directml.1.24.4.nupkg";
        private const string DmlUrl = "https://api.nuget.org/v3-flatcontainer/microsoft.ai.directml/1.15.4/microsoft.ai.directml.1.15.4.nupkg";
        private const string ModelUrl = "https://huggingface.co/microsoft/dml-ai-hub-models/resolve/8e6ca2056b306c641fd23d93364dcb71cb41e3c1/real_esrgan_general_x4v3/real_esrgan_general_x4v3.onnx";
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velmevan", "Media", "Photo tools");
        private static readonly string[] ExifFiles = new[] {"exiftool.exe", "exiftool_files/lib/Image/ExifTool.pm"};
        private static readonly string[] RuntimeFiles = new[] {"onnxruntime.dll", "onnxruntime_providers_shared.dll", "DirectML.dll"};
        private static readonly string[] RuntimeLicenses = new[] {"ONNX-Runtime-LICENSE.txt", "ONNX-Runtime-ThirdPartyNotices.txt", "DirectML-LICENSE.txt"};
        private static readonly string[] AiFiles = RuntimeFiles.Concat(new[] {"real-esrgan.onnx"}).ToArray();
        internal static string ExifFolder = Path.Combine(Root, "ExifTool-13.67");
        internal static string AiFolder = Path.Combine(Root, "Real-ESRGAN-x4v3-ORT-1.24.4");
        internal static string ColorFolder = Path.Combine(Root, "DDColor-Tiny-4755ae9");
        internal static string FallbackColorFolder = Path.Combine(Root, "SIGGRAPH17-7db8259");
        private static readonly string RuntimeFolder = Path.Combine(Root, "ORT-DirectML-1.24.4");
        /// <summary>
        /// Prefers AiFolder when it already holds the runtime DLLs, because PrepareAI copies them
        /// there; otherwise the standalone runtime folder is used. Colorizing can therefore reuse
        /// an AI install without downloading the runtime again.
        /// </summary>
        internal static string RuntimeLocation => Ready(AiFolder, RuntimeFiles) ? AiFolder : RuntimeFolder;
        internal const string ColorModel = "ddcolor-tiny-fp16.onnx", FallbackColorModel = "colorization-siggraph-17.onnx";
        internal static bool RuntimeReady => Ready(RuntimeLocation, RuntimeFiles);
        private static bool PrimaryColorReady => File.Exists(Path.Combine(ColorFolder, ColorModel));
        private static bool FallbackColorReady => File.Exists(Path.Combine(FallbackColorFolder, FallbackColorModel));
        /// <summary>
        /// Colorizing needs only the primary model, while ColorModelsCurrent also requires the
        /// fallback model, which PrepareColor fetches along with a missing primary model or when
        /// update is true.
        /// </summary>
        internal static bool ColorReady => RuntimeReady && PrimaryColorReady;
        internal static bool ColorModelsCurrent => ColorReady && FallbackColorReady;
        /// <summary>
        /// Adds up the size of each missing part. For example, with the runtime present and both
        /// color models missing: 0 + 135 + 136 = 271.
        /// </summary>
        internal static int ColorDownloadMB => (RuntimeReady ? 0 : 215) + (PrimaryColorReady ? 0 : 135) + (FallbackColorReady ? 0 : 136);
        internal static bool ExifReady => Ready(ExifFolder, ExifFiles);
        internal static bool AiReady => Ready(AiFolder, AiFiles);
        /// <summary>
        /// Group 1 is the date with ':' or '-' separators, group 2 the time, group 3 optional
        /// fractional seconds, and group 4 an optional "Z" or ±hh[:]mm offset. For example,
        /// "YYYY-MM-DDThh:mm:ss+0200" yields an empty group 3 and "+0200" in group 4.
        /// </summary>
        private static readonly Regex CapturePattern = new Regex(
            @"^(\d{4}[:-]\d{2}[:-]\d{2})[ T](\d{2}:\d{2}:\d{2})(?:\.(\d+))?\s*(Z|[+-]\d{2}:?\d{2})?$",
            RegexOptions.CultureInvariant);

        private static bool Ready(string folder, IEnumerable<string> files) => files.All(name => File.Exists(Path.Combine(folder, name)));

        /// <summary>
        /// Moves a complete prepared folder into its final place. It tolerates another process
        /// having published the same files first, so a lost race ends in success rather than an
        /// error.
        /// </summary>
        private static void Publish(string prepared, string destination, string[] files, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (!Ready(prepared, files)) throw new IOException("The downloaded photo tools are incomplete.");
            // An already complete destination is kept, and the prepared copy is left for the
            // workspace.
            if (Ready(destination, files)) return;
            if (Directory.Exists(destination)) {
                // An incomplete destination is moved aside into the prepared folder's parent, so
                // the final Directory.Move has a free target path.
                string moved = Path.Combine(Path.GetDirectoryName(prepared), "old");
                try {
                    Directory.Move(destination, moved);
                } catch (IOException) {
                    // If the move-aside fails but the destination has meanwhile become complete,
                    // another publisher won. If the destination vanished, the code falls through
                    // to the final move.
                    if (Ready(destination, files)) return;
                    if (Directory.Exists(destination)) throw;
                }
            }
            try {
                Directory.Move(prepared, destination);
            } catch (IOException) {
                // A failed final move is accepted only when the destination is complete anyway.
                if (!Ready(destination, files)) throw;
            }
        }

        public static async Task PrepareExif(Action<string> progress, CancellationToken token) {
            if (ExifReady) return;
            using (var work = new PhotoWorkspace(Path.GetDirectoryName(ExifFolder))) {
                string archive = work.File("ExifTool.zip");
                // The numeric argument is passed through as this download's limit.
                await DependencySetup.Download(ExifUrl, archive, ExifHash, 25000000, progress, token)
                    .ConfigureAwait(false);
                progress("Preparing ExifTool");
                ExtractExif(archive, work.Folder, token);
            }
        }

        internal static void ExtractExif(string archive, string stage, CancellationToken token) {
            DependencySetup.Verify(archive, ExifHash);
            ZipFile.ExtractToDirectory(archive, stage);
            // The archive unpacks into a single versioned folder, and only that folder is
            // published.
            string extracted = Path.Combine(stage, "exiftool-13.67_64");
            // ExifTool reads options from its own file name, so dropping "(-k)" stops it from
            // waiting for a key press. It also gives the name that ExifFiles and Exif expect.
            File.Move(Path.Combine(extracted, "exiftool(-k).exe"), Path.Combine(extracted, "exiftool.exe"));
            Publish(extracted, ExifFolder, ExifFiles, token);
        }

        public static async Task PrepareAI(Action<string> progress, CancellationToken token) {
            if (AiReady) return;
            using (var work = new PhotoWorkspace(Path.GetDirectoryName(AiFolder))) {
                string model = work.File("Real-ESRGAN.onnx");
                string prepared = work.File("prepared");
                // Runs before RuntimeLocation is read below, so the copy source is guaranteed to
                // hold the runtime DLLs.
                await PrepareRuntime(progress, token).ConfigureAwait(false);
                await DependencySetup.Download(ModelUrl, model, ModelHash, 8000000, progress, token)
                    .ConfigureAwait(false);
                progress("Preparing AI tools");
                Directory.CreateDirectory(prepared);
                string source = RuntimeLocation;
                // Copies the runtime and its license texts, so AiFolder becomes a self-contained
                // runtime location that RuntimeLocation will prefer afterwards.
                foreach (string name in RuntimeFiles.Concat(RuntimeLicenses)) File.Copy(Path.Combine(source, name), Path.Combine(prepared, name));
                File.Copy(model, Path.Combine(prepared, "real-esrgan.onnx"));
                Publish(prepared, AiFolder, AiFiles, token);
            }
        }

        private static async Task PrepareRuntime(Action<string> progress, CancellationToken token) {
            if (RuntimeReady) return;
            using (var work = new PhotoWorkspace(Path.GetDirectoryName(RuntimeFolder))) {
                string ort = work.File("ONNX Runtime.zip");
                string dml = work.File("DirectML.zip");
                string prepared = work.File("prepared");
                await DependencySetup.Download(OrtUrl, ort, OrtHash, 25000000, progress, token)
                    .ConfigureAwait(false);
                await DependencySetup.Download(DmlUrl, dml, DmlHash, 230000000, progress, token)
                    .ConfigureAwait(false);
                progress("Preparing ONNX Runtime and DirectML");
                ExtractRuntime(ort, dml, prepared);
                Publish(prepared, RuntimeFolder, RuntimeFiles, token);
            }
        }

        public static async Task PrepareColor(Action<string> progress, CancellationToken token, bool update = false) {
            // Without update, the fallback model is not required; with update, the method
            // continues until both models exist. Each PrepareColorModel call skips a model that is
            // already present.
            if (update ? ColorModelsCurrent : ColorReady) return;
            await PrepareRuntime(progress, token).ConfigureAwait(false);
            await PrepareColorModel(ColorFolder, ColorModel, ColorUrl, ColorHash, 136000000,
                progress, token).ConfigureAwait(false);
            await PrepareColorModel(FallbackColorFolder, FallbackColorModel, FallbackColorUrl,
                FallbackColorHash, 137000000, progress, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads one model straight into a prepared folder and publishes it. An existing model
        /// file is never replaced.
        /// </summary>
        private static async Task PrepareColorModel(string folder, string name, string url,
            string hash, long limit, Action<string> progress, CancellationToken token) {
            if (File.Exists(Path.Combine(folder, name))) return;
            using (var work = new PhotoWorkspace(Path.GetDirectoryName(folder))) {
                string prepared = work.File("prepared");
                Directory.CreateDirectory(prepared);
                await DependencySetup.Download(url, Path.Combine(prepared, name), hash, limit,
                    progress, token).ConfigureAwait(false);
                Publish(prepared, folder, new[] {name}, token);
            }
        }

        /// <summary>
        /// Installs the AI tools from archives and a model already on disk. The model is verified
        /// first, and ExtractRuntime verifies both archives, before anything is published.
        /// </summary>
        internal static void ExtractAI(string ort, string dml, string model, string prepared, CancellationToken token) {
            DependencySetup.Verify(model, ModelHash);
            ExtractRuntime(ort, dml, prepared);
            File.Copy(model, Path.Combine(prepared, "real-esrgan.onnx"));
            Publish(prepared, AiFolder, AiFiles, token);
        }

        /// <summary>
        /// Verifies both packages before creating the output folder, so a bad hash leaves no
        /// partial prepared folder behind. Only the x64 native DLLs and license files are taken.
        /// </summary>
        private static void ExtractRuntime(string ort, string dml, string prepared) {
            DependencySetup.Verify(ort, OrtHash);
            DependencySetup.Verify(dml, DmlHash);
            Directory.CreateDirectory(prepared);
            using (ZipArchive zip = ZipFile.OpenRead(ort)) {
                Extract(zip, prepared, "runtimes/win-x64/native/onnxruntime.dll", "onnxruntime.dll");
                Extract(zip, prepared, "runtimes/win-x64/native/onnxruntime_providers_shared.dll", "onnxruntime_providers_shared.dll");
                Extract(zip, prepared, "LICENSE", "ONNX-Runtime-LICENSE.txt");
                Extract(zip, prepared, "ThirdPartyNotices.txt", "ONNX-Runtime-ThirdPartyNotices.txt");
            }
            using (ZipArchive zip = ZipFile.OpenRead(dml)) {
                Extract(zip, prepared, "bin/x64-win/DirectML.dll", "DirectML.dll");
                Extract(zip, prepared, "LICENSE.txt", "DirectML-LICENSE.txt");
            }
        }

        private static void Extract(ZipArchive zip, string folder, string entry, string name) {
            ZipArchiveEntry value = zip.GetEntry(entry);
            // A missing entry fails the whole install, so Publish never sees a folder missing
            // files.
            if (value == null) throw new IOException("A component is missing from " + entry + ".");
            value.ExtractToFile(Path.Combine(folder, name));
        }

        public static void ProcessAI(string input, string output, int scale,
            PhotoEnhanceStrength strength, CancellationToken token, Action<string> status, bool forceCpu = false) {
            if (!AiReady) throw new IOException("Download the AI components to use AI tools.");
            // The device must stay at index 4, because RunModel overwrites that slot with "cpu"
            // for the fallback run.
            var arguments = new List<string> {"--photo-ai-worker", input, output, scale.ToString(),
                "gpu", strength == PhotoEnhanceStrength.Strong ? "strong" : "gentle"};
            RunModel(arguments, output, token, status, forceCpu);
        }

        public static void ProcessColor(string input, string output, int strength,
            CancellationToken token, Action<string> status, bool forceCpu = false) {
            if (!ColorReady) throw new IOException("Download the DDColor model to colorize photos.");
            // Keeps the same index-4 device slot as ProcessAI. Strength is formatted invariantly
            // so the worker parses one fixed format.
            var arguments = new List<string> {"--photo-color-worker", input, output,
                strength.ToString(CultureInfo.InvariantCulture), "gpu"};
            RunModel(arguments, output, token, status, forceCpu);
        }

        /// <summary>
        /// Runs this assembly's own executable as the worker. A ToolException from the DirectML run
        /// triggers one CPU retry, while other exceptions propagate unchanged.
        /// </summary>
        private static void RunModel(List<string> arguments, string output,
            CancellationToken token, Action<string> status, bool forceCpu) {
            string executable = typeof(Program).Assembly.Location;
            status = status ?? (_ => {});
            if (forceCpu) {
                status("Using CPU");
            } else {
                try {
                    status("Trying DirectML");
                    Tools.RunExecutable(executable, arguments, token, status, 0, null, null);
                    return;
                } catch (ToolException) {
                    // Removes any partial output from the failed GPU run before the CPU run writes
                    // the same path.
                    if (File.Exists(output)) File.Delete(output);
                    // A ToolException caused by cancellation ends here as an
                    // OperationCanceledException instead of starting a CPU run.
                    token.ThrowIfCancellationRequested();
                    status("GPU unavailable. Using CPU");
                }
            }
            arguments[4] = "cpu";
            try { Tools.RunExecutable(executable, arguments, token, status, 0, null, null); }
            catch (ToolException error) { throw new ToolException("AI processing failed on the CPU.", error.Details); }
        }

        /// <summary>
        /// Arguments go through an ExifTool argument file, so paths with spaces or non-ASCII
        /// characters need no command-line quoting. The file is written as UTF-8 without a BOM, and
        /// "-charset filename=utf8" makes ExifTool read the names in it as UTF-8. The file name is
        /// relative because the tool runs with working as its directory.
        /// </summary>
        private static ToolResult Exif(IEnumerable<string> args, string working, CancellationToken token) {
            string listFile = Path.Combine(working, "metadata-args.txt");
            File.WriteAllLines(listFile, args, new UTF8Encoding(false));
            try {
                return Tools.RunExecutable(
                    Path.Combine(ExifFolder, "exiftool.exe"),
                    new[] {"-charset", "filename=utf8", "-@", Path.GetFileName(listFile)},
                    token, null, 60, null, working);
            } catch (ToolException error) {
                throw new ToolException("ExifTool could not retain the requested photo metadata.", error.Details);
            }
        }

        /// <summary>
        /// Returns the first tag present in the given order, so callers list tags by priority. If
        /// none is present, it returns an empty string.
        /// </summary>
        private static string ReadTag(Dictionary<string, object> values, params string[] tags) {
            foreach (string tag in tags) {
                object value;
                if (values.TryGetValue(tag, out value)) return Convert.ToString(
                    value, CultureInfo.InvariantCulture);
            }
            return "";
        }

        public static void WriteMetadata(string source, string destination,
            PhotoMetadata metadata, CancellationToken token) {
            string working = Path.GetDirectoryName(destination);
            // -overwrite_original rewrites the destination without keeping a backup copy, and -P
            // preserves its file modification time.
            var arguments = new List<string> {"-overwrite_original", "-P"};
            if (metadata == PhotoMetadata.Compatible) {
                // Copies the standard tag groups from the source. The "--" entries exclude tags
                // tied to the source file's orientation, pixel dimensions, embedded previews,
                // maker notes, color profile and storage layout, which would not describe the
                // converted image.
                arguments.AddRange(new[] {"-tagsFromFile", source, "-EXIF:all", "-GPS:all",
                    "-IPTC:all", "-XMP:all", "--Orientation", "--Rotation", "--Mirror",
                    "--ImageWidth", "--ImageHeight", "--ExifImageWidth", "--ExifImageHeight",
                    "--PixelXDimension", "--PixelYDimension", "--ImageLength",
                    "--RelatedImageWidth", "--RelatedImageHeight", "--Thumbnail*",
                    "--Preview*", "--JpgFromRaw", "--OtherImage", "--MakerNotes", "--ICC_Profile",
                    "--ColorSpace", "--Compression", "--PhotometricInterpretation",
                    "--SamplesPerPixel", "--BitsPerSample", "--PlanarConfiguration",
                    "--StripOffsets", "--StripByteCounts", "--RowsPerStrip", "--TileOffsets",
                    "--TileByteCounts", "--TileWidth", "--TileLength", "--YCbCrSubSampling",
                    "--YCbCrPositioning", "--ExtraSamples", "--XMP:ImageSize",
                    "--XMP:RegionInfo", "--XMP:RegionInfoMP"});
            } else {
                // -j asks for JSON output and -G1 prefixes each key with its group, giving keys
                // such as "ExifIFD:DateTimeOriginal" that ReadTag looks up.
                ToolResult dates = Exif(new[] {"-j", "-G1", "-DateTimeOriginal",
                    "-OffsetTimeOriginal", "-SubSecTimeOriginal", "-Keys:CreationDate", source}, working, token);
                var values = (object[])new JavaScriptSerializer().DeserializeObject(dates.Output);
                // Single requires exactly one JSON row, which matches the one source file passed.
                var row = (Dictionary<string, object>)values.Single();
                string captured = ReadTag(row, "ExifIFD:DateTimeOriginal", "XMP-exif:DateTimeOriginal", "Keys:CreationDate");
                Match match = CapturePattern.Match(captured);
                // A missing or unparseable date, or one whose year is 0000, returns before any
                // write, leaving the destination's metadata untouched.
                if (!match.Success || match.Groups[1].Value.StartsWith("0000", StringComparison.Ordinal)) return;
                string offset = match.Groups[4].Value, subseconds = match.Groups[3].Value;
                // The separate EXIF offset and subsecond tags are used only when the date came
                // from the EXIF tag itself, and only to fill parts the date string lacked.
                if (row.ContainsKey("ExifIFD:DateTimeOriginal")) {
                    if (offset.Length == 0) offset = ReadTag(row, "ExifIFD:OffsetTimeOriginal");
                    if (subseconds.Length == 0) subseconds = ReadTag(row, "ExifIFD:SubSecTimeOriginal");
                }
                // Separators are normalized to EXIF form, for example "YYYY-MM-DD" becomes
                // "YYYY:MM:DD".
                arguments.Add("-EXIF:DateTimeOriginal=" + match.Groups[1].Value.Replace('-', ':') + " " + match.Groups[2].Value);
                if (offset == "Z") offset = "+00:00";
                // "+0200" becomes "+02:00". Any other form fails the next check, so no offset tag
                // is written.
                if (Regex.IsMatch(offset, @"^[+-]\d{4}$")) offset = offset.Insert(3, ":");
                if (Regex.IsMatch(offset, @"^[+-]\d{2}:\d{2}$")) arguments.Add("-EXIF:OffsetTimeOriginal=" + offset);
                if (Regex.IsMatch(subseconds, @"^\d+$")) arguments.Add("-EXIF:SubSecTimeOriginal=" + subseconds);
            }
            // The target file comes last in the argument file. This second Exif call rewrites the
            // same metadata-args.txt that the read step used.
            arguments.Add(destination);
            Exif(arguments, working, token);
        }
    }
}
