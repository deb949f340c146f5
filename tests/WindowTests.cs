/*
 * Drives MainWindow end to end by reading and clicking its private fields through reflection. All
 * windows run on one background STA thread with a permanent message loop, and test bodies run as
 * async handlers on that thread. OnWindow blocks the xUnit thread until the body has finished and
 * the window has closed, then rethrows any failure from the body. Each test gets its own media
 * folder and preferences file. Two windows opened in one test therefore share preferences, but
 * separate tests do not.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Velmevan.Media.Tests
{
    public class WindowTests : IDisposable
    {
        readonly TestMedia media = new TestMedia();
        /// <summary>
        /// Preferences.FilePath is static. Pointing it into this test's fresh folder keeps saved
        /// choices from leaking in from other tests.
        /// </summary>
        public WindowTests() { Preferences.FilePath = media.Path("preferences.json"); }
        public void Dispose() { media.Dispose(); }

        /// <summary>
        /// Mono posts every await continuation to the first thread that ran a message loop, so all
        /// windows share one STA thread whose loop runs for the whole test run.
        /// </summary>
        static readonly Control ui = StartLoop();
        /// <summary>
        /// The host control is created on the loop thread, so its handle belongs there. BeginInvoke
        /// on it then runs work on that thread. IsBackground lets the process exit while
        /// Application.Run is still looping.
        /// </summary>
        static Control StartLoop()
        {
            Control host = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits until the handle exists, because BeginInvoke needs a created handle.
            ready.Wait();
            return host;
        }
        /// <summary>
        /// Opens the window on the loop's thread, runs the body once the command-line files are
        /// read, then closes the window and waits until it has closed.
        /// </summary>
        static void OnWindow(Func<MainWindow, Task> body, params string[] args)
        {
            // The body's exception, or null, is carried back to the blocked test thread. A
            // separate event marks FormClosed, since the window may still be closing when the body
            // ends.
            var result = new TaskCompletionSource<Exception>();
            var closed = new ManualResetEventSlim();
            ui.BeginInvoke((Action)delegate
            {
                var window = new MainWindow(args);
                window.FormClosed += delegate { closed.Set(); };
                window.Shown += async delegate
                {
                    Exception failure = null;
                    // The body starts only after the window has finished importing the files
                    // passed as arguments, so jobs are already in the list.
                    try { await Until(() => !Get<bool>(window, "importing")); await body(window); }
                    catch (Exception e) { failure = e; }
                    // A body that already closed the window leaves it disposed. Closing it again
                    // would throw.
                    if (!window.IsDisposed) window.Close();
                    result.SetResult(failure);
                };
                window.Show();
            });
            // The body gets up to two minutes and the close one more. A hang turns into a failed
            // assertion rather than a stuck run.
            Assert.True(result.Task.Wait(TimeSpan.FromMinutes(2)) && closed.Wait(TimeSpan.FromMinutes(1)), "The window did not close.");
            // Wrapping keeps the original exception and its stack as the inner exception.
            if (result.Task.Result != null) throw new Exception(result.Task.Result.Message, result.Task.Result);
        }
        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null and the
        /// call throw.
        /// </summary>
        static T Get<T>(Form window, string name) { return (T)window.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }
        static void Click(MainWindow window, string button) { Get<Button>(window, button).PerformClick(); }
        static async Task Until(Func<bool> done)
        {
            // Polls every 50 ms, at most 1200 times, giving about 60 seconds. The final assert
            // makes a timeout fail the test.
            for (int i = 0; i < 1200 && !done(); i++) await Task.Delay(50);
            Assert.True(done());
        }
        /// <summary>
        /// A title-bar close as Mono delivers it: the system command, then WM_CLOSE; the prompt is
        /// answered with the named button.
        /// </summary>
        static void CloseFromTitleBar(MainWindow window, string answer)
        {
            // The prompt opens as a modal dialog inside the WndProc call below. A timer on the
            // same thread still ticks inside that dialog's loop. It looks for a button with the
            // answer text on any open form other than the main window. It stops before clicking,
            // so only one prompt is answered.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += delegate
            {
                foreach (Form prompt in Application.OpenForms)
                    foreach (Control control in prompt.Controls)
                        if (prompt != window && control is Button button && button.Text == answer) { timer.Stop(); button.PerformClick(); return; }
            };
            timer.Start();
            MethodInfo wndProc = typeof(MainWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // WndProc is protected and cannot be called directly, so reflection is used.
            wndProc.Invoke(window, new object[] { Message.Create(window.Handle, 0x0112, (IntPtr)0xF060, IntPtr.Zero) });
            // The first message may already have closed and disposed the window. Sending WM_CLOSE
            // to a disposed window is skipped.
            if (!window.IsDisposed) wndProc.Invoke(window, new object[] { Message.Create(window.Handle, 0x0010, IntPtr.Zero, IntPtr.Zero) });
            timer.Dispose();
        }

        [Fact]
        public void CommandLineAndDropJoinTheQueue()
        {
            string first = media.Video("first.mp4"), second = media.Video("second.mp4");
            OnWindow(async window =>
            {
                var jobs = Get<List<Job>>(window, "jobs");
                // The one file given on the command line has become one job.
                Assert.Single(jobs);
                var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { second }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                // OnDragDrop is protected on Control and is invoked on the grid directly. This
                // runs the window's drop handler without a real drag.
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<DataGridView>(window, "grid"), new object[] { drop });
                await Until(() => jobs.Count == 2 && !Get<bool>(window, "importing"));
                Assert.Equal(2, Get<DataGridView>(window, "grid").Rows.Count);
            }, first);
        }

        [Fact]
        public void ConvertStopRetryAndClearCompleted()
        {
            OnWindow(async window =>
            {
                var job = Get<List<Job>>(window, "jobs")[0];
                Click(window, "start");
                // Cancelling right after starting should leave the job Cancelled once work stops.
                Click(window, "cancel");
                await Until(() => !Get<bool>(window, "working"));
                Assert.Equal("Cancelled", job.State);
                // Retry moves a cancelled job back to Ready at once, with no waiting.
                Click(window, "retry");
                Assert.Equal("Ready", job.State);
                Click(window, "start");
                await Until(() => !Get<bool>(window, "working"));
                Assert.Equal("Done", job.State);
                Assert.True(System.IO.File.Exists(job.Output));
                // The only job is Done, so clearing completed jobs leaves the list empty.
                Click(window, "clear");
                Assert.Empty(Get<List<Job>>(window, "jobs"));
            }, media.Video());
        }

        [Fact]
        public void BatchFormatSkipsDoneJobsAndIsRememberedAtNextStart()
        {
            string first = media.Video("first.mp4"), second = media.Video("second.mp4");
            OnWindow(async window =>
            {
                var jobs = Get<List<Job>>(window, "jobs");
                jobs[0].State = "Done";
                // The first job is marked Done before the format changes. The asserts show that
                // the batch scope skips it and only the second job becomes MKV.
                Get<ComboBox>(window, "scope").SelectedIndex = 0;
                Get<ComboBox>(window, "format").SelectedItem = "MKV";
                Assert.Equal("MP4", jobs[0].Settings.Format);
                Assert.Equal("MKV", jobs[1].Settings.Format);
                await Task.Yield();
            }, first, second);
            // A second window in the same test reads the same preferences file, so its new job
            // starts with the remembered MKV.
            OnWindow(async window =>
            {
                Assert.Equal("MKV", Get<List<Job>>(window, "jobs")[0].Settings.Format);
                await Task.Yield();
            }, first);
            // Settings with no destination keep the remembered folder.
            var preferences = new Preferences { Video = new Preferences.Batch { Format = "MKV", Destination = media.Folder } };
            preferences.Remember(true, new ConversionSettings { Format = "MOV", Destination = null });
            Assert.Equal(media.Folder, preferences.Video.Destination);
        }

        [Fact]
        public void WrongStartTimeIsMarked()
        {
            OnWindow(async window =>
            {
                var job = Get<List<Job>>(window, "jobs")[0];
                var from = Get<TextBox>(window, "from");
                Click(window, "trim");
                // Text that is not a time puts the job in "Needs settings". The error provider
                // shows the job's own message and Start is disabled.
                from.Text = "soon";
                Assert.Equal("Needs settings", job.State);
                Assert.Equal(job.SettingsError, Get<ErrorProvider>(window, "errors").GetError(from));
                Assert.False(Get<Button>(window, "start").Enabled);
                // The error leaves the trim fields in their cells: the clip length ends the start row.
                var length = Get<Label>(window, "clipLength");
                Assert.Equal(new TableLayoutPanelCellPosition(5, 0), ((TableLayoutPanel)length.Parent).GetPositionFromControl(length));
                Assert.Equal(new TableLayoutPanelCellPosition(4, 1), ((TableLayoutPanel)length.Parent).GetPositionFromControl(Get<Button>(window, "endLater")));
                await Task.Yield();
            }, media.Video());
        }

        [Fact]
        public void ResetToBatchFollowsTheBatchAndHandsTheFocusToTheValue()
        {
            OnWindow(async window =>
            {
                var editor = Get<PhotoWindow>(window, "photoEditor");
                Get<TabControl>(window, "tabs").SelectedIndex = 1;
                // Switching to the second tab starts loading the two images in the photo editor.
                // Controls are changed only after it stops being busy.
                await Until(() => !editor.Busy);
                Get<RadioButton>(editor, "single").Checked = true;
                var contrast = Get<NumericUpDown[]>(editor, "values")[1];
                var link = Get<LinkLabel[]>(editor, "fieldDefaults")[1];
                contrast.Value = 30;
                link.Focus();
                // OnLinkClicked is protected. Invoking it runs the link's handler as if the link
                // were clicked.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                Assert.Equal(0, contrast.Value);
                // The link turns into plain text, which Mono's LinkLabel cannot do while it has the focus.
                Assert.True(contrast.Focused);
                await Task.Yield();
            }, media.Make("a.png", "-f lavfi -i testsrc=size=64x48 -frames:v 1"), media.Make("b.png", "-f lavfi -i testsrc=size=64x48 -frames:v 1"));
        }

        [Fact]
        public void TrimButtonsStepFramesAndMoveBounds()
        {
            OnWindow(async window =>
            {
                var settings = Get<List<Job>>(window, "jobs")[0].Settings;
                Click(window, "trim");
                await Until(() => Get<Button>(window, "markStart").Enabled);
                // The clip runs at 25 frames per second, so one frame step is 0.04 s. Marking the
                // start there gives 0.04, and one step later gives 0.08.
                Click(window, "nextFrame");
                await Until(() => Math.Abs(Get<RangeControl>(window, "range").Position - .04) < .001 && Get<Button>(window, "markStart").Enabled);
                Click(window, "markStart");
                await Until(() => Math.Abs(settings.Start - .04) < .001);
                Click(window, "startLater");
                await Until(() => Math.Abs(settings.Start - .08) < .001);
                Click(window, "endEarlier");
                // Moving the end earlier sets an End above zero but below the clip's duration.
                await Until(() => settings.End > 0);
                Assert.True(settings.End < Get<List<Job>>(window, "jobs")[0].Media.Duration);
                Click(window, "back");
                Assert.False(Get<bool>(window, "trimming"));
            }, media.Video());
        }

        [Fact]
        public void ClosingWhileConvertingAsksThenStopsFirst()
        {
            Job job = null;
            OnWindow(async window =>
            {
                job = Get<List<Job>>(window, "jobs")[0];
                Click(window, "start");
                // The 120-second clip is still converting when the close arrives. Answering No
                // keeps it running and leaves closing unset.
                CloseFromTitleBar(window, "No");
                Assert.True(Get<bool>(window, "working") && !Get<bool>(window, "closing"));
                CloseFromTitleBar(window, "Yes");
                // Answering Yes does not dispose the window at once. The conversion is stopped
                // first.
                Assert.False(window.IsDisposed);
                await Task.Yield();
            }, media.Video("long.mp4", 120));
            // By the time OnWindow returns, the window has closed and the stopped job is
            // Cancelled.
            Assert.Equal("Cancelled", job.State);
        }
    }
}
