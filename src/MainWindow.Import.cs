/*
 * Imports files into the media and photo queues, counts how many video frames survive each job's
 * edit, and steps the live preview frame by frame. AddFiles reads each path in turn. Photos go to
 * the photo list, and other files are probed into jobs with grid rows; video under 60 fps gets its
 * retained frames counted at once. AnalyzeFrameCount repeats that count in the background after
 * edits, and the full-clip result is cached on the job. Preview resolves and renders one frame,
 * with results discarded when a newer preview generation or cancellation intervenes. StepFrame
 * feeds Preview the step requests that pile up meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Velmevan.Media
{
    internal sealed partial class MainWindow : Form
    {
        async Task OpenFiles()
        {
            // Returns without showing the dialog while Busy is true.
            if (Busy)
                return;
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Add media or photos", Filter = InputFilter })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    await AddFiles(dialog.FileNames);
            }
        }
        async void AnalyzeFrameCount(Job job)
        {
            // Cancels an earlier count for this job; that run's finally sees FrameCheck replaced
            // and leaves the new source alone.
            if (job.FrameCheck != null)
                job.FrameCheck.Cancel();
            // Only video with a frame rate above 0 and below 60 is counted; 59.94 passes, 60
            // returns without a count.
            if (!job.Media.HasVideo || job.Media.FrameRate <= 0 || job.Media.FrameRate >= 60)
                return;
            var settings = job.Settings.Copy();
            // Start and End both 0 mean the whole clip, so a cached FullClipFrames is reused; if
            // that cache is null, RetainedFrames is null too and counting goes on.
            bool fullClip = settings.Start == 0 && settings.End == 0;
            job.RetainedFrames = fullClip ? job.FullClipFrames : null;
            if (job.RetainedFrames != null)
                return;
            // Linked to lifetime so that ending the window's lifetime also stops the count.
            var check = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            job.FrameCheck = check;
            try
            {
                // A 150 ms pause lets quick successive edits cancel one another before the costly
                // count starts.
                await Task.Delay(150, check.Token);
                int frames;
                // A ToolException is recorded as zero retained frames, not as a failure.
                try { frames = await Task.Run(() => VideoEffects.CountRetainedFrames(job.Media, settings, check.Token)); }
                catch (ToolException) { frames = 0; }
                // Drops the result if it was superseded, the window was disposed or the job left
                // the queue during the await.
                if (check.IsCancellationRequested || IsDisposed || !jobs.Contains(job))
                    return;
                job.RetainedFrames = frames;
                if (fullClip)
                    job.FullClipFrames = frames;
                // The editor and status are refreshed only when not Busy and the video/audio
                // workspace is shown.
                ValidateJob(job, true);
                RefreshJob(job);
                if (!Busy && workspace != MediaWorkspace.Photos && jobs.Contains(job))
                {
                    UpdateEffectsEditor();
                    UpdateActions();
                    status.Text = QueueStatus();
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Clears the field only if no newer count has taken its place.
                if (job.FrameCheck == check)
                    job.FrameCheck = null;
                check.Dispose();
            }
        }
        async Task AddFiles(string[] paths)
        {
            CancellationToken check;
            if (Busy || paths.Length == 0)
                return;
            // Records the playback position before StopPlayback, so the preview keeps the spot
            // reached.
            if (playback.Running)
                SyncPreviewPosition();
            StopPlayback();
            importing = true;
            importCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            check = importCancel.Token;
            var errors = new List<string>();
            var added = new List<MediaWorkspace>();
            // Whether the queue already had jobs; it decides row selection while adding and
            // whether the first row is selected at the end.
            bool existing = jobs.Count > 0;
            bar.Value = 0;
            SchedulePreview();
            UpdateActions();
            try
            {
                for (int n = 0; n < paths.Length; n++)
                {
                    if (check.IsCancellationRequested)
                        break;
                    string path = paths[n];
                    status.Text = "Reading " + Path.GetFileName(path) + "…";
                    batchHint.Text = "File " + (n + 1) + " of " + paths.Length;
                    // Progress runs on a 0 to 1000 scale: starting the 3rd of 4 files gives 1000 *
                    // 2 / 4 = 500.
                    bar.Value = 1000 * n / paths.Length;
                    try
                    {
                        string full = Path.GetFullPath(path);
                        if (Photos.IsPhoto(full))
                        {
                            // A duplicate full path, compared ignoring case, is skipped without an
                            // error.
                            if (photos.Any(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            var photo = new Photo(full);
                            // Read errors are kept on the photo, which is still queued;
                            // cancellation is rethrown so the outer handler ends the loop.
                            try { await Task.Run(() => Photos.Read(photo, check)); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { photo.ImportError = ex.Message; }
                            photos.Add(photo);
                            added.Add(MediaWorkspace.Photos);
                            continue;
                        }
                        if (jobs.Any(existingJob => string.Equals(existingJob.Media.Path, full, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        var media = await Task.Run(() => MediaInfo.Probe(full, check));
                        var settings = DefaultSettings(media.HasVideo).Copy();
                        settings.AudioIndex = media.DefaultAudio;
                        var job = new Job { Media = media, Settings = settings };
                        // The count uses the default settings, so it serves both as the retained
                        // count and as the full-clip cache.
                        if (media.HasVideo && media.FrameRate > 0 && media.FrameRate < 60)
                            try { job.RetainedFrames = job.FullClipFrames = await Task.Run(() => VideoEffects.CountRetainedFrames(media, settings, check)); }
                            catch (ToolException) { job.RetainedFrames = job.FullClipFrames = 0; }
                        // Stops a job whose probe or count finished after cancellation from being
                        // queued.
                        check.ThrowIfCancellationRequested();
                        ValidateJob(job, true);
                        loading = true;
                        jobs.Add(job);
                        var row = grid.Rows[grid.Rows.Add()];
                        row.Tag = job;
                        if (existing)
                            row.Selected = false;
                        RefreshJob(job);
                        loading = false;
                        added.Add(MediaWorkspace.VideoAudio);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the loop; files already added stay in the queue.
                        break;
                    }
                    catch (Exception exception)
                    {
                        // Other failures are collected per file and shown together after the loop.
                        errors.Add(Path.GetFileName(path) + ": " + exception.Message);
                    }
                }
            }
            finally
            {
                importing = false;
                importCancel.Dispose();
                importCancel = null;
                UpdateTabCounts();
                if (added.Contains(MediaWorkspace.Photos))
                    photoEditor.RefreshQueue();
                // A close requested during import is carried out here, once the import has ended.
                if (closing)
                    Close();
                else
                {
                    // On a first import the first row becomes current and selected, then its
                    // selection is loaded.
                    if (!existing && jobs.Count > 0)
                    {
                        loading = true;
                        grid.ClearSelection();
                        grid.CurrentCell = grid.Rows[0].Cells[0];
                        grid.Rows[0].Selected = true;
                        loading = false;
                        LoadSelection(null);
                    }
                    // Switches tabs when nothing added belongs to the current workspace, using the
                    // kind of the first file added.
                    if (added.Count > 0 && !added.Contains(workspace))
                        tabs.SelectedTab = pages[(int)added[0]];
                    status.Text = check.IsCancellationRequested ? "Import stopped · " + added.Count + " added" : QueueStatus();
                    LoadEditor();
                    SchedulePreview();
                    if (errors.Count > 0)
                        ShowText("Some files could not be added", string.Join("\r\n\r\n", errors));
                }
            }
        }
        async Task Preview(int steps)
        {
            // No frame is fetched while the selection's issue field is "time".
            if (workspace == MediaWorkspace.Photos || !SingleSelection() || Busy || playback.Running || current.IssueField == "time")
                return;
            if (!current.Media.HasVideo)
            {
                previewLabel.Text = MediaInfo.PreciseTime(range.Position) + " · selected audio position";
                return;
            }
            var media = current.Media;
            double position = range.Position, begin = range.Start, end = range.End;
            // Captured so that a result arriving after previewGeneration changes is thrown away.
            var generation = previewGeneration;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            previewCancel = cts;
            previewLabel.Text = "Loading frame…";
            try
            {
                // Resolves the target frame from position and step count within the range, then
                // renders that frame's start.
                var frame = await Task.Run(() => frameNavigator.Resolve(media, position, steps, begin, end, cts.Token));
                byte[] bytes = await Task.Run(() => Converter.Preview(media, frame.Start, cts.Token, true));
                if (cts.IsCancellationRequested || generation != previewGeneration || IsDisposed)
                    return;
                using (var stream = new MemoryStream(bytes))
                using (var image = Image.FromStream(stream))
                {
                    // The new image is set before the old one is disposed, so the picture never
                    // holds a disposed image.
                    var old = picture.Image;
                    // Copying into a Bitmap lets the image outlive the stream, which is closed at
                    // the end of the block.
                    picture.Image = new Bitmap(image);
                    if (old != null)
                        old.Dispose();
                }
                displayedFrame = frame;
                range.Position = frame.Start;
                range.Invalidate();
                // Shows frame length in ms: a frame from 2.00 to 2.04 s reads "40 ms / frame".
                previewLabel.Text = MediaInfo.PreciseTime(frame.Start) + " · " + ((frame.End - frame.Start) * 1000).ToString("0.###") + " ms / frame" + (media.Hdr ? " · HDR → SDR" : "");
                UpdateTrimActions();
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Failures are reported only when this request is still current and the window
                // exists.
                if (generation == previewGeneration && !IsDisposed)
                    previewLabel.Text = "Preview unavailable. Conversion can still be attempted.";
            }
            finally
            {
                // Clears the field only if a newer preview has not replaced it.
                if (previewCancel == cts)
                    previewCancel = null;
                cts.Dispose();
            }
        }
        async Task StepFrame()
        {
            try
            {
                // Drains steps queued during each await: three presses while one frame loads
                // become a single Preview(3).
                while (pendingFrameSteps != 0 && SingleSelection() && !Busy && workspace != MediaWorkspace.Photos)
                {
                    // Zeroing before the await lets new presses add to a fresh count.
                    int steps = pendingFrameSteps; pendingFrameSteps = 0;
                    await Preview(steps);
                }
            }
            finally { steppingFrames = false; }
        }
    }
}
