/*
 * Provides the shared palette, factories for themed buttons and labels, and RangeControl, a
 * two-track slider. Its top track runs from Start to End and moves the preview position; its
 * bottom track runs from 0 to Duration and carries the start and end handles. Mouse drags and
 * arrow keys update these values and report through events, and frame stepping is left to whoever
 * handles FrameStepRequested.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace Velmevan.Media {
    static class Theme {
        public static readonly Color Ink = Color.FromArgb(28, 43, 57), Muted = Color.FromArgb(102, 118, 133), Accent = Color.FromArgb(0, 119, 108),
            Light = Color.FromArgb(239, 245, 245), Canvas = Color.FromArgb(245, 247, 249), Border = Color.FromArgb(220, 227, 232);
        public static Button Button(string text, bool primary = false) {
            // Buttons must come from this method, because Quiet casts to ActionButton.
            var button = new ActionButton(primary) {
                Text = text, AutoSize = true, MinimumSize = new Size(90, 36), Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.White, ForeColor = primary ? Color.White : Ink, Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(207, 217, 223);
            // Disabled primary buttons turn to the light fill, and all disabled buttons use the
            // muted text colour.
            button.EnabledChanged += delegate {
                button.BackColor = primary ? (button.Enabled ? Accent : Light) : Color.White;
                button.ForeColor = button.Enabled ? (primary ? Color.White : Ink) : Muted;
            };
            return button;
        }
        public static void Quiet(Button button) {
            ((ActionButton)button).Quiet = true;
            button.MinimumSize = new Size(58, 32);
            button.Padding = new Padding(8, 3, 8, 3);
        }
        /// <summary>
        /// Control.DeviceDpi where Windows Forms has it; Mono's lacks it, and 96 stands in there.
        /// </summary>
        public static int Dpi(Control control) { try { return DeviceDpi(control); } catch (MissingMethodException) { return 96; } }
        [MethodImpl(MethodImplOptions.NoInlining)] static int DeviceDpi(Control control) { return control.DeviceDpi; }
        /// <summary>
        /// UseMnemonic is off so an ampersand in text shows literally.
        /// </summary>
        public static Label Label(string text = "") { return new Label { Text = text, AutoSize = true, UseMnemonic = false, ForeColor = Muted, Margin = new Padding(0, 5, 0, 5) }; }
    }
    sealed class FrameStepEventArgs : EventArgs {
        public readonly int Steps;
        public bool Handled;
        public FrameStepEventArgs(int steps) { Steps = steps; }
    }
    sealed class RangeControl : Control {
        /// <summary>
        /// MoveTo keeps Start at or below End - MinimumSpan and End at or above Start +
        /// MinimumSpan. Fields set directly from outside bypass this.
        /// </summary>
        public double Duration = 1, Start, End = 1, MinimumSpan = 0.05;
        double position;
        /// <summary>
        /// 0 means no drag, 1 the start handle, 2 the end handle, and 3 the preview marker.
        /// </summary>
        int drag;
        public bool VideoFrames = true;
        /// <summary>
        /// Always clamped into [Start, End], so the marker stays inside the kept range.
        /// </summary>
        public double Position { get { return position; } set { position = Math.Max(Start, Math.Min(End, value)); } }
        public bool DraggingPreview { get { return drag == 3 && Capture; } }
        public event EventHandler RangeChanged, PositionChanged, PreviewDragEnded;
        public event EventHandler<FrameStepEventArgs> FrameStepRequested;
        public RangeControl() {
            Height = 104;
            TabStop = true;
            DoubleBuffered = true;
            AccessibleName = "Clip range and preview position";
            AccessibleDescription = "Preview range seeks inside the retained clip. Full source sets the start and end. Left and Right step one video frame or 0.1 seconds of audio. Shift with an arrow seeks one second. Home and End seek to the range boundaries.";
            Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Scale from 96-DPI layout units to device pixels; all geometry below is multiplied by it.
        /// </summary>
        new int DeviceDpi { get { return Theme.Dpi(this); } }
        float Unit { get { return DeviceDpi / 96f; } }
        /// <summary>
        /// Maps source time onto the bottom track with a 14-unit inset on each side. At 96 DPI with
        /// Width 228 and Duration 10, a value of 5 maps to 14 + 0.5 × 200 = 114; Value does the
        /// reverse.
        /// </summary>
        int X(double value) { return (int)(14 * Unit + Math.Max(0, Math.Min(Duration, value)) / Math.Max(0.001, Duration) * (Width - 28 * Unit)); }
        double Value(int x) { return Math.Max(0, Math.Min(Duration, (x - 14.0 * Unit) / Math.Max(1, Width - 28 * Unit) * Duration)); }
        /// <summary>
        /// Maps onto the same pixel span, but from Start to End, so the preview track always shows
        /// only the kept range.
        /// </summary>
        int PreviewX(double value) { return (int)(14 * Unit + Math.Max(0, Math.Min(1, (value - Start) / Math.Max(0.000001, End - Start))) * (Width - 28 * Unit)); }
        double PreviewValue(int x) { return Start + Math.Max(0, Math.Min(1, (x - 14.0 * Unit) / Math.Max(1, Width - 28 * Unit))) * (End - Start); }
        /// <summary>
        /// Raises PositionChanged even when clamping leaves the position unchanged.
        /// </summary>
        public void Seek(double value) { Position = value; Invalidate(); if (PositionChanged != null) PositionChanged(this, EventArgs.Empty); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var unit = Unit;
            TextRenderer.DrawText(graphics, "Preview range", Font, new Point((int)(10 * unit), 0), Theme.Muted);
            TextRenderer.DrawText(graphics, "Full source · drag start and end", Font, new Point((int)(10 * unit), (int)(52 * unit)), Theme.Muted);
            using (var track = new Pen(Theme.Border, 5 * unit)) {
                graphics.DrawLine(track, 14 * unit, 31 * unit, Width - 14 * unit, 31 * unit);
                graphics.DrawLine(track, 14 * unit, 85 * unit, Width - 14 * unit, 85 * unit);
            }
            using (var selected = new Pen(Theme.Accent, 5 * unit)) {
                graphics.DrawLine(selected, 14 * unit, 31 * unit, PreviewX(Position), 31 * unit);
                graphics.DrawLine(selected, X(Start), 85 * unit, X(End), 85 * unit);
            }
            using (Brush accent = new SolidBrush(Theme.Accent)) {
                foreach (var value in new[] { Start, End }) using (var shape = ActionButton.Rounded(new RectangleF((float)(X(value) - 7 * unit), 74 * unit, 14 * unit, 23 * unit), 3 * unit)) graphics.FillPath(accent, shape);
            }
            using (var divider = new Pen(Color.White, 1.5f * unit)) {
                graphics.DrawLine(divider, X(Start), 80 * unit, X(Start), 91 * unit);
                graphics.DrawLine(divider, X(End), 80 * unit, X(End), 91 * unit);
            }
            using (Brush marker = new SolidBrush(Theme.Ink)) graphics.FillEllipse(marker, (float)(PreviewX(Position) - 6 * unit), 25 * unit, 12 * unit, 12 * unit);
            if (Focused) ControlPaint.DrawFocusRectangle(graphics, new Rectangle(1, 1, Width - 2, Height - 2));
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            Capture = true;
            // Presses above the 48-unit line grab the preview marker. Below it, the nearer handle
            // is chosen, with ties going to the start handle.
            drag = e.Y < 48 * Unit ? 3 : Math.Abs(e.X - X(Start)) <= Math.Abs(e.X - X(End)) ? 1 : 2;
            MoveTo(e.X);
        }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture && drag != 0) MoveTo(e.X); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; }
        /// <summary>
        /// Runs both on mouse-up and on lost capture; drag is cleared before PreviewDragEnded
        /// fires, so DraggingPreview is already false for handlers.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            if (Capture) return;
            var previewDragged = drag == 3;
            drag = 0;
            if (previewDragged && PreviewDragEnded != null) PreviewDragEnded(this, EventArgs.Empty);
        }
        void MoveTo(int x) {
            var value = Value(x);
            // With End 10 and MinimumSpan 0.05, dragging the start handle to 12 leaves Start at
            // 9.95. After moving a handle, the position jumps to that handle.
            if (drag == 1) Start = Math.Min(value, Math.Max(0, End - MinimumSpan));
            if (drag == 2) End = Math.Max(value, Math.Min(Duration, Start + MinimumSpan));
            if (drag == 3) { Position = PreviewValue(x); if (PositionChanged != null) PositionChanged(this, EventArgs.Empty); }
            else { Position = drag == 1 ? Start : End; if (RangeChanged != null) RangeChanged(this, EventArgs.Empty); }
            Invalidate();
        }
        /// <summary>
        /// Without this, arrows, Home and End would move focus instead of reaching OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) {
            switch (keyData & Keys.KeyCode) {
            case Keys.Left:
            case Keys.Right:
            case Keys.Home:
            case Keys.End:
                return true;
            default:
                return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
                var direction = e.KeyCode == Keys.Left ? -1 : 1;
                // Plain arrows with VideoFrames only raise the event. Otherwise they seek 0.1 s,
                // or 1 s with Shift, and Seek clamps the result into the range.
                if (VideoFrames && !e.Shift) { if (FrameStepRequested != null) FrameStepRequested(this, new FrameStepEventArgs(direction)); }
                else Seek(Position + direction * (e.Shift ? 1 : .1));
            }
            else if (e.KeyCode == Keys.Home) Seek(Start);
            else if (e.KeyCode == Keys.End) Seek(End);
            else return;
            // Only reached for handled keys; suppressing the key press keeps it from propagating
            // further.
            e.Handled = e.SuppressKeyPress = true;
        }
    }
    /// <summary>
    /// The themed button that Theme.Button creates: a rounded fill and border in the theme colours,
    /// and a transport glyph in place of the text when Icon is set. Quiet buttons draw no border
    /// until hovered.
    /// </summary>
    sealed class ActionButton : Button {
        readonly bool primary;
        bool quiet, hover;
        TransportIcon icon;
        public ActionButton(bool primary) { this.primary = primary; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true); }
        public bool Quiet { get { return quiet; } set { quiet = value; Invalidate(); } }
        public TransportIcon Icon { get { return icon; } set { icon = value; Invalidate(); } }
        new int DeviceDpi { get { return Theme.Dpi(this); } }
        /// <summary>
        /// A rectangle with rounded corners; the caller disposes the path.
        /// </summary>
        public static GraphicsPath Rounded(RectangleF bounds, float radius) {
            var path = new GraphicsPath();
            float d = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.X, bounds.Y, d, d, 180, 90);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270, 90);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; float unit = DeviceDpi / 96f;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Canvas);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill = hover && Enabled && !primary ? Theme.Light : BackColor;
            Color border = quiet && !hover ? fill : Focused && Enabled ? Theme.Accent : FlatAppearance.BorderColor;
            using (var path = Rounded(new RectangleF(.5f, .5f, Width - 2, Height - 2), 6 * unit))
            using (var brush = new SolidBrush(fill)) using (var pen = new Pen(border)) { g.FillPath(brush, path); g.DrawPath(pen, path); }
            // An ampersand before a letter marks the access key and is hidden; one before a space shows.
            var prefix = UseMnemonic && !Text.Contains("& ") ? TextFormatFlags.HidePrefix : TextFormatFlags.NoPrefix;
            if (icon == TransportIcon.None) { TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | prefix); return; }
            float size = 12 * unit, x = (Width - size) / 2f, y = (Height - size) / 2f;
            using (var brush = new SolidBrush(ForeColor)) {
                switch (icon) {
                    case TransportIcon.Play: g.FillPolygon(brush, new[] { new PointF(x + size * .15f, y), new PointF(x + size, y + size / 2), new PointF(x + size * .15f, y + size) }); break;
                    case TransportIcon.Pause: g.FillRectangle(brush, x + size * .1f, y, size * .3f, size); g.FillRectangle(brush, x + size * .6f, y, size * .3f, size); break;
                    case TransportIcon.Stop: g.FillRectangle(brush, x + size * .1f, y + size * .1f, size * .8f, size * .8f); break;
                    case TransportIcon.PreviousFrame: g.FillRectangle(brush, x, y, size * .2f, size); g.FillPolygon(brush, new[] { new PointF(x + size, y), new PointF(x + size * .3f, y + size / 2), new PointF(x + size, y + size) }); break;
                    case TransportIcon.NextFrame: g.FillRectangle(brush, x + size * .8f, y, size * .2f, size); g.FillPolygon(brush, new[] { new PointF(x, y), new PointF(x + size * .7f, y + size / 2), new PointF(x, y + size) }); break;
                }
            }
        }
    }
    /// <summary>
    /// Hosts the still-frame picture and the player's window; it leaves its children's area
    /// unpainted so the player's frames are not painted over.
    /// </summary>
    sealed class PreviewSurface : Panel {
        protected override CreateParams CreateParams { get { var parameters = base.CreateParams; parameters.Style |= 0x02000000; return parameters; } }
    }
    /// <summary>
    /// A thin progress bar in the accent colour. Value is clamped to 0..Maximum, which is 1000
    /// unless set.
    /// </summary>
    sealed class AccentProgress : Control {
        int value, maximum = 1000;
        public AccentProgress() { DoubleBuffered = true; Height = 6; }
        public int Maximum { get { return maximum; } set { maximum = Math.Max(1, value); Value = this.value; } }
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(maximum, value)); Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Theme.Border);
            using (var brush = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(brush, 0, 0, (int)((long)Width * value / maximum), Height);
        }
    }
}
