/*
 * Shows help for one workspace as a tabbed window: the constructor lays out a tab control above a
 * Close button and fills it with either the photo topics or the video and audio topics. AddTopic
 * creates a scrolling tab page and returns its content stack, and AddSection appends a bold
 * heading and a body label to such a stack, so sections only go into a stack returned by AddTopic.
 * Label widths follow the visible page width so that long text wraps instead of running past the
 * edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Velmevan.Media
{
    internal sealed class WorkspaceHelpWindow : Form
    {
        private readonly TabControl topics;

        public WorkspaceHelpWindow(MediaWorkspace workspace)
        {
            // Any workspace other than Photos gets the video and audio title and topics.
            bool photos = workspace == MediaWorkspace.Photos;
            PhotoLayout.SetUp(this, photos ? "Photos help" : "Video & Audio help", new Size(680, 430));
            MinimumSize = new Size(530, 390);
            var layout = PhotoLayout.Stack(1);
            layout.Padding = new Padding(16);
            topics = new TabControl { Dock = DockStyle.Fill, Margin = Padding.Empty, AccessibleName = "Help topics" };
            PhotoLayout.Add(layout, topics, true);
            var close = Theme.Button("Close", false);
            close.Anchor = AnchorStyles.Right;
            // Close is also the CancelButton, so Esc closes the form with the Cancel dialog
            // result.
            close.DialogResult = DialogResult.Cancel;
            close.Margin = new Padding(0, 12, 0, 0);
            PhotoLayout.Add(layout, close, false);
            CancelButton = close;
            Controls.Add(layout);
            // Screen limits and focus are applied on Shown, once the form exists on screen at its
            // final size.
            Shown += delegate { PhotoLayout.LimitToScreen(this); topics.Focus(); };
            if (photos) AddPhotoTopics();
            else AddMediaTopics();
        }

        /// <summary>
        /// Adds five tabs in display order, each with three sections that appear in the order they
        /// are added.
        /// </summary>
        private void AddPhotoTopics()
        {
            var start = AddTopic("Get started");
            AddSection(start, "Add photos", "Drop files on the Photos tab or use Add files. JPEG, PNG, WebP, TIFF, BMP and HEIC are supported. TIFF uses the first page and HEIC uses the primary image.");
            AddSection(start, "Compare your edits", "Choose Show original or Side by side. Fit shows the whole image. At 100%, drag the image or use the arrow keys to pan.");
            AddSection(start, "Switch tabs as you work", "Video and audio go to Video & Audio. Your photos and edits stay in the queue until you close the app.");
            var adjustments = AddTopic("Adjustments");
            AddSection(adjustments, "Edit a batch or one photo", "Under Apply to, choose Batch for photos that inherit batch settings or This photo for an individual edit. Reset to batch restores the batch value.");
            AddSection(adjustments, "Try a filter", "Choose a look such as Black & white or Sepia. A photo can use its own filter, including None.");
            AddSection(adjustments, "Review automatic adjustments", "Auto adjust suggests tonal changes. Review and refine them, then choose Apply or Apply all. Reset restores the defaults for the current scope.");
            var film = AddTopic("Film negatives");
            AddSection(film, "Convert a negative", "Choose B&W film to positive or Color film to positive. The color filter estimates the orange mask from each scan.");
            AddSection(film, "Sample a film border", "Choose Sample film border… and pick an unexposed patch with the mouse or arrow keys. Sample in Batch to reuse it across frames from the same roll.");
            AddSection(film, "Return to automatic estimation", "Choose Use automatic estimate to clear the sample for the current scope. If the estimate has no usable pixels, the preview and export report simple inversion.");
            var ai = AddTopic("AI tools");
            AddSection(ai, "Enhance or upscale", "Open AI tools and choose Preview whole photo. Large images use a smaller copy for preview. Choose AI Enhance (same size) in Export to enhance at the original resolution.");
            AddSection(ai, "Colorize a photo", "Download or update the color models and raise the Colorize slider. Use This photo to apply a different strength to one image.");
            AddSection(ai, "Process locally", "AI tools download their models and runtime on first use. They run locally and try the GPU first.");
            var export = AddTopic("Export");
            AddSection(export, "Choose an image format", "Export JPEG, PNG, WebP, TIFF or BMP. PNG, WebP and TIFF keep transparency. JPEG and BMP fill it with white. WebP supports up to 16,383 pixels per side.");
            AddSection(export, "Set metadata preferences", "Keep capture date drops GPS. Keep compatible metadata can include GPS and uses the optional ExifTool download. Strip all works offline. BMP has no metadata option.");
            AddSection(export, "Make a slideshow", "Choose Make slideshow to export a 1080p MP4 with optional local music. Turn on Use photo edits to include the changes you made.");
        }

        /// <summary>
        /// Adds five tabs for the shared video and audio queue in the same way as the photo topics.
        /// </summary>
        private void AddMediaTopics()
        {
            var start = AddTopic("Get started");
            AddSection(start, "Add video and audio", "Drop files into the window, click Add files or press Ctrl+O. Video and audio share one queue. Still images go to Photos.");
            AddSection(start, "Preview a file", "Select one row and choose Play. Audio shows a waveform during playback. Use Preview range to seek through the retained clip.");
            AddSection(start, "Set the output scope", "All unfinished files changes the batch and sets defaults for new imports. Choose Selected file or Selected files to change only the rows you selected.");
            var video = AddTopic("Video");
            AddSection(video, "Choose a video format", "Choose MP4 for broad compatibility, or select MKV, MOV or WebM as needed. GIF makes a looping animation without sound.");
            AddSection(video, "Adjust video settings", "Advanced settings includes resolution, frame rate and film restoration for compatible formats. MP4, MKV and MOV support an approximate target size.");
            AddSection(video, "Preview video changes", "Video AI can enhance or upscale a compatible video after a first-use model download. Select one video and choose Preview changes to compare the result.");
            var audio = AddTopic("Audio");
            AddSection(audio, "Choose an audio format", "Use MP3, M4A or Ogg for compressed files, or WAV and FLAC for lossless audio. Audio format controls audio sources in a mixed batch.");
            AddSection(audio, "Extract a soundtrack", "Select an audio format for the video source. In a mixed batch, choose it under Video format.");
            AddSection(audio, "Pick an audio track", "Select one file and choose Selected file under Apply settings to. Open Advanced settings and use Audio track to select a track or mute the audio in a video output.");
            var clips = AddTopic("Edit clips");
            AddSection(clips, "Trim a clip", "Choose Trim & preview. Drag the handles on Full source or enter start and end times. For video, step to an exact frame and press I or O to set a boundary.");
            AddSection(clips, "Join files", "Select two or more rows and choose Join selected. Review the order and format. Choose an audio output to join video and audio sources together.");
            AddSection(clips, "Split a file", "Select one row and choose File actions → Split file. Split by duration, number of parts or custom cut positions.");
            var output = AddTopic("Output");
            AddSection(output, "Convert the queue", "Choose a destination and click Convert. All ready rows are processed. In a mixed batch, set Video format and Audio format independently.");
            AddSection(output, "Stop, retry or open a result", "Stop cancels the active conversion and keeps finished files. Use Retry selected for failed or stopped files. Select a result to open it or show it in its folder.");
            AddSection(output, "Work with a CD or DVD", "Open CD / DVD directly from Video & Audio. Import tracks or titles from a disc, or choose Create disc to prepare a project from queue files.");
        }

        /// <summary>
        /// Nests a top-docked, auto-sizing stack inside a scrolling panel, so the panel scrolls
        /// once the stack grows taller than the visible page.
        /// </summary>
        private TableLayoutPanel AddTopic(string title)
        {
            var tab = new TabPage(title) { BackColor = Color.White };
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var content = PhotoLayout.Stack(1);
            content.Dock = DockStyle.Top;
            content.Padding = new Padding(20, 12, 20, 12);
            content.AutoSize = true;
            content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            scroll.Controls.Add(content);
            tab.Controls.Add(scroll);
            topics.TabPages.Add(tab);
            scroll.ClientSizeChanged += delegate
            {
                // Leaves room for the padding and a vertical scroll bar whether or not one is
                // shown, with a floor of 1; e.g. a 600-pixel client with 40 pixels of padding and
                // a 17-pixel scroll bar gives 543.
                int width = Math.Max(1, scroll.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
                content.SuspendLayout();
                // A maximum height of 0 leaves height unlimited so labels grow downward as they
                // wrap; only children present at a resize are limited, and ones added later wait
                // for the next size change.
                foreach (Control child in content.Controls) child.MaximumSize = new Size(width, 0);
                content.ResumeLayout(true);
            };
            return content;
        }

        /// <summary>
        /// Adds the heading and body as two consecutive rows of the given stack.
        /// </summary>
        private void AddSection(TableLayoutPanel parent, string title, string text)
        {
            var heading = Theme.Label(title);
            heading.ForeColor = Theme.Ink;
            // Uses a bold copy of the form's current font.
            var bold = new Font(Font, FontStyle.Bold);
            heading.Font = bold;
            heading.Disposed += delegate { bold.Dispose(); };
            heading.Margin = new Padding(0, 8, 0, 4);
            var body = Theme.Label(text);
            body.ForeColor = Theme.Ink;
            body.Margin = new Padding(0, 0, 0, 8);
            PhotoLayout.Add(parent, heading, false);
            PhotoLayout.Add(parent, body, false);
        }
    }
}
