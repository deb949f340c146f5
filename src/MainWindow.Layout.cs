/*
 * Builds the main window's control tree in code and wires file dropping onto it. The outer table
 * has three rows: a top bar, the tab control and a footer row that starts at zero height. On the
 * first tab, an action row sits above a workspace panel. That panel holds three fill-docked views:
 * the queue and inspector split, the preview workspace and the empty drop prompt. Build arranges
 * and styles controls that already exist as fields, calls BuildResult and BuildSettings for the
 * queue's result card and the inspector, and ends by refreshing the tab counts and loading an
 * empty selection. EnableFileDrop sends drops that hold any readable image to the photo tab and
 * everything else to the queue import.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Each call adds columns, menu items and event handlers, so it must run only once. Order
        /// matters: BuildSettings fills inspector before it is placed, BuildPreview runs before
        /// previewWorkspace is added, and the closing refresh runs only after every control is in
        /// place.
        /// </summary>
        private void Build()
        {
            errors.ContainerControl = this;
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(16, 8, 16, 10)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The footer row's style is kept in a field and starts at an absolute height of zero,
            // so the footer takes no space until that RowStyle's height is changed.
            footerSpace = new RowStyle(SizeType.Absolute, 0);
            layout.RowStyles.Add(footerSpace);

            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, Margin = new Padding(0, 0, 0, 8) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ToolStripMenuItem about = new ToolStripMenuItem("About");
            about.Click += delegate { MessageBox.Show(this, "DorveFen " + typeof(Program).Assembly.GetName().Version.ToString(3) + "\n\nAudio, video and GIF conversion, preview playback, joining, splitting and CD/DVD tools. Use Help (F1) for the active tab.\n\nFFmpeg and FFplay are separate GPLv3 programs. See the licenses folder for notices and source information. Files are processed locally.\n\nMade by Velmevan 2026 (with AI)", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); };
            ToolStripMenuItem updates = new ToolStripMenuItem("Updates");
            // The predicate allows update work only when nothing is busy and no owned window is
            // open. The AppUpdater instance is not stored here; it is created against the updates
            // menu item and this form.
            new AppUpdater(this, updates, delegate { return !Busy && OwnedForms.Length == 0; });
            toolsMenu.Items.AddRange(new ToolStripItem[] { updates, about });
            toolsButton.Click += delegate { toolsMenu.Show(toolsButton, new Point(0, toolsButton.Height)); };
            // The add button is left out of this list, so it keeps its own styling while the
            // secondary buttons get the quiet look.
            foreach (Button quiet in new[] { toolsButton, help, trim, previewChanges, fileActions, join, retry, clear, back, advanced, applyAll })
                Theme.Quiet(quiet);
            // The first column takes 100 percent, so these two auto-sized buttons stay pinned to
            // the right edge of the top bar.
            toolsButton.Anchor = help.Anchor = AnchorStyles.Right;
            top.Controls.Add(add, 0, 0);
            top.Controls.Add(toolsButton, 1, 0);
            top.Controls.Add(help, 2, 0);
            layout.Controls.Add(top, 0, 0);

            // FixedPanel.Panel2 keeps the settings inspector at a fixed width when the window
            // resizes, so the queue side absorbs the change.
            SplitContainer content = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel2,
                BackColor = Theme.Canvas,
                SplitterWidth = 7,
                Size = new Size(1128, 500)
            }; content.SplitterDistance = 787;
            // The minimum sizes are set after Size and SplitterDistance so they already fit.
            // Panel1 is 787, at least 500, and Panel2 is 1128 − 787 − 7 = 334, at least 320.
            content.Panel1MinSize = 500;
            content.Panel2MinSize = 320;
            queueView = content;
            TableLayoutPanel queue = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            queue.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            queue.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            queue.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.RowHeadersVisible = false;
            grid.AutoGenerateColumns = false;
            grid.Margin = Padding.Empty;
            grid.AccessibleName = "Conversion queue";
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.White, SelectionBackColor = Color.White, ForeColor = Theme.Muted, SelectionForeColor = Theme.Muted, Font = new Font("Segoe UI", 9f), Padding = new Padding(10, 5, 5, 5) };
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeight = 38;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.DefaultCellStyle = new DataGridViewCellStyle { Padding = new Padding(10, 5, 5, 5), SelectionBackColor = Color.FromArgb(233, 245, 242), SelectionForeColor = Theme.Ink, ForeColor = Theme.Ink, WrapMode = DataGridViewTriState.True, Font = new Font("Segoe UI", 9f) };
            grid.RowTemplate.Height = 58;
            grid.GridColor = Color.FromArgb(237, 241, 244);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Source file",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                MinimumWidth = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            // The Output column is sized to a wide sample line plus the cell's horizontal padding
            // (10 + 5) and 6 pixels of slack, so typical size and frame-rate text fits on one
            // line.
            int outputWidth = TextRenderer.MeasureText("3840 × 2160 · 59.94 → 60 fps", grid.DefaultCellStyle.Font).Width + grid.DefaultCellStyle.Padding.Horizontal + 6;
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Output",
                Width = outputWidth,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Status",
                Width = 125,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.CellPainting += PaintQueueCell;
            grid.SizeChanged += delegate
            {
                // This is the width left after the Source file column's minimum and room for a
                // vertical scroll bar. The other two columns share it.
                int fixedWidth = grid.ClientSize.Width - grid.Columns[0].MinimumWidth - SystemInformation.VerticalScrollBarWidth;
                // Status takes a third of that width, clamped to 70–116 pixels scaled by DPI. The
                // multiplication runs before the integer division, so at 144 DPI the cap is 174.
                // Example at 96 DPI with a client width of 600 and a 17-pixel scroll bar:
                // fixedWidth = 463 and 463 / 3 = 154, capped to 116.
                grid.Columns[2].Width = Math.Min(116 * DeviceDpi / 96, Math.Max(70 * DeviceDpi / 96, fixedWidth / 3));
                // Output is capped by what remains after Status and by a third of the client
                // width, with a floor of 85 and a ceiling of outputWidth. Continuing the example:
                // min(347, 200) = 200, so the column gets min(outputWidth, 200).
                grid.Columns[1].Width = Math.Min(outputWidth, Math.Max(85 * DeviceDpi / 96, Math.Min(fixedWidth - grid.Columns[2].Width, grid.ClientSize.Width / 3)));
            };
            queue.Controls.Add(grid, 0, 0);
            // The result card goes into the queue's auto-sized second row, beneath the grid.
            BuildResult(queue);

            TableLayoutPanel queueLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The queue takes the 54 percent column. The 46 percent column receives the compact
            // preview further down.
            queueLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            queueLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            queueLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            queueLayout.Controls.Add(queue, 0, 0);
            content.Panel1.Controls.Add(queueLayout);
            BuildSettings();
            content.Panel2.Controls.Add(inspector);
            // Anchor None inside a single-cell fill table keeps the drop prompt centered as the
            // area resizes.
            TableLayoutPanel empty = new TableLayoutPanel { AutoSize = true, Anchor = AnchorStyles.None, ColumnCount = 1 };
            Label emptyTitle = Theme.Label("Drop files here");
            emptyTitle.ForeColor = Theme.Ink;
            emptyTitle.Font = new Font(Font.FontFamily, 18f, FontStyle.Bold);
            emptyTitle.Anchor = AnchorStyles.None;
            empty.Controls.Add(emptyTitle);
            TableLayoutPanel centerHost = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
            centerHost.Controls.Add(empty);
            emptyPanel.Controls.Add(centerHost);
            BuildPreview();
            compactPreview = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new Padding(7, 0, 0, 0),
                BackColor = Color.White
            };
            compactPreview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            compactPreview.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            compactPreview.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            compactPreview.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            noPreview.Anchor = AnchorStyles.None;
            compactPreview.Controls.Add(noPreview, 0, 0);
            queueLayout.Controls.Add(compactPreview, 1, 0);
            Panel workspace = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // All three views dock to fill the same panel, so only one of them can be seen at a
            // time. Which one shows depends on their visibility and z-order.
            workspace.Controls.Add(queueView);
            workspace.Controls.Add(previewWorkspace);
            workspace.Controls.Add(emptyPanel);

            TableLayoutPanel photoPage = PhotoLayout.Stack(1);
            photoPage.Padding = Padding.Empty;
            TableLayoutPanel videoTop = PhotoLayout.Stack(2);
            videoTop.Padding = new Padding(4, 0, 4, 4);
            videoTop.AutoSize = true;
            videoTop.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Stack(2)'s column styles are replaced so the disc button column sizes to its content
            // and the action row takes the rest.
            videoTop.ColumnStyles[0] = new ColumnStyle(SizeType.AutoSize);
            videoTop.ColumnStyles[1] = new ColumnStyle(SizeType.Percent, 100f);
            discs.Margin = new Padding(3, 3, 12, 3);
            videoTop.Controls.Add(discs, 0, 0);
            queueActions = Row(new Control[] { trim, previewChanges, join, fileActions, retry, clear });
            videoTop.Controls.Add(queueActions, 1, 0);
            PhotoLayout.Add(photoPage, videoTop, false);
            PhotoLayout.Add(photoPage, workspace, true);
            tabs.TabPages.AddRange(pages);
            pages[0].Controls.Add(photoPage);
            pages[1].Controls.Add(photoEditor);
            photoEditor.Show();
            layout.Controls.Add(tabs, 0, 1);
            BuildFooter();
            layout.Controls.Add(footer, 0, 2);
            Controls.Add(layout);
            fileMenu.Items.AddRange(new ToolStripItem[] { splitItem, detailsItem, folderItem, new ToolStripSeparator(), removeItem });

            tips.SetToolTip(scope, "All unfinished includes unselected rows. Video AI and smoothing are off for new imports.");
            tips.SetToolTip(discs, "Import an audio CD or DVD, or create a disc from the queue.");
            tips.SetToolTip(help, "Help for the current tab (F1)");
            tips.SetToolTip(target, "MP4, MKV and MOV only. Approximate size, not a guaranteed maximum.");
            tips.SetToolTip(from, "Seconds or hh:mm:ss.ffffff. Start includes this frame.");
            tips.SetToolTip(to, "Seconds or hh:mm:ss.ffffff. The end time is the boundary after the last included frame.");
            tips.SetToolTip(play, "Play or pause the preview. With the timeline focused, press Space to play or pause and Esc to stop.");
            tips.SetToolTip(range, "←/→ step · Shift+←/→ seek 1 second · I/O set start/end · Home/End seek to the range boundaries");
            tips.SetToolTip(markStart, "Include the displayed frame as the first frame (I)");
            tips.SetToolTip(markEnd, "Include the displayed frame as the last frame (O)");
            startEarlier.AccessibleName = "Move start one frame earlier";
            startLater.AccessibleName = "Move start one frame later";
            endEarlier.AccessibleName = "Move end one frame earlier";
            endLater.AccessibleName = "Move end one frame later";
            // Drag events go to the control under the cursor rather than to its parent, so every
            // surface that can be visible needs its own drop handlers.
            foreach (Control zone in new Control[] { this, tabs, workspace, queue, grid, inspector, emptyPanel, emptyTitle, centerHost, empty, previewSurface, picture, range })
                EnableFileDrop(zone);
            foreach (TabPage page in pages)
                EnableFileDrop(page);
            // Run last so the tab captions and the inspector reflect the starting state with no
            // row selected.
            UpdateTabCounts();
            LoadSelection(null);
        }

        /// <summary>
        /// The trim view: a header row with the file name and Back, rows 1 to 3 for the surface,
        /// transport and range that PlacePreview moves in, and the start and end fields below.
        /// </summary>
        private void BuildPreview()
        {
            previewSurface.Controls.Add(picture);
            play.Icon = TransportIcon.Play; stopPreview.Icon = TransportIcon.Stop;
            previousFrame.Icon = TransportIcon.PreviousFrame; nextFrame.Icon = TransportIcon.NextFrame;
            previewLabel.Anchor = AnchorStyles.Left;
            transport = Row(previousFrame, play, stopPreview, nextFrame, previewLabel);
            previewWorkspace = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Visible = false, BackColor = Color.White, Padding = new Padding(8) };
            previewWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            previewWorkspace.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int row = 0; row < 3; row++) previewWorkspace.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            trimFile.ForeColor = Theme.Ink; trimFile.Font = new Font(Font, FontStyle.Bold); trimFile.Margin = new Padding(8, 10, 0, 0);
            previewWorkspace.Controls.Add(Row(back, trimFile), 0, 0);
            TableLayoutPanel body = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 6 };
            Label startLabel = Theme.Label("Start"), endLabel = Theme.Label("End");
            startLabel.ForeColor = endLabel.ForeColor = Theme.Ink; startLabel.Font = endLabel.Font = new Font(Font, FontStyle.Bold);
            startLabel.Anchor = endLabel.Anchor = from.Anchor = to.Anchor = clipLength.Anchor = AnchorStyles.Left; from.Width = to.Width = 150;
            // Each control in its own cell, row by row: the start time and its buttons with the clip
            // length, then the end. A hidden control leaves its cell empty and nothing moves.
            Control[] cells = { startLabel, from, markStart, startEarlier, startLater, clipLength, endLabel, to, markEnd, endEarlier, endLater };
            for (int cell = 0; cell < cells.Length; cell++) body.Controls.Add(cells[cell], cell % 6, cell / 6);
            from.AccessibleName = startLabel.Text; to.AccessibleName = endLabel.Text;
            trimBody = body;
            previewWorkspace.Controls.Add(trimBody, 0, 4);
        }

        /// <summary>
        /// The footer: the progress bar across the top, then the status, the batch hint, Stop and
        /// Convert.
        /// </summary>
        private void BuildFooter()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new Padding(0, 6, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int column = 0; column < 3; column++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(bar, 0, 0);
            panel.SetColumnSpan(bar, 4);
            status.Anchor = batchHint.Anchor = AnchorStyles.Left;
            panel.Controls.Add(status, 0, 1);
            panel.Controls.Add(batchHint, 1, 1);
            panel.Controls.Add(cancel, 2, 1);
            panel.Controls.Add(start, 3, 1);
            footer = panel;
        }

        async Task ImportDroppedAsync(DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await AddFiles(paths);
        }

        /// <summary>
        /// Files named on the command line join the queue once the window shows.
        /// </summary>
        async Task FirstShownAsync(string[] args)
        {
            if (args.Length > 0) await AddFiles(args.Select(Path.GetFullPath).ToArray());
            else add.Focus();
        }

        /// <summary>
        /// Each call attaches a new set of handlers, so registering the same control twice would
        /// handle each drop twice.
        /// </summary>
        internal void EnableFileDrop(Control surface)
        {
            surface.AllowDrop = true;
            surface.DragEnter += delegate (object sender, DragEventArgs e)
            {
                // When busy, or when the data holds no file list, Effect stays at None, so the
                // cursor shows a refusal and no drop is delivered.
                if (!Busy && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            surface.DragDrop += async delegate (object sender, DragEventArgs e)
            {
                // Busy is checked again because work may have started between entering and
                // dropping.
                if (Busy) return;
                // A null file list becomes an empty array and falls through to the queue import.
                // If even one dropped path is a photo, the whole drop is read as AddFiles reads it:
                // photos join the photo list and any other files the queue.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)
                    && (e.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0]).Any(Photos.IsPhoto))
                {
                    // The photo tab is selected before the files open, so the user sees the editor
                    // while they load.
                    if (tabs.SelectedIndex != 1) tabs.SelectedIndex = 1;
                    await AddFiles((string[])e.Data.GetData(DataFormats.FileDrop));
                    return;
                }
                // Everything else is passed on as the raw event arguments, and the queue import
                // reads the data itself.
                await ImportDroppedAsync(e);
            };
        }

        /// <summary>
        /// Builds the result card below the grid: a wrapped result line, an issue line in red and a
        /// row holding openFile and open.
        /// </summary>
        private void BuildResult(TableLayoutPanel queue)
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(12, 5, 12, 6),
                Margin = Padding.Empty,
                BackColor = Theme.Canvas
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            result.AutoSize = issue.AutoSize = true;
            result.Dock = issue.Dock = DockStyle.Top;
            // Setting the maximum width with a height of 0 lets the auto-sized labels wrap to the
            // card's width while growing taller. The floor of 150 keeps them readable in a narrow
            // card. Example: a client width of 400 minus 24 of padding gives 376.
            panel.SizeChanged += delegate
            {
                int limit = Math.Max(150, panel.ClientSize.Width - panel.Padding.Horizontal);
                result.MaximumSize = issue.MaximumSize = new Size(limit, 0);
            };
            result.ForeColor = Theme.Ink;
            issue.ForeColor = Color.Firebrick;
            AddRow(panel, result);
            AddRow(panel, issue);
            AddRow(panel, Row(openFile, open));
            resultCard = panel;
            queue.Controls.Add(resultCard, 0, 1);
        }

        /// <summary>
        /// Fills the inspector. The fields under Apply settings to go in their own table,
        /// settingsFields, and the advanced fields go in another table nested inside it, ahead of
        /// applyAll. Each group can then be laid out as one block.
        /// </summary>
        private void BuildSettings()
        {
            TableLayoutPanel layout = FormTable();
            layout.Padding = new Padding(16, 8, 20, 12);
            inspector.BackColor = Color.White;
            Label heading = Theme.Label("Output settings");
            heading.ForeColor = Theme.Ink; heading.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            AddRow(layout, heading);
            Field(layout, "Apply settings to", scope);
            settingsFields = FormTable();
            settingsFields.Padding = Padding.Empty;
            settingsFields.Margin = Padding.Empty;
            TableLayoutPanel formatRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
            formatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            formatRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // formatLabel is taken as Controls[0], which relies on LabeledField placing its label
            // first.
            Control formatField = LabeledField("Format", format); formatLabel = (Label)formatField.Controls[0];
            audioFormatField = LabeledField("Audio format", audioFormat);
            formatRow.Controls.Add(formatField, 0, 0); formatRow.Controls.Add(audioFormatField, 1, 0);
            AddRow(settingsFields, formatRow);
            Wrap(formatHelp);
            formatHelp.Font = new Font("Segoe UI", 9f);
            AddRow(settingsFields, formatHelp);
            // Field's return value is kept for Quality and the later video, frame-rate, GIF and
            // audio rows, but not for Save to or Apply settings to.
            qualityField = Field(settingsFields, "Quality", quality);
            Field(settingsFields, "Save to", saveMode);
            TableLayoutPanel browseRow = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, Margin = Padding.Empty };
            browseRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            browseRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            browse.MinimumSize = new Size(72, 32);
            browse.Padding = Padding.Empty;
            browseRow.Controls.Add(destination, 0, 0); browseRow.Controls.Add(browse, 1, 0);
            // The destination box and Browse button share one row, kept in destinationRow. The box
            // stretches and the button keeps at least 72 × 32.
            destinationRow = browseRow;
            AddRow(settingsFields, browseRow);
            // The Video AI and Strength pickers share one row split 49/51, with the Strength field
            // indented 8 pixels from the left.
            aiFields = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = Padding.Empty };
            aiFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49f));
            aiFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51f));
            aiField = LabeledField("Video AI", videoAi);
            strengthField = LabeledField("Strength", enhanceStrength);
            enhanceStrength.AccessibleName = "Video AI enhance strength";
            strengthField.Margin = new Padding(8, 2, 0, 2);
            aiFields.Controls.Add(aiField, 0, 0);
            aiFields.Controls.Add(strengthField, 1, 0);
            AddRow(settingsFields, aiFields);
            Wrap(aiHint); AddRow(settingsFields, aiHint);
            AddRow(settingsFields, advanced);
            advancedFields = FormTable();
            advancedFields.Padding = new Padding(0, 0, 0, 8);
            advancedFields.Margin = Padding.Empty;
            videoField = Field(advancedFields, "Video resolution", resolution);
            // Width and height edits sit in one row with a "×" label between them, kept as
            // dimensions. It follows the resolution picker.
            dimensions = Row(width, Theme.Label("×"), height);
            AddRow(advancedFields, dimensions);
            smoothingField = Field(advancedFields, "Frame rate", smooth);
            AddRow(advancedFields, restoration);
            Wrap(smoothingHint); AddRow(advancedFields, smoothingHint);
            gifField = Field(advancedFields, "GIF width / frames per second", Row(gifWidth, Theme.Label("px"), gifFps, Theme.Label("fps")));
            AddRow(advancedFields, target);
            AddRow(advancedFields, targetMB);
            sizeHelp = Theme.Label("Approximate size · two-pass conversion");
            sizeHelp.Font = new Font("Segoe UI", 9f);
            Wrap((Label)sizeHelp);
            AddRow(advancedFields, sizeHelp);
            Wrap(audioHint); AddRow(advancedFields, audioHint);
            audioField = Field(advancedFields, "Audio track", audio);
            AddRow(settingsFields, advancedFields);
            AddRow(settingsFields, applyAll);
            AddRow(layout, settingsFields);
            inspector.Controls.Add(layout);
            // Called once advancedFields is built, so the advanced section starts collapsed.
            SetAdvanced(false);
        }
    }
}
