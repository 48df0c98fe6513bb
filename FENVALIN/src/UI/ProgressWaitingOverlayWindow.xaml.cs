/*
 * An indeterminate progress window, owned by the AutoCAD main window when one exists, that resists
 * closing until a minimum display time has passed and then briefly shows "Complete!". Each Close
 * call runs the Closing handler, which cancels it and starts the next step. While the minimum time
 * has not elapsed, it waits the rest on a worker thread and retries. After that it sets the begin
 * flag and retries. On the next call it sets the end flag and shows the completion text. Only the
 * final Close, once the end flag is set, goes through. Text and visibility changes are marshalled
 * onto the window's dispatcher.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace FENVALIN.UI
{
    public partial class ProgressWaitingOverlayWindow : DarkDialogWindow
    {
        /// <summary>
        /// Guards the two close flags and the display deadline, since these are read and written
        /// from worker threads as well as the UI thread.
        /// </summary>
        private object __lock_closing = new object();
        private bool __finalCloseBegin = false;
        private bool __finalCloseEnd = false;
        private string __message = "Syncing";
        /// <summary>
        /// Before this is set the deadline is MinValue, which is always in the past.
        /// </summary>
        private DateTime __displayUntil = DateTime.MinValue;

        /// <summary>
        /// Private: callers go through GetWaitingWindow.
        /// </summary>
        private ProgressWaitingOverlayWindow(string message, double minimumDisplayTimeInMs)
        {
            InitializeComponent();

            IntPtr ptr = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? IntPtr.Zero;
            if (ptr != IntPtr.Zero)
            {
                var interopHelper = new WindowInteropHelper(this);
                interopHelper.Owner = ptr;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            __message = message;
            tbProgress.Text = __message + " . . .";

            Closing += ProgressWaitingOverlayWindow_Closing;

            lock (__lock_closing)
            {
                // The minimum display time is counted from construction. With the default 1000 ms,
                // a close 300 ms later is held for about 700 ms more.
                __displayUntil = DateTime.Now.AddMilliseconds(minimumDisplayTimeInMs);
            }

            progress.IsIndeterminate = true;
        }

        /// <summary>
        /// For example, with 700 ms left: the handler cancels and sleeps 700 ms, then closes again.
        /// Now the delay is not positive, so it sets the begin flag and closes again. With the
        /// begin flag set, it sets the end flag and starts FinalClosingTask. That task's Close
        /// finally passes.
        /// </summary>
        private void ProgressWaitingOverlayWindow_Closing(object sender, CancelEventArgs e)
        {
            bool isFinal = false, isFinalCloseBegin = false;
            lock (__lock_closing)
            {
                isFinal = __finalCloseEnd;
                isFinalCloseBegin = __finalCloseBegin;
            }

            if (!isFinal)
            {
                e.Cancel = true;

                if (isFinalCloseBegin)
                {
                    lock (__lock_closing)
                    {
                        __finalCloseEnd = true;
                    }

                    // This runs on a worker thread because FinalClosingTask sleeps.
                    Task.Factory.StartNew(() => FinalClosingTask());
                }
                else
                {
                    double delay = (__displayUntil - DateTime.Now).TotalMilliseconds;
                    if (delay > 0)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep((int)delay);
                            this.Dispatcher.BeginInvoke(new Action(() => this.Close()));
                        });
                    }
                    else
                    {
                        lock (__lock_closing)
                        {
                            __finalCloseBegin = true;
                        }
                        this.Dispatcher.BeginInvoke(new Action(() => this.Close()));
                    }
                }
            }
        }

        /// <summary>
        /// The completion text is queued at Send priority. The worker then waits 1000/8 = 125 ms
        /// (integer division) before the final Close.
        /// </summary>
        private void FinalClosingTask()
        {
            this.Dispatcher.BeginInvoke(new Action(() => {
                tbProgress.Text = "Complete!";
            }), System.Windows.Threading.DispatcherPriority.Send);

            Thread.Sleep(1000 / 8); // longer delay so users can see this message
            this.Dispatcher.BeginInvoke(new Action(() => this.Close()));
        }

        public static ProgressWaitingOverlayWindow GetWaitingWindow(string message = "Syncing", double minimumDisplayTimeInMs = 1000)
        {
            return new ProgressWaitingOverlayWindow(message, minimumDisplayTimeInMs);
        }
        /// <summary>
        /// The call is synchronous at Send priority, and UpdateLayout makes the new text show
        /// before the caller goes on.
        /// </summary>
        public void ProgressText(string text)
        {
            tbProgress.Dispatcher.Invoke(() => {
                __message = text;
                tbProgress.Text = __message + " . . .";
                this.UpdateLayout();
            }, System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Shows the window and makes it topmost on the UI thread; any exception is swallowed.
        /// </summary>
        public void BringToForeground()
        {
            if (this == null) return;

            progress?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    this.Visibility = Visibility.Visible;
                    this.Topmost = true;
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.Send);
        }
        public void SetToBackground()
        {
            if (this == null) return;

            progress?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    this.Visibility = Visibility.Collapsed;
                    this.Topmost = false;
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.Send);
        }
        /// <summary>
        /// The call returns once the first Close has run, and that Close is always cancelled. The
        /// window actually closes later, after the steps in the Closing handler.
        /// </summary>
        public void Complete()
        {
            progress.Dispatcher.Invoke(this.Close);
        }
    }
}
