/*
 * Holds the main converter window's state and the helpers that build its layout. The state covers
 * a queue of conversion jobs and photos, a two-tab workspace, and the controls for settings,
 * preview, trimming and batch progress, all created as field initializers. The constructor sets
 * the window's appearance and loads saved preferences into separate video and audio defaults. It
 * then creates the photo editor, builds and wires the controls while layout is suspended, and
 * leaves startup work with the command-line arguments until the window is first shown. The helpers
 * build drop-down lists, number boxes and stacked single-column tables for the layout code.
 */
namespace Velmevan.Media;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class MainWindow : Form {  const string Mixed = "Various values"; internal const string MediaPattern="*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.m4v;*.mpg;*.mpeg;*.ts;*.mts;*.m2ts;*.3gp;*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.aif;*.amr;*.gif";    internal const string InputFilter="Media and photo files|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.m4v;*.mpg;*.mpeg;*.ts;*.mts;*.m2ts;*.3gp;*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.wma;*.aiff;*.aif;*.amr;*.gif;*.jpg;*.jpeg;*.jpe;*.png;*.webp;*.tif;*.tiff;*.bmp;*.heic;*.heif;*.hif|Photo files|*.jpg;*.jpeg;*.jpe;*.png;*.webp;*.tif;*.tiff;*.bmp;*.heic;*.heif;*.hif|All files|*.*";    readonly List<Job> jobs = new(); readonly List<Photo> photos = new(); readonly TabControl tabs = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, SizeMode = TabSizeMode.Fixed, AccessibleName = "Media workspace" }; readonly TabPage[] pages = { new TabPage("Video & Audio"), new TabPage("Photos") }; readonly PhotoWindow photoEditor; readonly ContextMenuStrip toolsMenu = new(); readonly Button toolsButton = Theme.Button("Tools ▾", false); readonly Button help = Theme.Button("Help", false); readonly Button discs = Theme.Button("CD / DVD…", false);     MediaWorkspace workspace;
 DataGridView grid = new();
 Panel emptyPanel = new() { Dock = DockStyle.Fill, BackColor = Color.White };
 Label status = Theme.Label(""), previewLabel = Theme.Label(""), result = Theme.Label(""); Label issue = Theme.Label(""), batchHint = Theme.Label("");
 Button add = Theme.Button("Add files", true), clear = Theme.Button("Clear completed", false), start = Theme.Button("Convert files", true), cancel = Theme.Button("Stop", false), applyAll = Theme.Button("Use these settings for batch", false), open = Theme.Button("Show in folder", false), openFile = Theme.Button("Open file", false), browse = Theme.Button("Browse…", false), trim = Theme.Button("Trim & preview…", false), back = Theme.Button("← Back to queue", false), fileActions = Theme.Button("File actions ▾", false), join = Theme.Button("Join selected", false), retry = Theme.Button("Retry selected", false), advanced = Theme.Button("Advanced settings", false), restoration = Theme.Button("Film restoration…", false), previewChanges = Theme.Button("Preview changes…", false); ContextMenuStrip fileMenu = new(); ToolStripMenuItem splitItem = new("Split file…"), detailsItem = new("File details…"), folderItem = new("Show output folder"), removeItem = new("Remove from queue"); ToolTip tips = new();
 ActionButton play = (ActionButton)Theme.Button("Play", true), stopPreview = (ActionButton)Theme.Button("Stop", false),
  previousFrame = (ActionButton)Theme.Button("Prev frame", false), nextFrame = (ActionButton)Theme.Button("Next frame", false); Button markStart = Theme.Button("Set start (I)", false), markEnd = Theme.Button("Set end (O)", false), startEarlier = Theme.Button("← 1 frame", false), startLater = Theme.Button("1 frame →", false), endEarlier = Theme.Button("← 1 frame", false), endLater = Theme.Button("1 frame →", false);
 readonly FrameNavigator frameNavigator = new();
 /// <summary>
 /// Created with an initial and maximum count of one, so at most one caller holds this gate at a
 /// time and trim work guarded by it cannot overlap.
 /// </summary>
 readonly SemaphoreSlim trimGate = new(1, 1);
 VideoFrame displayedFrame;
 int pendingFrameSteps;
 bool steppingFrames;
 /// <summary>
 /// Starts as an already completed task, so awaiting it before any frame step has run returns at
 /// once.
 /// </summary>
 Task frameStepTask = Task.FromResult(0);
 /// <summary>
 /// The playback timer ticks every 60 ms, a little faster than the 100 ms preview timer declared
 /// below.
 /// </summary>
 readonly Playback playback = new(); readonly System.Windows.Forms.Timer playbackTimer = new() { Interval = 60 };
 bool resumeAfterSeek, previewCompleted;
  /// <summary>
  /// Choice preselects the first item, so every list here opens with index 0 chosen, except audio,
  /// which starts empty and has no selection until items are added.
  /// </summary>
  ComboBox scope = Choice(new[] { "All unfinished files", "Selected files" }), format = Choice(ConversionSettings.Formats),
   quality = Choice(new[] { "Small", "Balanced", "High" }), resolution = Choice(new[] { "Original", "1080p", "720p", "480p", "Custom" }), audio = Choice(Array.Empty<string>()),
   saveMode = Choice(new[] { "Converted beside each source", "One shared folder" }),
   audioFormat = Choice(ConversionSettings.AudioFormats),
   videoAi = Choice(AiOptions), smooth = Choice(RateOptions), enhanceStrength = Choice(StrengthOptions);
 Label aiHint = Theme.Label(""), smoothingHint = Theme.Label("");
 /// <summary>
 /// Arguments are minimum, maximum and start value: width runs from 2 to 7680 and starts at 1280,
 /// and targetMB allows sizes down to 0.1.
 /// </summary>
 MixedNumber width = Number(2, 7680, 1280), height = Number(2, 7680, 720), targetMB = Number(.1M, 100000, 8),
  gifWidth = Number(64, 1920, 480), gifFps = Number(1, 30, 12);
 CheckBox target = new() { Text = "Aim for a file size (MB)", AutoSize = true, Margin = new(0, 8, 0, 4) };
 TextBox destination = new() { Dock = DockStyle.Fill, AccessibleName = "Shared output folder" }, from = new(), to = new(); PreviewSurface previewSurface = new() { Dock = DockStyle.Fill, BackColor = Color.Black }; PictureBox picture = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(27, 38, 49), SizeMode = PictureBoxSizeMode.Zoom };
 /// <summary>
 /// The progress bar's Maximum of 1000 lets progress be shown in thousandths: a fraction of 0.25
 /// maps to 250. The pulse timer ticks every 250 ms.
 /// </summary>
 RangeControl range = new() { Dock = DockStyle.Top }; AccentProgress bar = new() { Dock = DockStyle.Fill, Maximum = 1000, Margin = Padding.Empty }; Panel inspector = new() { Dock = DockStyle.Fill, AutoScroll = true }; ErrorProvider errors = new() { BlinkStyle = ErrorBlinkStyle.NeverBlink }; System.Windows.Forms.Timer previewTimer = new() { Interval = 100 }, pulse = new() { Interval = 250 };
 /// <summary>
 /// BatchEditing is true only when the first scope choice, "All unfinished files", is selected.
 /// Busy counts the photo editor's own work as well as conversion and import.
 /// </summary>
 CancellationTokenSource previewCancel, batchCancel, importCancel; CancellationTokenSource lifetime = new(); bool loading, working, importing, closing, trimming, advancedOpen; int previewGeneration, completedInBatch, countInBatch, batchGeneration; Job current; Stopwatch batchTime; double batchFraction; string currentFile = "", progressText = ""; Preferences preferences; readonly ConversionSettings videoDefaults, audioDefaults; bool BatchEditing => scope.SelectedIndex == 0; bool Busy => working || importing || photoEditor.Busy; readonly Label noPreview=Theme.Label("Select a file to preview");

 Label formatLabel; Control audioFormatField; bool mainFormatIsVideo=true; Control qualityField, sizeHelp, videoField, dimensions, gifField, audioField, destinationRow, trimBody, aiField, strengthField, smoothingField, queueView, queueActions, resultCard, footer; TableLayoutPanel previewWorkspace, compactPreview, advancedFields, settingsFields, aiFields; FlowLayoutPanel transport; RowStyle footerSpace;
 readonly Label formatHelp = Theme.Label(""), trimFile = Theme.Label(""), clipLength = Theme.Label(""), audioHint = Theme.Label("");

 public MainWindow(string[] args) {
  // Paired with ResumeLayout(true) at the end of the constructor, so the many controls added by
  // Build do not each trigger a layout pass.
  SuspendLayout();
  Text = "DorveFen";
  Icon = Program.LoadIcon();
  Font = new("Segoe UI", 10f);
  ForeColor = Theme.Ink;
  BackColor = Theme.Canvas;
  // Sizes in this constructor are given against a 96 DPI baseline, and Dpi mode scales them to the
  // screen's actual DPI.
  AutoScaleDimensions = new(96f, 96f);
  AutoScaleMode = AutoScaleMode.Dpi;
  ClientSize = new(1160, 760);
  MinimumSize = new(1000, 680);
  StartPosition = FormStartPosition.CenterScreen;
  preferences = Preferences.Load();
  // ForMedia(true) gives the video batch and ForMedia(false) the audio batch. Defaults copies only
  // format, quality and destination from each, so every other setting keeps the ConversionSettings
  // default.
  videoDefaults = Defaults(preferences.ForMedia(true)); audioDefaults = Defaults(preferences.ForMedia(false));
  // The editor is created before Build and Wire run and is given the photos list and this window.
  // Busy reads photoEditor, so it must exist before Busy is first used.
  photoEditor=new(photos,new(),null,new(),this);
  Build(); Wire();
  ResumeLayout(true);
  // Startup handling of the command-line arguments waits until the window is first visible rather
  // than running during construction.
  Shown += async (_, _) => await FirstShownAsync(args);
 }
 static ConversionSettings Defaults(Preferences.Batch batch) => new() { Format = batch.Format, Quality = batch.Quality, Destination = batch.Destination };

 /// <summary>
 /// DropDownList forbids typed entries. Turning off IntegralHeight lets DropDownHeight cap the open
 /// list at 250 pixels. An empty items array leaves SelectedIndex at -1.
 /// </summary>
 static ComboBox Choice(string[] items) {
  ComboBox box = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, IntegralHeight = false, DropDownHeight = 250 };
  box.Items.AddRange(items);
  if (items.Length > 0) box.SelectedIndex = 0;
  return box;
 }
 /// <summary>
 /// Every number box shares a 130-pixel width and shows thousands separators, so 7680 displays as
 /// 7,680.
 /// </summary>
 static MixedNumber Number(decimal min, decimal max, decimal value) => new() { Minimum = min, Maximum = max, Value = value, Width = 130, ThousandsSeparator = true };
 /// <summary>
 /// One column takes 100% of the width and the table auto-sizes to its rows, which AddRow appends
 /// one at a time.
 /// </summary>
 TableLayoutPanel FormTable() {
  TableLayoutPanel table = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 1, Padding = new Padding(16, 8, 20, 6) };
  table.ColumnStyles.Add(new(SizeType.Percent, 100));
  return table;
 }
 /// <summary>
 /// RowCount is raised before the control is placed at RowCount - 1, so controls stack in call
 /// order. On a table with no rows, the first call makes one row and puts the control in row 0.
 /// </summary>
 static void AddRow(TableLayoutPanel table, Control control) {
  table.RowCount++;
  table.RowStyles.Add(new(SizeType.AutoSize));
  table.Controls.Add(control, 0, table.RowCount - 1);
 }
 /// <summary>
 /// Stacks a bold label above the control in its own table and sets the control's AccessibleName to
 /// the label text, replacing any name given earlier.
 /// </summary>
 Control LabeledField(string text, Control control) {
  TableLayoutPanel group = new() { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Margin = new(0, 2, 0, 2) };
  group.ColumnStyles.Add(new(SizeType.Percent, 100));
  Label label = Theme.Label(text);
  label.ForeColor = Theme.Ink;
  label.Font = new(Font, FontStyle.Bold);
  AddRow(group, label);
  control.AccessibleName = text;
  control.Margin = new(0, 0, 0, 3);
  AddRow(group, control);
  return group;
 }
 /// <summary>
 /// Returns the label-and-control group instead of the bare control, so the caller can show or hide
 /// both together.
 /// </summary>
 Control Field(TableLayoutPanel t, string text, Control control) {
  Control group = LabeledField(text, control);
  AddRow(t, group);
  return group;
 }
 /// <summary>
 /// Lays controls out left to right and wraps them onto new lines when the width runs out, with no
 /// margin of its own.
 /// </summary>
 FlowLayoutPanel Row(params Control[] controls) {
  FlowLayoutPanel panel = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, WrapContents = true, Margin = Padding.Empty };
  panel.Controls.AddRange(controls);
  return panel;
 }
 /// <summary>
 /// Caps the width at 320 pixels with no height limit (0), so an auto-sized label's text wraps at
 /// that width instead of widening the layout.
 /// </summary>
 static void Wrap(Label label) {
  label.MaximumSize=new(320,0);
 }
}
