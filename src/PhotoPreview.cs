/*
 * Draws a preview control that paints the original bitmap, the edited bitmap or both in two
 * side-by-side panes, either fitted to the pane or at 100 percent with a pan position. SetImages
 * hands both bitmaps to the control, which then owns and disposes them. At 100 percent, mouse
 * drags and arrow keys move a shared centre point that PictureArea turns into the drawn rectangle.
 * When PickingSample is set, clicks and arrow keys instead pick a pixel of the original, mark it
 * with a cross and raise SamplePointChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Velmevan.Media
{
    sealed class PhotoPreview : Control
    {
        new int DeviceDpi { get { return Theme.Dpi(this); } }
        /// <summary>
        /// Owned by the control: each bitmap is disposed when SetImages replaces it or when the
        /// control is disposed.
        /// </summary>
        private Bitmap before, after;
        /// <summary>
        /// Last mouse position during a drag; each move pans by the difference and then resets this
        /// value.
        /// </summary>
        private Point dragFrom;
        private bool actualSize;
        private PhotoPreviewMode mode;
        /// <summary>
        /// Pan position as a fraction of the image size, from 0 to 1 on each axis, used only at 100
        /// percent; 0.5 shows the middle.
        /// </summary>
        private PointF center = new PointF(0.5f, 0.5f);
        public PhotoPreview()
        {
            DoubleBuffered = true;
            // ResizeRedraw repaints the whole control on resize, because centring depends on the
            // size; Selectable lets it take focus for arrow keys.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleName = "Photo preview. Use arrow keys to pan at 100 percent.";
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(224, 224, 224);
        }
        public bool ActualSize { get { return actualSize; } set { actualSize = value; UpdateCursor(); Invalidate(); } }
        public PhotoPreviewMode Mode { get { return mode; } set { mode = value; Invalidate(); } }
        public Point? SamplePoint { get; private set; }
        public bool PickingSample { get; set; }
        public event EventHandler SamplePointChanged;
        private void UpdateCursor() { Cursor = ActualSize ? Cursors.SizeAll : PickingSample ? Cursors.Cross : Cursors.Default; }
        /// <summary>
        /// Pass recenter as false to keep the pan position when the same photo is shown again after
        /// an edit; the sample point is always cleared.
        /// </summary>
        public void SetImages(Bitmap original, Bitmap edited, bool recenter)
        {
            if (before != null) before.Dispose();
            if (after != null) after.Dispose();
            before = original;
            after = edited;
            SamplePoint = null;
            UpdateCursor();
            if (recenter) center = new PointF(0.5f, 0.5f);
            Invalidate();
        }
        private Rectangle Pane(int index)
        {
            if (Mode != PhotoPreviewMode.Compare) return ClientRectangle;
            // The gap between compare panes scales with DPI: 8 pixels at 96 DPI, 16 at 192. With a
            // width of 808 at 96 DPI, each pane is 400 wide and the right pane starts at x 408.
            var gap = Math.Max(1, (int)Math.Round(DeviceDpi / 96.0 * 8.0));
            var width = Math.Max(1, (ClientSize.Width - gap) / 2);
            return new Rectangle(index * (width + gap), 0, width, ClientSize.Height);
        }
        private Rectangle PictureArea(Rectangle pane, Size size)
        {
            if (!ActualSize)
            {
                var fit = Photos.Fit(size, pane.Size, true);
                return new Rectangle(pane.Left + (pane.Width - fit.Width) / 2, pane.Top + (pane.Height - fit.Height) / 2, fit.Width, fit.Height);
            }
            // An image smaller than the pane is centred; a larger one is shifted so the centre
            // point lands mid-pane, then clamped so no empty edge shows. For example, with a pane
            // 400 wide, an image 1000 wide and center.X 0.5, x is 200 - 500 = -300; center.X 0
            // gives 200, clamped to 0; center.X 1 gives -800, clamped to -600.
            var x = size.Width <= pane.Width ? (pane.Width - size.Width) / 2 : Math.Min(0, Math.Max(pane.Width - size.Width, pane.Width / 2 - (int)(center.X * size.Width)));
            var y = size.Height <= pane.Height ? (pane.Height - size.Height) / 2 : Math.Min(0, Math.Max(pane.Height - size.Height, pane.Height / 2 - (int)(center.Y * size.Height)));
            return new Rectangle(pane.Left + x, pane.Top + y, size.Width, size.Height);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Mode == PhotoPreviewMode.Compare)
            {
                PaintImage(e.Graphics, before, Pane(0));
                PaintImage(e.Graphics, after, Pane(1));
            }
            else PaintImage(e.Graphics, Mode == PhotoPreviewMode.Original ? before : after, Pane(0));
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
        }
        private void PaintImage(Graphics g, Bitmap bitmap, Rectangle pane)
        {
            if (bitmap == null || pane.Width < 1 || pane.Height < 1) return;
            // Clipping to the pane keeps a panned image from drawing into the other compare pane;
            // the saved state is restored at the end.
            var state = g.Save();
            g.SetClip(pane);
            var area = PictureArea(pane, bitmap.Size);
            using (var brush = new HatchBrush(HatchStyle.LargeCheckerBoard, Color.White, Color.Gainsboro))
                g.FillRectangle(brush, Rectangle.Intersect(area, pane));
            g.InterpolationMode = ActualSize ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(bitmap, area, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel);
            if (PickingSample && SamplePoint != null)
            {
                var point = SamplePoint.Value;
                // Adding 0.5 puts the marker at the centre of the source pixel. With a 1000-pixel
                // image fitted into 500 pixels, pixel 10 maps to area.X + 10.5 * 0.5 = area.X +
                // 5.25.
                var x = area.X + (point.X + 0.5f) * area.Width / bitmap.Width;
                var y = area.Y + (point.Y + 0.5f) * area.Height / bitmap.Height;
                var radius = 8 * DeviceDpi / 96f;
                // A thick dark cross under a thin white one keeps the marker visible on both light
                // and dark areas.
                using (var pen = new Pen(Theme.Ink, 3 * DeviceDpi / 96f)) DrawCross(g, pen, x, y, radius);
                using (var pen = new Pen(Color.White, DeviceDpi / 96f)) DrawCross(g, pen, x, y, radius);
            }
            g.Restore(state);
        }
        private static void DrawCross(Graphics graphics, Pen pen, float x, float y, float radius)
        {
            graphics.DrawLine(pen, x - radius, y, x + radius, y);
            graphics.DrawLine(pen, x, y - radius, x, y + radius);
        }
        private void PickSample(Point point)
        {
            // The point is clamped to the original's bounds, so arrow steps past an edge stay on
            // the last pixel.
            SamplePoint = new Point(Math.Max(0, Math.Min(before.Width - 1, point.X)), Math.Max(0, Math.Min(before.Height - 1, point.Y)));
            Invalidate();
            var changed = SamplePointChanged;
            if (changed != null) changed(this, EventArgs.Empty);
        }
        private void Pan(int x, int y)
        {
            if (before == null || !ActualSize) return;
            // At 100 percent one screen pixel is one image pixel, so dragging 100 pixels right on
            // an image 1000 wide lowers center.X by 0.1 and the picture follows the cursor.
            center = new PointF(Math.Max(0, Math.Min(1, center.X - x / (float)before.Width)), Math.Max(0, Math.Min(1, center.Y - y / (float)before.Height)));
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            if (PickingSample && before != null)
            {
                // Samples are always mapped through the first pane and the original, which in
                // Compare mode is the left pane. With a 4000-pixel image drawn 1000 wide, a click
                // 250 pixels into the area picks pixel 1000.
                var area = PictureArea(Pane(0), before.Size);
                if (area.Contains(e.Location)) PickSample(new Point((e.X - area.X) * before.Width / area.Width, (e.Y - area.Y) * before.Height / area.Height));
            }
            else if (ActualSize) { dragFrom = e.Location; Capture = true; }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!Capture) return;
            Pan(e.X - dragFrom.X, e.Y - dragFrom.Y);
            dragFrom = e.Location;
        }
        protected override void OnMouseUp(MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
        protected override bool IsInputKey(Keys key)
        {
            var code = key & Keys.KeyCode;
            // Arrow keys are claimed as input keys so they reach OnKeyDown instead of moving focus
            // to another control.
            if (code == Keys.Left || code == Keys.Right || code == Keys.Up || code == Keys.Down) return true;
            return base.IsInputKey(key);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var x = 0; var y = 0;
            switch (e.KeyCode)
            {
                case Keys.Left: x = -1; break;
                case Keys.Right: x = 1; break;
                case Keys.Up: y = -1; break;
                case Keys.Down: y = 1; break;
                default: return;
            }
            if (PickingSample && before != null)
            {
                var area = PictureArea(Pane(0), before.Size);
                var step = e.Shift ? 10 : 1;
                // The first arrow press with no sample yet starts from the middle of the image.
                var point = SamplePoint ?? new Point(before.Width / 2, before.Height / 2);
                // Each step covers about one screen pixel: an image 4000 wide drawn 1000 wide
                // moves 4 image pixels per press, or 40 with Shift.
                PickSample(new Point(point.X + x * step * Math.Max(1, before.Width / area.Width), point.Y + y * step * Math.Max(1, before.Height / area.Height)));
            }
            else Pan(-40 * x, -40 * y);
            e.Handled = true;
        }
        /// <summary>
        /// Repaints so that the focus rectangle appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (before != null) before.Dispose(); if (after != null) after.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
