/*
 * Drives trimming and batch conversion for the queued jobs. MarkBound and StepBound both finish
 * through CommitTrim: MarkBound takes the playback position or the frame on screen, while
 * StepBound asks frameNavigator on a worker thread for the neighbouring frame boundary. Each await is followed by
 * a check that the same job is still current and still trimmable, because the user can change
 * things during the await. Convert works through the pending jobs one at a time. It shares
 * working, batchGeneration, batchCancel and the batch counters with the progress callbacks, and it
 * restores the idle state in its finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Velmevan.Media
{
internal sealed partial class MainWindow : Form
{
/// <summary>
/// Sets the trim end when end is true, otherwise the trim start, and keeps the other bound where it
/// is.
/// </summary>
async void MarkBound(bool end)
{
    if (markStart.Enabled)
    {
        // Brings range.Position up to date with playback before it is read.
        if (playback.Running) SyncPreviewPosition();
        // Audio has no frames, so the raw position becomes the boundary directly.
        if (!current.Media.HasVideo)
            CommitTrim(end ? range.Start : range.Position, end ? range.Position : range.End, range.Position);
        else if (playback.Paused)
        {
            // The job is captured because the awaited preview lets other input run; the result is
            // committed only if the same job, single selection and trim mode still hold
            // afterwards.
            var job = current;
            StopPlayback();
            await Preview(0);
            if (current == job && trimming && SingleSelection() && !playback.Running && displayedFrame != null)
                CommitTrim(end ? range.Start : displayedFrame.Start, end ? displayedFrame.End : range.End, displayedFrame.Start);
        }
        else if (displayedFrame != null)
            CommitTrim(end ? range.Start : displayedFrame.Start, end ? displayedFrame.End : range.End, displayedFrame.Start);
    }
}

async Task StepBound(bool end, int direction)
{
    // This is a cheap early exit; the same conditions are checked again after the gate is
    // acquired.
    if (!SingleSelection() || !current.Media.HasVideo || working || importing) return;
    var job = current;
    // trimGate makes steps run one at a time, so a quickly repeated key press works from the
    // boundary the previous step committed.
    await trimGate.WaitAsync();
    try
    {
        if (SingleSelection() && current == job && job != null && job.Media.HasVideo && !working && !importing)
        {
            var start = range.Start; var stop = range.End;
            // The first lookup finds the frame at the current bound. The end bound is limited to
            // stop, and the start bound to the media duration.
            var frame = await Task.Run(() => frameNavigator.Resolve(job.Media, end ? stop : start, 0, 0, end ? stop : job.Media.Duration, lifetime.Token));
            // Stepping the end backward needs no second lookup: the end becomes the start of the
            // frame that currently contains it. Every other case resolves the neighbouring frame
            // in the given direction.
            var found = end && direction < 0 ? frame : await Task.Run(() => frameNavigator.Resolve(job.Media, frame.Start, direction, 0, job.Media.Duration, lifetime.Token));
            if (ReferenceEquals(current, job) && !IsDisposed && trimming)
            {
                // For example, a forward end step sets finish to the next frame's End, and a start
                // step in either direction sets begin to the neighbour's Start.
                double begin = end ? start : found.Start, finish = end ? direction < 0 ? frame.Start : found.End : stop;
                CommitTrim(begin, finish, end ? finish : begin);
            }
        }
    }
    catch (OperationCanceledException) { }
    catch (Exception ex) { if (!IsDisposed && trimming) previewLabel.Text = ex.Message; }
    finally { trimGate.Release(); }
}

/// <summary>
/// Converts every Ready or Needs settings job in order. It stops at the first cancellation and
/// leaves any jobs not yet reached as Ready.
/// </summary>
async Task Convert()
{
    if (Busy || workspace == MediaWorkspace.Photos) return;
    var pending = jobs.Where(j => j.State == "Ready" || j.State == "Needs settings").ToList();
    foreach (var job in pending) { ValidateJob(job, true); RefreshJob(job); }
    if (pending.Count == 0 || pending.Any(j => j.SettingsError.Length > 0)) { status.Text = "Fix the rows marked Needs settings before converting."; UpdateActions(); return; }
    if (pending.Any(j => j.Settings.VideoAI != VideoAI.Off) && !PhotoLayout.ConfirmAI(this)) return;

    // Increasing batchGeneration makes progress callbacks still queued from an earlier batch fail
    // their generation check and do nothing.
    SetTrimMode(false); StopPlayback(); progressText = ""; working = true; int generation = ++batchGeneration;
    batchCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    if (previewCancel != null) previewCancel.Cancel();
    previewTimer.Stop(); countInBatch = pending.Count; completedInBatch = 0; batchFraction = 0;
    batchTime = Stopwatch.StartNew();
    pulse.Start(); UpdateOptions(); UpdateActions();
    try
    {
        // The first AI preparation failure is kept here, so later AI jobs in the same batch fail
        // at once with the same exception instead of trying again.
        Exception aiDownload = null;
        foreach (var job in pending)
        {
            if (batchCancel.IsCancellationRequested) break;
            job.State = "Converting"; job.Progress = 0; job.EffectStage = ""; currentFile = Path.GetFileName(job.Media.Path); UpdateProgress();
            // The job converts from a copy of its settings, so edits made while it runs do not
            // affect it.
            var snapshot = job.Settings.Copy();
            int ordinal = completedInBatch;
            IProgress<double> report = new Progress<double>(v => {
                if (!working || generation != batchGeneration || job.State != "Converting") return;
                // Math.Max keeps the bar from moving backward when reports arrive out of order.
                job.Progress = Math.Max(job.Progress, v);
                // Example: with 4 jobs, the third job (ordinal 2) at 0.5 gives (2 + 0.5) / 4 =
                // 0.625.
                batchFraction = (ordinal + job.Progress) / countInBatch;
                UpdateProgress();
            });
            IProgress<string> stage = new Progress<string>(value => { if (working && generation == batchGeneration && job.State == "Converting") { job.EffectStage = value; UpdateProgress(); } });
            try
            {
                if (snapshot.VideoAI != VideoAI.Off)
                {
                    if (aiDownload != null) throw aiDownload;
                    try { await PhotoDependencies.PrepareAI(stage.Report, batchCancel.Token); }
                    catch (Exception ex) { aiDownload = ex; throw; }
                }
                var output = await Task.Run(() => Converter.Convert(job.Media, snapshot, batchCancel.Token,
                    v => report.Report(v), value => stage.Report(value)));
                job.Output = output;
                job.Progress = 1; job.State = "Done"; job.Error = ""; job.Details = "";
            }
            catch (OperationCanceledException) { job.State = "Cancelled"; }
            catch (Exception ex)
            {
                job.State = "Failed"; job.Error = ex.Message;
                job.Details = ex as ToolException == null ? ex.ToString() : ((ToolException)ex).Details;
            }
            if (job.State == "Cancelled")
            {
                batchFraction = (ordinal + job.Progress) / countInBatch;
                RefreshJob(job);
                UpdateResult();
                break;
            }
            completedInBatch++; batchFraction = (double)completedInBatch / countInBatch; RefreshJob(job); UpdateResult();
        }
    }
    finally
    {
        // This is read before the source is disposed. A cancelled batch keeps its partial bar
        // position, and a finished batch fills the bar to 1000.
        bool cancelled = batchCancel.IsCancellationRequested;
        batchCancel.Dispose(); batchCancel = null; working = false; pulse.Stop();
        bar.Value = cancelled ? (int)(Math.Min(1, batchFraction) * 1000) : 1000;
        status.Text = (cancelled ? "Stopped · " : "Finished · ") + pending.Count(j => j.State == "Done") + " completed" +
            (pending.Any(j => j.State == "Failed") ? " · " + pending.Count(j => j.State == "Failed") + " failed" : "") +
            (cancelled ? " · " + pending.Count(j => j.State == "Ready") + " waiting" : "");
        LoadEditor(); SchedulePreview();
        // A close request that arrived while the batch was running is carried out here, once
        // cleanup is done.
        if (closing) Close();
    }
}
}
}
