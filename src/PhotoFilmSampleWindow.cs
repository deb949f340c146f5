/*
 * Shows a chosen scan rendered with no edits and lets the user pick a point on it. The colour
 * measured around that point becomes Sample when the dialog closes with OK. Scans with import
 * errors are left out of the list. Each change of source, and the first showing, starts LoadScan,
 * which renders the scan off the UI thread. The loading field marks the newest load, so an older
 * or cancelled load discards its bitmap instead of filling the preview.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    // Previews the unedited original so users can choose unexposed film.
    internal sealed class PhotoFilmSampleWindow : Form
    {
        private const string Instructions =
            "Pick an unexposed patch of film. Click the scan or move the crosshair with the arrow keys.";

        private readonly ComboBox source;
        private readonly PhotoPreview scan;
        private readonly Button useSample;
        private readonly Label note;
        private readonly Photo[] sources;
        /// <summary>
        /// Token source of the newest load, or null when none is running; each load compares it
        /// with its own to learn whether it is still current.
        /// </summary>
        private CancellationTokenSource loading;
        /// <summary>
        /// Bitmap the sample is measured on; null while a scan loads or after a load failed.
        /// </summary>
        private Bitmap image;

        public Color Sample { get; private set; }

        public PhotoFilmSampleWindow(IEnumerable<Photo> photos, Photo current)
        {
            sources = photos.Where(photo => photo.ImportError == null).ToArray();
            PhotoLayout.SetUp(this, "Sample film border", new Size(740, 580));
            MinimumSize = new Size(460, 340);

            // Counts each file name, ignoring case, so a name shared by several scans gets its
            // folder appended, e.g. two frame.png scans show as "frame.png · " plus their folders.
            var names = sources.GroupBy(photo => Path.GetFileName(photo.Path),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(),
                    StringComparer.OrdinalIgnoreCase);
            source = PhotoLayout.Choice("Source scan", sources.Select(photo =>
            {
                string file = Path.GetFileName(photo.Path);
                return names[file] == 1
                    ? file
                    : file + " · " + Path.GetDirectoryName(photo.Path);
            }).ToArray());
            source.Width = 325;
            // IndexOf gives -1 when current is not among the listed scans, so the first scan is
            // selected instead.
            source.SelectedIndex = Math.Max(0, Array.IndexOf(sources, current));

            scan = new PhotoPreview
            {
                Mode = PhotoPreviewMode.Original,
                PickingSample = true,
                AccessibleName = "Unedited scan. Use arrow keys to position the film sample."
            };
            useSample = Theme.Button("Use sample", true);
            note = Theme.Label(Instructions);
            Button cancel = Theme.Button("Cancel", false);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = useSample;
            CancelButton = cancel;
            // Stays disabled until a scan is loaded and a point is picked.
            useSample.Enabled = false;

            var root = PhotoLayout.Stack(1);
            PhotoLayout.Add(root,
                PhotoLayout.Row(PhotoLayout.Heading("Source scan"), source), false);
            PhotoLayout.Add(root, note, false);
            PhotoLayout.Add(root, scan, true);
            PhotoLayout.Add(root, PhotoLayout.Row(useSample, cancel), false);
            Controls.Add(root);
            // Lets the instructions wrap to the panel width; a height of 0 leaves the height
            // unlimited, and Max keeps the width at least 1.
            root.SizeChanged += (sender, args) => note.MaximumSize = new Size(
                Math.Max(1, root.DisplayRectangle.Width - note.Margin.Horizontal), 0);

            scan.SamplePointChanged += (sender, args) =>
            {
                useSample.Enabled = true;
                note.Text = Instructions;
            };
            useSample.Click += (sender, args) =>
            {
                if (image == null || !scan.SamplePoint.HasValue) return;
                // Null when the area around the point holds no opaque pixel, for instance when the
                // point lies outside the image.
                Color? sample = PhotoFilm.Sample(image, scan.SamplePoint.Value);
                if (!sample.HasValue)
                {
                    note.Text = "Choose a patch with visible film.";
                    return;
                }
                Sample = sample.Value;
                DialogResult = DialogResult.OK;
            };
            source.SelectedIndexChanged += async delegate
            {
                await LoadScan();
            };
            Shown += async delegate
            {
                PhotoLayout.LimitToScreen(this);
                await LoadScan();
            };
            // Cancels a running render; that load then sees loading changed and drops its result.
            FormClosed += delegate
            {
                if (loading != null)
                {
                    loading.Cancel();
                    loading = null;
                }
            };
        }

        private async Task LoadScan()
        {
            if (loading != null) loading.Cancel();
            var current = new CancellationTokenSource();
            loading = current;
            // Preview and image are cleared before rendering so the previous scan cannot be
            // sampled meanwhile.
            scan.SetImages(null, null, true);
            image = null;
            useSample.Enabled = false;
            note.Text = "Opening the unedited scan…";
            Photo photo = sources[source.SelectedIndex];
            try
            {
                // Runs on a worker thread: renders the scan with an empty PhotoEdits to a
                // temporary file, then loads it; the workspace is disposed once the bitmap is
                // read.
                Func<Bitmap> load = () =>
                {
                    using (var work = new PhotoWorkspace())
                    {
                        string path = work.File("scan.png");
                        Photos.Render(photo, new PhotoEdits(), path,
                            current.Token);
                        return Photos.LoadBitmap(path);
                    }
                };
                Bitmap result = await Task.Run(load);
                // Another load started or the form closed during rendering, so this bitmap is
                // stale and is freed here.
                if (loading != current || IsDisposed) { result.Dispose(); return; }
                image = result;
                scan.SetImages(image, null, true);
                note.Text = Instructions;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // A superseded load stays silent so it cannot overwrite the newer load's note.
                if (loading == current && !IsDisposed)
                    note.Text = "The source scan could not be opened. Choose another scan or cancel.";
            }
            finally
            {
                // Only the newest load clears the field; an older one leaves the newer token in
                // place.
                if (loading == current) loading = null;
                current.Dispose();
            }
        }
    }
}
