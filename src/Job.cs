/*
 * One row of the Video & Audio queue: the probed source, its live settings, and the state,
 * progress, errors and frame counts that the window shows for it.
 */
using System.Threading;

namespace Velmevan.Media
{
    internal sealed class Job
    {
        public MediaInfo Media;
        public ConversionSettings Settings;
        /// <summary>
        /// Ready, Needs settings, Converting, Done, Failed or Cancelled.
        /// </summary>
        public string State = "Ready";
        public double Progress;
        public string Error = "", Details = "", Output = "", SettingsError = "", IssueField = "", EffectStage = "";
        /// <summary>
        /// Typed start and end text that may not parse yet; null when nothing is being typed.
        /// </summary>
        public string StartDraft, EndDraft;
        /// <summary>
        /// Video frames in the retained range and in the whole clip; null until counted.
        /// </summary>
        public int? RetainedFrames, FullClipFrames;
        public CancellationTokenSource FrameCheck;
    }
}
