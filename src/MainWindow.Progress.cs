/*
 * Reports the conversion queue's progress for the main window. UpdateProgress redraws the bar,
 * status line and time estimate from the shared batch counters and batchFraction. ShowDetails, ShowText and OpenFolder let the user inspect the
 * current job or open the folder where its result is or will be written.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velmevan.Media
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Each label's index matches the same index in AiModes, so both arrays must keep the same
        /// order and length.
        /// </summary>
        private static readonly string[] AiOptions = { "Off", "Enhance", "Upscale 2×", "Upscale 4×" };
        /// <summary>
        /// Each label's index matches the same index in Rates, where the Default entry pairs with
        /// 0.
        /// </summary>
        private static readonly string[] RateOptions = { "Default", "Smooth to 30 fps", "Smooth to 60 fps" };
        private static readonly string[] StrengthOptions = { "Gentle", "Strong" };
        private static readonly VideoAI[] AiModes = { VideoAI.Off, VideoAI.Enhance, VideoAI.Upscale2, VideoAI.Upscale4 };
        private static readonly int[] Rates = { 0, 30, 60 };

        private static string ConversionStage(Job job)
        {
            // Effect stage text wins; GIF jobs switch phase names at 40% progress; a null job
            // falls back to Converting.
            if (job != null && job.EffectStage.Length > 0) return job.EffectStage;
            if (job != null && job.Settings.Format == "GIF") return job.Progress < .40 ? "Analyzing GIF colors" : "Creating GIF";
            return "Converting";
        }

        private void UpdateProgress()
        {
            // Once the batch is cancelled, the display is no longer changed.
            if (batchCancel.IsCancellationRequested) return;
            var activeJob = jobs.FirstOrDefault(j => j.State == "Converting");
            // Scaled to tenths of a percent and clamped to 0..1000, e.g. 0.4567 gives 456.
            var batchPercent = Math.Max(0, Math.Min(1000, (int)(batchFraction * 1000)));
            bar.Value = batchPercent;
            status.Text = ConversionStage(activeJob) + " " + (completedInBatch + 1) + " of " + countInBatch + " · " + currentFile;
            // Elapsed time is scaled by the undone share: 60 s at 0.25 gives 60 × 0.75 / 0.25 =
            // 180 s. No estimate is shown below 1% or for GIF jobs.
            var estimate = batchFraction > .01 && (activeJob == null || activeJob.Settings.Format != "GIF")
                ? " · About " + MediaInfo.Time(batchTime.Elapsed.TotalSeconds * (1 - batchFraction) / batchFraction).Substring(0, 8) + " left" : "";
            // Capped at 99, so 100% never appears while the batch runs.
            progressText = Math.Min(99, (int)(batchFraction * 100)) + "% · " + MediaInfo.Time(batchTime.Elapsed.TotalSeconds).Substring(0, 8) + " elapsed" + estimate;
            batchHint.Text = progressText;
            foreach (var j in jobs.Where(x => x.State == "Converting")) RefreshJob(j);
        }

        private void ShowDetails()
        {
            // Nothing is shown without a current job.
            if (current == null) return;
            // The real output path is shown once set, otherwise the planned one; the error
            // sections appear only when their text is non-empty.
            ShowText(Path.GetFileName(current.Media.Path), current.Media.Path + "\r\n\r\n" + current.Media.Summary + "\r\n\r\n" + OutputSummary(current) + "\r\nStatus: " + current.State + (current.Output.Length > 0 ? "\r\nOutput: " + current.Output : "\r\nPlanned output: " + PlannedOutput(current)) + (current.SettingsError.Length > 0 ? "\r\n\r\n" + current.SettingsError : "") + (current.Error.Length > 0 ? "\r\n\r\n" + current.Error + "\r\n\r\nTechnical details:\r\n" + current.Details : ""));
        }
        private void ShowText(string title, string text)
        {
            // The dialog is modal over this window and disposed once closed.
            using (var d = new Form { Text = title, Font = Font, StartPosition = FormStartPosition.CenterParent, Size = new Size(700, 450), MinimizeBox = false, MaximizeBox = false }) { d.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = text, BackColor = Color.White }); d.ShowDialog(this); }
        }
        private void OpenFolder(Job j)
        {
            // Any failure to start Explorer is shown in the status line instead of being thrown.
            try {
                // An existing result is highlighted in Explorer with /select; otherwise the
                // configured output folder is opened.
                if (File.Exists(j.Output)) Process.Start(new ProcessStartInfo("explorer.exe", "/select," + Tools.Quote(j.Output)) { UseShellExecute = true });
                else {
                    var folder = j.Settings.OutputFolder(j.Media);
                    // A missing folder is only reported here, not created.
                    if (!Directory.Exists(folder)) status.Text = "The output folder will be created during conversion: " + folder;
                    else Process.Start(new ProcessStartInfo("explorer.exe", Tools.Quote(folder)) { UseShellExecute = true });
                }
            } catch (Exception ex) { status.Text = ex.Message; }
        }
    }
}
