// Stand-in for Android itself, the host that runs the app: the main looper, the system services and the installed
// package, and AndroidHost, the phone's controls and screen for the program that hosts the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;
using Android.Runtime;
using Android.Views;
using Android.Views.Accessibility;
using Plugin.BluetoothLE.Server;

namespace Android.App
{
    // Host-facing: none of this is Mono.Android's surface. The program that hosts the app (the start program, tests)
    // plays the phone and its user through it: it sets the phone up, launches the app, presses the keys, taps
    // notifications and views, and reads what the phone shows. Lifecycles, services and intents run on the main
    // thread: the thread that calls Launch, whose synchronization context becomes the main looper (call Launch on the
    // Xamarin.Forms stand-in's main thread: inside Device.BeginInvokeOnMainThread, then FormsHost.RunPending()).
    public static class AndroidHost
    {
        static readonly object s_lock = new object();
        static readonly List<string> s_announcements = new List<string>();
        static readonly List<string> s_openedElsewhere = new List<string>();
        static TextWriter s_logcat = TextWriter.Null;
        static string s_packageDirectory;

        // ---- Settings of the stand-in phone ----

        // The app's data folder: the folder System.Environment.SpecialFolder.Personal resolves to for the app (.NET on
        // Linux reads it from XDG_DOCUMENTS_DIR, which this sets for the process). The phone's shared storage
        // (Android.OS.Environment.ExternalStorageDirectory) is its folder "sdcard".
        public static string DataDirectory
        {
            get => System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.DoNotVerify);
            set
            {
                Directory.CreateDirectory(value);
                System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.GetFullPath(value));
            }
        }

        // The installed app: the folder that holds its AndroidManifest.xml, Resources/values and Assets. 002's build
        // copies them beside its assembly, in the output folder of the program that references it (the default).
        public static string PackageDirectory
        {
            get => s_packageDirectory ?? AppContext.BaseDirectory;
            set => s_packageDirectory = value;
        }

        // Location (GPS) on or off; Wi-Fi on or off; TalkBack on or off.
        public static bool LocationOn { get; set; } = true;
        public static bool WifiOn { get; set; } = true;
        public static bool AccessibilityOn { get; set; }

        // Where logcat's lines go (Android.Util.Log); nowhere by default.
        public static TextWriter Logcat
        {
            get => s_logcat;
            set => s_logcat = TextWriter.Synchronized(value ?? TextWriter.Null);
        }

        // What happens when the app kills its own process (Android.OS.Process.KillProcess): this process is killed,
        // unless the host (a test) sets something else.
        public static Action EndProcess { get; set; } = () => System.Diagnostics.Process.GetCurrentProcess().Kill();

        // ---- What the phone shows ----

        // The activity on top of the app's task; null when the app has none (it closed, or never started).
        public static Activity CurrentActivity => ActivityManager.Top;

        // The app's notifications in the status bar, by id.
        public static IReadOnlyList<ShownNotification> Notifications =>
            NotificationManager.Instance.Shown.Select(pair => new ShownNotification(pair.Key, pair.Value)).ToList();

        // What TalkBack was asked to announce.
        public static IReadOnlyList<string> Announcements
        {
            get { lock (s_lock) return s_announcements.ToList(); }
        }

        // The intents that other apps took (settings, store, browser), as "action data".
        public static IReadOnlyList<string> OpenedElsewhere
        {
            get { lock (s_lock) return s_openedElsewhere.ToList(); }
        }

        // ---- What the user does ----

        // Starts the app of that assembly from the launcher (its MainLauncher activity), or from a link (the activity
        // whose IntentFilter takes it). The app's Bluetooth device becomes Android's BluetoothDevice for the console.
        public static void Launch(Assembly app, string uri = null)
        {
            ActivityManager.App = app;
            MainLooper.Context = SynchronizationContext.Current;
            BeldarioConsole.NativeDeviceFactory = device => new BluetoothDevice();
            if (uri != null)
            {
                OpenUri(uri);
                return;
            }
            Type launcher = app.GetTypes().Single(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            ActivityManager.StartActivity(Application.Context, new Intent(launcher, "android.intent.action.MAIN", null).SetFlags(ActivityFlags.NewTask), null);
        }

        // Opens a link: the app's activity whose IntentFilter takes it, else another app (a browser).
        public static void OpenUri(string uri)
        {
            Android.Net.Uri data = Android.Net.Uri.Parse(uri);
            Type target = ActivityManager.App.GetTypes().FirstOrDefault(type => type.GetCustomAttributes<IntentFilterAttribute>().Any(filter =>
                filter.Actions.Contains(Intent.ActionView) && filter.DataScheme == data.Scheme && (filter.DataHost == null || filter.DataHost == data.Host)));
            ActivityManager.StartActivity(Application.Context, new Intent(target, Intent.ActionView, data).SetFlags(ActivityFlags.NewTask), null);
        }

        // The back key: the current activity's OnBackPressed.
        public static void Back()
        {
            MainLooper.Post(() => ActivityManager.Top?.OnBackPressed());
        }

        // The home key: the app goes to the background.
        public static void Home()
        {
            MainLooper.Post(ActivityManager.Background);
        }

        // The app swiped away from the recent apps: its services' OnTaskRemoved, then its activities are destroyed.
        public static void RemoveTask()
        {
            MainLooper.Post(ActivityManager.RemoveTask);
        }

        // Taps a notification of the status bar: its content intent is sent.
        public static void TapNotification(int id)
        {
            NotificationManager.Instance.Shown.FirstOrDefault(pair => pair.Key == id).Value?.ContentIntent?.Send();
        }

        // A finger taps the view (a renderer is one: Xamarin.Forms.Platform.Android.Platform.GetRenderer): down, then
        // up, through its Touch handlers, then its click.
        public static void Touch(View view)
        {
            view.DispatchTouch(MotionEventActions.Down);
            view.DispatchTouch(MotionEventActions.Up);
        }

        // One event of a finger on the view (a long press: Down, Moves while it is held, Up), through its Touch
        // handlers; an Up also clicks.
        public static void Touch(View view, MotionEventActions action)
        {
            view.DispatchTouch(action);
        }

        public sealed class ShownNotification
        {
            internal ShownNotification(int id, Notification notification)
            {
                Id = id;
                Channel = notification.ChannelId;
                Title = notification.Title;
                Text = notification.Text;
                Ongoing = notification.Ongoing;
            }

            public int Id { get; }
            public string Channel { get; }
            public string Title { get; }
            public string Text { get; }
            public bool Ongoing { get; }
        }

        internal static void KillProcess(int pid)
        {
            if (pid == System.Environment.ProcessId)
                EndProcess();
        }

        internal static void RecordAnnouncement(string text)
        {
            lock (s_lock)
                s_announcements.Add(text);
        }

        internal static void RecordOpenedElsewhere(Intent intent)
        {
            lock (s_lock)
                s_openedElsewhere.Add(intent.Action + (intent.Data != null ? " " + intent.Data : ""));
        }
    }

    // The main thread's queue: work posted from any thread runs on the main thread, in order. Before Launch (no
    // looper yet), it runs at once.
    internal static class MainLooper
    {
        internal static SynchronizationContext Context { get; set; }

        internal static void Post(Action action)
        {
            SynchronizationContext context = Context;
            if (context == null)
                action();
            else
                context.Post(state => action(), null);
        }
    }

    internal static class SystemServices
    {
        internal static Java.Lang.Object Get(string name)
        {
            switch (name)
            {
                case Context.NotificationService:
                    return NotificationManager.Instance;
                case Context.LocationService:
                    return LocationManager.Instance;
                case Context.AccessibilityService:
                    return AccessibilityManager.Instance;
                case Context.WifiService:
                    return Android.Net.Wifi.WifiManager.Instance;
                default:
                    return null;
            }
        }
    }

    // The installed app, read from AndroidHost.PackageDirectory: its manifest, string resources and assets.
    internal static class InstalledPackage
    {
        static readonly XNamespace AndroidNamespace = "http://schemas.android.com/apk/res/android";

        static XElement Manifest => XDocument.Load(Path.Combine(AndroidHost.PackageDirectory, "AndroidManifest.xml")).Root;

        internal static string Name => (string)Manifest.Attribute("package");

        internal static string VersionName => (string)Manifest.Attribute(AndroidNamespace + "versionName");

        internal static AssetManager Assets => new AssetManager(Path.Combine(AndroidHost.PackageDirectory, "Assets"));

        internal static PackageManager PackageManager { get; } = new PackageManager();

        // The id's name comes from the app's Resource class (named by its ResourceDesigner attribute), the value from
        // the <string> of that name in Resources/values.
        internal static string GetString(int resId)
        {
            Assembly app = ActivityManager.App;
            string designer = app?.GetCustomAttribute<ResourceDesignerAttribute>()?.FullName;
            FieldInfo field = designer == null ? null : app.GetType(designer + "+String")?.GetFields()
                .FirstOrDefault(candidate => candidate.IsLiteral && (int)candidate.GetRawConstantValue() == resId);
            XElement value = field == null ? null : Directory.GetFiles(Path.Combine(AndroidHost.PackageDirectory, "Resources", "values"), "*.xml")
                .SelectMany(file => XDocument.Load(file).Root.Elements("string"))
                .FirstOrDefault(element => (string)element.Attribute("name") == field.Name);
            if (value == null)
                throw new InvalidOperationException("String resource ID #0x" + resId.ToString("x") + " not found");
            return value.Value;
        }
    }
}
