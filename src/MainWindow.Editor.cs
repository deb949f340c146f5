/*
 * Drives the converter window's editing side: it fills the settings inspector from the queued jobs
 * in scope, shows which options and actions apply, and handles importing, trimming, frame previews
 * and playback. LoadSelection resets the preview state, reloads the trim fields and then calls
 * LoadEditor, which ends in UpdateOptions and UpdateActions. Those two recompute visibility and
 * enabled state from the shared fields current, jobs, working, importing and trimming. The loading
 * flag is raised while controls are filled, so handlers such as TimesChanged ignore those
 * programmatic changes. previewGeneration is bumped whenever a pending still-frame render should
 * be abandoned, and frame steps queue in pendingFrameSteps until StepFrame consumes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Velmevan.Media {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Copies the settings of every job in the edit scope into the inspector controls, showing
        /// a blank or indeterminate value where jobs disagree. The photo workspace has no inspector
        /// to fill, so it only refreshes the actions.
        /// </summary>
        void LoadEditor() {
            if (workspace == MediaWorkspace.Photos) {
                UpdateActions();
                return;
            }
            // The earlier loading value is saved and restored rather than cleared, so a caller
            // that already set loading keeps it raised after this nested fill.
            bool previousLoading = loading;
            loading = true;
            List<Job> candidates = Editing();
            List<ConversionSettings> scoped = SettingsInScope(candidates);
            List<string> videoFormats = candidates.Where(job => job.Media.HasVideo).Select(job => job.Settings.Format).ToList();
            List<string> audioFormats = candidates.Where(job => !job.Media.HasVideo).Select(job => job.Settings.Format).ToList();
            // split is true only when the scope mixes sources with video and sources without it;
            // then the main list shows video formats and a second list shows the audio-only
            // formats.
            bool split = videoFormats.Count > 0 && audioFormats.Count > 0;
            // With an empty scope, the format list follows the current job, or defaults to video
            // when nothing is selected.
            bool videoBatch = videoFormats.Count > 0 || candidates.Count == 0 && (current == null || current.Media.HasVideo);
            // The format list is rebuilt only when its kind flips between video and audio, so
            // routine reloads keep the existing items.
            if (mainFormatIsVideo != videoBatch) {
                mainFormatIsVideo = videoBatch;
                format.Items.Clear();
                format.Items.AddRange(videoBatch ? ConversionSettings.Formats : ConversionSettings.AudioFormats);
            }
            formatLabel.Text = format.AccessibleName = split ? "Video format" : "Format";
            Control formatControl = format.Parent;
            ((TableLayoutPanel)formatControl.Parent).SetColumnSpan(formatControl, split ? 1 : 2);
            audioFormatField.Visible = split;
            ShowChoice(format, split ? videoFormats : scoped.Select(settings => settings.Format));
            if (split) ShowChoice(audioFormat, audioFormats);
            // Quality is stored as an index into the quality list, so the shown text is looked up
            // from quality.Items.
            ShowChoice(quality, scoped.Select(settings => (string)quality.Items[settings.Quality]));
            ShowChoice(resolution, scoped.Select(settings => settings.Resolution));
            ShowNumber(width, scoped.Select(settings => (decimal)settings.Width));
            ShowNumber(height, scoped.Select(settings => (decimal)settings.Height));
            ShowNumber(gifWidth, scoped.Select(settings => (decimal)settings.GifWidth));
            ShowNumber(gifFps, scoped.Select(settings => (decimal)settings.GifFps));
            // Distinct flags give a tri-state checkbox: {true,false} shows Indeterminate, {true}
            // Checked and {false} Unchecked.
            List<bool> mixedTargets = scoped.Select(settings => settings.TargetMB > 0).Distinct().ToList();
            target.CheckState = mixedTargets.Count > 1 ? CheckState.Indeterminate : mixedTargets[0] ? CheckState.Checked : CheckState.Unchecked;
            // Jobs with no size target contribute 8.0 MB, so the box holds a starting value when
            // the target is switched on.
            ShowNumber(targetMB, scoped.Select(settings => (decimal)(settings.TargetMB > 0 ? settings.TargetMB : 8.0)));
            List<string> destinations = scoped.Select(settings => settings.Destination).Distinct().ToList();
            // An empty Destination means output is written beside each source; any other value
            // counts as a shared folder.
            ShowChoice(saveMode, destinations.Select(path => path.Length == 0 ? "Converted beside each source" : "One shared folder"));
            destination.Text = destinations.Count == 1 ? destinations[0].Trim() : "";
            destination.AccessibleDescription = destinations.Count > 1 ? "Various folders. Entering a path changes every file in this edit scope." : "";
            audio.Items.Clear();
            audio.Items.Add("No audio / mute");
            if (current != null) {
                foreach (AudioTrack track in current.Media.Audio) audio.Items.Add(track);
                // Entry 0 is the mute choice, so a track sits one position after its place in
                // Media.Audio. For example, a stored AudioIndex matching the second track gives
                // FindIndex 1 and selected index 2. An AudioIndex with no matching track gives
                // FindIndex -1 and falls back to entry 0.
                audio.SelectedIndex = current.Settings.Mute || current.Settings.AudioIndex < 0 ? 0 : Math.Max(0, current.Media.Audio.FindIndex(x => x.Index == current.Settings.AudioIndex) + 1);
            }
            loading = previousLoading;
            UpdateOptions();
            UpdateActions();
        }
        /// <summary>
        /// Makes the first selected job current and rebuilds the trim fields, range bar and editor
        /// for it; position overrides where the playhead lands.
        /// </summary>
        void LoadSelection(double? position = null) {
            // Playback, queued frame steps, the preview timer and any running render are all
            // stopped before current changes, so none of them touches the newly selected job.
            StopPlayback();
            pendingFrameSteps = 0; displayedFrame = null;
            current = Selected().FirstOrDefault();
            loading = true;
            errors.Clear();
            previewTimer.Stop();
            if (previewCancel != null) previewCancel.Cancel();
            // Bumping the generation marks any render still in flight as stale.
            previewGeneration++;
            if (picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
            if (current != null) {
                ConversionSettings settings = current.Settings;
                // Unsaved text typed into the time boxes is kept as drafts on the job and shown
                // again in preference to the stored times.
                from.Text = current.StartDraft ?? MediaInfo.PreciseTime(settings.Start);
                // An End of 0 means the clip runs to the end of the media, so the full duration is
                // shown instead.
                to.Text = current.EndDraft ?? MediaInfo.PreciseTime(settings.End > 0 ? settings.End : current.Media.Duration);
                range.Duration = current.Media.Duration;
                range.Start = settings.Start;
                range.End = settings.End > 0 ? settings.End : current.Media.Duration;
                range.MinimumSpan = ConversionSettings.MinimumDuration(current.Media);
                range.VideoFrames = current.Media.HasVideo;
                range.Position = position ?? settings.Start;
                range.Invalidate();
                previewLabel.Text = current.Media.HasVideo ? "Select a frame inside the retained clip" : "Audio preview";
            } else {
                from.Text = to.Text = "";
                previewLabel.Text = "";
            }
            // The trim workspace is only kept open while exactly one file is selected.
            if (!SingleSelection()) trimming = false;
            loading = false;
            LoadEditor();
            SchedulePreview();
        }
        /// <summary>
        /// Shows or hides inspector fields so that only options meaningful for every job in scope,
        /// or for at least one of them, are offered.
        /// </summary>
        void UpdateOptions() {
            List<ConversionSettings> scoped = SettingsInScope(Editing());
            bool video = scoped.All(settings => settings.VideoOutput);
            bool gif = scoped.All(settings => settings.Format == "GIF");
            bool size = scoped.All(settings => settings.CanTarget);
            target.Visible = size;
            // The size box is hidden only when the checkbox is fully unchecked; the indeterminate
            // state still shows it so mixed targets can be edited.
            targetMB.Visible = sizeHelp.Visible = size && target.CheckState != CheckState.Unchecked;
            targetMB.Enabled = size && target.CheckState != CheckState.Unchecked;
            qualityField.Visible = scoped.Any(settings => !settings.Lossless && settings.Format != "GIF");
            // Video fields need every job to produce video and at least one job with VideoAI off.
            bool videoSettings = video && scoped.Any(x=>x.VideoAI == VideoAI.Off); videoField.Visible = videoSettings;
            // Width and height boxes appear only when every scoped job uses the Custom resolution.
            dimensions.Visible = videoSettings && scoped.All(settings => settings.Resolution == "Custom");
            gifField.Visible = gif;
            audioField.Visible = !BatchEditing && SingleSelection() && current.Settings.Format != "GIF" && current.Media.Audio.Count > 0;
            UpdateEffectsEditor(); audioHint.Visible = BatchEditing || !SingleSelection();
            audioHint.Text = "Select one file and choose Selected file to change its audio track.";
            destinationRow.Visible = saveMode.SelectedIndex != 0;
            applyAll.Visible = !BatchEditing && SingleSelection();
            applyAll.Enabled = !working && !importing;
            settingsFields.Enabled = BatchEditing || Selected().Count > 0;
            string chosen = format.SelectedItem as string;
            // The help line explains two special cases: GIF output and an audio format chosen
            // while the list holds video formats.
            formatHelp.Text = chosen == "GIF" ? "Looping animation · no audio" : mainFormatIsVideo && IsAudio(chosen) ? "Export the audio track from video" : "";
            formatHelp.Visible = formatHelp.Text.Length > 0;
        }
        /// <summary>
        /// Recomputes the visibility, enabled state and text of every queue, trim, playback and
        /// footer control from the current busy state, queue contents and selection.
        /// </summary>
        void UpdateActions() {
            bool ready = !Busy;
            bool videoConvert = workspace != MediaWorkspace.Photos;
            bool any = jobs.Count > 0;
            List<Job> selected = Selected();
            // Jobs that are Ready or Needs settings are the ones Convert would run; a settings
            // error in any of them disables Convert.
            List<Job> runnable = jobs.Where(job => job.State == "Ready" || job.State == "Needs settings").ToList();
            bool invalidSelected = runnable.Any(job => job.SettingsError.Length > 0);
            UpdateScopeLabels(selected.Count);
            emptyPanel.Visible = !any;
            queueView.Visible = any && !trimming;
            queueActions.Visible = any && !trimming;
            previewWorkspace.Visible = trimming;
            PlacePreview(selected.Count == 1);
            bool footerVisible = !ready || videoConvert && any && !trimming;
            footer.Visible = footerVisible;
            // The footer spacer reserves the Convert button's height, the footer margins and 12
            // pixels scaled by DPI; at 144 DPI the extra gap is 12 × 144 / 96 = 18.
            footerSpace.Height = footerVisible ? start.MinimumSize.Height + footer.Margin.Vertical + 12 * DeviceDpi / 96f : 0;
            add.Enabled = discs.Enabled = ready;
            photoEditor.SetExternalBusy(working || importing);
            trim.Visible = selected.Count == 1;
            // Previewing changes is offered only for one selected file whose media works with the
            // effects and has at least one effect active.
            bool filterCapable = selected.Count == 1 && VideoEffects.Compatible(current.Media, current.Settings) && VideoEffects.Active(current.Settings);
            previewChanges.Visible = filterCapable;
            previewChanges.Enabled = ready && filterCapable && current.SettingsError.Length == 0;
            join.Visible = selected.Count > 1;
            join.Text = string.Concat("Join selected (", selected.Count, ")");
            fileActions.Visible = selected.Count > 0;
            trim.Enabled = join.Enabled = fileActions.Enabled = retry.Enabled = clear.Enabled = ready;
            clear.Visible = jobs.Any(job => job.State == "Done");
            retry.Visible = selected.Any(job => job.State == "Failed" || job.State == "Cancelled");
            trimFile.Text = current == null ? "" : Path.GetFileName(current.Media.Path);
            tips.SetToolTip(trimFile, trimFile.Text);
            UpdateTransport();
            UpdateTrimActions();
            inspector.Enabled = ready && any;
            grid.Enabled = ready;
            trimBody.Enabled = ready && selected.Count == 1;
            range.Enabled = ready;
            start.Visible = videoConvert && !trimming && (runnable.Count > 0 || working);
            start.Enabled = ready && runnable.Count > 0 && !invalidSelected;
            start.Text = string.Concat("Convert ", runnable.Count, runnable.Count == 1 ? " file" : " files");
            cancel.Visible = !ready;
            // Cancel stays disabled once a cancellation is already requested for the batch, the
            // import or the photo operation, so it is not requested twice.
            cancel.Enabled = !ready && (batchCancel == null || !batchCancel.IsCancellationRequested) && (importCancel == null || !importCancel.IsCancellationRequested) && !photoEditor.OperationStopping;
            bar.Visible = !ready;
            // The hint shows, in order of priority: photo progress, batch progress, a prompt about
            // invalid files, or where the output will go. During an import, the hint text is left
            // alone.
            if (photoEditor.Busy) UpdatePhotoProgress();
            else if (!importing) batchHint.Text = working ? progressText : invalidSelected ? "Review the files marked Needs settings" : DestinationSummary(runnable);
            UpdateResult();
        }
        /// <summary>
        /// Refreshes the counts in the scope list items while keeping the selected scope.
        /// </summary>
        void UpdateScopeLabels(int selectionCount) {
            bool previous = loading;
            loading = true;
            // A SelectedIndex of -1 is treated as 0, so the scope always ends with one entry
            // chosen.
            int selectedIndex = Math.Max(0, scope.SelectedIndex);
            int remaining = jobs.Count(job => job.State != "Done");
            string remainingLabel = string.Concat("All unfinished files (", remaining, ")");
            string selectedLabel = string.Concat(selectionCount == 1 ? "Selected file" : "Selected files", " (", selectionCount, ")");
            // Items are replaced only when their text changed, and the saved index is reapplied
            // afterwards under loading, so the handlers see no spurious scope change.
            if ((string)scope.Items[0] != remainingLabel) scope.Items[0] = remainingLabel;
            if ((string)scope.Items[1] != selectedLabel) scope.Items[1] = selectedLabel;
            scope.SelectedIndex = selectedIndex;
            loading = previous;
        }
        /// <summary>
        /// Builds the one-line queue summary. For example, 3 Ready and 1 Needs settings give "3
        /// ready · 1 need settings", and a queue with every job Done gives "N completed".
        /// </summary>
        string QueueStatus() {
            int ready = jobs.Count(job => job.State == "Ready"), invalid = jobs.Count(job => job.State == "Needs settings"), done = jobs.Count(job => job.State == "Done");
            if (ready > 0) return ready + " ready" + (invalid > 0 ? " · " + invalid + " need settings" : "");
            if (invalid > 0) return invalid + (invalid == 1 ? " file needs settings" : " files need settings");
            if (done == jobs.Count && done > 0) return done + " completed";
            return string.Concat(jobs.Count, jobs.Count == 1 ? " file" : " files", " in the queue");
        }
        void UpdatePhotoProgress() {
            status.Text = photoEditor.OperationStatus;
            // OperationProgress is shown as a percentage in the hint and multiplied by 10 for the
            // progress bar.
            bar.Value = photoEditor.OperationProgress * 10;
            batchHint.Text = photoEditor.OperationProgress > 0 ? photoEditor.OperationProgress + "%" : "";
        }
        /// <summary>
        /// Summarises where the given jobs will write their output: nothing for an empty list, one
        /// folder, beside the sources, or a note that several folders are used.
        /// </summary>
        static string DestinationSummary(List<Job> candidates) {
            if (candidates.Count == 0) return "";
            // Folders are compared ignoring case, so paths that differ only in letter case count
            // as one folder.
            List<string> folders = candidates.Select(job => job.Settings.Destination).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return folders.Count > 1 ? "Multiple output folders" : folders[0].Length == 0 ? "Converted beside each source" : folders[0];
        }
        /// <summary>
        /// Refreshes the result card, the error markers and the clip length for the current job,
        /// and points the error provider at the field that blocks the first invalid job in the edit
        /// scope.
        /// </summary>
        void UpdateResult() {
            errors.Clear();
            // Markers and highlights are cleared first, so errors from an earlier job never
            // linger.
            from.BackColor = to.BackColor = Color.White;
            // The finished-file card and the open buttons appear only for a single selected job
            // that is Done and has an output path; Open file also needs that file to still exist.
            bool done = current != null && current.State == "Done" && current.Output.Length > 0 && SingleSelection();
            openFile.Visible = open.Visible = done; openFile.Enabled = done && File.Exists(current.Output); open.Enabled = done;
            result.Visible = done;
            if (current == null) { result.Text = issue.Text = ""; resultCard.Visible = false; return; }
            result.Text = (done ? Path.GetFileName(current.Output) : Path.GetFileName(current.Media.Path)) + " · " + OutputSummary(current);
            // A settings error takes precedence over a conversion error from an earlier run.
            issue.Text = current.SettingsError.Length > 0 ? current.SettingsError : current.Error;
            issue.Visible = issue.Text.Length > 0; resultCard.Visible = done || issue.Text.Length > 0;
            if (current.IssueField == "time") { errors.SetError(from, current.SettingsError); errors.SetError(to, current.SettingsError); from.BackColor = to.BackColor = Color.MistyRose; }
            Job invalid = Editing().FirstOrDefault(job => job.SettingsError.Length > 0);
            // IssueField selects the control to mark. Size, audio and frame-rate problems mark the
            // advanced toggle while the advanced fields are collapsed, so the marker stays
            // visible.
            Control target = invalid == null ? null : invalid.IssueField == "size" ? (advancedFields.Visible ? (Control)targetMB : advanced) : invalid.IssueField == "folder" ? saveMode : invalid.IssueField == "format" ? format : invalid.IssueField == "audio" ? (advancedFields.Visible ? (Control)audio : advanced) : invalid.IssueField == "video AI" ? videoAi : invalid.IssueField == "frame rate" ? (advancedFields.Visible ? (Control)smooth : advanced) : null;
            if (target != null) errors.SetError(target, invalid.SettingsError);
            if (current.IssueField == "time") {
                clipLength.ForeColor = Color.Firebrick; clipLength.Text = current.SettingsError;
            } else {
                clipLength.ForeColor = Theme.Muted; clipLength.Text = "Retained " + MediaInfo.PreciseTime(current.Settings.Duration(current.Media));
            }
        }
        /// <summary>
        /// Accepts plain seconds in the current culture, then in the invariant culture, then a
        /// TimeSpan string; negative, NaN and infinite results are rejected.
        /// </summary>
        static bool ParseTime(string text, out double seconds) {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out seconds) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return seconds >= 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds);
            TimeSpan span;
            // TimeSpan parsing reads "00:01:30" as 90 seconds, while "1:30" is read as hours and
            // minutes and gives 5400.
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out span)) { seconds = span.TotalSeconds; return seconds >= 0; }
            return false;
        }
        /// <summary>
        /// Applies the trim text boxes to the current job when they form a valid range, then
        /// revalidates it and refreshes the preview; preferredPosition sets the playhead.
        /// </summary>
        void TimesChanged(double? preferredPosition = null) {
            // Programmatic text changes under loading, multi-selection and busy states leave the
            // job untouched.
            if (loading || !SingleSelection() || working || importing) return;
            StopPlayback();
            // Drafts are saved even when the text does not parse, so the user's input survives
            // reselection and UpdateResult can flag it.
            current.StartDraft = from.Text;
            current.EndDraft = to.Text;
            double? start = null;
            double? end = null;
            double parsedEnd = 0;
            if (ParseTime(from.Text, out double parsedStart)) {
                start = parsedStart;
                // An empty end box means the end of the media.
                if (to.Text.Trim().Length == 0 || ParseTime(to.Text, out parsedEnd)) end = to.Text.Trim().Length == 0 ? current.Media.Duration : parsedEnd;
            }
            // The range is committed only if start lies inside the media, end overshoots the
            // duration by at most 0.01 seconds, and the span meets the minimum duration. Otherwise
            // only the drafts and the validation refresh happen.
            if (start.HasValue && end.HasValue && start.Value < current.Media.Duration && end.Value <= current.Media.Duration + .01 && end.Value - start.Value >= ConversionSettings.MinimumDuration(current.Media)) {
                // An end within half a microsecond of the duration is stored as 0, meaning "to the
                // end". For example, with a 12.5 s file and end 12.5, End becomes 0.
                double clampedEnd = Math.Abs(end.Value - current.Media.Duration) < .0000005 ? 0 : end.Value;
                // Retained frames are rechecked only when a stored time actually changed.
                if (current.Settings.Start != start.Value || current.Settings.End != clampedEnd) { current.Settings.Start = start.Value; current.Settings.End = clampedEnd; AnalyzeFrameCount(current); }
                range.Start = start.Value; range.End = end.Value; range.Position = preferredPosition ?? (from.Focused ? start.Value : range.End); range.Invalidate();
            }
            Edited(current); status.Text = QueueStatus(); UpdateEffectsEditor(); UpdateActions(); SchedulePreview();
        }
        /// <summary>
        /// Cancels any running still-frame render and queued frame steps, then restarts the preview
        /// timer so a new render begins once the timer fires.
        /// </summary>
        void SchedulePreview() {
            pendingFrameSteps = 0; previewTimer.Stop();
            if (previewCancel != null) previewCancel.Cancel();
            // Increasing previewGeneration lets a render that finishes late see that it is stale.
            previewGeneration++; UpdateTrimActions();
            if (workspace == MediaWorkspace.Photos) return;
            // The timer is started only for a single selection while nothing is busy; the photo
            // workspace never starts it.
            if (SingleSelection() && !Busy) previewTimer.Start();
        }
        /// <summary>
        /// Sets the play button's icon, text and accessible name from the playback state. While
        /// playback is running, the button is enabled only once playback is attached to the
        /// surface.
        /// </summary>
        void UpdateTransport() {
            bool running = playback.Running, playing = running && !playback.Paused;
            play.Icon = playing ? TransportIcon.Pause : TransportIcon.Play;
            play.Text = playing ? "Pause" : "Play";
            play.AccessibleName = playing ? "Pause preview" : running ? "Resume preview" : "Play preview";
            play.Enabled = !Busy && SingleSelection() && current.IssueField != "time" && (!running || playback.Attached);
            // Stop stays enabled during a seek that will resume playback, even though playback
            // itself has already been stopped.
            stopPreview.Enabled = running || resumeAfterSeek;
        }
        /// <summary>
        /// Ends playback and returns to the still picture; it also drops any pending resume and the
        /// completed marker.
        /// </summary>
        void StopPlayback() {
            resumeAfterSeek = false;
            previewCompleted = false;
            playbackTimer.Stop();
            playback.Stop();
            picture.Show(); picture.Invalidate();
            UpdateTransport();
        }
        /// <summary>
        /// The playhead is taken from the player before it stops, so the still frame rendered next
        /// matches where playback ended.
        /// </summary>
        void StopAndShowFrame() {
            if (playback.Running) SyncPreviewPosition();
            StopPlayback(); SchedulePreview();
        }
        /// <summary>
        /// Restarts the still preview at a new playhead and remembers whether playback was running.
        /// StopPlayback clears resumeAfterSeek, so the value is captured first and set again after
        /// the stop.
        /// </summary>
        void SeekPreview() {
            bool resume = resumeAfterSeek || playback.Running && !playback.Paused;
            StopPlayback(); resumeAfterSeek = resume; UpdateTransport(); SchedulePreview();
        }
        void SyncPreviewPosition() {
            range.Position = playback.Position; range.Invalidate();
            previewLabel.Text = MediaInfo.PreciseTime(range.Position) + (playback.Paused ? " · Paused" : " · Playing");
        }
        /// <summary>
        /// Handles each tick of the playback timer: it attaches the player to the preview surface
        /// once, tracks its position, and when the player stops reports an error or marks the clip
        /// as played through.
        /// </summary>
        void UpdatePlayback() {
            try {
                if (playback.Running) {
                    // Once the player attaches, the still picture is hidden so the surface shows
                    // the video.
                    if (!playback.Attached && playback.Attach(previewSurface)) {
                        picture.Hide();
                        UpdateTransport();
                    }
                    if (playback.Attached) SyncPreviewPosition();
                    return;
                }
                StopPlayback();
                string error = playback.Error;
                // Player errors are cut to 220 characters before being shown.
                if (error.Length > 0) previewLabel.Text = error.Length > 220 ? error.Substring(0, 220) : error;
                else {
                    // A clean finish parks the playhead at the clip end and schedules a still of
                    // that frame; previewCompleted makes the next Play start from the clip start.
                    previewCompleted = true; range.Position = range.End; range.Invalidate();
                    SchedulePreview();
                }
            } catch (Exception e) {
                StopPlayback(); previewLabel.Text = e.Message;
            }
        }
        /// <summary>
        /// Starts playback when none is running, otherwise toggles pause; any player exception
        /// stops playback and shows the message.
        /// </summary>
        void TogglePlayback() {
            if (!play.Enabled) return;
            if (!playback.Running) { PlayPreview(); return; }
            try {
                playback.SetPaused(!playback.Paused);
                SyncPreviewPosition(); UpdateTransport(); UpdateTrimActions();
            } catch (Exception e) { StopPlayback(); previewLabel.Text = e.Message; }
        }
        /// <summary>
        /// Opens the join dialog for two or more selected files, or the edit dialog for exactly
        /// one, after every selected file passes validation.
        /// </summary>
        void OpenMediaTools(bool joining) {
            List<Job> selected = Selected();
            if (working || importing || trimming || (joining ? selected.Count < 2 : selected.Count != 1)) return;
            StopPlayback();
            foreach (Job item in selected) {
                // Validation runs on a throwaway Job that shares the media and settings, so its
                // error is read from the copy and the queued job's own state is left as it was.
                Job check = new Job { Media = item.Media, Settings = item.Settings, StartDraft = item.StartDraft, EndDraft = item.EndDraft };
                ValidateJob(check, false);
                if (check.SettingsError.Length > 0) { status.Text = "Fix this file first: " + check.SettingsError; return; }
            }
            try { using (MediaToolsWindow tools = new MediaToolsWindow(joining, selected)) tools.ShowDialog(this); }
            catch (Exception e) { status.Text = e.Message; }
        }
        /// <summary>
        /// Runs once per SchedulePreview: resumes playback after a seek unless the marker is still
        /// being dragged, otherwise renders the still frame at the playhead.
        /// </summary>
        async System.Threading.Tasks.Task RenderPreview() {
            previewTimer.Stop();
            if (resumeAfterSeek && !range.DraggingPreview) PlayPreview();
            else await Preview(0);
        }
        /// <summary>
        /// Starts live playback of the current job from the playhead, cancelling any still-frame
        /// render first.
        /// </summary>
        void PlayPreview() {
            if (!play.Enabled || playback.Running) return;
            try {
                int volume = 65;
                resumeAfterSeek = false; previewTimer.Stop();
                if (previewCancel != null) previewCancel.Cancel();
                previewGeneration++; pendingFrameSteps = 0; displayedFrame = null;
                // After a finished run, or with the playhead at or past the clip end, playback
                // restarts from the clip start.
                if (previewCompleted || range.Position >= range.End) { range.Position = range.Start; range.Invalidate(); }
                previewCompleted = false;
                // The player receives Settings.Copy() rather than the live settings object,
                // together with the playhead and the surface size.
                playback.Play(current.Media, current.Settings.Copy(), range.Position, volume, previewSurface.ClientSize);
                previewLabel.Text = "Starting preview…";
                UpdateTransport(); UpdateTrimActions(); playbackTimer.Start();
            } catch (Exception e) { StopPlayback(); previewLabel.Text = e.Message; }
        }
        /// <summary>
        /// Enables the frame and trim-boundary buttons. Marking needs audio-only media, paused
        /// playback, or a displayed frame whose start equals the playhead to within a microsecond.
        /// </summary>
        void UpdateTrimActions() {
            bool enabled = !Busy && SingleSelection() && current.IssueField != "time";
            bool video = enabled && current.Media.HasVideo;
            previousFrame.Enabled = nextFrame.Enabled = video;
            markStart.Enabled = markEnd.Enabled = enabled && (!current.Media.HasVideo || playback.Paused || displayedFrame != null && Math.Abs(displayedFrame.Start - range.Position) < .000001);
            startEarlier.Visible = startLater.Visible = endEarlier.Visible = endLater.Visible = current != null && current.Media.HasVideo;
            startEarlier.Enabled = startLater.Enabled = endEarlier.Enabled = endLater.Enabled = video;
            if (video) {
                // Moving the start earlier is disabled at time 0, and moving the end later is
                // disabled at the media's duration.
                startEarlier.Enabled = range.Start > .0000005; endLater.Enabled = range.End < current.Media.Duration - .0000005;
            }
        }
        /// <summary>
        /// Queues frame steps and returns the single task that drains them, so rapid key presses
        /// add to the count instead of starting parallel renders. When stepping does not apply, it
        /// returns an already completed task.
        /// </summary>
        System.Threading.Tasks.Task StepFrames(int steps) {
            if (!SingleSelection() || !current.Media.HasVideo || Busy || current.IssueField == "time") return System.Threading.Tasks.Task.FromResult(0);
            if (playback.Running) SyncPreviewPosition();
            StopPlayback(); previewTimer.Stop(); pendingFrameSteps += steps;
            // Only the first call starts StepFrame; later calls raise pendingFrameSteps and
            // get the same task back.
            if (!steppingFrames) {
                if (previewCancel != null) previewCancel.Cancel();
                previewGeneration++; steppingFrames = true;
                frameStepTask = StepFrame();
            }
            return frameStepTask;
        }
        /// <summary>
        /// Writes a new trim range into the time boxes and commits it through TimesChanged, or
        /// shows the minimum-length message when begin and end are too close.
        /// </summary>
        void CommitTrim(double begin, double end, double position) {
            if (end - begin < ConversionSettings.MinimumDuration(current.Media)) {
                clipLength.ForeColor = Color.Firebrick;
                clipLength.Text = current.Media.HasVideo ? "Keep at least one video frame between start and end." : "Keep at least 0.05 seconds between start and end.";
                return;
            }
            // The boxes are filled under loading so their change handlers stay quiet, and then
            // TimesChanged is called once with the chosen playhead.
            loading = true; from.Text = MediaInfo.PreciseTime(begin); to.Text = MediaInfo.PreciseTime(end); loading = false;
            TimesChanged(position);
        }
    }
}
