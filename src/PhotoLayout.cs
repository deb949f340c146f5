/*
 * Builds the photo export dialog and the shared layout helpers it uses. PhotoLayout styles forms,
 * stacks controls one per row in a TableLayoutPanel, and wraps the confirmation, error and
 * open-result message boxes. PhotoExportDialog builds its controls through those helpers, and
 * every option change calls RefreshSettings. RefreshSettings reads the controls into a
 * PhotoExport, shows or hides the dependent rows, rebuilds the projection table and sets Targets.
 * Export confirms any needed downloads and stores the chosen PhotoExport in Settings before
 * closing with OK, so callers should read Settings and Targets only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Velmevan.Media;

static class PhotoLayout
{
    public static void SetUp(Form form, string title, Size size)
    {
        form.Text = title;
        form.Icon = Program.LoadIcon();
        form.Font = new Font("Segoe UI", 10f);
        form.ForeColor = Theme.Ink;
        form.BackColor = Theme.Canvas;
        // Sizes given to forms here are in 96-DPI units, and Dpi scaling enlarges them on
        // higher-DPI monitors.
        form.AutoScaleDimensions = new SizeF(96f, 96f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        // ClientSize excludes the border and title bar, so the size passed in is the usable area.
        form.ClientSize = size;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ShowInTaskbar = false;
    }

    public static TableLayoutPanel Stack(int columns = 1)
    {
        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = columns,
            Padding = new Padding(12),
            Margin = Padding.Empty
        };
        for (int i = 0; i < columns; i++)
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        return panel;
    }

    public static void Add(TableLayoutPanel panel, Control control, bool fill = false)
    {
        // The new row index equals the count of existing row styles, so the first Add goes to row
        // 0, the next to row 1, and so on. Controls must be added only through this method to keep
        // styles and rows in step.
        int row = panel.RowStyles.Count;
        panel.RowCount = row + 1;
        // Only a fill row takes the remaining height (100 percent); every other row sizes to its
        // content.
        panel.RowStyles.Add(new RowStyle(fill ? SizeType.Percent : SizeType.AutoSize, fill ? 100 : 0));
        panel.Controls.Add(control, 0, row);
        // Spanning all columns keeps each row full width even when Stack was given several
        // columns.
        panel.SetColumnSpan(control, panel.ColumnCount);
    }

    public static FlowLayoutPanel Row(params Control[] controls)
    {
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = Padding.Empty
        };
        row.Controls.AddRange(controls);
        return row;
    }

    public static ComboBox Choice(string name, params string[] entries)
    {
        ComboBox box = new() { AccessibleName = name, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(entries);
        // DropDownList limits the user to the listed entries, and preselecting the first keeps
        // SelectedIndex at 0 or above. A box created with no entries stays at -1 until a caller
        // sets it.
        if (entries.Length > 0) box.SelectedIndex = 0;
        return box;
    }

    public static NumericUpDown Number(string name, decimal min, decimal max, decimal value, int width = 90) =>
        new() { AccessibleName = name, Minimum = min, Maximum = max, Value = value, Width = width };

    public static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Theme.Ink,
        Margin = new Padding(3, 5, 6, 3)
    };

    public static string Dimensions(Size size) =>
        size.IsEmpty ? "—" : size.Width + " × " + size.Height;

    /// <summary>
    /// CountPhotos(1, "selected") gives "1 selected photo", and CountPhotos(3) gives "3 photos".
    /// </summary>
    public static string CountPhotos(int count, string qualifier = null) =>
        count + (qualifier == null ? "" : " " + qualifier) + (count == 1 ? " photo" : " photos");

    public static void LimitToScreen(Form form)
    {
        Rectangle area = Screen.FromControl(form).WorkingArea;
        // A form that already fits the working area is left unchanged.
        if (form.Width <= area.Width && form.Height <= area.Height) return;
        // The minimum size is lowered first, because a MinimumSize larger than the screen would
        // stop the clamped Size from taking effect. For example, a 670 × 650 form on a 1280 × 600
        // area becomes 670 × 600 and moves to the area's top-left corner.
        form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, area.Width), Math.Min(form.MinimumSize.Height, area.Height));
        form.Size = new Size(Math.Min(form.Width, area.Width), Math.Min(form.Height, area.Height));
        form.Location = area.Location;
    }

    public static void ShowError(Form owner, Exception error)
    {
        string message = error.Message;
        if (error is ToolException tool && !string.IsNullOrWhiteSpace(tool.Details))
        {
            string details = tool.Details.Trim();
            // Only the last 900 characters of long tool output are kept. With 1500 characters of
            // details, the Substring starts at 600.
            message += "\n\n" + details.Substring(Math.Max(0, details.Length - 900));
        }
        MessageBox.Show(owner, message, owner.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Returns true without asking when the AI components are already present. Otherwise it returns
    /// true only if the user clicks OK.
    /// </summary>
    public static bool ConfirmAI(Form owner) => PhotoDependencies.AiReady ||
        MessageBox.Show(owner, "Download ONNX Runtime, DirectML and the Real-ESRGAN model (about 220 MB)? AI processing runs locally after setup.",
            "Set up AI tools", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;

    public static bool ConfirmColor(Form owner, bool update = false)
    {
        // With update set, the check is whether the color models are current rather than merely
        // installed.
        bool ready = update ? PhotoDependencies.ColorModelsCurrent : PhotoDependencies.ColorReady;
        return ready || MessageBox.Show(owner, "Download the photo color models and any missing runtime components (about " +
            PhotoDependencies.ColorDownloadMB + " MB)? Photo colorization runs locally after setup.",
            "Set up photo colorization", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
    }

    public static void OpenResult(string path, bool showInFolder, Label status)
    {
        try
        {
            // Problems are reported in the status label, not thrown, so a moved or deleted export
            // never crashes the caller.
            if (!File.Exists(path)) { status.Text = "The exported file is no longer at " + path; return; }
            // The explorer /select argument opens the folder with the file highlighted. Otherwise
            // the shell opens the file in its associated program.
            ProcessStartInfo info = showInFolder
                ? new ProcessStartInfo("explorer.exe", "/select," + Tools.Quote(path))
                : new ProcessStartInfo(path);
            info.UseShellExecute = true;
            // Process.Start can return null when the shell hands the file to an already running
            // process, hence the null-conditional Dispose.
            Process.Start(info)?.Dispose();
        }
        catch (Exception error) { status.Text = error.Message; }
    }
}

// Export options: format, size, metadata and destination. A projection table shows every
// photo's output size as these controls change; rows that are not ready are left out.
sealed class PhotoExportDialog : Form
{
    readonly ComboBox scope = PhotoLayout.Choice("Export scope");
    readonly ComboBox format = PhotoLayout.Choice("Output format", PhotoExport.Formats);
    /// <summary>
    /// The entries' order must match the PhotoResize values, because ReadSettings casts the
    /// selected index directly to that enum. The metadata and strength boxes are cast the same way.
    /// </summary>
    readonly ComboBox resize = PhotoLayout.Choice("Output size", "Original size", "Resize to fit", "Standard 2×", "Standard 4×", "AI 2×", "AI 4×", "AI Enhance (same size)");
    readonly ComboBox strength = PhotoLayout.Choice("Enhancement strength", "Gentle", "Strong");
    readonly ComboBox metadata = PhotoLayout.Choice("Metadata", "Keep capture date", "Strip all", "Keep compatible metadata");
    readonly ComboBox destination = PhotoLayout.Choice("Destination", "Converted beside each source", "One shared folder");
    readonly NumericUpDown width = PhotoLayout.Number("Fit width", 1, 32768, 1920);
    readonly NumericUpDown height = PhotoLayout.Number("Fit height", 1, 32768, 1080);
    readonly TextBox folder = new() { Width = 350, ReadOnly = true, AccessibleName = "Shared folder" };
    readonly Label metadataNote = Theme.Label();
    readonly Label aiNote = Theme.Label("One-time download · about 220 MB. AI runs locally.");
    readonly Label summary = Theme.Label();
    readonly Label strengthLabel;
    readonly TextBox example = new() { ReadOnly = true, Dock = DockStyle.Fill, AccessibleName = "Example output file path" };
    readonly ListView projections = new()
    {
        View = View.Details,
        Dock = DockStyle.Fill,
        FullRowSelect = true,
        AccessibleName = "Projected photo sizes"
    };
    readonly Button export = Theme.Button("Export photos", true);
    readonly IList<Photo> all;
    readonly IList<Photo> selected;
    /// <summary>
    /// These rows are shown or hidden as a whole by RefreshSettings.
    /// </summary>
    readonly FlowLayoutPanel bounds, shared;

    /// <summary>
    /// Settings is set only when Export succeeds. Targets is rebuilt on every refresh.
    /// </summary>
    public PhotoExport Settings { get; private set; }
    public IList<Photo> Targets { get; private set; }

    public PhotoExportDialog(IList<Photo> all, IList<Photo> selected)
    {
        this.all = all;
        this.selected = selected;
        PhotoLayout.SetUp(this, "Export photos", new Size(670, 650));
        MinimumSize = new Size(520, 525);
        scope.Items.Add(all.Count == 1 ? "1 photo" : "All " + PhotoLayout.CountPhotos(all.Count));
        if (selected.Count > 0) scope.Items.Add(PhotoLayout.CountPhotos(selected.Count, "selected"));
        // The selected-photos entry is preselected only when the selection is a proper subset.
        // With 10 photos and 3 selected the index is 1, and with all 10 selected it is 0.
        scope.SelectedIndex = selected.Count > 0 && selected.Count < all.Count ? 1 : 0;
        scope.Width = 175;
        format.Width = 105;
        destination.Width = 275;
        strength.Width = 100;
        strengthLabel = PhotoLayout.Heading("Strength");

        TableLayoutPanel panel = PhotoLayout.Stack();
        PhotoLayout.Add(panel, PhotoLayout.Row(
            PhotoLayout.Heading("Export"), scope, PhotoLayout.Heading("Format"), format));
        PhotoLayout.Add(panel, PhotoLayout.Row(PhotoLayout.Heading("Size"), resize, strengthLabel, strength));
        bounds = PhotoLayout.Row(PhotoLayout.Heading("Fit within (px)"), width, PhotoLayout.Heading("×"), height);
        PhotoLayout.Add(panel, bounds);
        PhotoLayout.Add(panel, aiNote);
        PhotoLayout.Add(panel, PhotoLayout.Row(PhotoLayout.Heading("Metadata"), metadata));
        metadataNote.Margin = new Padding(3, 4, 3, 8);
        PhotoLayout.Add(panel, metadataNote);
        PhotoLayout.Add(panel, PhotoLayout.Row(PhotoLayout.Heading("Save to"), destination));
        Button browse = Theme.Button("Choose folder…");
        shared = PhotoLayout.Row(folder, browse);
        PhotoLayout.Add(panel, shared);
        projections.Columns.Add("Photo", 185);
        projections.Columns.Add("Output size", 115);
        projections.Columns.Add("Status", 145);
        projections.ClientSizeChanged += delegate
        {
            int left = projections.Columns[0].Width + projections.Columns[1].Width;
            // The Status column takes the remaining width, less room for a vertical scroll bar,
            // and never goes below 100. For example, a 600-pixel client with 300 used by the first
            // two columns gives 600 − 300 − 17 = 283.
            projections.Columns[2].Width = Math.Max(100, projections.ClientSize.Width - left - SystemInformation.VerticalScrollBarWidth);
        };
        PhotoLayout.Add(panel, projections, fill: true);
        PhotoLayout.Add(panel, PhotoLayout.Heading("Example output file"));
        PhotoLayout.Add(panel, example);
        PhotoLayout.Add(panel, summary);
        Button cancel = Theme.Button("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        PhotoLayout.Add(panel, PhotoLayout.Row(export, cancel));
        Controls.Add(panel);
        CancelButton = cancel;
        AcceptButton = export;

        foreach (ComboBox box in new[] { scope, format, resize, metadata, destination })
            box.SelectedIndexChanged += delegate { RefreshSettings(); };
        width.ValueChanged += delegate { RefreshSettings(); };
        height.ValueChanged += delegate { RefreshSettings(); };
        browse.Click += delegate
        {
            using FolderBrowserDialog dialog = new() { Description = "Choose a shared photo export folder", SelectedPath = folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            RefreshSettings();
        };
        export.Click += delegate
        {
            // Targets already excludes unreadable and oversized photos, so the dialog cannot close
            // with nothing to export.
            if (Targets.Count == 0) return;
            PhotoExport chosen = ReadSettings();
            if (chosen.AI && !PhotoLayout.ConfirmAI(this)) return;
            // Only the dependency check happens here. Choosing No downgrades this export to
            // stripping metadata instead of cancelling it.
            if (chosen.Metadata != PhotoMetadata.Strip && !PhotoDependencies.ExifReady)
            {
                DialogResult choice = MetadataDownload();
                if (choice == DialogResult.Cancel) return;
                if (choice == DialogResult.No) chosen.Metadata = PhotoMetadata.Strip;
            }
            // Settings is assigned before DialogResult, because setting DialogResult closes the
            // modal dialog.
            Settings = chosen;
            DialogResult = DialogResult.OK;
        };
        // The dialog is refreshed again after being clamped to the screen, so the wrap width and
        // column sizes use the final size.
        Shown += delegate { PhotoLayout.LimitToScreen(this); RefreshSettings(); };
        // A height of 0 in MaximumSize lets the note wrap onto more lines, while the width follows
        // the form. At a client width of 670 the note wraps at 638, and it never goes below 180.
        ClientSizeChanged += delegate { metadataNote.MaximumSize = new Size(Math.Max(180, ClientSize.Width - 32), 0); };
        RefreshSettings();
    }

    PhotoExport ReadSettings() => new()
    {
        Format = format.SelectedIndex,
        Resize = (PhotoResize)resize.SelectedIndex,
        EnhanceStrength = (PhotoEnhanceStrength)strength.SelectedIndex,
        Bounds = new Size((int)width.Value, (int)height.Value),
        Destination = destination.SelectedIndex == 0 ? "" : folder.Text,
        Metadata = format.SelectedIndex == 4 ? PhotoMetadata.Strip : (PhotoMetadata)metadata.SelectedIndex
    };

    // Recompute eligibility, option visibility and every projected output size. Rows that
    // cannot be exported say why.
    void RefreshSettings()
    {
        PhotoExport options = ReadSettings();
        bounds.Visible = options.Resize == PhotoResize.Fit;
        // The strength choice applies only to AI Enhance, so its label and box are hidden for
        // every other size option.
        strengthLabel.Visible = strength.Visible = options.Resize == PhotoResize.AiEnhance;
        aiNote.Visible = options.AI && !PhotoDependencies.AiReady;
        shared.Visible = destination.SelectedIndex == 1;
        metadata.Enabled = options.Format != 4;
        metadataNote.Text = options.Format == 4 ? "BMP does not support metadata retention." :
            options.Metadata == PhotoMetadata.Compatible ? "Compatible metadata can include GPS coordinates and other personal data." :
            options.Metadata == PhotoMetadata.CaptureDate ? "Keeps the capture time and its offset when present. Removes GPS and other personal data." :
            "Removes capture time, GPS and other source metadata.";
        if (options.Metadata != PhotoMetadata.Strip && !PhotoDependencies.ExifReady)
            metadataNote.Text += " One-time download · about 11 MB.";
        metadataNote.MaximumSize = new Size(Math.Max(180, ClientSize.Width - 32), 0);

        // Index 1 exists only when a selection was passed in, so an empty selection always falls
        // back to all photos.
        IList<Photo> candidates = scope.SelectedIndex == 1 ? selected : all;
        List<Photo> ready = new(candidates.Count);
        projections.BeginUpdate();
        projections.Items.Clear();
        projections.ShowItemToolTips = true;
        // The Select lambda fills ready as a side effect. It runs only when ToArray enumerates it,
        // which is why Targets is assigned after AddRange.
        projections.Items.AddRange(candidates.Select(photo =>
        {
            Size output = options.Dimensions(photo.Dimensions);
            string error = options.SizeError(output);
            // A photo that failed to import or has no known dimensions is unreadable. It is
            // skipped whatever the size error says.
            bool unreadable = photo.ImportError != null || photo.Dimensions.IsEmpty;
            if (!unreadable && error == null) ready.Add(photo);
            ListViewItem row = new(new[]
            {
                Path.GetFileName(photo.Path),
                unreadable ? "—" : PhotoLayout.Dimensions(output),
                unreadable ? "Skipped · cannot read" : error != null ? "Skipped · too large for " + format.Text : "Ready"
            });
            // The tooltip shows the import error first, then the size error, and otherwise the
            // full source path.
            row.ToolTipText = photo.ImportError ?? error ?? photo.Path;
            return row;
        }).ToArray());
        projections.EndUpdate();
        Targets = ready;

        // A shared-folder destination with no folder chosen disables Export, even when photos are
        // ready.
        bool missingFolder = destination.SelectedIndex == 1 && string.IsNullOrWhiteSpace(folder.Text);
        export.Enabled = ready.Count > 0 && !missingFolder;
        export.Text = "Export " + PhotoLayout.CountPhotos(ready.Count);
        int blocked = candidates.Count - ready.Count;
        // The messages are checked in priority order: nothing ready, then a missing folder, then
        // skipped photos, then the naming note.
        summary.Text = ready.Count == 0 ? "No photos are ready. Check the rows above." :
            missingFolder ? "Choose a folder to export " + PhotoLayout.CountPhotos(ready.Count) + "." :
            blocked > 0 ? PhotoLayout.CountPhotos(blocked) + " will be skipped." :
            "Existing files keep their names. New copies may get a numbered suffix.";
        Photo sample = ready.FirstOrDefault();
        example.Text = sample == null || missingFolder ? "" :
            Path.Combine(options.FolderFor(sample), Path.GetFileNameWithoutExtension(sample.Path) + PhotoExport.Extensions[options.Format]);
        // Moving the caret to the end scrolls a long path so that the file name stays visible.
        example.Select(example.TextLength, 0);
        example.ScrollToCaret();
    }

    /// <summary>
    /// Returns Yes to keep the chosen metadata, No to strip metadata for this export, or Cancel to
    /// stay in the export dialog.
    /// </summary>
    DialogResult MetadataDownload()
    {
        using Form dialog = new();
        PhotoLayout.SetUp(dialog, "Download metadata helper", new Size(555, 150));
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = dialog.MinimizeBox = false;
        TableLayoutPanel panel = PhotoLayout.Stack();
        PhotoLayout.Add(panel, new Label
        {
            Text = "ExifTool is needed to retain photo metadata. Download it once (11 MB), or finish this export offline with all metadata stripped.",
            Dock = DockStyle.Fill,
            ForeColor = Theme.Ink
        }, fill: true);
        Button download = Theme.Button("Download and continue", true);
        Button strip = Theme.Button("Strip all for this export");
        Button cancel = Theme.Button("Cancel");
        download.DialogResult = DialogResult.Yes;
        strip.DialogResult = DialogResult.No;
        cancel.DialogResult = DialogResult.Cancel;
        PhotoLayout.Add(panel, PhotoLayout.Row(download, strip, cancel));
        dialog.Controls.Add(panel);
        dialog.AcceptButton = download;
        dialog.CancelButton = cancel;
        // Closing the window with the title bar maps to Cancel, just like the Cancel button.
        return dialog.ShowDialog(this);
    }
}
