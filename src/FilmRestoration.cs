/*
 * Turns film restoration choices into an ffmpeg filter chain and provides a dialog to edit them.
 * FilmRestoration holds the options. Filters builds the comma-joined chain, AnalyzeJitter runs the
 * vidstabdetect pass that writes film.trf for the later vidstabtransform step, and DetectCrop
 * reads cropdetect output to propose a border crop. FilmRestorationWindow loads a FilmRestoration
 * into its controls and reads it back through Result. It keeps a crop only after DetectCrop has
 * confirmed it on a sample near the preview position. While detection runs, the shared check token
 * makes Cancel and closing stop the detection instead of dismissing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    internal struct FilmRestoration
    {
        /// <summary>
        /// Captures width, height, x and y, in that order, from a cropdetect report line such as
        /// "crop=1920:800:0:140".
        /// </summary>
        private static readonly Regex CropPattern = new Regex(@"\bcrop=(\d+):(\d+):(\d+):(\d+)",
            RegexOptions.CultureInvariant);
        public bool Flicker, Jitter, Grain, Scratches;
        public int Levels, Warmth;
        public Rectangle Crop;

        /// <summary>
        /// Turns on flicker, jitter and grain only; the dialog's Gentle button keeps its own
        /// scratch and crop state on top of this.
        /// </summary>
        public static FilmRestoration Gentle =>
            new FilmRestoration { Flicker = true, Jitter = true, Grain = true };

        /// <summary>
        /// Any option that would change the output counts, including a non-empty crop.
        /// </summary>
        public bool Active => Flicker || Jitter || Grain || Scratches ||
            Levels != 0 || Warmth != 0 || !Crop.IsEmpty;

        public Rectangle CropFor(MediaInfo media)
        {
            Rectangle source = new Rectangle(0, 0, media.Width, media.Height);
            // A stored crop is used only if it is at least 2×2 and lies fully inside the frame;
            // otherwise the whole frame is returned. For a 1920×1080 source, a crop 1×800 at 0,140
            // falls back to 0,0 1920×1080.
            return Crop.Width >= 2 && Crop.Height >= 2 && source.Contains(Crop) ? Crop : source;
        }

        public string Filters(MediaInfo media, bool toneMap)
        {
            List<string> parts = new List<string>();
            // Tone mapping comes first, so every later filter sees the converted image.
            if (toneMap && media.Hdr)
                parts.Add(Converter.Scale(media, new Size(media.Width, media.Height), false));
            // Uses the same 64-pixel limit as AnalyzeJitter, so the transform only runs when the
            // detect pass has been allowed to write film.trf. The transform reads film.trf by
            // relative name, so AnalyzeJitter must run first and resolve that name to the same
            // file.
            if (Jitter && media.Width >= 64 && media.Height >= 64)
            {
                parts.Add("format=yuv444p");
                parts.Add("vidstabtransform=input=film.trf:smoothing=8:maxshift=8:maxangle=0.008:" +
                    "optzoom=0:zoom=3:crop=black:interpol=bicubic");
            }
            if (Flicker)
                parts.Add("deflicker=size=5:mode=median");
            if (Grain)
                parts.Add("hqdn3d=1.2:1.0:1.8:1.5");
            // Levels maps linearly to contrast: 20 gives 1.2, and −30 gives 0.7.
            if (Levels != 0)
                parts.Add("eq=contrast=" + Tools.Number(1 + Levels / 100.0));
            if (Warmth != 0)
            {
                // Warmth shifts red and blue in opposite directions by Warmth/200. For example, 20
                // gives rm=0.1 and bm=-0.1, with pl=1 asking colorbalance to preserve lightness.
                string high = Tools.Number(Warmth / 200.0);
                string low = Tools.Number(-Warmth / 200.0);
                parts.Add("colorbalance=rm=" + high + ":bm=" + low + ":pl=1");
            }
            // Crop is added last, after stabilization and colour changes.
            if (!Crop.IsEmpty)
            {
                Rectangle c = CropFor(media);
                parts.Add("crop=" + c.Width + ":" + c.Height + ":" + c.X + ":" + c.Y + ":exact=1");
            }
            return string.Join(",", parts);
        }

        public static void AnalyzeJitter(MediaInfo media, ConversionSettings settings,
            string scratchVideo, string folder, CancellationToken token)
        {
            if (!settings.Restoration.Jitter || media.Width < 64 || media.Height < 64)
                return;
            List<string> args = VideoEffects.Ffmpeg("error");
            // Without a scratch video, the clip is cut from the source and its stream is picked by
            // the source's video index. With a scratch video, its first video stream is analysed
            // instead.
            if (scratchVideo == null)
                VideoEffects.ClipInput(args, media, settings);
            else
                args.AddRange(new[] { "-i", scratchVideo });
            string filter = "format=yuv444p,vidstabdetect=shakiness=4:accuracy=9:" +
                "mincontrast=0.25:result=film.trf";
            // HDR conversion is added only when reading the original source.
            if (scratchVideo == null && media.Hdr)
                filter = Converter.Scale(media, new Size(media.Width, media.Height), false) + "," + filter;
            // Output goes to the null muxer, so the only lasting result of this pass is the
            // film.trf file. Passthrough frame timing keeps frames from being duplicated or
            // dropped.
            args.AddRange(new[] { "-map", scratchVideo == null ? "0:" + media.VideoIndex : "0:v:0",
                "-an", "-vf", filter, "-fps_mode", "passthrough", "-f", "null", "NUL" });
            Tools.Run("ffmpeg", args, token, null, 0, null, folder);
        }

        public static Rectangle DetectCrop(MediaInfo media, ConversionSettings settings,
            CancellationToken token)
        {
            // The log level is "info" because the cropdetect reports parsed below are read from
            // the tool's output lines.
            List<string> args = VideoEffects.Ffmpeg("info");
            VideoEffects.ClipInput(args, media, settings);
            args.AddRange(new[] { "-map", "0:" + media.VideoIndex, "-an",
                "-vf", "cropdetect=limit=0.09:round=2:skip=0:reset_count=12",
                "-fps_mode", "passthrough", "-f", "null", "NUL" });
            List<Rectangle> frames = new List<Rectangle>();
            Tools.Run("ffmpeg", args, token, null, 0, line =>
            {
                Match m = CropPattern.Match(line);
                if (!m.Success) return;
                int[] values = m.Groups.Cast<Group>().Skip(1)
                    .Select(g => int.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
                // The regex groups are width, height, x and y. So "crop=1920:800:0:140" becomes
                // the rectangle at 0,140 of size 1920×800.
                Rectangle c = new Rectangle(values[2], values[3], values[0], values[1]);
                // Reports smaller than half the frame in either direction are ignored. For
                // 1920×1080, a crop needs a width of at least 960 and a height of at least 540.
                if (c.Width >= media.Width / 2 && c.Height >= media.Height / 2)
                    frames.Add(c);
            }, null);
            if (frames.Count == 0)
                return Rectangle.Empty;
            // The result covers every accepted report: smallest left and top, largest right and
            // bottom. Left and top are rounded down to even values.
            int left = frames.Min(c => c.Left) & ~1;
            int top = frames.Min(c => c.Top) & ~1;
            // Addition binds before the mask, so right and bottom are rounded up to even values.
            // For example, 1917 becomes 1918 and 1918 stays 1918; the result is never past the
            // frame edge.
            int right = Math.Min(media.Width, frames.Max(c => c.Right) + 1 & ~1);
            int bottom = Math.Min(media.Height, frames.Max(c => c.Bottom) + 1 & ~1);
            // Edges within 4 pixels of the frame border snap to it. For a 1920-wide frame, right
            // 1918 becomes 1920 and left 2 becomes 0.
            if (left < 4) left = 0;
            if (top < 4) top = 0;
            if (media.Width - right < 4) right = media.Width;
            if (media.Height - bottom < 4) bottom = media.Height;
            // A result equal to the full frame means there is no border, so it is reported as
            // Empty.
            return left != 0 || top != 0 || right != media.Width || bottom != media.Height
                ? Rectangle.FromLTRB(left, top, right, bottom) : Rectangle.Empty;
        }
    }

    internal sealed class FilmRestorationWindow : Form
    {
        private readonly CheckBox flicker = Option("Reduce flicker");
        private readonly CheckBox jitter = Option("Stabilize jitter");
        private readonly CheckBox grain = Option("Reduce grain");
        private readonly CheckBox scratches = Option("Automatic scratch removal");
        private readonly CheckBox crop = Option("Crop black borders");
        private readonly TrackBar levels = Slider("Levels");
        private readonly TrackBar warmth = Slider("Warmth");
        private readonly Label cropStatus = Theme.Label("");
        private readonly Button preview = Theme.Button("Preview changes", false);
        private readonly Button apply = Theme.Button("Apply", true);
        private readonly Button cancel = Theme.Button("Cancel", false);
        private readonly Button gentle = Theme.Button("Gentle", false);
        private readonly Button reset = Theme.Button("Reset", false);
        /// <summary>
        /// Holds the crop found by DetectCrop or loaded from settings. Result uses it only while
        /// the crop box is ticked, and Apply stays disabled while the box is ticked but this is
        /// empty.
        /// </summary>
        private Rectangle verifiedCrop;
        /// <summary>
        /// Non-null only while a crop detection is running. Cancel and FormClosing check it to stop
        /// the detection instead of closing the dialog.
        /// </summary>
        private CancellationTokenSource check;

        private static CheckBox Option(string text)
        {
            return new CheckBox { Text = text, AutoSize = true };
        }

        private static TrackBar Slider(string name)
        {
            // Both sliders run from −30 to 30. TrackBar throws if LoadSettings passes a Levels or
            // Warmth value outside that range.
            return new TrackBar
            {
                AccessibleName = name, Minimum = -30, Maximum = 30, TickFrequency = 10,
                Width = 250, Height = 32, AutoSize = false
            };
        }

        public FilmRestoration Result
        {
            get
            {
                return new FilmRestoration
                {
                    Flicker = flicker.Checked, Jitter = jitter.Checked, Grain = grain.Checked,
                    Scratches = scratches.Checked, Levels = levels.Value, Warmth = warmth.Value,
                    Crop = crop.Checked ? verifiedCrop : Rectangle.Empty
                };
            }
        }

        public FilmRestorationWindow(MediaInfo media, ConversionSettings source, double position,
            int files, bool allowCrop)
        {
            Text = "Film restoration";
            Font = new Font("Segoe UI", 10f);
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = MaximizeBox = MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
            // The count label is shown only when more than one video is being edited.
            if (files > 1)
                panel.Controls.Add(Theme.Label("Apply to " + files + " videos"));
            panel.Controls.Add(Row(Theme.Label("Preset"), gentle, reset));
            panel.Controls.Add(flicker);
            panel.Controls.Add(jitter);
            panel.Controls.Add(grain);
            panel.Controls.Add(scratches);
            panel.Controls.Add(Theme.Label("Fading correction"));
            panel.Controls.Add(SliderRow("Levels", levels));
            panel.Controls.Add(SliderRow("Warmth", warmth));
            // Without allowCrop the crop controls are never shown, and the constructor clears the
            // box after loading.
            if (allowCrop)
            {
                panel.Controls.Add(crop);
                panel.Controls.Add(cropStatus);
            }
            panel.Controls.Add(Row(preview, apply, cancel));
            Controls.Add(panel);
            gentle.Click += delegate
            {
                // Gentle replaces the filter options but keeps the current scratch choice, the
                // verified crop and the crop tick. The tick is restored because LoadSettings would
                // otherwise tick it whenever a verified crop exists.
                FilmRestoration gentleSettings = FilmRestoration.Gentle;
                gentleSettings.Scratches = scratches.Checked;
                gentleSettings.Crop = verifiedCrop;
                bool cropChecked = crop.Checked;
                LoadSettings(gentleSettings);
                crop.Checked = cropChecked;
            };
            reset.Click += delegate
            {
                LoadSettings(new FilmRestoration());
            };
            crop.CheckedChanged += delegate { UpdateCrop(); };
            apply.DialogResult = DialogResult.OK;
            AcceptButton = apply;
            CancelButton = cancel;
            cancel.Click += delegate
            {
                // While a detection runs, Cancel only stops it; the dialog stays open.
                if (check != null) check.Cancel(); else DialogResult = DialogResult.Cancel;
            };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (check != null) { e.Cancel = true; check.Cancel(); }
            };
            preview.Click += async delegate
            {
                ConversionSettings settings = source.Copy();
                // Places a six-second sample inside the selected range. For example, with Start
                // 10, duration 60 and position 68, the sample starts at 64. If the range is
                // shorter than six seconds, the sample starts at Start.
                double previewPosition = Math.Max(settings.Start,
                    Math.Min(position, settings.Start + settings.Duration(media) - 6));
                // Detection runs only when cropping is wanted and no crop has been verified yet.
                bool checkCrop = this.crop.Checked && verifiedCrop.IsEmpty;
                if (checkCrop)
                {
                    ConversionSettings probe = settings.Copy();
                    probe.Start = previewPosition;
                    // The end is limited to the range end, so a short range gives a shorter
                    // sample.
                    probe.End = Math.Min(previewPosition + 6, settings.Start + settings.Duration(media));
                    using (CancellationTokenSource cancellation = new CancellationTokenSource())
                    {
                        check = cancellation;
                        // Controls that could change or use the crop are disabled during the
                        // background run; the finally block re-enables them.
                        crop.Enabled = preview.Enabled = apply.Enabled = reset.Enabled = false;
                        cropStatus.Text = "Checking the six-second sample…";
                        try
                        {
                            verifiedCrop = await Task.Run(delegate
                            {
                                return FilmRestoration.DetectCrop(media, probe, cancellation.Token);
                            });
                            // No usable border: the box is unticked and the preview is skipped.
                            if (this.verifiedCrop.IsEmpty)
                            {
                                this.crop.Checked = false;
                                cropStatus.Text = "No consistent black border found in this sample.";
                                return;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            cropStatus.Text = "Crop check stopped.";
                            return;
                        }
                        catch (Exception error)
                        {
                            PhotoLayout.ShowError(this, error);
                            return;
                        }
                        finally
                        {
                            check = null;
                            crop.Enabled = preview.Enabled = reset.Enabled = true;
                            // Apply is re-enabled only if the crop is unticked or has been
                            // verified.
                            apply.Enabled = !crop.Checked || !verifiedCrop.IsEmpty;
                        }
                    }
                    UpdateCrop();
                }
                FilmRestoration current = Result;
                // Without allowCrop, the preview keeps the crop already stored in the source
                // settings.
                if (!allowCrop)
                    current.Crop = source.Restoration.Crop;
                settings.Restoration = current;
                // If the preview window reports it was not played, a crop detected in this click
                // is discarded. The status then asks for another preview, so Apply remains
                // disabled while the box is ticked.
                using (VideoEffectsPreview window = new VideoEffectsPreview(media, settings, previewPosition, true))
                { window.ShowDialog(this); if (checkCrop && !window.HasPlayed)
                    { verifiedCrop = Rectangle.Empty; UpdateCrop(); } }
            };
            // Loading ticks the crop box for a stored crop; the line after clears it when cropping
            // is not allowed.
            LoadSettings(source.Restoration);
            if (!allowCrop)
                crop.Checked = false;
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Margin = Padding.Empty };
            row.Controls.AddRange(controls);
            return row;
        }

        private static Control SliderRow(string text, TrackBar slider)
        {
            Label label = Theme.Label(text);
            label.AutoSize = false;
            label.Width = 65;
            // The initial text is the plain number. After a change it shows a sign, such as "+5",
            // "-5" or "0".
            Label value = Theme.Label(slider.Value.ToString(CultureInfo.CurrentCulture));
            slider.ValueChanged += delegate
            { value.Text = slider.Value.ToString("+0;-0;0", CultureInfo.CurrentCulture); };
            return Row(label, slider, value);
        }

        private void LoadSettings(FilmRestoration settings)
        {
            flicker.Checked = settings.Flicker;
            jitter.Checked = settings.Jitter;
            grain.Checked = settings.Grain;
            scratches.Checked = settings.Scratches;
            levels.Value = settings.Levels;
            warmth.Value = settings.Warmth;
            verifiedCrop = settings.Crop;
            // The crop box follows whether a crop is stored, so loading an empty crop, as Reset
            // does, also unticks it.
            crop.Checked = !verifiedCrop.IsEmpty;
            UpdateCrop();
        }

        private void UpdateCrop()
        {
            // Keeps Apply disabled while cropping is ticked but unverified. The status shows
            // either the verified rectangle, such as "1920 × 800 at 0, 140", or a prompt to
            // preview.
            apply.Enabled = !crop.Checked || !verifiedCrop.IsEmpty;
            cropStatus.Text = !crop.Checked ? "" : verifiedCrop.IsEmpty
                ? "Preview changes to check the proposed crop."
                : verifiedCrop.Width + " × " + verifiedCrop.Height + " at " +
                    verifiedCrop.X + ", " + verifiedCrop.Y;
        }
    }
}
