// Stand-in for Plugin.BluetoothLE: the simulated radio link. Every callback the library makes (status changes, write
// results, notifications, scan results) runs on this one thread, in order, as a phone's Bluetooth callback thread would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

namespace Plugin.BluetoothLE
{
    static class Link
    {
        // The thread keeps the phone's language (this machine's), not the one the app set on the thread that first used
        // the link (a thread starts with its starter's culture).
        public static readonly IScheduler Scheduler = new EventLoopScheduler(start => new Thread(() =>
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.InstalledUICulture;
            start();
        }) { Name = "Bluetooth LE link", IsBackground = true });

        public static void Run(Action action, TimeSpan due = default)
        {
            Scheduler.Schedule(due, () => Guard(action));
        }

        // A callback of the app that throws must not end the link thread: it is reported and the link goes on.
        public static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("Plugin.BluetoothLE stand-in: a callback threw: " + e);
            }
        }

        // An operation (or the end of the link) is done at the link's next connection event, as over the air: the app's
        // code that asked for it goes on meanwhile.
        public static readonly TimeSpan ConnectionInterval = TimeSpan.FromMilliseconds(15);

        // An operation run when subscribed to (write, enabling notifications, MTU, pairing): one result, then the end.
        public static IObservable<T> Call<T>(Func<T> operation)
        {
            return Observable.Create<T>(observer =>
            {
                var cancel = new BooleanDisposable();
                Run(() =>
                {
                    if (cancel.IsDisposed)
                    {
                        return;
                    }
                    T result;
                    try
                    {
                        result = operation();
                    }
                    catch (Exception e)
                    {
                        observer.OnError(e);
                        return;
                    }
                    observer.OnNext(result);
                    observer.OnCompleted();
                }, ConnectionInterval);
                return cancel;
            });
        }
    }

    // An event of the link: delivered on the link thread to those subscribed when it happens.
    sealed class LinkEvent<T>
    {
        sealed class Subscription
        {
            public IObserver<T> Observer;
            public bool IsDisposed;
        }

        readonly List<Subscription> subscriptions = new List<Subscription>();

        public IObservable<T> AsObservable()
        {
            return Observable.Create<T>(observer =>
            {
                var subscription = new Subscription { Observer = observer };
                lock (subscriptions)
                {
                    subscriptions.Add(subscription);
                }
                return Disposable.Create(() =>
                {
                    subscription.IsDisposed = true;
                    lock (subscriptions)
                    {
                        subscriptions.Remove(subscription);
                    }
                });
            });
        }

        public void OnNext(T value)
        {
            Subscription[] targets;
            lock (subscriptions)
            {
                targets = subscriptions.ToArray();
            }
            foreach (var subscription in targets)
            {
                Link.Run(() =>
                {
                    if (!subscription.IsDisposed)
                    {
                        subscription.Observer.OnNext(value);
                    }
                });
            }
        }
    }
}
