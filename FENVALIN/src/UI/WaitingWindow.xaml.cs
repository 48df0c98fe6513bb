/*
 * Shows a waiting dialog that stays open until every registered caller has reported a result, plus
 * a helper that postpones a delegate call on a timer. Callers register callbacks under a Guid with
 * SetCallback, and each Guid keeps a stack, so SetResult answers repeated registrations
 * last-in-first-out. When the last pending callback across all Guids has run, the window sets
 * DialogResult and closes. SetHardResult closes at once and drops every pending callback without
 * running it. WPFDelayDelegate restarts a DispatcherTimer on each Invoke, so only the latest
 * arguments reach the delegate once the calls stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows;
using Autodesk.AutoCAD.EditorInput;

namespace FENVALIN.UI
{
    /// <summary>
    /// Interaction logic for WaitingWindow.xaml
    /// </summary>
    public partial class WaitingWindow : DarkDialogWindow
    {
        /// <summary>
        /// A plain delegate field rather than an event, so outside code can assign it or invoke it
        /// directly; OnWaitingWindowInstanceComplete raises it with this window as sender.
        /// </summary>
        public EventHandler<WaitingWindowInstanceCompleteEventArgs> WaitingWindowInstanceComplete;
        protected void OnWaitingWindowInstanceComplete(WaitingWindowInstanceCompleteEventArgs e)
        {
            WaitingWindowInstanceComplete?.Invoke(this, e);
        }

        #region Dependency Properties

        /// <summary>
        /// Text bound into the dialog; the constructor sets a default and SetCallback replaces it
        /// when it is given non-blank text.
        /// </summary>
        public string WaitingText
        {
            get { return (string)GetValue(WaitingTextProperty); }
            set { SetValue(WaitingTextProperty, value); }
        }

        public static DependencyProperty WaitingTextProperty = DependencyProperty.Register("WaitingText", typeof(string), typeof(WaitingWindow));

        #endregion

        /// <summary>
        /// Pending callbacks keyed by caller Guid. A key exists only while its stack is non-empty,
        /// because SetResult removes it after popping the last entry.
        /// </summary>
        public Dictionary<Guid, Stack<Action<bool?>>> CallbackStackDictionary = new Dictionary<Guid, Stack<Action<bool?>>>();

        public bool IsCreated = false;

        public WaitingWindow()
        {
            InitializeComponent();

            

            this.Loaded += WaitingWindow_Loaded;
            this.Closing += WaitingWindow_Closing;

            WaitingText = @"Processing . . . ";
        }

        private void WaitingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void WaitingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IsCreated = true;
        }

        /// <summary>
        /// Each call adds one more pending callback for g, so registering twice under the same Guid
        /// needs two SetResult calls for that Guid.
        /// </summary>
        public void SetCallback(Guid g, Action<bool?> callback, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                WaitingText = text;
            }

            if (!CallbackStackDictionary.ContainsKey(g))
            {
                CallbackStackDictionary.Add(g, new Stack<Action<bool?>>());
            }

            CallbackStackDictionary[g].Push(callback);
        }

        /// <summary>
        /// Unknown Guids are ignored. Example: after callbacks c1 then c2 under Guid A, the first
        /// SetResult(A, true) runs c2 and keeps A; the second runs c1 and removes A, and if no
        /// other Guid is pending, the window closes.
        /// </summary>
        public void SetResult(Guid g, bool? val)
        {
            if (CallbackStackDictionary.ContainsKey(g))
            {
                //get the action for this guid
                Action<bool?> a = CallbackStackDictionary[g].Pop();
                //if there are no more actions for this guid then
                //remove this guid from the dictionary
                if (CallbackStackDictionary[g].Count == 0)
                {
                    CallbackStackDictionary.Remove(g);
                }
                //finally, invoke the action
                a.Invoke(val);
                // This is checked after the callback runs, so a callback that registers a new one
                // keeps the window open.
                if(CallbackStackDictionary.Count < 1)
                {
                    // Setting DialogResult closes a window shown with ShowDialog and throws for one
                    // shown without it, so the exception is caught and the Close call still runs.
                    try
                    {
                        this.DialogResult = val;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Closes no matter what is pending and invokes none of the callbacks; the bare catch
        /// swallows any exception from setting DialogResult, not only InvalidOperationException.
        /// </summary>
        public void SetHardResult(bool? val)
        {
            CallbackStackDictionary.Clear();
            
            try
            {
                this.DialogResult = val;

            }
            catch
            {

            }

            this.Close();

        }
    }

    #region Support Classes

    public class WaitingWindowInstanceCompleteEventArgs : EventArgs
    {
        public Guid CallbackId { get; set; }
        public bool? Result { get; set; }

        public WaitingWindowInstanceCompleteEventArgs(Guid g, bool? result)
        {
            CallbackId = g;
            Result = result;
        }

    }


    #endregion

    #region Delayed Delegate
    /// <summary>
    /// Debounces a delegate: each Invoke restarts a countdown of msDelay milliseconds, and when it
    /// ends the delegate runs once on the timer's dispatcher with the arguments of the latest call.
    /// </summary>
    public class WPFDelayDelegate : System.IDisposable
    {
        private System.Delegate __delegateToDelay;
        private int __msDelay;
        private System.Windows.Threading.DispatcherTimer __timer;
        private object[] __args;

        public WPFDelayDelegate(System.Delegate delegateToDelay, int msDelay) {
            __delegateToDelay = delegateToDelay;
            __msDelay = msDelay;
        }

        public event System.EventHandler<InvokeDiscardedEventArgs> InvokeDiscarded;

        public void Invoke() {
            Invoke(null);
        }
        /// <summary>
        /// Example with a 200 ms delay: calls at 0, 100 and 150 ms raise InvokeDiscarded twice,
        /// with the first and then the second call's arguments, and the delegate runs once at about
        /// 350 ms with the third call's arguments.
        /// </summary>
        public void Invoke(params object[] args) {
            if (__timer != null && __timer.IsEnabled) {
                OnInvokeDiscarded(new InvokeDiscardedEventArgs(__args));
            }
            //capture arguments in a local field so we can invoke the timer future delegates.
            __args = args;

            _NewTimer();
        }

        /// <summary>
        /// Runs the delegate now with the last stored arguments and stops any pending countdown; it
        /// calls the delegate even when no timer is running.
        /// </summary>
        public void SkipTimer() {
            InvokeDelegateNow();
        }

        public class InvokeDiscardedEventArgs : System.EventArgs
        {
            public InvokeDiscardedEventArgs()
                : this(null) {
            }
            public InvokeDiscardedEventArgs(object[] args) {
                Args = args;
            }

            public object[] Args { get; private set; }
        }

        protected void OnInvokeDiscarded(InvokeDiscardedEventArgs e) {
            InvokeDiscarded?.Invoke(this, e);
        }

        void _timer_Tick(object sender, System.EventArgs e) {
            //timer was reached - that means there were no recent invoke events. Invoke delegate now!
            InvokeDelegateNow();
        }

        /// <summary>
        /// Only TargetInvocationException is swallowed, which wraps exceptions thrown inside the
        /// delegate; argument mismatches from DynamicInvoke still propagate.
        /// </summary>
        private void InvokeDelegateNow() {
            __timer?.Stop();

            //Invoke delegate
            try {
                __delegateToDelay.DynamicInvoke(__args);
            }
            catch (System.Reflection.TargetInvocationException) {
                //we swallow this exception.
            }

            if (__timer != null) {
                __timer.Tick -= _timer_Tick;
                __timer = null;
            }
        }
        /// <summary>
        /// Replacing the timer instead of reusing it is how each Invoke pushes the deadline back by
        /// the full delay.
        /// </summary>
        private void _NewTimer() {
            if (__timer != null) {
                //restart the timer
                __timer.Stop();
                __timer.Tick -= _timer_Tick;
                __timer = null;
            }

            //create a new timer
            __timer = new System.Windows.Threading.DispatcherTimer();
            __timer.Interval = new System.TimeSpan(0, 0, 0, 0, __msDelay);
            __timer.Tick += _timer_Tick;
            __timer.Start();
        }

        /// <summary>
        /// Stops a pending countdown without invoking the delegate, so a queued call is dropped.
        /// </summary>
        public void Dispose() {
            if (__timer != null) {
                __timer.Stop();
                __timer.Tick -= _timer_Tick;
                __timer = null;
            }
        }
    }
    #endregion
}
