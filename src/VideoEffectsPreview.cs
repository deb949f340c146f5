/*
 * Renders a short processed sample at the playhead and plays it, so the user can check the
 * effects before converting. The sample is six seconds of the retained range from the position,
 * or the last six seconds when the position is nearer the end. It is rendered through
 * Converter.Process into a temporary folder and played in the preview area with Playback, as the
 * slideshow preview is; Play original plays the same range of the source for comparison.
 * HasPlayed turns true once the processed sample is on screen. Closing during the render cancels
 * it and closes once it has stopped.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    internal sealed class VideoEffectsPreview : Form
    {
        private readonly MediaInfo media;
        /// <summary>
        /// A copy of the caller's settings trimmed to the sample range.
        /// </summary>
        private readonly ConversionSettings settings;
        private readonly Panel surface = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        private readonly Label state = Theme.Label("");
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Fill, Height = 6, Maximum = 1000, AccessibleName = "Sample progress" };
        private readonly Button processed = Theme.Button("Play processed", true), original = Theme.Button("Play original", false), close = Theme.Button("Close", false);
        private readonly Playback playback = new Playback();
        private readonly System.Windows.Forms.Timer playbackTimer = new System.Windows.Forms.Timer { Interval = 90 };
        /// <summary>
        /// Non-null while the sample renders.
        /// </summary>
        private CancellationTokenSource rendering;
        /// <summary>
        /// The temporary folder holding sample.mkv, deleted when the window closes.
        /// </summary>
        private PhotoWorkspace workspace;
        private MediaInfo sample;
        private bool playingSample, closePending;

        public bool HasPlayed { get; private set; }

        /// <summary>
        /// With restorationOnly, AI and smoothing are left out, so checking a crop needs no AI
        /// download.
        /// </summary>
        public VideoEffectsPreview(MediaInfo media, ConversionSettings settings, double position, bool restorationOnly)
        {
            this.media = media;
            this.settings = settings.Copy();
            if (restorationOnly) { this.settings.VideoAI = VideoAI.Off; this.settings.SmoothFps = 0; }
            // Example: a retained range of 10 to 70 and position 68 give a sample from 64 to 70.
            double end = settings.Start + settings.Duration(media);
            this.settings.Start = Math.Max(settings.Start, Math.Min(position, end - 6));
            this.settings.End = Math.Min(this.settings.Start + 6, end);
            this.settings.Format = "MKV";
            this.settings.TargetMB = 0;
            PhotoLayout.SetUp(this, "Preview changes", new Size(800, 560));
            MinimumSize = new Size(520, 400);
            var root = PhotoLayout.Stack(1);
            PhotoLayout.Add(root, PhotoLayout.Heading("Processed sample · " + MediaInfo.Time(this.settings.Start) + " to " + MediaInfo.Time(this.settings.End)), false);
            PhotoLayout.Add(root, surface, true);
            state.AutoSize = false; state.Dock = DockStyle.Fill; state.Height = 23; state.AutoEllipsis = true;
            PhotoLayout.Add(root, state, false);
            PhotoLayout.Add(root, progress, false);
            PhotoLayout.Add(root, PhotoLayout.Row(processed, original, close), false);
            Controls.Add(root);
            CancelButton = close;
            processed.Click += delegate { Play(true); };
            original.Click += delegate { Play(false); };
            close.Click += delegate { Close(); };
            playbackTimer.Tick += delegate { UpdatePlayback(); };
            surface.Resize += delegate { playback.Resize(surface); };
            Shown += async delegate { PhotoLayout.LimitToScreen(this); await Render(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (rendering != null) { closePending = true; rendering.Cancel(); e.Cancel = true; return; }
                playbackTimer.Stop(); playback.Stop();
            };
            FormClosed += delegate { playbackTimer.Dispose(); playback.Dispose(); if (workspace != null) workspace.Dispose(); };
        }

        /// <summary>
        /// Video AI is set up first, after the user agrees to the download.
        /// </summary>
        private async Task Render()
        {
            var cts = new CancellationTokenSource();
            rendering = cts;
            UpdateControls();
            IProgress<double> bar = new Progress<double>(v => { if (rendering == cts) progress.Value = (int)(Math.Min(1, v) * 1000); });
            IProgress<string> text = new Progress<string>(s => { if (rendering == cts) state.Text = s.Length > 0 ? s + "…" : "Rendering the sample…"; });
            try
            {
                if (settings.VideoAI != VideoAI.Off)
                {
                    if (!PhotoLayout.ConfirmAI(this)) { state.Text = "The sample needs the AI tools."; return; }
                    await PhotoDependencies.PrepareAI(text.Report, cts.Token);
                }
                state.Text = "Rendering the sample…";
                workspace = new PhotoWorkspace();
                string path = workspace.File("sample.mkv"), folder = workspace.Folder;
                sample = await Task.Run(delegate
                {
                    Converter.Process(media, settings, path, path + "-pass", folder, cts.Token, bar.Report, text.Report);
                    return MediaInfo.Probe(path, cts.Token);
                });
                Play(true);
            }
            catch (OperationCanceledException) { state.Text = "Preview stopped."; }
            catch (Exception ex) { if (!closePending) { state.Text = ex.Message; PhotoLayout.ShowError(this, ex); } }
            finally
            {
                rendering = null;
                cts.Dispose();
                UpdateControls();
                if (closePending) Close();
            }
        }

        /// <summary>
        /// The original plays the sample range of the source with the job's audio choice.
        /// </summary>
        private void Play(bool processedSample)
        {
            try
            {
                playingSample = processedSample;
                if (processedSample) playback.Play(sample, new ConversionSettings { AudioIndex = sample.DefaultAudio }, 0, 100, surface.ClientSize);
                else playback.Play(media, settings, settings.Start, 100, surface.ClientSize);
                state.Text = "Starting preview…";
                playbackTimer.Start();
            }
            catch (Exception ex) { EndPlayback(ex.Message); }
            UpdateControls();
        }

        /// <summary>
        /// Runs every 90 ms during playback, as in the slideshow window.
        /// </summary>
        private void UpdatePlayback()
        {
            try
            {
                if (!playback.Running) { EndPlayback(null); return; }
                if (!playback.Attached && playback.Attach(surface) && playingSample) HasPlayed = true;
                if (playback.Attached) state.Text = (playingSample ? "Processed · " : "Original · ") + MediaInfo.Time(playback.Position).Substring(0, 8);
            }
            catch (Exception ex) { EndPlayback(ex.Message); }
        }

        /// <summary>
        /// A null message shows the player's error text, or "Preview finished." when there is none.
        /// </summary>
        private void EndPlayback(string message)
        {
            playbackTimer.Stop();
            playback.Stop();
            state.Text = message ?? (playback.Error.Length == 0 ? "Preview finished." : playback.Error.Trim());
            UpdateControls();
        }

        private void UpdateControls()
        {
            processed.Enabled = rendering == null && sample != null;
            original.Enabled = rendering == null;
            progress.Visible = rendering != null;
        }
    }
}
