/*
 * Edits, checks and displays conversion settings for queued jobs. Edits go through Change or
 * ChangeEffects, which apply a delegate to each job in scope: the selected rows, or every job that
 * is not Done in batch mode. Edited then resets each touched job, ValidateJob works out its error
 * and state, and RefreshJob rewrites its grid row. The shared loading flag makes the edit handlers
 * return early, and UpdateEffectsEditor sets it while filling combo boxes so that setting a
 * selection in code is not treated as a user edit. PaintQueueCell draws the name and status
 * columns from the Job stored in each row's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace Velmevan.Media {
	internal sealed partial class MainWindow : Form {
		/// <summary>
		/// Jobs come back in grid row order, not in the order they were selected, and rows whose
		/// Tag is not a Job are dropped.
		/// </summary>
		List<Job> Selected() { return grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => r.Tag as Job).Where(j => j != null).ToList(); }
		/// <summary>
		/// In batch mode the selection is ignored and every job that has not finished is edited.
		/// </summary>
		List<Job> Editing() { return BatchEditing ? jobs.Where(j => j.State != "Done").ToList() : Selected(); }
		bool SingleSelection() { return current != null && Selected().Count == 1; }
		/// <summary>
		/// Mixed stands for differing values, so picking it changes nothing. Formats that cannot
		/// target a size clear TargetMB, and outputs without video switch off AI, smoothing and
		/// restoration so no video effect is left on them.
		/// </summary>
		void ChangeFormat(ComboBox picker, bool hasVideo) {
			string value = picker.SelectedItem as string;
			if (loading || value == null || value == Mixed) return;
			Change(delegate(ConversionSettings settings) {
				settings.Format = value;
				if (!settings.CanTarget) settings.TargetMB = 0;
				if (!settings.VideoOutput) {
					settings.VideoAI = VideoAI.Off;
					settings.SmoothFps = 0;
					settings.Restoration = new FilmRestoration();
				}
			}, hasVideo);
			LoadEditor();
		}
		/// <summary>
		/// A null hasVideo edits all jobs in scope, while true or false limits the edit to jobs
		/// whose media matches. In batch mode the same edit also goes to the matching defaults,
		/// which are remembered and then saved once.
		/// </summary>
		void Change(Action<ConversionSettings> action, bool? hasVideo = null) {
			if (loading || Busy || workspace == MediaWorkspace.Photos) return;
			StopPlayback();
			// Edited is called for each job so it leaves any earlier result and is checked again
			// under the new settings.
			foreach (var job in Editing().Where(j => hasVideo == null || j.Media.HasVideo == hasVideo)) { action(job.Settings); Edited(job); }
			if (BatchEditing) {
				if (hasVideo == null || hasVideo == true) { action(videoDefaults); preferences.Remember(true, videoDefaults); }
				if (hasVideo == null || hasVideo == false) { action(audioDefaults); preferences.Remember(false, audioDefaults); }
				preferences.Save();
			}
			status.Text = QueueStatus();
			UpdateActions();
		}
		static string SmoothingIssue(Job job, int rate) { return VideoEffects.SmoothingIssue(job.Media, rate, job.RetainedFrames); }
		List<Job> EffectJobs() { return Editing().Where(j => VideoEffects.Compatible(j.Media, j.Settings)).ToList(); }
		/// <summary>
		/// Only jobs that pass both VideoEffects.Compatible and the caller's predicate are changed,
		/// and the status counts just those, for example "Updated 3 videos".
		/// </summary>
		void ChangeEffects(Func<Job, bool> compatible, Action<ConversionSettings> apply) {
			if (loading || working || importing) return;
			var effectJobs = EffectJobs().Where(compatible).ToList();
			foreach (var job in effectJobs) { apply(job.Settings); Edited(job); }
			LoadEditor();
			status.Text = "Updated " + effectJobs.Count + (effectJobs.Count == 1 ? " video" : " videos") + " · " + QueueStatus();
		}
		/// <summary>
		/// The list holds the choices that are still available plus every value already in use,
		/// sorted by index, so a current setting stays visible even when it is no longer offered.
		/// </summary>
		static void SetEffectChoices(ComboBox control, string[] labels, IEnumerable<int> available, IEnumerable<int> current) {
			int[] currentIndexes = current.Distinct().ToArray();
			// Union drops duplicates. For example, available {0, 2} and current {3} give the
			// labels at 0, 2 and 3.
			string[] choices = available.Union(currentIndexes).OrderBy(i => i).Select(i => labels[i]).ToArray();
			control.Items.Clear(); control.Items.AddRange(choices);
			ShowChoice(control, currentIndexes.Select(i => labels[i]));
		}
		void UpdateEffectsEditor() {
			var videos = EffectJobs();
			bool applicable = videos.Count > 0;
			// These controls are hidden when no queued video can take effects, and the method
			// stops before filling any lists.
			aiFields.Visible = smoothingField.Visible = aiHint.Visible = smoothingHint.Visible = restoration.Visible = applicable;
			restoration.Text = videos.Any(j => j.Settings.Restoration.Active) ? "Film restoration (on)…" : "Film restoration…";
			var enhanced = videos.Where(j => j.Settings.VideoAI == VideoAI.Enhance).ToList();
			strengthField.Visible = enhanced.Count > 0;
			aiFields.SetColumnSpan(aiField, enhanced.Count > 0 ? 1 : 2);
			if (!applicable) return;
			// The earlier loading value is saved and put back, so an outer caller that already set
			// it keeps it.
			bool oldLoading = loading; loading = true;
			// aiCounts[i] is the number of videos for which AI mode i reports no issue. rateCounts
			// does the same for each smoothing rate.
			int[] aiCounts = AiModes.Select(mode => videos.Count(j => VideoEffects.AiIssue(j.Media, mode, j.Settings.Restoration).Length == 0)).ToArray();
			int[] rateCounts = Rates.Select(rate => videos.Count(j => SmoothingIssue(j, rate).Length == 0)).ToArray();
			var aiAvailable = Enumerable.Range(0, AiModes.Length).Where(i => aiCounts[i] > 0).ToList();
			var rateAvailable = Enumerable.Range(0, Rates.Length).Where(i => rateCounts[i] > 0).ToList();
			SetEffectChoices(videoAi, AiOptions, aiAvailable, videos.Select(j => Array.IndexOf(AiModes, j.Settings.VideoAI)));
			SetEffectChoices(smooth, RateOptions, rateAvailable, videos.Select(j => Array.IndexOf(Rates, j.Settings.SmoothFps)));
			if (enhanced.Count > 0) ShowChoice(enhanceStrength, enhanced.Select(j => StrengthOptions[(int)j.Settings.EnhanceStrength]));
			string scope = videos.Count + (videos.Count == 1 ? " compatible video" : " compatible videos");
			// The range starts at index 1, so the mode at index 0 is never listed as unavailable.
			string unavailableAi = string.Join(", ", Enumerable.Range(1, AiModes.Length - 1).Where(i => !aiAvailable.Contains(i)).Select(i => AiOptions[i]));
			string limitedAi = string.Join(" · ", aiAvailable.Where(i => aiCounts[i] < videos.Count).Select(i => AiOptions[i] + " for " + aiCounts[i]));
			string limited = string.Join(" · ", rateAvailable.Where(i => rateCounts[i] < videos.Count).Select(i => Rates[i] + " fps for " + rateCounts[i]));
			// For a single video the hint shows that video's own issue with the first unavailable
			// mode. For several videos it shows one general size limit.
			aiHint.Text = unavailableAi.Length > 0 ? unavailableAi + " unavailable. " + (videos.Count == 1 ? VideoEffects.AiIssue(videos[0].Media, AiModes[Enumerable.Range(1, AiModes.Length - 1).First(i => aiCounts[i] == 0)], videos[0].Settings.Restoration) : "Output exceeds 3,840 pixels on the longest edge or 8.3 megapixels.") : limitedAi.Length > 0 ? scope + " · " + limitedAi : scope;
			// When only one rate is available, the hint shows the first video's issue at 60 fps.
			smoothingHint.Text = rateAvailable.Count == 1 ? SmoothingIssue(videos[0], 60) : limited.Length > 0 ? scope + " · " + limited : scope;
			tips.SetToolTip(videoAi, aiHint.Text); tips.SetToolTip(smooth, smoothingHint.Text);
			loading = oldLoading;
		}
		void Edited(Job j) {
			// A finished job loses its output path. Every edited job returns to Ready, and
			// ValidateJob may move it to Needs settings.
			if (j.State == "Done") j.Output = "";
			j.State = "Ready"; j.Progress = 0; j.Error = ""; j.Details = "";
			ValidateJob(j); RefreshJob(j);
		}
		/// <summary>
		/// Checks run in order and the first failure wins, setting both the message and IssueField.
		/// An End of 0 means the full source duration. Draft text overrides the stored times, and a
		/// blank end draft keeps that default. For example, duration 10, start 4 and end 0 give end
		/// 10 and a span of 6, which must reach MinimumDuration. End may pass the duration by up to
		/// 0.01 s.
		/// </summary>
		static void ValidateJob(Job j, bool checkEffects = true) {
			j.SettingsError = ""; j.IssueField = "";
			double start = j.Settings.Start, end = j.Settings.End > 0 ? j.Settings.End : j.Media.Duration;
			bool timeFieldInvalid = (j.StartDraft != null && !ParseTime(j.StartDraft, out start)) || (j.EndDraft != null && j.EndDraft.Trim().Length > 0 && !ParseTime(j.EndDraft, out end));
			if (timeFieldInvalid) { j.SettingsError = "Enter a time such as 00:01:23.500 or a number of seconds."; j.IssueField = "time"; }
			else if (start >= j.Media.Duration || end > j.Media.Duration + 0.01 || end - start < ConversionSettings.MinimumDuration(j.Media)) { j.SettingsError = "Start must be before end, within the source duration."; j.IssueField = "time"; }
			else if (j.Settings.Destination.Length > 0 && string.IsNullOrWhiteSpace(j.Settings.Destination)) { j.SettingsError = "Choose a shared folder, or select Converted beside each source."; j.IssueField = "folder"; }
			else {
				// The IOException is thrown inside the try so it is caught below like any other
				// error. Its message names none of the keywords, so it maps to "folder".
				try { j.Settings.Validate(j.Media); if (File.Exists(j.Settings.OutputFolder(j.Media))) throw new IOException("The output path is a file. Choose a folder instead."); }
				catch (Exception ex) { j.SettingsError = ex.Message; j.IssueField = ex.Message.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ? "size" : ex.Message.IndexOf("format", StringComparison.OrdinalIgnoreCase) >= 0 ? "format" : ex.Message.IndexOf("audio track", StringComparison.OrdinalIgnoreCase) >= 0 ? "audio" : "folder"; }
			}
			// Effects are checked only when nothing else failed, and checkEffects false skips
			// them. AI is checked before smoothing.
			if (checkEffects && j.SettingsError.Length == 0 && VideoEffects.Active(j.Settings)) {
				j.SettingsError = VideoEffects.AiIssue(j.Media, j.Settings.VideoAI, j.Settings.Restoration);
				if (j.SettingsError.Length > 0) j.IssueField = "video AI";
				else { j.SettingsError = SmoothingIssue(j, j.Settings.SmoothFps); if (j.SettingsError.Length > 0) j.IssueField = "frame rate"; }
			}
			// Only Ready and Needs settings jobs change state. Converting, Failed and Done keep
			// theirs.
			if (j.State == "Ready" || j.State == "Needs settings") j.State = j.SettingsError.Length > 0 ? "Needs settings" : "Ready";
		}
		string OutputSummary(Job j) {
			ConversionSettings s = j.Settings;
			// Lossless comes first, then GIF size and rate, then a target size, then the quality
			// label. Quality indexes a three-item array, so it must be 0, 1 or 2.
			string output = s.Format + " · " + (s.Lossless ? "Lossless" : s.Format == "GIF" ? s.GifWidth + "px / " + s.GifFps + "fps" : s.TargetMB > 0 ? "~" + s.TargetMB.ToString("0.#") + " MB, two passes" : new[] { "Small file", "Balanced", "High quality" }[s.Quality]);
			if (VideoEffects.Compatible(j.Media, s)) output += " · " + VideoEffects.Summary(j.Media, s);
			// Start and End both 0 mean the whole clip is kept.
			output += " · " + (s.Start == 0 && s.End == 0 ? "Full clip" : MediaInfo.Time(s.Duration(j.Media)) + " retained");
			if (s.VideoOutput && s.Mute) output += " · Muted";
			if (s.VideoOutput && j.Media.Hdr) output += " · HDR → SDR";
			return output;
		}
		string PlannedOutput(Job j) {
			// Any failure while working out the folder is shown as a prompt in place of a path.
			try { return Path.Combine(j.Settings.OutputFolder(j.Media), Path.GetFileNameWithoutExtension(j.Media.Path) + "." + j.Settings.Format.ToLowerInvariant()); }
			catch { return "Choose a valid output folder."; }
		}
		void SetTrimMode(bool value) {
			// Trim mode can be entered only when idle with exactly one job selected, but it can
			// always be left. Focus moves to the range or back to the grid.
			if (trimming == value || (value && (working || importing || !SingleSelection()))) return;
			StopPlayback(); trimming = value; UpdateActions(); SchedulePreview();
			if (trimming) range.Focus(); else grid.Focus();
		}
		void PlacePreview(bool single) {
			TableLayoutPanel destination = trimming ? previewWorkspace : compactPreview;
			int first = trimming ? 1 : 0;
			// The three preview controls move only when they are not already in the destination.
			// In trim mode they start at row 1, otherwise at row 0.
			if (!ReferenceEquals(previewSurface.Parent, destination)) {
				destination.SuspendLayout(); destination.Controls.Add(previewSurface, 0, first); destination.Controls.Add(transport, 0, first + 1); destination.Controls.Add(range, 0, first + 2); destination.ResumeLayout(true);
			}
			// Mono keeps hidden controls in their cells, so the prompt and the surface never share one.
			if (!trimming) { compactPreview.SetCellPosition(noPreview, new TableLayoutPanelCellPosition(0, single ? 3 : 0)); compactPreview.SetCellPosition(previewSurface, new TableLayoutPanelCellPosition(0, single ? 0 : 3)); }
			noPreview.Visible = !single; previewSurface.Visible = transport.Visible = range.Visible = single;
			previousFrame.Visible = nextFrame.Visible = trimming && current != null && current.Media.HasVideo;
		}
		void SetAdvanced(bool expanded) {
			advancedOpen = expanded;
			advancedFields.Visible = expanded;
			advanced.Text = (expanded ? "▾  " : "▸  ") + "Advanced settings";
			advanced.AccessibleName = expanded ? "Hide advanced settings" : "Show advanced settings";
		}
		/// <summary>
		/// Only columns 0 and 2 are drawn here. Other columns and header rows keep the default
		/// painting.
		/// </summary>
		void PaintQueueCell(object sender, DataGridViewCellPaintingEventArgs e) {
			if (e.RowIndex < 0 || (e.ColumnIndex != 0 && e.ColumnIndex != 2)) return;
			Job j = grid.Rows[e.RowIndex].Tag as Job; if (j == null) return;
			e.PaintBackground(e.ClipBounds, true);
			// s scales pixel sizes by screen DPI. At 144 DPI s is 1.5, so the 14 px icon offset
			// becomes 21.
			Graphics g = e.Graphics; float s = DeviceDpi / 96f; Rectangle r = e.CellBounds; bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
			if (e.ColumnIndex == 0) {
				if (selected) using (var bar = new SolidBrush(Theme.Accent)) g.FillRectangle(bar, r.X, r.Y + 5 * s, 3 * s, r.Height - 10 * s);
				int iconX = r.X + (int)(14 * s), iconY = r.Y + (int)(21 * s);
				using (var icon = new Pen(Theme.Muted, 1.4f * s)) {
					// Video jobs get a frame icon with a play triangle. Audio jobs get a note
					// drawn from an ellipse and two lines.
					if (j.Media.HasVideo) { g.DrawRectangle(icon, iconX, iconY, 20 * s, 15 * s); g.DrawPolygon(icon, new[] { new PointF(iconX + 8 * s, iconY + 4 * s), new PointF(iconX + 8 * s, iconY + 11 * s), new PointF(iconX + 13 * s, iconY + 7.5f * s) }); }
					else { g.DrawEllipse(icon, iconX, iconY + 10 * s, 7 * s, 5 * s); g.DrawLine(icon, iconX + 7 * s, iconY + 12 * s, iconX + 7 * s, iconY); g.DrawLine(icon, iconX + 7 * s, iconY, iconX + 17 * s, iconY + 3 * s); }
				}
				int x = r.X + (int)(46 * s), w = r.Width - (int)(54 * s);
				using (var fileFont = new Font(grid.Font.FontFamily, 9.5f, FontStyle.Bold)) TextRenderer.DrawText(g, Path.GetFileName(j.Media.Path), fileFont, new Rectangle(x, r.Y + (int)(7 * s), w, (int)(22 * s)), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
				TextRenderer.DrawText(g, SourceSummary(j.Media), e.CellStyle.Font, new Rectangle(x, r.Y + (int)(30 * s), w, (int)(20 * s)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
			} else {
				bool failed = j.State == "Failed" || j.State == "Needs settings";
				Color color = failed ? Color.FromArgb(161, 49, 48) : (j.State == "Done" || j.State == "Converting" ? Theme.Accent : Theme.Muted);
				TextRenderer.DrawText(g, System.Convert.ToString(e.Value), e.CellStyle.Font, Rectangle.Inflate(r, -(int)(10 * s), 0), color, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
			}
			// The row rule and the focus rectangle are drawn by hand because Handled stops all
			// default painting of the cell.
			using (var rule = new Pen(grid.GridColor)) g.DrawLine(rule, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
			if (grid.Focused && selected && grid.CurrentCell != null && grid.CurrentCell.RowIndex == e.RowIndex) e.Paint(e.ClipBounds, DataGridViewPaintParts.Focus);
			e.Handled = true;
		}
		/// <summary>
		/// Days are shown from 86400 seconds up, so 90000 s shows as 1.01:00:00.
		/// </summary>
		static string SourceSummary(MediaInfo media) { string duration = TimeSpan.FromSeconds(media.Duration).ToString(media.Duration >= 86400 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss"); return duration + " · " + (media.HasVideo ? media.Width + " × " + media.Height : "Audio") + " · " + MediaInfo.Size(media.Bytes); }
		void RefreshJob(Job j) {
			// The index in jobs is used as the grid row index. A job that is not found, or an
			// index past the last row, leaves the grid unchanged.
			int row = jobs.IndexOf(j);
			if (row < 0 || row >= grid.Rows.Count) return;
			DataGridViewRow r = grid.Rows[row];
			r.Cells[0].Value = Path.GetFileName(j.Media.Path) + "\n" + SourceSummary(j.Media);
			r.Cells[0].ToolTipText = j.Media.Path + "\n" + j.Media.Summary;
			string effects = VideoEffects.Compatible(j.Media, j.Settings) ? "\n" + VideoEffects.Summary(j.Media, j.Settings) : (j.Settings.Start > 0 || j.Settings.End > 0 ? "\n" + j.Settings.Duration(j.Media).ToString("0.##") + "s retained" : "");
			r.Cells[1].Value = j.Settings.Format + " · " + (j.Settings.Lossless ? "Lossless" : j.Settings.TargetMB > 0 ? "~" + j.Settings.TargetMB.ToString("0.#") + " MB" : j.Settings.Format == "GIF" ? j.Settings.GifWidth + "px" : quality.Items[j.Settings.Quality]) + effects;
			r.Cells[1].ToolTipText = OutputSummary(j) + "\n" + (j.State == "Done" ? j.Output : PlannedOutput(j));
			// Progress is capped at 99% while converting. For example, 0.999 shows as 99%.
			r.Cells[2].Value = j.State == "Converting" ? Math.Min(99, (int)(j.Progress * 100)) + "%" : j.State == "Failed" ? "! Failed" : j.State == "Needs settings" ? "! Needs settings" : j.State == "Done" ? "✓ Done" : j.State;
			r.Cells[2].ToolTipText = j.State == "Converting" ? ConversionStage(j) : (j.SettingsError.Length > 0 ? j.SettingsError : j.Error);
			r.Cells[2].Style.ForeColor = j.State == "Failed" || j.State == "Needs settings" ? Color.Firebrick : j.State == "Done" ? Theme.Accent : Theme.Ink;
		}
		/// <summary>
		/// When the values differ, Mixed is added once and selected. Otherwise Mixed is removed and
		/// the one shared value is selected.
		/// </summary>
		static void ShowChoice(ComboBox box, IEnumerable<string> values) {
			var distinct = values.Distinct().ToList();
			if (distinct.Count > 1) { if (!box.Items.Contains(Mixed)) box.Items.Add(Mixed); box.SelectedItem = Mixed; }
			else { box.Items.Remove(Mixed); box.SelectedItem = distinct[0]; }
		}
		static void ShowNumber(MixedNumber number, IEnumerable<decimal> values) { var distinct = values.Distinct().ToList(); number.ShowValue(distinct[0], distinct.Count > 1); }
		ConversionSettings DefaultSettings(bool hasVideo) { return hasVideo ? videoDefaults : audioDefaults; }
		/// <summary>
		/// With no jobs being edited, the defaults are used instead: the video defaults when there
		/// is no current job or it has video.
		/// </summary>
		List<ConversionSettings> SettingsInScope(List<Job> edit) { return edit.Count > 0 ? edit.Select(j => j.Settings).ToList() : new List<ConversionSettings> { DefaultSettings(current == null || current.Media.HasVideo) }; }
	}
}
