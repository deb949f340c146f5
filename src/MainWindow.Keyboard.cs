using System.Windows.Forms;

namespace Velmevan.Media
{
    partial class MainWindow
    {
        new int DeviceDpi { get { return Theme.Dpi(this); } }
        // Both keyboard routes.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true stops the key from reaching the focused control; Delete and Ctrl+A
            // act only while the grid has focus.
            if (keyData == (Keys.Control | Keys.O))
            {
                RequestFilePicker();
                return true;
            }
            if (keyData == Keys.F1)
            {
                ShowWorkspaceHelp();
                return true;
            }
            if (keyData == Keys.Delete && grid.Focused && !working && !importing)
            {
                RemoveSelected();
                return true;
            }
            if (keyData == (Keys.Control | Keys.A) && grid.Focused)
            {
                grid.SelectAll();
                return true;
            }
            if (HandleTrimKey(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Returns false for keys that are not trim keys, so ProcessCmdKey passes them on. Keys
        /// count only outside the photo workspace, with one selected file, nothing busy, and either
        /// trim mode on or the range focused.
        /// </summary>
        bool HandleTrimKey(Keys keys)
        {
            // A chooser can own focus. Never convert its keys into trim changes.
            if (workspace == MediaWorkspace.Photos || !SingleSelection() || Busy
                || (!trimming && !range.Focused) || tabs.Focused ||
                grid.ContainsFocus || from.ContainsFocus || to.ContainsFocus)
                return false;
            Keys code = keys & Keys.KeyCode, mods = keys & Keys.Modifiers;
            if ((mods & (Keys.Control | Keys.Alt)) != 0) return false;
            if (code == Keys.Left || code == Keys.Right)
            {
                // Plain Left or Right on a video steps one frame and keeps the task in
                // frameStepTask; Shift moves one second, and plain arrows on audio move 0.1 s.
                // From position 10, Shift+Right seeks 11 and Right on audio seeks 10.1.
                int direction = code == Keys.Left ? -1 : 1;
                if ((mods & Keys.Shift) == 0 && current.Media.HasVideo)
                    frameStepTask = StepFrames(direction);
                else
                    range.Seek(range.Position + direction * ((mods & Keys.Shift) != 0 ? 1 : .1));
                return true;
            }
            if (code == Keys.Home || code == Keys.End)
            {
                range.Seek(code == Keys.Home ? range.Start : range.End);
                return true;
            }
            if (mods == Keys.None && code == Keys.Space && range.Focused) { TogglePlayback(); return true; }
            if (mods == Keys.None && code == Keys.Escape && playback.Running)
            {
                StopAndShowFrame();
                return true;
            }
            if (trimming && mods == Keys.None && (code == Keys.I || code == Keys.O))
            {
                MarkBound(code == Keys.O);
                return true;
            }
            return false;
        }
    }
}
