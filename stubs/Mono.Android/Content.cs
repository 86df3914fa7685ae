// Stand-in for Mono.Android: Android.Content (Context, Intent), Android.Content.PM (the installed package, the activity
// attribute's values) and Android.Content.Res (assets, colour lists).
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AccessibilityService = "accessibility";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string WifiService = "wifi";

        public virtual AssetManager Assets => InstalledPackage.Assets;

        public virtual PackageManager PackageManager => InstalledPackage.PackageManager;

        public virtual string PackageName => InstalledPackage.Name;

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            return SystemServices.Get(name);
        }

        public virtual void StartActivity(Intent intent)
        {
            ActivityManager.StartActivity(this, intent, null);
        }

        public virtual void StartService(Intent service)
        {
            ServiceDriver.Start(service);
        }

        public virtual bool StopService(Intent name)
        {
            return ServiceDriver.Stop(name.ComponentType);
        }

        public string GetText(int resId)
        {
            return InstalledPackage.GetString(resId);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        BroughtToFront = 0x400000,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        ClearTask = 0x8000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        internal Intent(Type type, string action, Android.Net.Uri uri)
        {
            ComponentType = type;
            Action = action;
            Data = uri;
        }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; }

        public Bundle Extras { get; private set; }

        // The class the intent names (an explicit intent), or null: then another app takes it.
        internal Type ComponentType { get; }

        internal ActivityFlags Flags { get; private set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            return PutValue(name, value);
        }

        public Intent PutExtra(string name, byte[] value)
        {
            return PutValue(name, value);
        }

        internal Intent PutValue(string name, object value)
        {
            Extras ??= new Bundle();
            Extras.Values[name] = value;
            return this;
        }

    }

    public class ActivityNotFoundException : Exception
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        ScreenLayout = 0x100,
        ScreenSize = 0x400
    }

    public enum LaunchMode
    {
        SingleTop = 1
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public enum Permission
    {
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager()
        {
        }

        // The installed package is the only one on the stand-in phone.
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // A package other than the installed one throws InvalidOperationException here,
            // whereas Android throws PackageManager.NameNotFoundException.
            if (packageName != InstalledPackage.Name)
                throw new InvalidOperationException("package not installed: " + packageName);
            return new PackageInfo(InstalledPackage.VersionName, new ApplicationInfo(InstalledPackage.Name));
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(string versionName, ApplicationInfo applicationInfo)
        {
            VersionName = versionName;
            ApplicationInfo = applicationInfo;
        }

        public string VersionName { get; }

        public ApplicationInfo ApplicationInfo { get; }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        internal ApplicationInfo(string processName)
        {
            ProcessName = processName;
        }

        // The app runs in the process named after its package.
        public string ProcessName { get; }
    }
}

namespace Android.Content.Res
{
    // The files of the package's Assets folder.
    public sealed class AssetManager : Java.Lang.Object
    {
        readonly string directory;

        internal AssetManager(string directory)
        {
            this.directory = directory;
        }

        public Stream Open(string fileName)
        {
            // A missing asset surfaces as System.IO.FileNotFoundException from File.OpenRead,
            // whereas Xamarin's AssetManager throws Java.IO.FileNotFoundException.
            return File.OpenRead(Path.Combine(directory, fileName));
        }
    }

    public sealed class ColorStateList : Java.Lang.Object
    {
        ColorStateList(Android.Graphics.Color color)
        {
            DefaultColor = color;
        }

        internal Android.Graphics.Color DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color)
        {
            return new ColorStateList(color);
        }
    }
}
