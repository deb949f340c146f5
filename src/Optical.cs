/*
 * Wraps the Windows IMAPI2 COM services through late-bound dynamic calls to list drives that can
 * write discs, save chosen files as an ISO image, and burn either that image or a list of WAVE
 * files onto blank media. Every COM object is created by ProgID and fully released in finally
 * blocks. File contents reach IMAPI2 through ReadOnlyComStream wrappers that stay open until the
 * COM side is finished with them. Burn takes exclusive access to the drive, checks that the media
 * is blank and large enough, and subscribes to progress events that also pass on cancellation. It
 * then undoes each step it took, in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Velmevan.Media
{
    internal static class Optical
    {
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Resolves a COM class by ProgID and throws a clear error when the class is not
        /// registered, so callers never receive null.
        /// </summary>
        private static object Create(string name)
        {
            var type = Type.GetTypeFromProgID(name);
            if (type == null)
            {
                throw new InvalidOperationException("Windows disc services (IMAPI2) are unavailable.");
            }

            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Releases every runtime reference to a COM object at once; it accepts null so finally
        /// blocks can call it on objects that were never created.
        /// </summary>
        private static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }

        /// <summary>
        /// Returns only drives that report at least one profile in the writable set; an unsupported
        /// environment yields an empty list rather than an error.
        /// </summary>
        public static List<DiscRecorder> Recorders()
        {
            dynamic master = null;
            var result = new List<DiscRecorder>();

            try
            {
                master = Create("IMAPI2.MsftDiscMaster2");
                if (!master.IsSupportedEnvironment)
                {
                    return result;
                }

                int count = master.Count;
                var writable = new HashSet<int> { 9, 10, 17, 18, 19, 20, 21, 22, 26, 27, 42, 43 };
                for (var i = 0; i < count; i++)
                {
                    dynamic recorder = null;
                    // The inner try/finally releases each recorder even when the continue below
                    // skips it.
                    try
                    {
                        string id = master[i];
                        recorder = Create("IMAPI2.MsftDiscRecorder2");
                        recorder.InitializeDiscRecorder(id);

                        var profiles = ((Array)recorder.SupportedProfiles).Cast<object>();
                        if (!profiles.Any(delegate(object p) { return writable.Contains(Convert.ToInt32(p)); }))
                        {
                            continue;
                        }

                        // The display name joins the drive's volume paths with ", " and appends
                        // vendor and product, e.g. "E:\ Vendor Model".
                        string roots = string.Join(", ", ((object[])recorder.VolumePathNames)
                            .Select(delegate(object v) { return v.ToString(); }));
                        result.Add(new DiscRecorder { Id = id, Name = roots + " " + recorder.VendorId + " " + recorder.ProductId });
                    }
                    finally
                    {
                        Release(recorder);
                    }
                }

                return result;
            }
            finally
            {
                Release(master);
            }
        }

        /// <summary>
        /// Writes the image as Disc.iso in the given folder, replacing any existing file. Progress
        /// runs from 0 to 0.2 while files are added, then from 0.22 up to 0.99 while the image is
        /// saved.
        /// </summary>
        public static string CreateIso(IList<string> files, string folder, long capacity, CancellationToken token, Action<double, string> report)
        {
            dynamic image = null;
            dynamic root = null;
            dynamic result = null;
            object stream = null;
            var readers = new List<ReadOnlyComStream>();
            string output = Path.Combine(folder, "Disc.iso");
            try
            {
                image = Create("IMAPI2FS.MsftFileSystemImage");
                image.ChooseImageDefaultsForMediaType(capacity <= Discs.CD ? 2 : 6);
                image.FileSystemsToCreate = 7;
                image.VolumeName = "VELMEVAN_MEDIA";
                // Capacity is in bytes and blocks are 2048 bytes, so a 700 MiB disc (734003200
                // bytes) gives 358400 free blocks.
                image.FreeMediaBlocks = (int)(capacity / 2048);

                root = image.Root;
                // All files go into the image root, so names must be unique without regard to
                // case.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var source = files[i];
                    var name = Path.GetFileNameWithoutExtension(source);
                    var extension = Path.GetExtension(source);
                    var candidate = Path.GetFileName(source);
                    int copy = 0;
                    // Duplicate names get a counter before the extension: a second "a.txt" becomes
                    // "a (1).txt", and a third becomes "a (2).txt".
                    while (!names.Add(candidate))
                    {
                        candidate = name + " (" + (++copy) + ")" + extension;
                    }

                    // The readers stay open after AddFile because the image reads from them later,
                    // when the result image is streamed; they are disposed only in the finally
                    // block.
                    var reader = new ReadOnlyComStream(source, 0, new FileInfo(source).Length);
                    readers.Add(reader);
                    root.AddFile(candidate, reader);
                    // With three files, adding the second one reports 0.2 * 2 / 3, about 0.133.
                    if (report != null) report(0.2 * (i + 1) / files.Count, "Adding " + candidate);
                }

                token.ThrowIfCancellationRequested();
                if (report != null) report(0.22, "Building disc file system");
                result = image.CreateResultImage();
                stream = result.ImageStream;
                var iso = (ComTypes.IStream)stream;
                ComTypes.STATSTG stat;
                iso.Stat(out stat, 1);
                var buffer = new byte[1024 * 1024];
                // IStream.Read reports the number of bytes read through a pointer, so a 4-byte
                // unmanaged cell is allocated once and read back after every call.
                var read = Marshal.AllocHGlobal(4);
                try
                {
                    using (var file = File.Create(output))
                    {
                        long written = 0;
                        while (written < stat.cbSize)
                        {
                            token.ThrowIfCancellationRequested();
                            // Each read asks for at most 1 MiB and never more than the bytes still
                            // remaining in the image.
                            iso.Read(buffer, (int)Math.Min(buffer.Length, stat.cbSize - written), read);
                            var chunk = Marshal.ReadInt32(read);
                            // A read that returns nothing before the reported size is reached
                            // would otherwise loop forever, so it is treated as a truncated image.
                            if (chunk <= 0) throw new EndOfStreamException("Incomplete ISO image.");
                            file.Write(buffer, 0, chunk);
                            written += chunk;
                            if (report != null) report(0.22 + 0.77 * written / stat.cbSize, "Saving ISO");
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(read);
                }

                return output;
            }
            finally
            {
                // COM objects are released before the readers they were given are disposed.
                Release(stream);
                Release(result);
                Release(root);
                Release(image);
                foreach (var reader in readers)
                {
                    reader.Dispose();
                }
            }
        }

        /// <summary>
        /// Shared checks that refuse unsupported or non-blank media. Passing long.MaxValue and 0 as
        /// the sector counts reduces the call to the first two checks.
        /// </summary>
        internal static void ValidateBlankMedia(bool supported, bool blank, long freeSectors, long requiredSectors)
        {
            if (!supported) throw new InvalidOperationException("Insert a writable blank disc supported by this drive.");
            if (!blank) throw new InvalidOperationException("The inserted disc is not blank. Existing discs are never erased or overwritten.");
            if (freeSectors < requiredSectors) throw new IOException("The prepared project does not fit the inserted disc.");
        }

        public static void Burn(DiscProject project, string recorderId, CancellationToken token, Action<double, string> report)
        {
            if (project == null || string.IsNullOrWhiteSpace(recorderId))
            {
                throw new ArgumentException("Prepare a project and choose a writer first.");
            }

            dynamic recorder = null;
            dynamic format = null;
            var exclusive = false;
            var subscribed = false;
            var mediaPrepared = false;
            // Any audio files make the project an audio CD written track at once; otherwise the
            // prepared image is written as data.
            bool audio = project.Audio.Count > 0;
            var eventId = new Guid(audio ? "2735413F-7F64-5B0F-8F00-5D77AFBE261E" : "2735413C-7F64-5B0F-8F00-5D77AFBE261E");
            var track = 0;
            // Progress handler attached to the format's events. The sender is the format object,
            // so a pending cancellation is sent back to it on every event, and COM errors are
            // swallowed so a failed status read cannot abort the burn.
            Action<object, object> update = delegate(object sender, object data)
            {
                try
                {
                    dynamic status = data;
                    if (token.IsCancellationRequested)
                    {
                        if (audio)
                        {
                            dynamic writer = sender;
                            writer.CancelAddTrack();
                        }
                        else
                        {
                            dynamic writer = sender;
                            writer.CancelWrite();
                        }
                    }

                    int action = status.CurrentAction;
                    var fraction = 0.0;
                    string step;
                    if (!audio)
                    {
                        step = action == 6 ? "Finishing" : action == 5 ? "Finalizing disc" : action == 4 ? "Writing disc" : "Preparing disc";
                    }
                    else
                    {
                        step = action == 3 ? "Finalizing audio track" : action == 2 ? "Writing audio track " + (track + 1) : "Preparing audio CD";
                    }

                    // Only the writing action has a meaningful sector range; the other actions
                    // report 0 for this step.
                    if ((audio && action == 2) || (!audio && action == 4))
                    {
                        // The fraction is the number of sectors written over the total, clamped to
                        // 0..1: StartLba 0, LastWrittenLba 499 and SectorCount 1000 give 0.5.
                        fraction = Math.Max(0.0, Math.Min(1.0, (double)(status.LastWrittenLba - status.StartLba + 1) / Math.Max(1, (int)status.SectorCount)));
                    }

                    // Audio progress spreads over the tracks: the second of four tracks at 0.5
                    // reports (1 + 0.5) / 4 = 0.375. The value is capped at 0.99 so that 1 appears
                    // only after success.
                    if (report != null) report(Math.Min(0.99, audio ? (track + fraction) / project.Audio.Count : fraction), step);
                }
                catch (COMException)
                {
                }
            };

            try
            {
                token.ThrowIfCancellationRequested();
                recorder = Create("IMAPI2.MsftDiscRecorder2");
                recorder.InitializeDiscRecorder(recorderId);
                format = Create(audio ? "IMAPI2.MsftDiscFormat2TrackAtOnce" : "IMAPI2.MsftDiscFormat2Data");
                if (!format.IsRecorderSupported(recorder)) throw new InvalidOperationException("This drive cannot write the selected disc type.");
                format.Recorder = recorder;
                format.ClientName = "DorveFen";
                // Each flag records a step that has succeeded, so the finally block undoes only
                // what was actually done.
                recorder.AcquireExclusiveAccess(false, "DorveFen");
                exclusive = true;
                ValidateBlankMedia(format.IsCurrentMediaSupported(recorder), format.MediaPhysicallyBlank, long.MaxValue, 0);
                ComEventsHelper.Combine(format, eventId, 512, update);
                subscribed = true;

                token.ThrowIfCancellationRequested();
                // Asks Windows to keep the system and display awake; the call in the finally block
                // clears this request.
                SetThreadExecutionState(0x80000003);
                if (audio)
                {
                    format.DoNotFinalizeMedia = false;
                    format.PrepareMedia();
                    // Set after PrepareMedia and cleared once ReleaseMedia succeeds, so the
                    // finally block releases media only when track writing was interrupted.
                    mediaPrepared = true;
                    var sectors = project.Audio.Sum(delegate(string p)
                    {
                        var wave = Discs.WaveData(p);
                        // Each track needs its data bytes rounded up to 2352-byte sectors plus 150
                        // more: 2352001 bytes gives 1001 + 150 = 1151 sectors.
                        return (wave.Item2 + 2351) / 2352 + 150;
                    });
                    ValidateBlankMedia(true, true, (int)format.FreeSectorsOnMedia, sectors);
                    // The loop writes to the captured track variable, so the progress handler
                    // always knows which track is being written.
                    for (track = 0; track < project.Audio.Count; track++)
                    {
                        token.ThrowIfCancellationRequested();
                        var wave = Discs.WaveData(project.Audio[track]);
                        using (var stream = new ReadOnlyComStream(project.Audio[track], wave.Item1, wave.Item2))
                        {
                            format.AddAudioTrack(stream);
                        }
                    }

                    format.ReleaseMedia();
                    mediaPrepared = false;
                }
                else
                {
                    var length = new FileInfo(project.Image).Length;
                    // Data needs whole 2048-byte sectors, so a 5000-byte image requires 3.
                    ValidateBlankMedia(true, true, (int)format.FreeSectorsOnMedia, (length + 2047) / 2048);
                    format.ForceMediaToBeClosed = true;
                    using (var stream = new ReadOnlyComStream(project.Image, 0, length))
                    {
                        format.Write(stream);
                    }
                }

                // Checks again so that a cancellation that arrives without the write failing is
                // reported as cancelled, not as a finished disc.
                token.ThrowIfCancellationRequested();
                if (report != null) report(1, "Disc written and finalized");
            }
            catch (COMException exception)
            {
                // A COM failure after cancellation was requested is reported as a cancellation;
                // any other COM failure becomes an IOException that keeps the drive's message.
                if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                throw new IOException("The drive could not finish writing the disc. " + exception.Message, exception);
            }
            finally
            {
                if (mediaPrepared)
                {
                    try
                    {
                        format.ReleaseMedia();
                    }
                    catch (COMException)
                    {
                    }
                }

                if (subscribed)
                {
                    // The same delegate instance must be passed to Remove so the subscription
                    // added earlier is detached.
                    ComEventsHelper.Remove(format, eventId, 512, update);
                }

                if (exclusive)
                {
                    try
                    {
                        recorder.ReleaseExclusiveAccess();
                    }
                    catch (COMException)
                    {
                    }
                }

                Release(format);
                Release(recorder);
                SetThreadExecutionState(0x80000000);
            }
        }
    }
}
