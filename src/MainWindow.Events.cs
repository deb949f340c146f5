/*
 * Connects every control, menu, timer and form event of the converter window to its handlers,
 * removes files from the queue, keeps tab titles in step with queue sizes, copies batch settings
 * and asks before closing. Most handlers follow one pattern: a Change or ChangeEffects call writes
 * a value into the settings of the affected jobs, then LoadSelection or LoadEditor refreshes the
 * controls. The loading flag is raised around programmatic grid and text updates so selection and
 * text events do not feed back into the settings. A close while work runs is deferred: the close
 * is cancelled, running work is told to stop, and the photo editor's handler below closes the form
 * when its operation ends with nothing busy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    // The form itself: controls, the work list and the threads that convert.
    sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Win32 message and system-command codes that WndProc checks to catch a close request from
        /// the title bar, the system menu or Alt+F4.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CLOSE = 0xF060;
        bool closeDeclined;

        /// <summary>
        /// Handlers here share the fields current, jobs, working, importing, trimming and loading,
        /// so they expect the controls and those fields to exist before any event fires.
        /// </summary>
        void Wire()
        {
            add.Click += async delegate { await OpenFiles(); };
            help.Click += delegate { ShowWorkspaceHelp(); };
            // The tab's index in pages is cast straight to MediaWorkspace, so the order of pages
            // must match the enum's values.
            tabs.SelectedIndexChanged += delegate { if (tabs.SelectedTab != null) ActivateWorkspace((MediaWorkspace)Array.IndexOf(pages, tabs.SelectedTab)); };
            photoEditor.OperationChanged += delegate
            {
                // A starting photo operation halts video playback, syncing the position first
                // while playback still runs; an ending one refreshes the status text. Both
                // reschedule the preview.
                if (photoEditor.Busy)
                {
                    if (playback.Running) SyncPreviewPosition();
                    StopPlayback();
                    SchedulePreview();
                }
                else { status.Text = QueueStatus(); SchedulePreview(); }
                UpdateActions();
                // Completes a close that FormClosing deferred because work was running; closing
                // was set there.
                if (closing && !Busy) Close();
            };
            photoEditor.ProgressChanged += delegate { if (photoEditor.Busy) UpdatePhotoProgress(); };
            photoEditor.QueueChanged += delegate { UpdateTabCounts(); };
            play.Click += delegate { TogglePlayback(); };
            stopPreview.Click += delegate { StopAndShowFrame(); };
            picture.Click += delegate { range.Focus(); };
            previewSurface.Click += delegate { range.Focus(); };
            previewSurface.SizeChanged += delegate { playback.Resize(previewSurface); };
            // The frame buttons reuse the keyboard path through HandleTrimKey with the arrow key,
            // then await any frame step it started so the click handler ends with the step; the
            // boundary buttons go to MarkBound and StepBound as the I and O keys do.
            previousFrame.Click += async delegate { if (HandleTrimKey(Keys.Left) && frameStepTask != null) await frameStepTask; };
            nextFrame.Click += async delegate { if (HandleTrimKey(Keys.Right) && frameStepTask != null) await frameStepTask; };
            startEarlier.Click += async delegate { await StepBound(false, -1); };
            startLater.Click += async delegate { await StepBound(false, 1); };
            endEarlier.Click += async delegate { await StepBound(true, -1); };
            endLater.Click += async delegate { await StepBound(true, 1); };
            markStart.Click += delegate { MarkBound(false); }; markEnd.Click += delegate { MarkBound(true); };
            playbackTimer.Tick += delegate { UpdatePlayback(); };
            trim.Click += delegate { SetTrimMode(true); };
            back.Click += delegate { SetTrimMode(false); };
            advanced.Click += delegate { SetAdvanced(!advancedOpen); UpdateResult(); };
            join.Click += delegate { OpenMediaTools(true); };
            splitItem.Click += delegate { OpenMediaTools(false); };
            detailsItem.Click += delegate { ShowDetails(); };
            folderItem.Click += delegate { if (current != null) OpenFolder(current); };
            removeItem.Click += delegate { RemoveSelected(); };
            fileActions.Click += delegate { fileMenu.Show(fileActions, new Point(0, fileActions.Height)); };
            grid.ContextMenuStrip = fileMenu;
            fileMenu.Opening += delegate(object sender, CancelEventArgs e)
            {
                // The menu is suppressed while work runs or nothing is selected. With several rows
                // the details entry names the first selected file, splitting is offered only for
                // one row, and opening the folder only for one row that is not Done.
                List<Job> rows = Selected();
                e.Cancel = Busy || rows.Count == 0;
                splitItem.Visible = rows.Count == 1;
                detailsItem.Text = rows.Count > 1 ? "Details for " + Path.GetFileName(rows[0].Media.Path) + "…" : "File details…";
                folderItem.Visible = rows.Count == 1 && rows[0].State != "Done";
                removeItem.Text = rows.Count == 1 ? "Remove from queue" : "Remove selected from queue";
            };
            discs.Click += async delegate { await LoadDiscs(); };
            clear.Click += delegate {
                loading = true;
                // Walks backwards so removing an index does not shift rows not yet visited; jobs
                // and grid rows share indices, and loading keeps SelectionChanged from reloading
                // the editor on every removal.
                for (int i = jobs.Count - 1; i >= 0; i--)
                    if (jobs[i].State == "Done") { jobs.RemoveAt(i); grid.Rows.RemoveAt(i); }
                loading = false; UpdateTabCounts(); LoadSelection();
                status.Text = QueueStatus();
                if (jobs.Count == 0) add.Focus(); else grid.Focus();
            };
            retry.Click += delegate {
                // Only failed or cancelled rows are passed to Edited; rows in other states are
                // left as they are.
                foreach (Job j in Selected()) if (j.State == "Failed" || j.State == "Cancelled") Edited(j);
                LoadSelection(); status.Text = QueueStatus();
            };

            // Mono clears the selection while the closing window disposes the grid.
            grid.SelectionChanged += delegate { if (!loading && !Disposing) LoadSelection(); };
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && !working && !importing) { scope.SelectedIndex = 1; format.Focus(); } };
            grid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e)
            {
                // A right-click on an unselected row makes it the only selection before the menu
                // opens, so menu actions apply to the clicked row; right-clicking a row already
                // selected keeps a multi-row selection.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0 || working || importing || grid.Rows[e.RowIndex].Selected) return;
                loading = true; grid.ClearSelection(); grid.CurrentCell = grid.Rows[e.RowIndex].Cells[0];
                grid.Rows[e.RowIndex].Selected = true; loading = false; LoadSelection();
            };
            scope.SelectedIndexChanged += delegate { if (!loading) LoadEditor(); };
            format.SelectedIndexChanged += delegate { ChangeFormat(format, mainFormatIsVideo); };
            audioFormat.SelectedIndexChanged += delegate { ChangeFormat(audioFormat, false); };
            // Only the first three entries map to a quality value; any other index is ignored.
            quality.SelectedIndexChanged += delegate { if (quality.SelectedIndex >= 0 && quality.SelectedIndex <= 2) { int q = quality.SelectedIndex; Change(delegate(ConversionSettings s) { s.Quality = q; }); } };
            // For AI, strength and smoothing, the first delegate is a per-job test (no AiIssue
            // text, Enhance mode on, or no SmoothingIssue text) handed to ChangeEffects with the
            // setter. The chosen item's index picks from a parallel value array; an item not found
            // gives -1 and nothing changes.
            videoAi.SelectedIndexChanged += delegate { int a = Array.IndexOf(AiOptions, videoAi.SelectedItem as string); if (a >= 0) ChangeEffects(delegate(Job j) { return VideoEffects.AiIssue(j.Media, AiModes[a], j.Settings.Restoration).Length == 0; }, delegate(ConversionSettings s) { s.VideoAI = AiModes[a]; }); };
            enhanceStrength.SelectedIndexChanged += delegate { int i = Array.IndexOf(StrengthOptions, enhanceStrength.SelectedItem as string); if (i >= 0) ChangeEffects(delegate(Job j) { return j.Settings.VideoAI == VideoAI.Enhance; }, delegate(ConversionSettings s) { s.EnhanceStrength = (PhotoEnhanceStrength)i; }); };
            smooth.SelectedIndexChanged += delegate { int i = Array.IndexOf(RateOptions, smooth.SelectedItem as string); if (i >= 0) ChangeEffects(delegate(Job j) { return SmoothingIssue(j, Rates[i]).Length == 0; }, delegate(ConversionSettings s) { s.SmoothFps = Rates[i]; }); };
            previewChanges.Click += delegate
            {
                // Needs exactly one idle selection with active effects, and previews a copy of its
                // settings at the current range position.
                if (!SingleSelection() || working || importing || !VideoEffects.Active(current.Settings)) return;
                MediaInfo media = current.Media;
                ConversionSettings settings = current.Settings.Copy();
                using (VideoEffectsPreview preview = new VideoEffectsPreview(media, settings, range.Position, false))
                    preview.ShowDialog(this);
            };
            restoration.Click += delegate
            {
                List<Job> videos = EffectJobs();
                if (videos.Count == 0 || working || importing)
                    return;
                // Edits the current file when it is among the effect jobs, else the first one,
                // opening at the range position only for the current file and at its trim start
                // otherwise.
                Job editJob = videos.Contains(current) ? current : videos[0];
                FilmRestorationWindow dialog = new FilmRestorationWindow(editJob.Media,
                    editJob.Settings, editJob == current ? range.Position : editJob.Settings.Start, videos.Count, videos.Count == 1);
                using (dialog)
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    FilmRestoration restored = dialog.Result;
                    ChangeEffects(delegate(Job j) { return true; }, delegate(ConversionSettings s)
                        {
                            FilmRestoration value = restored;
                            // With more than one file each keeps its own crop, and only the other
                            // restoration values are shared.
                            if (videos.Count > 1) value.Crop = s.Restoration.Crop;
                            s.Restoration = value;
                        });
                }
            };
            resolution.SelectedIndexChanged += delegate {
                // Mixed marks differing values across the selection; picking it writes nothing.
                if (resolution.SelectedItem == null || (string)resolution.SelectedItem == Mixed) return;
                string r = (string)resolution.SelectedItem;
                Change(delegate(ConversionSettings s) { s.Resolution = r; });
                if (!loading) UpdateOptions();
            };
            // While a box shows Mixed, its value is not written to the jobs.
            width.ValueChanged += delegate { if (!width.Mixed) Change(delegate(ConversionSettings s) { s.Width = (int)width.Value; }); };
            height.ValueChanged += delegate { if (!height.Mixed) Change(delegate(ConversionSettings s) { s.Height = (int)height.Value; }); };
            gifWidth.ValueChanged += delegate { if (!gifWidth.Mixed) Change(delegate(ConversionSettings s) { s.GifWidth = (int)gifWidth.Value; }); };
            gifFps.ValueChanged += delegate { if (!gifFps.Mixed) Change(delegate(ConversionSettings s) { s.GifFps = (int)gifFps.Value; }); };
            target.CheckStateChanged += delegate {
                // Indeterminate means the selection disagrees. Unchecking writes a target of 0,
                // only jobs whose CanTarget holds are touched, and LoadEditor then refreshes the
                // controls.
                if (loading || target.CheckState == CheckState.Indeterminate) return;
                bool on = target.Checked;
                Change(delegate(ConversionSettings s) { if (s.CanTarget) s.TargetMB = on ? (double)targetMB.Value : 0; });
                LoadEditor();
            };
            targetMB.DecimalPlaces = 1; targetMB.Increment = 0.5M;
            // The size is written only while the target box is checked or mixed.
            targetMB.ValueChanged += delegate { if (!targetMB.Mixed && target.CheckState != CheckState.Unchecked) Change(delegate(ConversionSettings s) { if (s.CanTarget) s.TargetMB = (double)targetMB.Value; }); };
            saveMode.SelectedIndexChanged += delegate {
                // Index 0 stores an empty destination; index 1 stores the typed folder, or a
                // single space when the box is blank, so a custom mode with no folder yet stays
                // distinct from the empty value of index 0. Higher indexes are ignored.
                if (loading || saveMode.SelectedIndex > 1) return;
                if (saveMode.SelectedIndex == 0) { Change(delegate(ConversionSettings s) { s.Destination = ""; }); LoadEditor(); }
                else { string v = destination.Text.Trim(); Change(delegate(ConversionSettings s) { s.Destination = v.Length == 0 ? " " : v; }); UpdateOptions(); destination.Focus(); }
            };
            destination.TextChanged += delegate {
                if (loading) return;
                // Uses the same blank-to-space rule as the save mode handler.
                string v = destination.Text.Trim(); Change(delegate(ConversionSettings s) { s.Destination = v.Length == 0 ? " " : v; });
            };
            browse.Click += delegate {
                using (FolderBrowserDialog folder = new FolderBrowserDialog { Description = "Choose where converted files are saved", SelectedPath = destination.Text })
                    if (folder.ShowDialog(this) == DialogResult.OK) destination.Text = folder.SelectedPath;
            };
            audio.SelectedIndexChanged += delegate {
                // Track choice is per file, so it applies only to a single selection outside batch
                // editing; a null item means muted, and the audio index then falls back to the
                // file's default track.
                if (loading || !SingleSelection() || BatchEditing) return;
                StopAndShowFrame();
                AudioTrack track = audio.SelectedItem as AudioTrack;
                current.Settings.Mute = track == null;
                current.Settings.AudioIndex = track == null ? current.Media.DefaultAudio : track.Index;
                Edited(current); status.Text = QueueStatus(); UpdateActions();
            };
            from.TextChanged += delegate { TimesChanged(); };
            to.TextChanged += delegate { TimesChanged(); };
            range.PositionChanged += delegate { SeekPreview(); };
            range.PreviewDragEnded += delegate { if (resumeAfterSeek) SchedulePreview(); };
            range.FrameStepRequested += async delegate (object sender, FrameStepEventArgs e)
            {
                // While busy or without a single selection the step request is marked handled and
                // nothing moves.
                if (Busy || !SingleSelection())
                {
                    e.Handled = true;
                    return;
                }
                Task previous = frameStepTask;
                if (previous != null) await previous;
                // Waits for any pending frame step, then reports handled only if no step is still
                // outstanding.
                e.Handled = frameStepTask == null || frameStepTask.IsCompleted;
            };
            range.RangeChanged += delegate {
                if (!SingleSelection()) return;
                // The position is read before from and to are rewritten under loading, then handed
                // to TimesChanged.
                double p = range.Position; loading = true;
                from.Text = MediaInfo.PreciseTime(range.Start); to.Text = MediaInfo.PreciseTime(range.End);
                loading = false; TimesChanged(p);
            };
            previewTimer.Tick += async delegate { await RenderPreview(); };
            start.Click += async delegate { await Convert(); };
            cancel.Click += delegate {
                // Signals every running task; the button is disabled so the stop is requested only
                // once.
                if (batchCancel != null) batchCancel.Cancel();
                if (importCancel != null) importCancel.Cancel();
                if (photoEditor.Busy) photoEditor.StopOperation();
                else status.Text = "Stopping… Completed files are kept.";
                cancel.Enabled = false;
            };
            applyAll.Click += delegate {
                if (!SingleSelection()) return;
                // The current file's settings become the saved defaults for its kind, video or
                // not, and are persisted at once; every job not yet Done then receives them, and
                // jobs of the other kind get only quality and destination.
                ConversionSettings d = current.Settings.Copy();
                bool video = current.Media.HasVideo;
                CopyBatch(d, videoDefaults, video); CopyBatch(d, audioDefaults, !video);
                preferences.Remember(true, videoDefaults); preferences.Remember(false, audioDefaults);
                preferences.Save();   // an explicit batch is a real decision; keep it durable
                foreach (Job j in jobs.Where(delegate(Job x) { return x.State != "Done"; }))
                {
                    bool same = j.Media.HasVideo == video; CopyBatch(d, j.Settings, same);
                    if (!same) { Edited(j); continue; }
                    // Jobs that cannot take video effects have AI, smoothing and restoration
                    // cleared; compatible ones take the restoration, and take the AI mode with its
                    // strength and the smoothing rate only where these raise no issue for that
                    // file.
                    if (!VideoEffects.Compatible(j.Media, j.Settings)) { j.Settings.VideoAI = VideoAI.Off; j.Settings.SmoothFps = 0; j.Settings.Restoration = new FilmRestoration(); }
                    else
                    {
                        // Every other file keeps its own crop.
                        FilmRestoration wanted = d.Restoration;
                        if (j != current) wanted.Crop = j.Settings.Restoration.Crop;
                        j.Settings.Restoration = wanted;
                        if (VideoEffects.AiIssue(j.Media, d.VideoAI, j.Settings.Restoration).Length == 0)
                        { j.Settings.VideoAI = d.VideoAI; j.Settings.EnhanceStrength = d.EnhanceStrength; }
                        if (SmoothingIssue(j, d.SmoothFps).Length == 0) j.Settings.SmoothFps = d.SmoothFps;
                    }
                    Edited(j);
                }
                scope.SelectedIndex = 0; LoadSelection();
                status.Text = "Batch settings copied. Individual trims and audio tracks were kept.";
            };
            open.Click += delegate { if (current != null) OpenFolder(current); };
            openFile.Click += delegate
            {
                if (current == null || !File.Exists(current.Output)) return;
                // Shell execution opens the output with its associated program; a failure is shown
                // in the status bar instead of being thrown.
                try { Process.Start(new ProcessStartInfo(current.Output) { UseShellExecute = true }); }
                catch (Exception error) { status.Text = error.Message; }
            };
            pulse.Tick += delegate { if (working) UpdateProgress(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Mono sends WM_CLOSE after a close request even when the prompt was declined.
                if (closeDeclined && e.CloseReason == CloseReason.UserClosing) { closeDeclined = false; e.Cancel = true; return; }
                // A close while busy is cancelled and turned into a stop request; closing is set
                // so the OperationChanged handler above can close the form once work ends.
                if (Busy) { e.Cancel = true; closing = true; if (batchCancel != null) batchCancel.Cancel(); if (importCancel != null) importCancel.Cancel(); if (photoEditor.Busy) photoEditor.StopOperation(); status.Text = "Stopping before closing…"; return; }
                // Normal close: playback stops, the lifetime and preview tokens are cancelled,
                // timers stop and preferences are persisted.
                StopPlayback(); lifetime.Cancel(); if (previewCancel != null) previewCancel.Cancel();
                previewTimer.Stop(); pulse.Stop(); preferences.Save();
            };
            FormClosed += delegate
            {
                // Releases playback, timers, the preview image, menus and the lifetime token once
                // the window is gone.
                playback.Dispose(); playbackTimer.Dispose();
                if (picture.Image != null) picture.Image.Dispose();
                previewTimer.Dispose(); pulse.Dispose(); errors.Dispose(); tips.Dispose();
                fileMenu.Dispose(); toolsMenu.Dispose(); lifetime.Dispose();
            };
        }

        /// <summary>
        /// Goes through the Add button's click, so the picker always runs through the same
        /// OpenFiles handler.
        /// </summary>
        internal void RequestFilePicker() { add.PerformClick(); }

        internal void ShowWorkspaceHelp()
        {
            // Playback stops before the modal help window opens.
            if (playback.Running) StopAndShowFrame();
            using (WorkspaceHelpWindow help = new WorkspaceHelpWindow(workspace))
                help.ShowDialog(this);
        }

        void RemoveSelected()
        {
            // Refused while converting, importing or trimming. Each job's grid row is found by its
            // index in jobs, so both lists must stay in the same order; a pending FrameCheck is
            // cancelled before the row goes.
            if (working || importing || trimming) return;
            loading = true;
            foreach (Job job in Selected())
            {
                if (job.FrameCheck != null) job.FrameCheck.Cancel();
                int index = jobs.IndexOf(job);
                grid.Rows.RemoveAt(index);
                jobs.RemoveAt(index);
            }
            loading = false;
            UpdateTabCounts();
            LoadSelection();
            status.Text = QueueStatus();
            if (jobs.Count == 0) add.Focus(); else grid.Focus();
        }

        void UpdateTabCounts()
        {
            // The video and photo tabs are pages 0 and 1; their titles show the queue sizes.
            pages[0].Text = "Video & Audio (" + jobs.Count + ")";
            pages[1].Text = "Photos (" + photos.Count + ")";
        }

        void ActivateWorkspace(MediaWorkspace next)
        {
            // Re-selecting the current workspace does nothing; otherwise playback stops after
            // syncing its position, and the editor and preview are reloaded for the new workspace.
            if (workspace == next) return;
            if (playback.Running) SyncPreviewPosition();
            StopPlayback();
            workspace = next;
            if (!Busy) status.Text = QueueStatus();
            LoadEditor();
            SchedulePreview();
        }

        static bool IsAudio(string value)
        {
            return ConversionSettings.AudioFormats.Contains(value);
        }

        /// <summary>
        /// Quality and destination always carry over; format, size, GIF and target-size fields
        /// carry only when both files are of the same kind. For example, a video's settings copied
        /// onto an audio file change just quality and destination.
        /// </summary>
        static void CopyBatch(ConversionSettings source, ConversionSettings copy, bool sameSourceType)
        {
            copy.Quality = source.Quality;
            copy.Destination = source.Destination;
            if (!sameSourceType) return;
            copy.Format = source.Format;
            copy.Resolution = source.Resolution;
            copy.Width = source.Width;
            copy.Height = source.Height;
            copy.GifWidth = source.GifWidth;
            copy.GifFps = source.GifFps;
            copy.TargetMB = source.TargetMB;
        }

        protected override void WndProc(ref Message message)
        {
            // Windows uses the low four bits of the command value internally, so they are masked
            // off before comparing with SC_CLOSE; once closing is set, a repeated close request
            // skips the prompt.
            if (message.Msg == WM_SYSCOMMAND
                && (message.WParam.ToInt64() & 0xFFF0) == SC_CLOSE && !closing)
            {
                // The question grows with the state: a non-empty queue adds the clearing warning
                // and running work adds the stop warning. No is the default, and declining returns
                // without passing the message on, so the window stays open.
                string question = "Exit Media Converter?";
                if (jobs.Count > 0 || photos.Count > 0)
                    question += "\r\n\r\nThe current queue and its edits will be cleared.";
                if (Busy)
                    question += "\r\n\r\nAny conversion, export or import still running will stop.";
                closeDeclined = MessageBox.Show(this, question, "Confirm exit", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes;
                if (closeDeclined) return;
            }
            base.WndProc(ref message);
        }
    }
}
