// Stand-in for Xamarin.Forms.Internals: name scopes, DynamicResource, IDataTemplate, and the host-facing FormsHost
// (main-thread dispatcher with timers on a clock the host advances, runtime platform, alerts, back key).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        object FindByName(string name);
        void RegisterName(string name, object scopedElement);
    }

    public sealed class NameScope : INameScope
    {
        public static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), null);

        readonly Dictionary<string, object> _names = new Dictionary<string, object>();

        object INameScope.FindByName(string name)
        {
            return _names.TryGetValue(name, out object scopedElement) ? scopedElement : null;
        }

        void INameScope.RegisterName(string name, object scopedElement)
        {
            if (_names.ContainsKey(name))
                throw new ArgumentException("An element with the name \"" + name + "\" already exists in this NameScope", nameof(name));
            _names[name] = scopedElement;
        }

        internal static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);

        public static void SetNameScope(BindableObject bindable, INameScope value)
        {
            if (bindable.GetValue(NameScopeProperty) == null)
                bindable.SetValue(NameScopeProperty, value);
        }
    }

    // A Setter value that stands for a resource looked up where the style is applied, and again when resources change.
    public sealed class DynamicResource
    {
        public DynamicResource(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public interface IDataTemplate
    {
        Func<object> LoadTemplate { get; set; }
    }

    // An alert a page shows: the platform (the host) answers it with SetResult.
    public sealed class AlertArguments
    {
        public AlertArguments(string title, string message, string accept, string cancel)
        {
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
        }

        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }
        public TaskCompletionSource<bool> Result { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void SetResult(bool result)
        {
            FormsHost.RemoveAlert(this);
            Result.TrySetResult(result);
        }
    }

    // Host-facing: what the platform of Xamarin.Forms does for it, here in the hands of the program that hosts the app.
    // - The main thread is the thread that pumps (until the first pump, any thread counts as the main thread): RunPending() runs what was posted (Device.BeginInvokeOnMainThread,
    //   await continuations of main-thread code) and the timers due (Device.StartTimer). Timers follow a clock that
    //   the host moves: Advance(span) at once (tests), Pump(span) in real time (an interactive run).
    // - RuntimePlatform is what Device.RuntimePlatform answers (the platform sets "Android").
    // - Alerts lists the pending DisplayAlert calls; answer one with AlertArguments.SetResult.
    // - SendBackButtonPressed() is the back key: the top modal page or the main page decides.
    // - Reset() drops what an app whose process ended left behind: posted work, timers, open alerts.
    public static class FormsHost
    {
        sealed class Timer
        {
            public TimeSpan Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
            public long Order;
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => FormsHost.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    FormsHost.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        static readonly object s_lock = new object();
        static readonly Queue<Action> s_posted = new Queue<Action>();
        static readonly List<Timer> s_timers = new List<Timer>();
        static readonly List<AlertArguments> s_alerts = new List<AlertArguments>();
        static readonly MainThreadContext s_context = new MainThreadContext();
        static int s_mainThreadId;
        static long s_order;
        static TimeSpan s_now;

        public static string RuntimePlatform { get; set; }

        // The clock of the timers: time elapsed since the start, as the host advanced it.
        public static TimeSpan Now
        {
            get { lock (s_lock) return s_now; }
        }

        public static bool IsMainThread
        {
            get
            {
                int id = Volatile.Read(ref s_mainThreadId);
                return id == 0 || id == Environment.CurrentManagedThreadId;
            }
        }

        public static IReadOnlyList<AlertArguments> Alerts
        {
            get { lock (s_lock) return s_alerts.ToList(); }
        }

        // Runs the posted actions, and what they post in turn, then the timers due; returns how many ran.
        public static int RunPending()
        {
            Volatile.Write(ref s_mainThreadId, Environment.CurrentManagedThreadId);
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_context);
            int count = 0;
            try
            {
                while (true)
                {
                    Action action = null;
                    Timer timer = null;
                    lock (s_lock)
                    {
                        if (s_posted.Count > 0)
                            action = s_posted.Dequeue();
                        else
                        {
                            timer = s_timers.Where(t => t.Due <= s_now).OrderBy(t => t.Due).ThenBy(t => t.Order).FirstOrDefault();
                            if (timer != null)
                                s_timers.Remove(timer);
                        }
                    }
                    if (action != null)
                        action();
                    else if (timer != null)
                        RunTimer(timer);
                    else
                        return count;
                    count++;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Moves the clock forward at once, firing every timer due on the way, in order.
        public static void Advance(TimeSpan span)
        {
            TimeSpan end;
            lock (s_lock)
                end = s_now + span;
            while (true)
            {
                RunPending();
                lock (s_lock)
                {
                    Timer next = s_timers.OrderBy(t => t.Due).FirstOrDefault();
                    if (next == null || next.Due > end)
                    {
                        s_now = end;
                        break;
                    }
                    s_now = next.Due;
                }
            }
            RunPending();
        }

        // Runs the main thread in real time for span: the clock follows the wall clock, work posted from other threads
        // runs as it comes. Returns how many actions and timers ran.
        public static int Pump(TimeSpan span)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            TimeSpan start;
            lock (s_lock)
                start = s_now;
            int count = 0;
            while (true)
            {
                lock (s_lock)
                    s_now = start + watch.Elapsed;
                count += RunPending();
                TimeSpan left = span - watch.Elapsed;
                if (left <= TimeSpan.Zero)
                    return count;
                lock (s_lock)
                {
                    Timer next = s_timers.OrderBy(t => t.Due).FirstOrDefault();
                    if (next != null && next.Due - s_now < left)
                        left = next.Due - s_now;
                    if (s_posted.Count == 0 && left > TimeSpan.Zero)
                        Monitor.Wait(s_lock, left);
                }
            }
        }

        public static void Reset()
        {
            lock (s_lock)
            {
                s_posted.Clear();
                s_timers.Clear();
                s_alerts.Clear();
            }
        }

        public static bool SendBackButtonPressed()
        {
            Page top = Application.Current?.TopPage;
            return top != null && top.SendBackButtonPressed();
        }

        internal static void Post(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            lock (s_lock)
            {
                s_posted.Enqueue(action);
                Monitor.PulseAll(s_lock);
            }
        }

        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            lock (s_lock)
            {
                s_timers.Add(new Timer { Due = s_now + interval, Interval = interval, Callback = callback, Order = s_order++ });
                Monitor.PulseAll(s_lock);
            }
        }

        static void RunTimer(Timer timer)
        {
            if (!timer.Callback())
                return;
            lock (s_lock)
            {
                timer.Due += timer.Interval > TimeSpan.Zero ? timer.Interval : TimeSpan.FromTicks(1);
                timer.Order = s_order++;
                s_timers.Add(timer);
            }
        }

        internal static void RequestAlert(AlertArguments alert)
        {
            lock (s_lock)
                s_alerts.Add(alert);
        }

        internal static void RemoveAlert(AlertArguments alert)
        {
            lock (s_lock)
                s_alerts.Remove(alert);
        }
    }
}
