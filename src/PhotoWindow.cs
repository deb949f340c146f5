/*
 * Runs a photo editing workspace, either as a standalone window or as a borderless child inside a
 * host window. It lists a shared photo list in a grid and edits one of two targets. In Batch scope
 * it edits the shared defaults; in This photo scope it edits per-photo overrides, each of which
 * carries its own per-field flag. LoadEdits copies the resolved values into the number fields, and
 * ChangeEdit writes user changes back. After each change a debounced timer renders a preview
 * through the export renderer. Long work (import, analysis, AI preview, export) goes through Run,
 * which holds a single cancellation source, and the updating flag silences change handlers while
 * code sets controls itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
	// Photo editing workspace: queue, batch or per-photo adjustments, filters,
	// previews and export.
	internal sealed class PhotoWindow : Form
	{
		new int DeviceDpi { get { return Theme.Dpi(this); } }
		/// <summary>
		/// Export status text for a film filter that used its inversion fallback; RefreshRow and
		/// ShowPhotoDetail compare against it exactly to add the explanation line, so any other
		/// status text gets no such note.
		/// </summary>
		const string InvertedExportStatus = "Done · Inverted";
		/// <summary>
		/// Shared fixed height for buttons, toggles, scope segments and the field hosts made by
		/// CenterField, so fields and buttons in one row line up.
		/// </summary>
		const int ButtonHeight = 36;
		static readonly Color SelectedFill = Color.FromArgb(218, 241, 235);
		/// <summary>
		/// The list is owned by the caller. Remove edits it directly, and ImportFiles counts new
		/// photos as the change in its Count after the import callback returns.
		/// </summary>
		readonly IList<Photo> photos;
		/// <summary>
		/// Batch values: indexes 0 to 5 match the six number fields, plus a Filter. Per-photo
		/// results are resolved from these through photo.Effective(defaults).
		/// </summary>
		readonly PhotoEdits defaults;
		/// <summary>
		/// Import callback taking file paths and the running operation's token; it is only ever
		/// called inside Run.
		/// </summary>
		readonly Func<string[], CancellationToken, Task> import;
		/// <summary>
		/// Non-null when embedded: the form becomes a child control, dialogs are owned by the host,
		/// file drops and Ctrl+O and F1 go to it, and the add, progress, stop and close controls
		/// are left out.
		/// </summary>
		readonly MainWindow host;
		readonly DataGridView queue;
		readonly PhotoPreview preview;
		readonly RadioButton batch, single;
		readonly ComboBox filter;
		readonly LinkLabel resetFilter, automaticFilm;
		readonly Button sampleFilm;
		readonly Label filterStatus;
		readonly ComboBox zoom, aiEffect, aiStrength;
		readonly Button add, emptyAdd, remove, reset, autoAdjust, applySuggestion, discardSuggestion;
		readonly Button previewAi, downloadColor, export, slideshow, retryRead, retryExport;
		readonly Button openFile, showFolder, back;
		readonly CheckBox original, compare, aiTools;
		readonly Button stop, close;
		public event EventHandler OperationChanged;
		public event EventHandler ProgressChanged;
		public event EventHandler QueueChanged;
		readonly Label status, editStatus, beforeCaption, afterCaption;
		readonly Label photoDetail, queueTitle, aiHint, aiDownload;
		readonly ProgressBar progress;
		/// <summary>
		/// Index order is shared with the PhotoEdits indexer, HasOverride, sliders and
		/// fieldDefaults. Index 0 is exposure in EV with two decimals, and index 5 is Colorize,
		/// which several loops treat separately by running only to 5.
		/// </summary>
		readonly NumericUpDown[] values = {
			PhotoLayout.Number("Exposure (EV)", -3M, 3M, 0M, 90), PhotoLayout.Number("Contrast", -100M, 100M, 0M, 90),
			PhotoLayout.Number("Soften highlights", 0M, 100M, 0M, 90), PhotoLayout.Number("Saturation", -100M, 100M, 0M, 90),
			PhotoLayout.Number("Sharpening", 0M, 100M, 0M, 90), PhotoLayout.Number("Colorize", 0M, 100M, 0M, 90)
		};
		/// <summary>
		/// Parallel to values and filled in AddAdjustment; the exposure slider works in hundredths,
		/// so -3 to 3 EV becomes -300 to 300.
		/// </summary>
		readonly TrackBar[] sliders = new TrackBar[PhotoEdits.AdjustmentCount];
		readonly LinkLabel[] fieldDefaults = new LinkLabel[PhotoEdits.AdjustmentCount];
		readonly TableLayoutPanel workspace, empty;
		readonly FlowLayoutPanel queueActions, resultActions, aiControls, viewControls;
		/// <summary>
		/// Debounce for the standard preview: every SchedulePreview restarts it, so a run of slider
		/// moves renders once, 180 ms after the last one.
		/// </summary>
		readonly System.Windows.Forms.Timer previewTimer = new System.Windows.Forms.Timer { Interval = 180 };
		/// <summary>
		/// Decoded queue thumbnails, built once from photo.Thumbnail bytes; entries are disposed
		/// when a photo is removed and when the form is disposed.
		/// </summary>
		readonly Dictionary<Photo, Bitmap> thumbnails = new Dictionary<Photo, Bitmap>();
		/// <summary>
		/// Pending automatic proposals per photo. In This photo scope they are shown and edited
		/// instead of the photo's own values until FinishSuggestions applies or drops them.
		/// </summary>
		readonly Dictionary<Photo, PhotoEdits> suggestions = new Dictionary<Photo, PhotoEdits>();
		/// <summary>
		/// Holds the last export settings and the Pending set of photos not yet exported
		/// successfully, which Retry exports again.
		/// </summary>
		readonly PhotoExportHistory history;
		/// <summary>
		/// operation is the single running long task and its presence is what Busy reports;
		/// previewCancellation belongs to the standard preview render in flight and is compared by
		/// identity to spot superseded renders.
		/// </summary>
		CancellationTokenSource operation, previewCancellation;
		/// <summary>
		/// Photo whose images the preview control currently shows, or null after the preview was
		/// cleared; AI preview is enabled only while this equals Current.
		/// </summary>
		Photo previewPhoto;
		/// <summary>
		/// 0 while the standard preview is shown; otherwise the AI result scale, 1 for Enhance and
		/// 2 or 4 for Upscale.
		/// </summary>
		int aiResultScale;
		PhotoEnhanceStrength aiResultStrength;
		/// <summary>
		/// updating suppresses change handlers during programmatic control writes; closePending
		/// defers a close until Run finishes; implicitSelection marks a row selected by
		/// RefreshQueue rather than by the user.
		/// </summary>
		bool updating, closePending, implicitSelection, previewLoading, previewFailed, externalBusy;
		internal bool Busy { get { return operation != null; } }
		internal bool OperationStopping { get { return operation != null && operation.IsCancellationRequested; } }
		internal string OperationStatus { get { return status.Text; } }
		internal int OperationProgress { get { return progress.Value; } }
		/// <summary>
		/// Dialogs are owned by the host when embedded, so they center over and block the whole
		/// host window.
		/// </summary>
		Form DialogOwner { get { return host ?? (Form)this; } }

		/// <summary>
		/// Creates every control first, then builds the three-column layout, wires events, and ends
		/// with ApplyControlState so the first visibility state is set before the form is shown.
		/// </summary>
		public PhotoWindow(IList<Photo> photos, PhotoEdits defaults,
			Func<string[], CancellationToken, Task> import, PhotoExportHistory history,
			MainWindow host = null)
		{
			queue = new DataGridView
			{
				Dock = DockStyle.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
				AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
				ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				MultiSelect = true, AccessibleName = "Photo queue"
			};
			preview = new PhotoPreview();
			batch = new ScopeSegment("Batch", true);
			single = new ScopeSegment("This photo", false);
			filter = PhotoLayout.Choice("Filter", PhotoFilter.Names);
			resetFilter = new LinkLabel { Text = "Reset to batch", AccessibleName = "Reset filter to batch", AutoSize = true, LinkColor = Theme.Accent };
			automaticFilm = new LinkLabel { Text = "Use automatic estimate", AutoSize = true, LinkColor = Theme.Accent, Margin = new Padding(3, 0, 0, 6) };
			sampleFilm = Theme.Button("Sample film border…", false);
			filterStatus = Theme.Label("");
			zoom = PhotoLayout.Choice("Preview zoom", new[] { "Fit", "100%" });
			aiEffect = PhotoLayout.Choice("AI effect", new[] { "Enhance", "Upscale 2×", "Upscale 4×" });
			aiStrength = PhotoLayout.Choice("Preview enhancement strength", new[] { "Gentle", "Strong" });
			add = Theme.Button("&Add photos…", false);
			emptyAdd = Theme.Button("&Add photos…", true);
			remove = Theme.Button("Remove selected", false);
			reset = Theme.Button("Reset", false);
			autoAdjust = Theme.Button("Auto adjust", false);
			applySuggestion = Theme.Button("Apply", false);
			discardSuggestion = Theme.Button("Discard", false);
			previewAi = Theme.Button("Preview whole photo", false);
			downloadColor = Theme.Button("Download color model…", false);
			export = Theme.Button("&Export photos…", true);
			slideshow = Theme.Button("Make slideshow…", false);
			retryRead = Theme.Button("Retry reading", false);
			retryExport = Theme.Button("Retry export", false);
			openFile = Theme.Button("Open file", false);
			showFolder = Theme.Button("Show in folder", false);
			back = Theme.Button("Back to editor", false);
			original = new PreviewToggle("Show original", false);
			compare = new PreviewToggle("Side by side", false);
			aiTools = new PreviewToggle("AI tools", true);
			stop = Theme.Button("Stop", false);
			close = Theme.Button("Close", false);
			status = Theme.Label("");
			editStatus = Theme.Label("");
			beforeCaption = PhotoLayout.Heading("Original");
			afterCaption = PhotoLayout.Heading("Edited");
			photoDetail = Theme.Label("");
			queueTitle = PhotoLayout.Heading("Photos");
			aiHint = Theme.Label("");
			aiDownload = Theme.Label("One-time download · about 220 MB. AI runs locally.");
			progress = new ProgressBar { Dock = DockStyle.Fill, Height = 6, AccessibleName = "Photo operation progress" };

			this.photos = photos;
			this.defaults = defaults;
			this.import = import;
			this.history = history;
			this.host = host;
			PhotoLayout.SetUp(this, "Photo tools", new Size(1160, 760));
			// Standalone windows get a minimum size; embedded ones drop their border and fill the
			// host container.
			if (host == null) MinimumSize = new Size(820, 630);
			else
			{
				TopLevel = false;
				FormBorderStyle = FormBorderStyle.None;
				Dock = DockStyle.Fill;
			}
			zoom.Width = 75;
			aiEffect.Width = 112;
			aiStrength.Width = 86;
			// Exposure uses two decimals and 0.1 steps; AddAdjustment and the slider handlers
			// scale by 100 to match.
			values[0].DecimalPlaces = 2;
			values[0].Increment = .1M;
			var layout = PhotoLayout.Stack(1);
			foreach (var button in new[] { retryRead, retryExport, openFile, showFolder }) Theme.Quiet(button);
			foreach (var button in new[] { add, emptyAdd, remove, retryRead, retryExport, openFile, showFolder,
				reset, autoAdjust, applySuggestion, discardSuggestion, previewAi, downloadColor, export, slideshow, stop,
				close, back, sampleFilm }) SetButtonHeight(button);

			// A stable primary-navigation rail keeps the large preview position
			// consistent while the fixed inspector and result rows scroll if needed.
			workspace = PhotoLayout.Stack(3);
			// Queue column fixed at 222, viewer takes the remaining width, inspector fixed at 244.
			workspace.Padding = Padding.Empty;
			workspace.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, 222);
			workspace.ColumnStyles[1].Width = 100;
			workspace.ColumnStyles[2] = new ColumnStyle(SizeType.Absolute, 244);
			workspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

			var queuePanel = PhotoLayout.Stack(1);
			queuePanel.Padding = new Padding(0, 0, 12, 0);
			BuildQueue();
			// The queue toolbar add button exists only standalone; embedded, adding goes through
			// the host's picker and drop handling.
			if (host == null) PhotoLayout.Add(queuePanel, Toolbar(add), false);
			PhotoLayout.Add(queuePanel, queueTitle, false);
			PhotoLayout.Add(queuePanel, queue, true);
			queueActions = Toolbar(remove, retryRead, retryExport);
			PhotoLayout.Add(queuePanel, queueActions, false);
			photoDetail.AutoSize = false;
			photoDetail.Dock = DockStyle.Fill;
			photoDetail.Height = 40;
			photoDetail.AutoEllipsis = true;
			PhotoLayout.Add(queuePanel, photoDetail, false);
			resultActions = Toolbar(openFile, showFolder);
			PhotoLayout.Add(queuePanel, resultActions, false);
			workspace.Controls.Add(queuePanel, 0, 0);

			var inspector = PhotoLayout.Stack(1);
			inspector.Padding = new Padding(12, 0, 0, 0);
			inspector.TabIndex = 2;
			var adjustmentsHeading = PhotoLayout.Heading("Apply to");
			adjustmentsHeading.Font = new Font(Font, FontStyle.Bold);
			PhotoLayout.Add(inspector, adjustmentsHeading, false);
			var scope = PhotoLayout.Stack(2);
			scope.AccessibleName = "Apply adjustments to";
			scope.AutoSize = true;
			scope.BackColor = Theme.Border;
			scope.Padding = new Padding(1);
			batch.Margin = new Padding(0, 0, 1, 0);
			single.Margin = Padding.Empty;
			scope.Controls.Add(batch, 0, 0);
			scope.Controls.Add(single, 1, 0);
			PhotoLayout.Add(inspector, scope, false);
			// Colorize (index 5) sits above the scrolling area with a bold heading, so it stays
			// visible; the other five fields go into the scrolling panel below.
			AddAdjustment(inspector, PhotoEdits.ColorizeField, true);
			PhotoLayout.Add(inspector, downloadColor, false);
			var adjustments = PhotoLayout.Stack(1);
			adjustments.Dock = DockStyle.Top;
			adjustments.AutoSize = true;
			adjustments.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			adjustments.Padding = Padding.Empty;
			PhotoLayout.Add(adjustments, PhotoLayout.Row(PhotoLayout.Heading("Filter"), resetFilter), false);
			filter.Dock = DockStyle.Top;
			PhotoLayout.Add(adjustments, filter, false);
			filterStatus.Margin = new Padding(3, 2, 0, 5);
			PhotoLayout.Add(adjustments, filterStatus, false);
			sampleFilm.Margin = new Padding(3, 0, 0, 5);
			PhotoLayout.Add(adjustments, sampleFilm, false);
			PhotoLayout.Add(adjustments, automaticFilm, false);
			// The filter status is one wrapped text label; keep it within the
			// scrollable panel's width so long film source messages wrap.
			adjustments.SizeChanged += delegate
			{
				// A height of 0 leaves the label's height unlimited so it can wrap; Math.Max keeps
				// the width positive when the panel is collapsed to nothing.
				filterStatus.MaximumSize = new Size(Math.Max(1, adjustments.ClientSize.Width
					- adjustments.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth
					- filterStatus.Margin.Horizontal), 0);
			};
			editStatus.AutoSize = false;
			editStatus.Dock = DockStyle.Fill;
			editStatus.Height = 23;
			editStatus.AutoEllipsis = true;
			PhotoLayout.Add(adjustments, editStatus, false);
			PhotoLayout.Add(adjustments, AdjustmentActions(autoAdjust, reset), false);
			PhotoLayout.Add(adjustments, AdjustmentActions(applySuggestion, discardSuggestion), false);
			// Fields 0 to 4 in order: exposure, contrast, highlights, saturation, sharpening.
			for (var parameter = 0; parameter < PhotoEdits.ColorizeField; parameter++) AddAdjustment(adjustments, parameter);
			// The adjustments stack is top-docked and auto-sized inside an AutoScroll panel, so
			// the panel scrolls once the stack grows taller than the inspector.
			var adjustmentsScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
			adjustmentsScroll.Controls.Add(adjustments);
			PhotoLayout.Add(inspector, adjustmentsScroll, true);
			workspace.Controls.Add(inspector, 2, 0);

			var viewer = PhotoLayout.Stack(1);
			viewer.Padding = Padding.Empty;
			viewControls = Toolbar(PhotoLayout.Heading("Zoom"), zoom, original, compare, aiTools);
			PhotoLayout.Add(viewer, viewControls, false);
			aiControls = Toolbar(aiEffect, aiStrength, previewAi);
			PhotoLayout.Add(viewer, aiControls, false);
			aiDownload.MaximumSize = aiHint.MaximumSize = new Size(310, 0);
			PhotoLayout.Add(viewer, aiDownload, false);
			PhotoLayout.Add(viewer, aiHint, false);
			PhotoLayout.Add(viewer, Toolbar(back), false);
			var comparison = PhotoLayout.Stack(2);
			comparison.Padding = Padding.Empty;
			comparison.AutoSize = true;
			foreach (var label in new[] { beforeCaption, afterCaption })
			{
				label.AutoSize = false;
				label.Dock = DockStyle.Fill;
				label.Height = 21;
				label.AutoEllipsis = true;
			}
			comparison.Controls.Add(beforeCaption, 0, 0);
			comparison.Controls.Add(afterCaption, 1, 0);
			PhotoLayout.Add(viewer, comparison, false);
			PhotoLayout.Add(viewer, preview, true);
			workspace.Controls.Add(viewer, 1, 0);
			queuePanel.TabIndex = 0;
			viewer.TabIndex = 1;

			// Rows are a 50% spacer, three auto-sized rows for the heading, instructions and add
			// button, then another 50% spacer, which centers the content vertically.
			empty = PhotoLayout.Stack(1);
			empty.BackColor = Color.White;
			empty.Controls.Add(new Label
			{
				Text = "Drop photos here", AutoSize = true, Anchor = AnchorStyles.None,
				Font = new Font(Font.FontFamily, 21, FontStyle.Bold), ForeColor = Theme.Ink
			}, 0, 1);
			var instructions = Theme.Label("JPEG, PNG, WebP, TIFF, BMP and HEIC. Export creates new copies.");
			instructions.Anchor = AnchorStyles.None;
			empty.Controls.Add(instructions, 0, 2);
			emptyAdd.Anchor = AnchorStyles.None;
			if (host == null) empty.Controls.Add(emptyAdd, 0, 3);
			empty.RowCount = 5;
			empty.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
			for (var row = 0; row < 3; row++) empty.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			empty.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
			// Both the workspace and the empty panel fill the same editor panel; ApplyControlState
			// shows exactly one of them depending on whether any photos are queued.
			var editor = new Panel { Dock = DockStyle.Fill };
			editor.Controls.Add(workspace);
			editor.Controls.Add(empty);
			PhotoLayout.Add(layout, editor, true);
			status.Name = "PhotoStatus";
			status.AutoSize = false;
			status.Dock = DockStyle.Fill;
			status.Height = 23;
			status.AutoEllipsis = true;
			status.Visible = false;
			// Embedded, the status line stays hidden while busy. Every text change raises
			// ProgressChanged so listeners can read OperationStatus.
			status.TextChanged += (s, e) =>
			{
				status.Visible = status.Text.Length > 0 && (host == null || !Busy);
				var changed = ProgressChanged;
				if (changed != null) changed(this, EventArgs.Empty);
			};
			PhotoLayout.Add(layout, status, false);
			if (host == null)
			{
				PhotoLayout.Add(layout, progress, false);
				PhotoLayout.Add(layout, Toolbar(export, slideshow, stop, close), false);
			}
			else
			{
				var commands = Toolbar(export, slideshow);
				commands.FlowDirection = FlowDirection.RightToLeft;
				PhotoLayout.Add(layout, commands, false);
			}
			Controls.Add(layout);

			// Both events reload the edits for the new current photo; the updating guard keeps
			// RefreshQueue's row rebuild from reloading once per row.
			queue.SelectionChanged += (s, e) => { if (!updating) LoadEdits(); };
			queue.CurrentCellChanged += (s, e) => { if (!updating) LoadEdits(); };
			// Clicking a row or using navigation or selection keys turns the automatic first-row
			// selection into a real one, so the title count and export targets include it.
			queue.CellMouseDown += (s, e) => { if (e.RowIndex >= 0) { implicitSelection = false; UpdateQueueTitle(); } };
			queue.KeyDown += (s, e) =>
			{
				if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Home
					|| e.KeyCode == Keys.End || e.KeyCode == Keys.Prior || e.KeyCode == Keys.Next
					|| e.KeyCode == Keys.Space || (e.Control && e.KeyCode == Keys.A))
				{
					implicitSelection = false;
					UpdateQueueTitle();
				}
			};
			// Only This photo is wired: the two segments share a parent and toggle together, so
			// this single event covers both scope changes.
			single.CheckedChanged += (s, e) => LoadEdits();
			filter.SelectedIndexChanged += (s, e) => SelectFilter();
			filter.SelectionChangeCommitted += (s, e) => SelectFilter();
			// Drops the photo's filter override through ChangeFilters, so any suggestion computed
			// under the old effective filter is discarded too.
			resetFilter.LinkClicked += delegate
			{
				var photo = Current;
				if (operation != null || !single.Checked || photo == null) return;
				ChangeFilters(delegate { photo.HasFilterOverride = false; });
				LoadEdits();
			};
			// On OK, a color film filter with the sampled border becomes the filter of the current
			// scope.
			sampleFilm.Click += delegate
			{
				using (var sample = new PhotoFilmSampleWindow(photos, Current))
					if (sample.ShowDialog(DialogOwner) == DialogResult.OK)
						SetFilter(new PhotoFilter(PhotoFilterKind.ColorFilm, sample.Sample));
			};
			automaticFilm.LinkClicked += delegate
			{
				// A color film filter without a sample means the automatic estimate; this link is
				// visible only while a sample is set.
				SetFilter(new PhotoFilter(PhotoFilterKind.ColorFilm));
			};
			zoom.SelectedIndexChanged += (s, e) => UpdateView();
			original.CheckedChanged += (s, e) => UpdateView();
			compare.CheckedChanged += (s, e) => UpdateView();
			aiTools.CheckedChanged += (s, e) => UpdateView();
			aiEffect.SelectedIndexChanged += (s, e) => UpdateView();
			// SchedulePreview resets aiResultScale to 0, which leaves the AI result view and
			// renders the standard preview again.
			back.Click += (s, e) => SchedulePreview();
			for (var index = 0; index < values.Length; index++)
			{
				var field = index;
				values[index].ValueChanged += (s, e) => ChangeEdit(field);
				sliders[index].ValueChanged += (s, e) =>
				{
					// The slider stores hundredths for exposure, so a slider value of 150 becomes
					// 1.50 EV; setting the number field then runs ChangeEdit.
					if (updating) return;
					// NumericUpDown remains the authoritative value so scope,
					// reset and preview scheduling all have one validation path
					// for either control.
					values[field].Value = sliders[field].Value * (field == 0 ? .01M : 1M);
				};
				fieldDefaults[index].LinkClicked += delegate
				{
					// Clearing the flag makes the photo follow the batch value for this field
					// again; the stored override value stays in Overrides. The focus moves to the
					// value first, as LoadEdits turns this link into plain text.
					if (operation != null || Current == null || !single.Checked) return;
					Current.HasOverride[field] = false;
					values[field].Focus();
					LoadEdits();
				};
			}
			reset.Click += (s, e) => ResetAdjustments();
			autoAdjust.Click += async delegate { await SuggestAdjustments(); };
			applySuggestion.Click += delegate { FinishSuggestions(true); };
			discardSuggestion.Click += delegate { FinishSuggestions(false); };
			// One handler serves both add buttons; the import itself runs inside Run, so it is
			// skipped while another operation is active.
			EventHandler addPhotos = async delegate
			{
				using (var picker = new OpenFileDialog())
				{
					picker.Multiselect = true;
					picker.Title = "Add photos or media";
					picker.Filter = "Media and photo files|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.m4v;*.mpg;*.mpeg;*.ts;*.mts;*.m2ts;*.3gp;*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.aif;*.amr;*.gif;*.jpg;*.jpeg;*.jpe;*.png;*.webp;*.tif;*.tiff;*.bmp;*.heic;*.heif;*.hif|Photo files|*.jpg;*.jpeg;*.jpe;*.png;*.webp;*.tif;*.tiff;*.bmp;*.heic;*.heif;*.hif|All files|*.*";
					if (picker.ShowDialog(this) == DialogResult.OK) await ImportFiles(picker.FileNames);
				}
			};
			add.Click += addPhotos;
			emptyAdd.Click += addPhotos;
			// Drops are accepted on the form, the grid, the preview, the empty panel and each
			// control inside it; embedded, the host registers them instead.
			foreach (Control target in new Control[] { this, queue, preview, empty }.Concat(empty.Controls.Cast<Control>()))
			{
				if (host != null) host.EnableFileDrop(target);
				else
				{
					target.AllowDrop = true;
					target.DragEnter += (s, e) =>
					{ if (operation == null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
					target.DragDrop += async (s, e) =>
					{ if (operation == null && e.Data.GetDataPresent(DataFormats.FileDrop)) await ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop)); };
				}
			}
			// Removing a photo also clears it from the retry set, the suggestions and the
			// thumbnail cache, disposing its bitmap, and then QueueChanged tells the caller that
			// the shared list changed.
			remove.Click += (s, e) =>
			{
				var targets = Selected();
				foreach (var photo in targets)
				{
					photos.Remove(photo);
					history.Pending.Remove(photo);
					suggestions.Remove(photo);
					Bitmap thumbnail;
					if (thumbnails.TryGetValue(photo, out thumbnail)) { thumbnails.Remove(photo); thumbnail.Dispose(); }
				}
				RefreshQueue();
				var changed = QueueChanged;
				if (changed != null) changed(this, EventArgs.Empty);
				status.Text = "Removed " + PhotoLayout.CountPhotos(targets.Count) + " from the queue.";
			};
			stop.Click += delegate
			{
				// With no operation, Stop cancels a pending or running standard preview instead,
				// for example a slow colorize render.
				if (operation != null) StopOperation();
				else { CancelPreview(); previewLoading = false; status.Text = "Preview stopped."; UpdateView(); }
			};
			close.Click += (s, e) => Close();
			previewTimer.Tick += async delegate
			{
				// The timer is one-shot per schedule: it stops itself before rendering, so only a
				// later SchedulePreview starts it again.
				previewTimer.Stop();
				await StandardPreview();
			};
			previewAi.Click += async delegate { await AiPreview(); };
			downloadColor.Click += async delegate
			{
				// After the models are prepared the preview is scheduled again, so Colorize can
				// show in it.
				if (!PhotoLayout.ConfirmColor(DialogOwner, true)) return;
				await Run("Preparing color models…", (report, token) =>
					PhotoDependencies.PrepareColor(report, token, true));
				if (!IsDisposed) SchedulePreview();
			};
			// The sender and event arguments select the async void (object, EventArgs) overload of
			// Export, not the Task overload that takes targets.
			export.Click += delegate(object sender, EventArgs e)
			{ Export(sender, e); };
			retryRead.Click += async delegate { await RetryImports(); };
			retryExport.Click += delegate(object sender, EventArgs e)
			{ Retry(sender, e); };
			openFile.Click += delegate { if (Current != null) PhotoLayout.OpenResult(Current.Output, false, status); };
			showFolder.Click += delegate { if (Current != null) PhotoLayout.OpenResult(Current.Output, true, status); };
			slideshow.Click += delegate(object sender, EventArgs e)
			{ Slideshow(sender, e); };
			Shown += delegate(object sender, EventArgs e)
			{
				if (host == null) PhotoLayout.LimitToScreen(this);
				// The first queue build happens on Shown, so the grid has a handle before rows and
				// the current cell are set.
				RefreshQueue();
				if (host == null && photos.Count == 0) ActiveControl = emptyAdd;
			};
			FormClosing += delegate(object sender, FormClosingEventArgs e)
			{
				CancelPreview();
				// Closing during an operation is cancelled and remembered; Run's finally calls
				// Close again once the work has stopped.
				if (operation != null) { closePending = true; operation.Cancel(); e.Cancel = true; }
			};
			// Sets the first visible and enabled state, including empty versus workspace, before
			// the form is shown.
			ApplyControlState();
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Embedded only: Ctrl+O and F1 go to the host, and returning true keeps the key from
			// reaching other controls.
			if (host != null && keyData == (Keys.O | Keys.Control))
			{
				host.RequestFilePicker();
				return true;
			}
			if (host != null && keyData == Keys.F1)
			{
				host.ShowWorkspaceHelp();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void Dispose(bool disposing)
		{
			// Stops any preview render and disposes the timer and every cached thumbnail once; the
			// IsDisposed check skips a repeated dispose.
			if (disposing && !IsDisposed)
			{
				CancelPreview();
				previewTimer.Dispose();
				foreach (var thumbnail in thumbnails.Values) thumbnail.Dispose();
				thumbnails.Clear();
			}
			base.Dispose(disposing);
		}

		internal void SetExternalBusy(bool value)
		{
			// The host reports outside work; while it is set the workspace is disabled and Run
			// refuses to start.
			if (externalBusy == value) return;
			externalBusy = value;
			ApplyControlState();
		}

		internal void StopOperation()
		{
			// Only requests cancellation; operation is cleared by Run's finally once the work
			// notices the token.
			if (operation == null) return;
			operation.Cancel();
			status.Text = "Stopping…";
		}

		static void SetButtonHeight(Control button)
		{
			// Minimum and maximum heights both pin the height; a maximum width of 0 leaves the
			// width unlimited.
			button.MinimumSize = new Size(button.MinimumSize.Width, ButtonHeight);
			button.MaximumSize = new Size(0, ButtonHeight);
			button.Height = ButtonHeight;
		}

		// Fields keep their native height; a button-height host centers them
		// vertically so they line up with the buttons beside them.
		static Panel CenterField(Control field)
		{
			var host = new Panel { Size = new Size(field.Width, ButtonHeight), Margin = Padding.Empty, TabStop = false };
			host.Layout += delegate
			{
				// The field stretches to the host's width and is centered vertically: a 23-pixel
				// combo in a 36-pixel host gets Top = 6.
				field.Width = host.ClientSize.Width;
				field.Top = (host.ClientSize.Height - field.Height) / 2;
			};
			host.Controls.Add(field);
			return host;
		}

		static FlowLayoutPanel Toolbar(params Control[] controls)
		{
			for (var index = 0; index < controls.Length; index++)
			{
				// WinForms runs native ComboBox snapping before parent layout. Its
				// theme-dependent 23-pixel height within 36-pixel controls therefore
				// cannot be made reliable by a ComboBox subclass; wrap fields before
				// anchoring them so only the fixed-height host snaps.
				if (controls[index] is ComboBox) controls[index] = CenterField(controls[index]);
				controls[index].Anchor = AnchorStyles.None;
				controls[index].Margin = new Padding(0, 0, 6, 6);
			}
			return PhotoLayout.Row(controls);
		}

		static TableLayoutPanel AdjustmentActions(Button left, Button right)
		{
			// Two equal columns with docked buttons, so the pair always splits the inspector width
			// evenly.
			var layout = PhotoLayout.Stack(2);
			layout.Padding = Padding.Empty;
			layout.AutoSize = true;
			left.Margin = new Padding(0, 0, 3, 6);
			right.Margin = new Padding(3, 0, 0, 6);
			foreach (var button in new[] { left, right })
			{
				button.AutoSize = false;
				button.Dock = DockStyle.Fill;
			}
			layout.Controls.Add(left, 0, 0);
			layout.Controls.Add(right, 1, 0);
			return layout;
		}

		void BuildQueue()
		{
			// Column order is relied on elsewhere: 0 thumbnail, 1 filename and dimensions, painted
			// by PaintFilename, 2 status.
			queue.RowTemplate.Height = 54;
			queue.EnableHeadersVisualStyles = false;
			queue.GridColor = Theme.Border;
			queue.ColumnHeadersDefaultCellStyle.BackColor = Theme.Canvas;
			queue.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ink;
			queue.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.Canvas;
			queue.DefaultCellStyle.ForeColor = Theme.Ink;
			queue.DefaultCellStyle.SelectionBackColor = SelectedFill;
			queue.DefaultCellStyle.SelectionForeColor = Theme.Ink;
			queue.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
			queue.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			queue.ColumnHeadersHeight = 28;
			queue.Columns.Add(new DataGridViewImageColumn { HeaderText = "", Width = 42, ImageLayout = DataGridViewImageCellLayout.Zoom, DefaultCellStyle = new DataGridViewCellStyle { NullValue = null } });
			queue.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Photo", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 72, SortMode = DataGridViewColumnSortMode.NotSortable });
			queue.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 28, MinimumWidth = 61, SortMode = DataGridViewColumnSortMode.NotSortable });
			queue.CellPainting += PaintFilename;
		}

		void PaintFilename(object sender, DataGridViewCellPaintingEventArgs e)
		{
			// Only data cells in the filename column are custom drawn; headers and other columns
			// keep default painting.
			if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
			var photo = queue.Rows[e.RowIndex].Tag as Photo;
			if (photo == null) return;

			// Paints background, borders and selection but not the stored text, which is then
			// drawn as two lines. With a 15-pixel font in a 54-pixel row, the first line starts
			// (54 - 30) / 2 = 12 pixels down, and padding is 4 px at 96 DPI or 6 at 144.
			e.Paint(e.ClipBounds, e.PaintParts
				& ~DataGridViewPaintParts.ContentForeground);
			var lineHeight = e.CellStyle.Font.Height;
			var padding = 4 * DeviceDpi / 96;
			var text = new Rectangle(
				e.CellBounds.Left + padding,
				e.CellBounds.Top + (e.CellBounds.Height - lineHeight * 2) / 2,
				Math.Max(0, e.CellBounds.Width - padding * 2),
				lineHeight);
			var selected = (e.State & DataGridViewElementStates.Selected) != 0;

			const TextFormatFlags flags = TextFormatFlags.EndEllipsis
				| TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
				| TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
			TextRenderer.DrawText(e.Graphics, Path.GetFileName(photo.Path), e.CellStyle.Font, text,
				selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor, flags);
			text.Y += lineHeight;
			TextRenderer.DrawText(e.Graphics, PhotoLayout.Dimensions(photo.Dimensions),
				e.CellStyle.Font, text, Theme.Muted, flags);
			e.Handled = true;
		}
		/// <summary>
		/// The grid's current row counts only while it is selected; otherwise the first selected
		/// row in grid order, or null when nothing is selected.
		/// </summary>
		Photo Current { get { var row = queue.CurrentRow; return row == null || !row.Selected ? Selected().FirstOrDefault() : row.Tag as Photo; } }
		/// <summary>
		/// Ordered by row index, so callers get photos in queue order no matter in which order they
		/// were selected.
		/// </summary>
		List<Photo> Selected()
		{
			return queue.SelectedRows.Cast<DataGridViewRow>()
				.OrderBy(r => r.Index).Select(r => (Photo)r.Tag)
				.Where(p => p != null).ToList();
		}
		internal void RefreshQueue()
		{
			// Selection and current photo are saved by Photo identity before the rows are rebuilt,
			// then restored onto the new rows.
			var selected = new HashSet<Photo>(Selected());
			var current = Current;
			// updating stays set for the whole rebuild, so grid events raised by Clear, Add and
			// selection changes do not reload edits; one LoadEdits follows at the end.
			updating = true;
			queue.Rows.Clear();
			foreach (var photo in photos)
			{
				Bitmap thumbnail;
				if (!thumbnails.TryGetValue(photo, out thumbnail) && photo.Thumbnail != null)
				{
					// The bitmap is copied from the decoded image, so the stream and the temporary
					// image can be disposed right away.
					using (var stream = new MemoryStream(photo.Thumbnail))
						using (var loaded = Image.FromStream(stream))
							thumbnail = new Bitmap(loaded);
					thumbnails.Add(photo, thumbnail);
				}
				var row = queue.Rows[queue.Rows.Add(thumbnail, "", "")];
				row.Tag = photo;
				RefreshRow(row, photo);
				if (photo == current) queue.CurrentCell = row.Cells[1];
			}
			// Setting CurrentCell above also selects rows, so the selection is cleared and then
			// rebuilt from the saved set.
			queue.ClearSelection();
			foreach (DataGridViewRow row in queue.Rows) row.Selected = selected.Contains((Photo)row.Tag);
			if (queue.SelectedRows.Count == 0)
			{
				// A cleared grid is not a durable user command. Preservation of
				// This photo scope across Batch and AI modes and new imports
				// requires a virtual selected state here, not just a visual cue.
				implicitSelection = true;
				// With an empty queue nothing is selected, and Current stays null.
				if (queue.Rows.Count > 0) { queue.CurrentCell = queue.Rows[0].Cells[1]; queue.Rows[0].Selected = true; }
			}
			updating = false;
			LoadEdits();
		}
		static void RefreshRow(DataGridViewRow row, Photo photo)
		{
			// Keep the filename and the refreshed dimensions together.
			row.Cells[1].Value = Path.GetFileName(photo.Path) + "\n" + PhotoLayout.Dimensions(photo.Dimensions);
			row.Cells[1].ToolTipText = photo.Path;
			// A status starting with "Failed" shows just "Failed" in the cell with the full
			// message in the tooltip; with no status the cell shows Ready or, after a read error,
			// Read error.
			row.Cells[2].Value = photo.Status != null && photo.Status.StartsWith("Failed", StringComparison.Ordinal)
				? "Failed" : photo.Status ?? (photo.ImportError == null ? "Ready" : "Read error");
			row.Cells[2].ToolTipText = photo.ImportError ?? (photo.Output ?? photo.Status);
			if (photo.Status == InvertedExportStatus)
				row.Cells[2].ToolTipText = Photos.FilmEstimateWarning + "\n" + photo.Output;
		}
		// Redraw just that photo's row, and its detail line when it is the
		// selected photo.
		void RefreshPhoto(Photo photo)
		{
			// Only the first row tagged with the photo is updated, then the loop stops.
			foreach (DataGridViewRow row in queue.Rows)
				if (row.Tag == photo) { RefreshRow(row, photo); break; }
			if (Current == photo) ShowPhotoDetail(photo);
		}

		// One authoritative line for the selected photo: the read error wins
		// over the output path, failed export stays visible until explained.
		void ShowPhotoDetail(Photo photo)
		{
			// Precedence: import error, then a failed status, then the output path, else empty,
			// which hides the line.
			photoDetail.Text = photo == null ? ""
				: photo.ImportError ?? (photo.Status != null && photo.Status.StartsWith("Failed", StringComparison.Ordinal)
					? photo.Status : photo.Output ?? "");
			if (photo != null && photo.Status == InvertedExportStatus)
				photoDetail.Text = Photos.FilmEstimateWarning + "\n" + photoDetail.Text;
			photoDetail.Visible = photoDetail.Text.Length > 0;
			// Open file and Show in folder are shown only once the photo has an output.
			resultActions.Visible = photo != null && photo.Output != null;
		}
		PhotoEdits ActiveSuggestion(Photo photo)
		{
			PhotoEdits value;
			// Suggestions are shown only in This photo scope; in Batch the fields show the
			// defaults even for photos that have proposals.
			return single.Checked && photo != null && suggestions.TryGetValue(photo, out value) ? value : null;
		}

		PhotoEdits PreviewEdits(Photo photo)
		{
			// Without a suggestion this is the photo's resolved edits; with one, a copy of it is
			// used, so setting Filter and Colorize here never changes the stored proposal.
			var suggestion = ActiveSuggestion(photo);
			if (suggestion == null) return photo.Effective(defaults);
			var edits = suggestion.Copy();
			edits.Filter = photo.EffectiveFilter(defaults);
			// Suggestions describe an automatic tonal correction. Colorize is
			// taste plus film-model availability, so a This photo preview keeps
			// the current value instead of turning it on or off with color data.
			edits.Colorize = photo.Effective(defaults).Colorize;
			return edits;
		}

		// The control line is the filter edited by the current scope. Batch primes
		// newly selected photos; This photo may edit below that line and export it.
		PhotoFilter ScopeFilter(Photo photo)
		{
			return !single.Checked || photo == null ? defaults.Filter : photo.EffectiveFilter(defaults);
		}

		void SelectFilter()
		{
			// Ignores programmatic index changes and the empty selection; both the change and the
			// commit events land here.
			if (updating || filter.SelectedIndex < 0) return;
			// The combo index is cast straight to PhotoFilterKind, so PhotoFilter.Names must list
			// the kinds in enum order.
			var selected = (PhotoFilterKind)filter.SelectedIndex;
			var inherited = ScopeFilter(Current);
			// Preserve a film-base sample across normal switching: selecting the
			// film kind already resolved into this scope is not a request to erase it.
			SetFilter(inherited.Kind == selected ? inherited
				: new PhotoFilter(selected));
		}

		void SetFilter(PhotoFilter value)
		{
			var photo = Current;
			// Nothing changes during an operation, or in This photo scope without a readable
			// current photo.
			if (operation != null || (single.Checked && (photo == null || photo.ImportError != null))) return;
			// An equal value is still stored when in This photo scope without an override; it then
			// becomes the photo's own filter and stops following the batch.
			if (value.Equals(ScopeFilter(photo))
				&& !(single.Checked && !photo.HasFilterOverride)) return;
			ChangeFilters(delegate
			{
				if (single.Checked) { photo.Overrides.Filter = value; photo.HasFilterOverride = true; }
				else defaults.Filter = value;
			});
			LoadEdits();
		}

		// Filters are selected with one photo, so invalidate and report stale work
		// only when that displayed analysis could really have changed.
		void ChangeFilters(Action change)
		{
			// Snapshots the effective filter of every photo with a suggestion, applies the change,
			// then drops only the suggestions whose filter actually changed. For example, with
			// three suggestions and a batch change that reaches two photos without overrides, one
			// suggestion remains and the status line is cleared.
			var before = suggestions.Keys.ToDictionary(photo => photo, photo => photo.EffectiveFilter(defaults));
			change();
			// Retained batch filters preserve suggestions for other photos.
			foreach (var item in before)
				if (!item.Value.Equals(item.Key.EffectiveFilter(defaults))) suggestions.Remove(item.Key);
			if (before.Count != suggestions.Count) status.Text = "";
		}
		void LoadEdits()
		{
			if (updating) return;
			var photo = Current;
			// Batch scope or no current photo shows the defaults; This photo shows the resolved
			// values, or the active suggestion.
			var edits = !single.Checked || photo == null ? defaults : PreviewEdits(photo);
			updating = true;
			// updating keeps these writes from reaching ChangeEdit, which would otherwise mark
			// every field as overridden.
			for (var index = 0; index < values.Length; index++) values[index].Value = edits[index];
			updating = false;
			ApplyControlState();
			SchedulePreview();
		}
		void ChangeEdit(int index)
		{
			// Ignored while loading or during an operation, and in This photo scope without a
			// readable photo.
			if (updating || operation != null) return;
			var photo = Current;
			if (single.Checked && (photo == null || photo.ImportError != null)) return;
			// Edits to fields 0 to 4 go into the active suggestion; Colorize always goes to the
			// photo's overrides or the defaults.
			var suggestion = index == PhotoEdits.ColorizeField ? null : ActiveSuggestion(photo);
			var target = suggestion ?? (single.Checked ? photo.Overrides : defaults);
			// Only a manual per-photo edit sets the override flag; editing a suggestion leaves
			// flags unchanged until Apply.
			if (single.Checked && suggestion == null) photo.HasOverride[index] = true;
			target[index] = values[index].Value;
			ApplyControlState();
			SchedulePreview();
		}
		void ResetAdjustments()
		{
			// This photo drops the suggestion and clears every override flag, so all fields and
			// the filter follow the batch again; the override values themselves stay stored. Batch
			// zeros all six values and resets the filter.
			if (single.Checked)
			{
				var photo = Current;
				suggestions.Remove(photo);
				Array.Clear(photo.HasOverride, 0, photo.HasOverride.Length);
				photo.HasFilterOverride = false;
			}
			else
			{
				for (var index = 0; index < values.Length; index++) defaults[index] = 0;
				ChangeFilters(delegate { defaults.Filter = new PhotoFilter(); });
			}
			status.Text = "";
			LoadEdits();
		}

		async Task SuggestAdjustments()
		{
			// In This photo scope only the current photo is analyzed; photos with a read error or
			// without a thumbnail are skipped.
			var targets = single.Checked ? new[] { Current } : photos.ToArray();
			targets = targets.Where(photo => photo != null && photo.ImportError == null && photo.Thumbnail != null).ToArray();

			var reviewCurrent = false;
			// Results are collected locally and merged only after every target has been analyzed,
			// so a Stop keeps no suggestions from this run.
			await Run("Analyzing photos…", async delegate(Action<string> report, CancellationToken token)
			{
				var results = new Dictionary<Photo, PhotoEdits>();
				for (var index = 0; index < targets.Length; index++)
				{
					var photo = targets[index];
					token.ThrowIfCancellationRequested();
					status.Text = "Analyzing " + (index + 1) + " of " + targets.Length + " · " + Path.GetFileName(photo.Path);
					var edits = photo.Effective(defaults);
					// Analysis is CPU bound; keep it off the WinForms UI thread.
					var analyzed = await Task.Run(() => PhotoAutoAdjust.Suggest(photo, edits, token), token);
					if (analyzed != null) results.Add(photo, analyzed);
					// With three targets progress goes 33, 66, 100.
					progress.Value = (index + 1) * 100 / targets.Length;
				}
				token.ThrowIfCancellationRequested();
				foreach (var item in results) suggestions[item.Key] = item.Value;
				reviewCurrent = Current != null && results.ContainsKey(Current);
				status.Text = results.Count == 0 ? "No visible pixels to analyze."
					: results.Count == 1 ? "Review the suggestion and choose Apply to keep it."
					: results.Count + " suggestions ready · Apply all in Batch";
			});
			if (IsDisposed) return;
			// Switching to This photo raises CheckedChanged, which already calls LoadEdits;
			// otherwise the fields are reloaded directly.
			if (reviewCurrent && !single.Checked) single.Checked = true;
			else LoadEdits();
		}

		// Apply copies only values changed by the proposal, then switches to a normal
		// manual preview. Discard leaves exactly the same edits as before the analysis.
		void FinishSuggestions(bool apply)
		{
			// This photo finishes only the current photo's suggestion; Batch finishes every
			// pending one.
			var affected = single.Checked ? new[] { Current } : suggestions.Keys.ToArray();
			foreach (var photo in affected)
			{
				PhotoEdits proposal;
				if (photo == null || !suggestions.TryGetValue(photo, out proposal)) continue;
				if (apply)
				{
					var current = photo.Effective(defaults);
					// The film filter is owned by Filter, not Edits. Suggestions use
					// Edits.Filter only as an analysis context and must never promote
					// that resolved value into this photo's manual override; the
					// applied exposure/color sliders must keep deferring to batch.
					for (var index = 0; index < PhotoEdits.ColorizeField; index++)
						if (current[index] != proposal[index])
						{
							// Only values that differ from the current result become overrides.
							// With exposure 0.5 and a proposed 0.8, exposure gets an override of
							// 0.8, while an equal contrast stays on the batch value.
							photo.Overrides[index] = proposal[index];
							photo.HasOverride[index] = true;
						}
				}
				suggestions.Remove(photo);
			}
			status.Text = "";
			LoadEdits();
		}
		void ApplyControlState()
		{
			// Recomputes every visible and enabled state from operation, externalBusy, the scope,
			// the current photo and the suggestions; it runs after any change to these.
			var photo = Current;
			var idle = operation == null && !externalBusy;
			// Batch counts as readable even without a photo; This photo needs a current photo
			// without a read error.
			var readable = !single.Checked || (photo != null && photo.ImportError == null);
			var hasPhotos = photos.Count > 0;
			empty.Visible = !hasPhotos;
			workspace.Visible = hasPhotos;
			add.Visible = export.Visible = slideshow.Visible = hasPhotos;
			emptyAdd.Enabled = idle;
			progress.Visible = stop.Visible = Busy;
			if (host != null) status.Visible = status.Text.Length > 0 && !Busy;
			workspace.Enabled = !externalBusy;
			UpdateQueueTitle();
			ShowPhotoDetail(photo);
			queue.Enabled = batch.Enabled = single.Enabled = add.Enabled = close.Enabled = idle;
			remove.Enabled = idle && photo != null;
			export.Enabled = idle && hasPhotos;
			slideshow.Enabled = idle && photos.Any(p => p.ImportError == null);
			retryRead.Visible = photos.Any(p => p.ImportError != null);
			retryExport.Visible = history.Pending.Count > 0 && idle;
			queueActions.Enabled = resultActions.Enabled = idle;
			stop.Enabled = !idle;
			var suggestion = ActiveSuggestion(photo);
			// In Batch, analysis reuses slideshow.Enabled, which is idle with at least one
			// readable photo. In This photo, readable already ensures photo is non-null before
			// Thumbnail is read.
			var canAnalyze = single.Checked ? readable && photo.Thumbnail != null : slideshow.Enabled;
			autoAdjust.Enabled = idle && canAnalyze;
			reset.AccessibleName = single.Checked ? "Reset this photo to batch values" : "Reset batch adjustments";
			reset.Enabled = idle && (single.Checked ? readable && (suggestion != null || photo.HasFilterOverride
				|| photo.HasOverride.Any(value => value)) : !defaults.IsNeutral);
			// A suggestion is a proposal, so its response must never read as the
			// manual-edit Reset above. One-photo and all-batch applications share
			// the exact same affirmative and negative wording.
			applySuggestion.Text = single.Checked ? "Apply" : "Apply all";
			discardSuggestion.Text = single.Checked ? "Discard" : "Discard all";
			var proposed = single.Checked ? suggestion != null : suggestions.Count > 0;
			applySuggestion.Visible = discardSuggestion.Visible = proposed;
			applySuggestion.Enabled = discardSuggestion.Enabled = idle;
			editStatus.Text = !single.Checked ? proposed ? PhotoLayout.CountPhotos(suggestions.Count) + " with suggestions"
				: "Using batch values"
				: photo == null ? "Select a photo to edit."
					: (suggestion == null ? "Editing " : "Suggestion for ")
						+ Path.GetFileName(photo.Path);
			// updating is set while the filter index and slider values are written, so their
			// handlers do not write back; the caller's previous value is restored afterwards.
			var wasUpdating = updating;
			updating = true;
			UpdateFilterControls(photo, idle, readable);
			for (var index = 0; index < values.Length; index++)
			{
				sliders[index].Enabled = values[index].Enabled = idle && readable;
				// The slider mirrors the number field: 1.25 EV becomes 125.
				sliders[index].Value = (int)(values[index].Value * (index == 0 ? 100 : 1));
				var link = fieldDefaults[index];
				var overridden = photo != null && photo.HasOverride[index];
				// Colorize is the exception: it stays This photo's own taste even
				// in a suggestion, so its per-row reset link remains available.
				link.Visible = single.Checked && readable && (suggestion == null || index == PhotoEdits.ColorizeField);
				var text = overridden ? "Reset to batch" : "Batch value";
				if (link.Text != text)
				{
					link.Text = text;
					link.AccessibleName = (overridden ? "Reset to batch value" : "Uses batch value")
						+ " · " + values[index].AccessibleName;
					// A zero-length link area turns "Batch value" into plain text; only "Reset to
					// batch" can be clicked.
					link.LinkArea = new LinkArea(0, overridden ? text.Length : 0);
				}
				link.TabStop = overridden;
				link.Enabled = idle;
			}
			updating = wasUpdating;
			UpdateView();
		}

		void UpdateFilterControls(Photo photo, bool idle, bool editable)
		{
			// The combo shows the filter of the current scope, while the status lines below
			// explain when the photo's own filter differs.
			var current = ScopeFilter(photo);
			filter.SelectedIndex = (int)current.Kind;
			filter.Enabled = idle && editable;
			resetFilter.Visible = single.Checked && editable && photo.HasFilterOverride;
			resetFilter.Enabled = idle;
			// Film border sampling is offered only for color film, and is enabled only when some
			// photo is readable and the window is idle.
			sampleFilm.Visible = current.Kind == PhotoFilterKind.ColorFilm && editable;
			// Sampling needs a readable photo; the slideshow button already
			// tracks that while the window is idle.
			sampleFilm.Enabled = idle && slideshow.Enabled;
			automaticFilm.Visible = sampleFilm.Visible && current.Sample != null;
			automaticFilm.Enabled = idle;
			// The photo's own resolved filter, used for the per-photo and film base lines.
			var effective = photo == null ? current : photo.EffectiveFilter(defaults);
			var lines = new List<string>();
			if (!single.Checked && photo != null && photo.HasFilterOverride)
				lines.Add("Per-photo preview · " + PhotoFilter.Names[(int)effective.Kind]);
			if (photo != null && photo.ImportError == null && effective.Kind == PhotoFilterKind.ColorFilm)
				lines.Add(effective.Sample != null ? "Film base · Sampled"
					: effective.UsesInversionFallback(photo) ? Photos.FilmEstimateWarning
						: "Film base · Automatic estimate");
			// Filters are photo-specific. A photo override may intentionally
			// differ from the batch/default source currently shown in the control.
			if (current.Kind == PhotoFilterKind.ColorFilm && !current.Equals(effective))
				lines.Add(current.Sample != null ? "Batch film base · Sampled" : "Batch film base · Automatic estimate");
			filterStatus.Text = string.Join("\n", lines);
			filterStatus.Visible = lines.Count > 0;
		}

		// An implicit first-row selection is not counted as a user selection.
		void UpdateQueueTitle()
		{
			// A count of 0 leaves out the selected suffix, so an automatic first-row selection is
			// not reported.
			var selected = implicitSelection ? 0 : queue.SelectedRows.Count;
			queueTitle.Text = PhotoLayout.CountPhotos(photos.Count) + (selected > 0
				? " · " + selected + " selected" : "");
		}

		// Number fields and sliders are both valid ways to enter the same value.
		void AddAdjustment(TableLayoutPanel layout, int field, bool prominent = false)
		{
			// The number field's AccessibleName serves as its visible heading and prefixes the
			// slider and link names.
			var number = values[field];
			var label = number.AccessibleName;
			var heading = PhotoLayout.Heading(label);
			// A prominent adjustment gets a bold heading.
			if (prominent) heading.Font = new Font(Font, FontStyle.Bold);
			heading.Margin = new Padding(3, 4, 0, 0);
			PhotoLayout.Add(layout, heading, false);
			// The slider range comes from the field limits scaled by 100 for exposure, so -300 to
			// 300 with steps of 10 and 50, which are 0.1 and 0.5 EV; the other fields use steps of
			// 1 and 10.
			var scale = field == 0 ? 100 : 1;
			sliders[field] = new TrackBar
			{
				Dock = DockStyle.Fill, AutoSize = false, Height = 28, TickStyle = TickStyle.None,
				Margin = Padding.Empty, Minimum = (int)number.Minimum * scale,
				Maximum = (int)number.Maximum * scale,
				SmallChange = field == 0 ? 10 : 1, LargeChange = field == 0 ? 50 : 10,
				AccessibleName = label + " slider"
			};
			var row = PhotoLayout.Stack(2);
			row.Padding = Padding.Empty;
			row.AutoSize = true;
			row.ColumnStyles[0].Width = 100;
			row.ColumnStyles[1] = new ColumnStyle(SizeType.AutoSize);
			number.Width = 64;
			row.Controls.Add(sliders[field], 0, 0);
			row.Controls.Add(CenterField(number), 1, 0);
			PhotoLayout.Add(layout, row, false);
			// The link's text and link area are set later by ApplyControlState, depending on
			// whether the field is overridden.
			fieldDefaults[field] = new LinkLabel
			{
				AutoSize = true, ForeColor = Theme.Muted, LinkColor = Theme.Accent,
				Margin = new Padding(3, 3, 0, 2), UseMnemonic = false
			};
			PhotoLayout.Add(layout, fieldDefaults[field], false);
		}
		void UpdateView()
		{
			// Derives all preview-side controls and captions from the current photo,
			// aiResultScale, the toggles, the color model state and whether a render is loading.
			var photo = Current;
			var readable = photo != null && photo.ImportError == null;
			var needsColorHere = readable && PreviewEdits(photo).Colorize > 0;
			// Colorize above 0 without color models ready means the preview shows colorize off and
			// the caption asks for the model.
			var needsColor = needsColorHere && !PhotoDependencies.ColorReady;
			downloadColor.Text = PhotoDependencies.ColorReady ? "Update color models…" : "Download color model…";
			downloadColor.Visible = !PhotoDependencies.ColorModelsCurrent
				&& (readable || (!single.Checked && photos.Any(p => p.ImportError == null)));
			downloadColor.Enabled = operation == null;
			// Stop is also offered while a colorizing preview is loading, since that render can
			// take long.
			stop.Visible = stop.Enabled = operation != null || (needsColorHere && previewLoading);
			var aiResult = aiResultScale != 0;
			var comparing = aiResult || compare.Checked;
			preview.Mode = comparing ? PhotoPreviewMode.Compare
				: original.Checked ? PhotoPreviewMode.Original : PhotoPreviewMode.Edited;
			preview.ActualSize = !aiResult && zoom.SelectedIndex == 1;
			viewControls.Visible = !aiResult;
			viewControls.Enabled = readable;
			original.Enabled = !comparing;
			aiControls.Visible = readable && aiTools.Checked && !aiResult;
			aiControls.Enabled = operation == null;
			// aiStrength.Parent is its CenterField host; the strength choice is shown only for
			// Enhance, index 0.
			aiStrength.Parent.Visible = aiEffect.SelectedIndex == 0;
			if (readable && aiResult)
			{
				var size = AiPreviewSize(photo.Dimensions);
				// The hint appears only when the AI input was rendered smaller than the photo.
				aiHint.Visible = size != photo.Dimensions;
				aiHint.Text = "Preview rendered from " + PhotoLayout.Dimensions(size) + " px";
			}
			else aiHint.Visible = false;
			aiDownload.Visible = readable && aiTools.Checked && !aiResult && !PhotoDependencies.AiReady;
			// AI preview waits until a standard preview of this same photo has loaded without
			// failing.
			previewAi.Enabled = operation == null && readable && !needsColor && photo == previewPhoto
				&& !previewLoading && !previewFailed;
			back.Visible = aiResult;
			back.Enabled = operation == null;
			var suggestion = ActiveSuggestion(photo);
			var caption = needsColor ? "Color model required" : (suggestion == null ? "Edited" : "Suggested");
			// For an Enhance result (scale 1) the left pane holds the edited image, so it keeps
			// the edited caption rather than Original.
			beforeCaption.Text = !readable || previewFailed ? "Preview unavailable"
				: aiResultScale != 1 && (comparing || original.Checked) ? "Original" : caption;
			if (previewLoading && !comparing) beforeCaption.Text = "Updating preview…";
			afterCaption.Visible = comparing;
			afterCaption.Text = aiResultScale == 1 ? "Enhanced · " + aiResultStrength
				: aiResult ? "Upscaled " + aiResultScale + "×"
					: previewLoading ? "Updating preview…" : caption;
		}

		internal static Size AiPreviewSize(Size source)
		{
			// Bounds the AI input to a 1024 by 1024 box through Photos.Fit; UpdateView and
			// AiPreview use the same result, so the hint matches the size actually rendered.
			return Photos.Fit(source, new Size(1024, 1024), false);
		}

		void CancelPreview()
		{
			// Stops a pending tick and cancels any render in flight. Clearing the field marks that
			// render as superseded; its own finally disposes its source.
			previewTimer.Stop();
			if (previewCancellation != null) { previewCancellation.Cancel(); previewCancellation = null; }
		}

		void SchedulePreview()
		{
			// Every edit, scope or selection change ends here: cancel older work, reset the AI
			// result state, then restart the debounce.
			CancelPreview();
			// 1:1 is an opt-in loupe. Switching photos, enabling the AI pane or
			// reopening an unpreviewed item always starts from the normal fit.
			var photo = Current;
			// The shown images are kept while the same photo is re-rendered, so the view does not
			// blank on every slider move; they are cleared for AI results, another photo or an
			// unreadable one.
			if (aiResultScale != 0 || photo != previewPhoto || photo == null || photo.ImportError != null)
			{
				preview.SetImages(null, null, true);
				previewPhoto = null;
			}
			aiResultScale = 0;
			previewFailed = false;
			// The standard preview is debounced so adjusting tone stays responsive.
			previewLoading = operation == null && photo != null && photo.ImportError == null;
			if (previewLoading) previewTimer.Start();
			UpdateView();
		}

		// Render the photo actually selected, including its overrides, through the
		// exact export code path. This uses a temporary PNG instead of a second
		// image-processing implementation to avoid preview/export drift.
		async Task StandardPreview()
		{
			// The photo and edits are read when the timer fires, so the latest debounced values
			// are rendered.
			var photo = Current;
			if (photo == null || photo.ImportError != null) return;
			var edits = PreviewEdits(photo);
			// Without the color models the preview renders with colorize off.
			if (!PhotoDependencies.ColorReady) edits.Colorize = 0;
			// A new source per render; comparing previewCancellation with cts tells whether a
			// newer render or a cancel has replaced this one.
			var cts = new CancellationTokenSource();
			previewCancellation = cts;
			Bitmap[] images = null;
			try
			{
				var inputSize = photo.Dimensions;
				// Progress reports reach the status line only while this render is still the
				// current one.
				var report = new Progress<string>(delegate(string message)
				{ if (previewCancellation == cts && !cts.IsCancellationRequested) status.Text = message; });
				images = await Task.Run(delegate
				{
					// Scale 0 means no AI step. Progress is reported only when colorizing, since
					// that is where model messages come from.
					return RenderPreview(photo, edits, inputSize, 0, PhotoEnhanceStrength.Gentle,
						cts.Token, edits.Colorize > 0 ? (Action<string>)((IProgress<string>)report).Report : null);
				});
				if (previewCancellation != cts || IsDisposed) return;
				// The third argument is true when a different photo is now shown.
				preview.SetImages(images[0], images[1], !ReferenceEquals(previewPhoto, photo));
				previewPhoto = photo;
				// The bitmaps now belong to the preview control; clearing the local keeps finally
				// from disposing them.
				images = null;
			}
			catch (OperationCanceledException) { }
			catch (Exception ex)
			{
				// Errors from a superseded render are ignored, and only a current failure blocks
				// AI preview.
				if (previewCancellation == cts && !IsDisposed)
				{
					previewFailed = true;
					// Only colorize failures are reported on the status line.
					if (edits.Colorize > 0) status.Text = ex.Message;
				}
			}
			finally
			{
				// Bitmaps from a render that was superseded or failed are disposed here.
				if (images != null)
					foreach (var image in images) image.Dispose();
				// Only the render that is still current clears the loading state; an older one
				// leaves the newer render's state alone.
				if (previewCancellation == cts)
				{
					previewCancellation = null;
					previewLoading = false;
					if (!IsDisposed) UpdateView();
				}
				cts.Dispose();
			}
		}

		// Renders the original and the edited (optionally AI-processed) image
		// into a temporary workspace and loads both as bitmaps.
		static Bitmap[] RenderPreview(Photo photo, PhotoEdits edits, Size inputSize, int scale,
			PhotoEnhanceStrength strength, CancellationToken token, Action<string> status)
		{
			// Scale 0 renders the standard pair, 1 is Enhance and 2 or 4 are Upscale; all files
			// live in a temporary workspace that is disposed on return.
			using (var work = new PhotoWorkspace(null))
			{
				var original = work.File("before.png");
				var edited = work.File("after.png");
				// A null source renders at full size; otherwise the render uses the smaller input
				// size.
				var source = inputSize == photo.Dimensions ? null : Photos.Scale(inputSize);
				// The original is rendered with neutral edits except for Enhance, where the edited
				// image serves as the original instead.
				if (scale != 1)
					Photos.Render(photo, new PhotoEdits(), original, token, source);
				Photos.Render(photo, edits, edited, token, source, status);
				// Enhance compares the edited photo with its enhanced version.
				if (scale == 1) original = edited;
				// For AI effects the edited render is the AI input and the AI output becomes the
				// after image.
				if (scale > 0)
				{
					var enhanced = work.File("ai.png");
					PhotoDependencies.ProcessAI(edited, enhanced, scale, strength, token, status);
					edited = enhanced;
				}
				token.ThrowIfCancellationRequested();
				// If the second bitmap fails to load, the first is disposed before the error is
				// rethrown, so no bitmap is left behind.
				var first = Photos.LoadBitmap(original);
				try { return new[] { first, Photos.LoadBitmap(edited) }; }
				catch { first.Dispose(); throw; }
			}
		}

		async Task AiPreview()
		{
			var photo = Current;
			if (photo == null || !PhotoLayout.ConfirmAI(DialogOwner)) return;
			var inputSize = AiPreviewSize(photo.Dimensions);
			// The effect index becomes the scale: Enhance 0 gives 1, Upscale 2× gives 2, Upscale
			// 4× gives 4.
			var scale = 1 << aiEffect.SelectedIndex;
			var strength = (PhotoEnhanceStrength)aiStrength.SelectedIndex;
			// Edits and sizes are captured before Run, so changes made during the render do not
			// reach it.
			var edits = PreviewEdits(photo);
			var complete = false;
			await Run("Preparing AI preview", async delegate(Action<string> report, CancellationToken token)
			{
				// AI files are prepared inside the operation, so the download can be stopped and
				// reports progress.
				await PhotoDependencies.PrepareAI(report, token);
				var images = await Task.Run(delegate
				{ return RenderPreview(photo, edits, inputSize, scale, strength, token, report); });
				if (token.IsCancellationRequested)
				{
					// A render that finishes after Stop must not replace the
					// current preview.
					foreach (var image in images) image.Dispose();
					token.ThrowIfCancellationRequested();
				}
				// Setting aiResultScale switches UpdateView to the comparison view and hides the
				// normal view controls.
				preview.SetImages(images[0], images[1], true);
				previewPhoto = photo;
				aiResultScale = scale;
				aiResultStrength = strength;
				status.Text = "";
				complete = true;
			});
			// After a stop or failure the standard preview is restored, because Run cleared it by
			// cancelling the preview.
			if (!complete && !IsDisposed) SchedulePreview();
		}
		async Task Run(string initial, Func<Action<string>, CancellationToken, Task> work)
		{
			// A second operation, or one during outside work, returns at once without running;
			// callers still run their follow-up steps, such as RefreshQueue.
			if (operation != null || externalBusy) return;
			// Any preview render is cancelled first, so it does not compete with the operation or
			// write to the status line.
			CancelPreview();
			var cts = new CancellationTokenSource();
			operation = cts;
			progress.Value = 0;
			status.Text = initial;
			ApplyControlState();
			var changed = OperationChanged;
			// OperationChanged is raised once at the start and once in finally, after operation is
			// cleared, so listeners can read Busy.
			if (changed != null) changed(this, EventArgs.Empty);
			// Progress created on the UI thread posts reports back to it; reports after
			// cancellation or from an older operation are dropped.
			var reporter = new Progress<string>(delegate(string message)
			{ if (operation == cts && !cts.IsCancellationRequested) status.Text = message; });
			try { await work(((IProgress<string>)reporter).Report, cts.Token); }
			catch (OperationCanceledException) { status.Text = "Stopped. Completed outputs are kept."; }
			catch (Exception ex)
			{
				// Any other failure is shown on the status line and in an error dialog; the
				// operation still ends normally in finally.
				status.Text = ex.Message;
				PhotoLayout.ShowError(DialogOwner, ex);
			}
			finally
			{
				cts.Dispose();
				operation = null;
				ApplyControlState();
				changed = OperationChanged;
				if (changed != null) changed(this, EventArgs.Empty);
				// A close that was deferred during the operation is done now.
				if (closePending) Close();
			}
		}
		// Report only genuinely new photos.
		async Task ImportFiles(string[] paths)
		{
			await Run("Reading files…", async delegate(Action<string> report, CancellationToken token)
			{
				var before = photos.Count;
				await import(paths, token);
				token.ThrowIfCancellationRequested();
				// The count comes from the shared list: 10 photos before and 12 after reports two
				// added, and duplicates the import skipped count as zero.
				var added = photos.Count - before;
				status.Text = added == 0 ? "No new photos were added." : "Added " + PhotoLayout.CountPhotos(added) + ".";
			});
			// The queue is rebuilt even when Run did not start, for example while busy.
			if (!IsDisposed) RefreshQueue();
		}

		// Retry only re-reads photos whose read failed.
		async Task RetryImports()
		{
			await Run("Reading photos…", async delegate(Action<string> report, CancellationToken token)
			{
				// Failures are captured once at the start, so photos that fail again are not
				// retried in the same run.
				var failures = photos.Where(p => p.ImportError != null).ToArray();
				for (var index = 0; index < failures.Length; index++)
				{
					var photo = failures[index];
					token.ThrowIfCancellationRequested();
					status.Text = "Reading " + Path.GetFileName(photo.Path);
					// On success the status is reset so the row shows Ready; on failure the new
					// message replaces the old import error, and a cancel is rethrown to Run.
					try { await Task.Run(delegate { Photos.Read(photo, token); }); photo.Status = null; }
					catch (OperationCanceledException) { throw; }
					catch (Exception ex) { photo.ImportError = ex.Message; }
				}
				status.Text = "Photo import retry finished";
			});
			if (!IsDisposed) RefreshQueue();
		}
		async Task Export(IList<Photo> targets, PhotoExport options)
		{
			// Suggestions are explicit-selection proposals; export must continue to
			// use the visible/manual edits for untouched selections.
			var colorize = targets.Any(ColorizeIn);
			if (colorize && !PhotoLayout.ConfirmColor(DialogOwner, false)) return;
			await Run("Preparing export…", async delegate(Action<string> report, CancellationToken token)
			{
				if (options.AI) await PhotoDependencies.PrepareAI(report, token);
				if (colorize) await PhotoDependencies.PrepareColor(report, token, false);
				// Metadata tools are prepared unless options.Format is 4 or metadata is stripped.
				if (options.Format != 4 && options.Metadata != PhotoMetadata.Strip)
					await PhotoDependencies.PrepareExif(report, token);
				var succeeded = 0;
				var count = 0;
				foreach (var photo in targets)
				{
					token.ThrowIfCancellationRequested();
					// Clearing Output both shows the photo as rendering and lets the progress
					// filter below accept messages for it.
					photo.Status = "Rendering"; photo.Output = null;
					RefreshPhoto(photo);
					var name = Path.GetFileName(photo.Path);
					status.Text = "Exporting " + (++count) + " of " + targets.Count + " · " + name;
					// Marking each rendering file keeps visible progress meaningful
					// for a long run.
					var reporter = new Progress<string>(delegate(string message)
					{
						// Messages are dropped once the photo has an output or has failed, so a
						// late report cannot overwrite the final status.
						if (operation != null && !token.IsCancellationRequested && photo.Output == null
							&& photo.Status != null && !photo.Status.StartsWith("Failed", StringComparison.Ordinal))
						{
							photo.Status = message;
							RefreshPhoto(photo);
							status.Text = "Exporting " + count + " of " + targets.Count
								+ " · " + name + " · " + message;
						}
					});
					var failed = photo.ImportError != null;
					try
					{
						var edits = photo.Effective(defaults);
						var written = await Task.Run(delegate(){ return Photos.Export(photo, edits, options, token, ((IProgress<string>)reporter).Report); });
						photo.Output = written;
						// Success removes the photo from the retry set, so Retry only redoes
						// failures.
						photo.Status = edits.Filter.UsesInversionFallback(photo) ? InvertedExportStatus : "Done";
						succeeded++;
						history.Pending.Remove(photo);
						// A photo that had a read error is shown again with a full rebuild after
						// it exports.
						if (failed) RefreshQueue();
					}
					catch (OperationCanceledException) { photo.Status = "Stopped"; RefreshPhoto(photo); throw; }
					catch (Exception ex) { photo.Status = "Failed · " + ex.Message; }
					RefreshPhoto(photo);
					// With four targets progress goes 25, 50, 75, 100, and ProgressChanged is
					// raised after each photo.
					progress.Value = count * 100 / targets.Count;
					var progressChanged = ProgressChanged;
					if (progressChanged != null) progressChanged(this, EventArgs.Empty);
				}
				// For example, three of four succeeding gives "3 exported · 1 failed".
				status.Text = succeeded + " exported" + (succeeded < targets.Count ? " · " + (targets.Count - succeeded) + " failed" : "");
			});
			// The preview is rendered again because Run cancelled it when the export started.
			if (!IsDisposed) SchedulePreview();
		}

		/// <summary>
		/// Uses the photo's resolved edits, the same values the export renders.
		/// </summary>
		bool ColorizeIn(Photo photo) { return photo.Effective(defaults).Colorize > 0; }
		async void Export(object sender, EventArgs e)
		{
			var all = photos.ToArray();
			// An automatic first-row selection is passed as an empty selection, so the dialog gets
			// only photos the user chose.
			var targets = implicitSelection ? new List<Photo>() : Selected();
			using (var dialog = new PhotoExportDialog(all, targets))
			{
				if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
				// The retry set is replaced by the dialog's targets together with the settings, so
				// Retry repeats exactly this export's failures.
				history.Pending.Clear();
				history.Settings = dialog.Settings;
				history.Pending.UnionWith(dialog.Targets);
				await Export(dialog.Targets, history.Settings);
			}
		}

		async void Retry(object sender, EventArgs e)
		{
			// Retries keep queue order and reuse the settings of the last export.
			await Export(photos.Where(history.Pending.Contains).ToArray(), history.Settings);
		}

		// The slideshow window is shown modally over this editor.
		void Slideshow(object sender, EventArgs e)
		{
			using (var slideshow = new PhotoSlideshowWindow(photos, defaults))
				slideshow.ShowDialog(DialogOwner);
		}

		// One half of the Batch / This photo segmented scope switch.
		sealed class ScopeSegment : RadioButton
		{
			new int DeviceDpi { get { return Theme.Dpi(this); } }
			public ScopeSegment(string text, bool selected)
			{
				// Drawn as a push-button style radio segment; the two segments sit in one parent
				// so checking one clears the other.
				Text = text;
				Dock = DockStyle.Fill;
				Appearance = Appearance.Button;
				FlatStyle = FlatStyle.Flat;
				Checked = selected;
				TextAlign = ContentAlignment.MiddleCenter;
				Cursor = Cursors.Hand;
				SetButtonHeight(this);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				// High contrast uses system painting so system colors apply.
				if (SystemInformation.HighContrast)
				{
					base.OnPaint(e);
					return;
				}
				// Hover is read from the mouse position at paint time.
				var hover = ClientRectangle.Contains(PointToClient(MousePosition));
				e.Graphics.Clear(!Enabled ? Theme.Light : Checked ? SelectedFill : hover ? Theme.Light : Color.White);
				var ink = !Enabled ? Theme.Muted : Checked ? Theme.Accent : Theme.Ink;
				TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ink,
					TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
					| TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				if (Focused && ShowFocusCues)
					ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4));
			}
		}

		// A rounded toggle button; a disclosure toggle also draws a chevron.
		sealed class PreviewToggle : CheckBox
		{
			new int DeviceDpi { get { return Theme.Dpi(this); } }
			readonly bool disclosure;

			public PreviewToggle(string text, bool disclosure = false)
			{
				// A disclosure toggle reserves 26 pixels of right padding for its chevron.
				this.disclosure = disclosure;
				Text = text;
				AutoSize = true;
				Appearance = Appearance.Button;
				FlatStyle = FlatStyle.Flat;
				Padding = new Padding(10, 0, disclosure ? 26 : 10, 0);
				Cursor = Cursors.Hand;
				SetButtonHeight(this);
			}

			public override Size GetPreferredSize(Size proposedSize)
			{
				// Width is the text plus padding plus 4 DPI-scaled pixels: 60 px of text with 10
				// and 10 padding at 96 DPI gives 84. The height stays at the fixed button height.
				var text = TextRenderer.MeasureText(Text, Font, Size.Empty,
					TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
				return new Size(text.Width + Padding.Horizontal + 4 * DeviceDpi / 96, MinimumSize.Height);
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				if (SystemInformation.HighContrast)
				{
					base.OnPaint(e);
					return;
				}
				var graphics = e.Graphics;
				var scale = DeviceDpi / 96f;
				var hover = ClientRectangle.Contains(PointToClient(MousePosition));
				graphics.Clear(BackColor);
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				var ink = !Enabled ? Theme.Muted : Checked ? Theme.Accent : Theme.Ink;
				var fill = !Enabled ? Theme.Light : Checked ? SelectedFill : hover ? Theme.Light : Color.White;
				// A rounded outline inset one pixel, with the accent border when checked or
				// focused and enabled.
				using (var path = ActionButton.Rounded(new RectangleF(1, 1, Width - 3, Height - 3), 6 * scale))
				using (var brush = new SolidBrush(fill))
				using (var pen = new Pen(Enabled && (Checked || Focused) ? Theme.Accent : Theme.Border))
				{
					graphics.FillPath(brush, path);
					graphics.DrawPath(pen, path);
				}
				var bounds = ClientRectangle;
				if (disclosure)
				{
					// The text area loses the extra right padding, 26 - 10 = 16 pixels, so the
					// text centers left of the chevron.
					bounds.Width -= Padding.Right - Padding.Left;
					var x = Width - 16 * scale;
					var y = Height / 2f;
					// The middle point sits below the ends when unchecked, so the chevron points
					// down, and above them when checked, pointing up.
					float direction = Checked ? -1 : 1;
					using (var pen = new Pen(ink, 1.5f * scale))
						graphics.DrawLines(pen, new[]
						{
							new PointF(x - 4 * scale, y - 2 * direction * scale),
							new PointF(x, y + 2 * direction * scale),
							new PointF(x + 4 * scale, y - 2 * direction * scale)
						});
				}
				TextRenderer.DrawText(graphics, Text, Font, bounds, ink,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
					| TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
				if (Focused && ShowFocusCues)
					ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -5, -5));
			}
		}
	}
}
