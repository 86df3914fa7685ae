// Stand-in for Mono.Android: Android.App (activities, services, the application context, notifications, pending
// intents) and the activity manager that runs their lifecycles on the main thread, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        internal string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool DirectBootAware { get; set; }
    }

    public enum Result
    {
        Canceled = 0
    }

    public class Application : Context
    {
        static readonly Application s_instance = new Application();

        internal Application()
        {
        }

        public static Context Context => s_instance;
    }

    public class Activity : Context
    {
        internal enum LifecycleState { Created, Started, Resumed, Paused, Stopped, Destroyed }

        public virtual Intent Intent { get; internal set; }

        public Window Window { get; } = new Window();

        internal LifecycleState State { get; set; }

        internal int ThemeResource { get; private set; }

        internal Bundle SavedState { get; set; }

        public virtual void SetTheme(int resid)
        {
            // Only the resource id is recorded; Android also applies the theme to the activity's
            // context and the views it inflates afterwards.
            ThemeResource = resid;
        }

        public virtual void Finish()
        {
            ActivityManager.Finish(this);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            ActivityManager.StartActivity(this, intent, requestCode);
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        // For the host side of Xamarin.Forms (FormsAppCompatActivity): the activity stopped (hidden), or restarts.
        internal virtual void OnStopped()
        {
        }

        internal virtual void OnRestarting()
        {
        }

        internal void PerformCreate() => OnCreate(SavedState);
        internal void PerformStart() => OnStart();
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformSaveInstanceState(Bundle outState) => OnSaveInstanceState(outState);
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public enum StartCommandResult
    {
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    public abstract class Service : Context
    {
        internal int? ForegroundId { get; set; }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        // The service runs in the foreground: its notification is shown until it stops.
        public void StartForeground(int id, Notification notification)
        {
            ForegroundId = id;
            // When the notification's channel was never created, Notify only logs and drops it, so
            // the service keeps running with nothing shown; Android instead fails the service with
            // a bad-notification error for startForeground.
            NotificationManager.Instance.Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundId != null)
                NotificationManager.Instance.Cancel(ForegroundId.Value);
            ForegroundId = null;
        }

        public void StopSelf()
        {
            ServiceDriver.Stop(GetType());
        }
    }

    // Runs the activities of the app's task: one back stack, lifecycles in Android's order, on the main thread.
    internal static class ActivityManager
    {
        static readonly List<Activity> s_task = new List<Activity>();
        static bool s_foreground = true;

        internal static Assembly App { get; set; }

        internal static Activity Top => s_task.Count > 0 ? s_task[s_task.Count - 1] : null;

        // Another app's intent reaches the system at once: it opens even when the app's process ends right after.
        internal static void StartActivity(Context caller, Intent intent, int? requestCode)
        {
            if (intent.ComponentType == null)
                AndroidHost.RecordOpenedElsewhere(intent);
            MainLooper.Post(() => Start(caller as Activity, intent, requestCode));
        }

        internal static void Finish(Activity activity)
        {
            MainLooper.Post(() =>
            {
                if (!s_task.Contains(activity))
                    return;
                bool wasTop = activity == Top;
                Destroy(activity);
                if (wasTop && Top != null && s_foreground)
                    Resume(Top);
            });
        }

        // The home key: the app goes to the background.
        internal static void Background()
        {
            s_foreground = false;
            if (Top != null)
                Stop(Top);
        }

        // The user swiped the app away: its services hear of it, then its activities go.
        internal static void RemoveTask()
        {
            ServiceDriver.RemoveTask(s_task.FirstOrDefault()?.Intent);
            foreach (Activity activity in s_task.AsEnumerable().Reverse().ToList())
                Destroy(activity);
        }

        internal static void Start(Activity caller, Intent intent, int? requestCode)
        {
            Type type = intent.ComponentType;
            if (type == null)
            {
                // An intent that names no class is always treated as taken by another app; Android
                // instead throws ActivityNotFoundException when no installed activity matches the
                // intent.
                StartElsewhere(caller, intent, requestCode);
                return;
            }
            s_foreground = true;
            bool singleTop = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop;
            if ((intent.Flags & ActivityFlags.ClearTask) != 0)
            {
                foreach (Activity activity in s_task.AsEnumerable().Reverse().ToList())
                    Destroy(activity);
            }
            else if ((intent.Flags & ActivityFlags.ClearTop) != 0)
            {
                int index = s_task.FindLastIndex(activity => activity.GetType() == type);
                while (index >= 0 && s_task.Count > index + (singleTop ? 1 : 0))
                    Destroy(Top);
            }
            Activity previous = Top;
            if (previous != null && previous.GetType() == type && singleTop)
            {
                Pause(previous);
                previous.PerformNewIntent(intent);
                Resume(previous);
                return;
            }
            if (previous != null)
                Pause(previous);
            var created = (Activity)Activator.CreateInstance(type, true);
            created.Intent = intent;
            s_task.Add(created);
            created.PerformCreate();
            Resume(created);
            if (previous == null)
                return;
            if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                Destroy(previous);
            else
                Stop(previous);
        }

        // An intent no class of the app takes: another app (settings, store, browser) opens it and hides the app.
        // The stand-in phone's user comes back at once from a screen opened for a result, which is then Canceled.
        static void StartElsewhere(Activity caller, Intent intent, int? requestCode)
        {
            Activity top = Top;
            if (top == null)
                return;
            Stop(top);
            if (requestCode == null)
            {
                s_foreground = false;
                return;
            }
            caller?.PerformActivityResult(requestCode.Value, Result.Canceled, null);
            Resume(top);
        }

        static void Resume(Activity activity)
        {
            if (activity.State == Activity.LifecycleState.Stopped)
                activity.OnRestarting();
            if (activity.State == Activity.LifecycleState.Created || activity.State == Activity.LifecycleState.Stopped)
            {
                activity.State = Activity.LifecycleState.Started;
                activity.PerformStart();
            }
            if (activity.State != Activity.LifecycleState.Resumed)
            {
                activity.State = Activity.LifecycleState.Resumed;
                activity.PerformResume();
            }
        }

        static void Pause(Activity activity)
        {
            if (activity.State != Activity.LifecycleState.Resumed)
                return;
            activity.State = Activity.LifecycleState.Paused;
            activity.PerformPause();
        }

        // Hidden: unless it goes for good, its state is saved, as Android does before it may reclaim a stopped activity.
        static void Stop(Activity activity, bool finishing = false)
        {
            Pause(activity);
            if (activity.State != Activity.LifecycleState.Paused && activity.State != Activity.LifecycleState.Started)
                return;
            activity.State = Activity.LifecycleState.Stopped;
            if (!finishing)
            {
                activity.SavedState = new Bundle();
                activity.PerformSaveInstanceState(activity.SavedState);
            }
            activity.OnStopped();
        }

        static void Destroy(Activity activity)
        {
            Stop(activity, true);
            activity.State = Activity.LifecycleState.Destroyed;
            s_task.Remove(activity);
            activity.PerformDestroy();
        }
    }

    // Runs the app's started services: created on the first start, destroyed on stop, on the main thread.
    internal static class ServiceDriver
    {
        static readonly object s_lock = new object();
        static readonly Dictionary<Type, Service> s_running = new Dictionary<Type, Service>();
        static int s_lastStartId;

        internal static void Start(Intent intent)
        {
            Type type = intent.ComponentType;
            if (type == null)
                return;
            MainLooper.Post(() =>
            {
                Service service;
                bool created = false;
                lock (s_lock)
                {
                    if (!s_running.TryGetValue(type, out service))
                    {
                        service = (Service)Activator.CreateInstance(type, true);
                        s_running.Add(type, service);
                        created = true;
                    }
                }
                if (created)
                    service.OnCreate();
                service.OnStartCommand(intent, 0, ++s_lastStartId);
            });
        }

        // Returns whether the service runs (or is about to); it is destroyed on the main thread.
        internal static bool Stop(Type type)
        {
            MainLooper.Post(() =>
            {
                Service service;
                lock (s_lock)
                {
                    if (!s_running.Remove(type, out service))
                        return;
                }
                if (service.ForegroundId != null)
                    NotificationManager.Instance.Cancel(service.ForegroundId.Value);
                service.OnDestroy();
            });
            lock (s_lock)
                return s_running.ContainsKey(type);
        }

        internal static void RemoveTask(Intent rootIntent)
        {
            List<Service> running;
            lock (s_lock)
                running = s_running.Values.ToList();
            foreach (Service service in running)
                service.OnTaskRemoved(rootIntent);
        }
    }

    public enum NotificationImportance
    {
        Low = 2,
        High = 4,
        Max = 5
    }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            // Only the id is kept: the name and importance are dropped, whereas Android stores
            // them and uses the importance to decide how the channel's notifications are shown.
            Id = id;
        }

        internal string Id { get; }

        public string Description { get; set; }
    }

    public sealed class Notification : Java.Lang.Object
    {
        internal string ChannelId { get; private set; }
        internal string Title { get; private set; }
        internal string Text { get; private set; }
        internal bool Ongoing { get; private set; }
        internal int SmallIcon { get; private set; }
        internal PendingIntent ContentIntent { get; private set; }

        public sealed class Builder
        {
            Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                notification.Ongoing = ongoing;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.SmallIcon = icon;
                return this;
            }

            public Notification Build()
            {
                Notification built = notification;
                notification = (Notification)built.MemberwiseClone();
                return built;
            }
        }

        // A button of a notification (the app builds one, but adds it to no notification).
        public sealed class Action : Java.Lang.Object
        {
            Action()
            {
            }

            public sealed class Builder
            {
                /// <summary>
                /// All three arguments are ignored, and the built action carries nothing, unlike
                /// Android, where the icon, title and intent make up the button.
                /// </summary>
                public Builder(int icon, string title, PendingIntent intent)
                {
                }

                public Action Build()
                {
                    return new Action();
                }
            }
        }
    }

    // The notifications of the app: its channels and what the status bar shows (AndroidHost.Notifications).
    public sealed class NotificationManager : Java.Lang.Object
    {
        internal static readonly NotificationManager Instance = new NotificationManager();

        readonly object gate = new object();
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        readonly SortedDictionary<int, Notification> shown = new SortedDictionary<int, Notification>();

        NotificationManager()
        {
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (gate)
                channels[channel.Id] = channel;
        }

        // From API 26 on, a notification on a channel the app never created is not shown.
        public void Notify(int id, Notification notification)
        {
            lock (gate)
            {
                if (!channels.ContainsKey(notification.ChannelId ?? ""))
                {
                    Android.Util.Log.Write('W', "NotificationService", "No channel found for notification " + id + " on \"" + notification.ChannelId + "\"");
                    return;
                }
                shown[id] = notification;
            }
        }

        public void Cancel(int id)
        {
            lock (gate)
                shown.Remove(id);
        }

        internal IReadOnlyList<KeyValuePair<int, Notification>> Shown
        {
            get
            {
                lock (gate)
                    return shown.ToList();
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    // An intent the app hands to the system, to be sent later (when the user taps a notification).
    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly bool forActivity;
        readonly Intent intent;

        PendingIntent(bool forActivity, Intent intent)
        {
            this.forActivity = forActivity;
            this.intent = intent;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The request code and flags are ignored, so each call yields a separate pending
            // intent; Android uses the request code to tell pending intents apart, and with
            // UpdateCurrent it updates the extras of a matching one.
            return new PendingIntent(true, intent);
        }

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The request code and flags are ignored here too, unlike Android.
            return new PendingIntent(false, intent);
        }

        internal void Send()
        {
            if (forActivity)
                ActivityManager.StartActivity(Application.Context, intent, null);
            else
                ServiceDriver.Start(intent);
        }
    }
}
