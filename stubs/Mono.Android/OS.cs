// Stand-in for Mono.Android: Android.OS (Bundle, Build, Environment, Process), Android.Net.Uri, Android.Provider.Settings,
// Android.Util.Log and Android.Runtime's resource-designer attribute.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public bool ContainsKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            return Values.TryGetValue(key, out object value) && value is bool flag ? flag : defaultValue;
        }

        public void PutBoolean(string key, bool value)
        {
            Values[key] = value;
        }

        public byte[] GetByteArray(string key)
        {
            return Values.TryGetValue(key, out object value) ? value as byte[] : null;
        }
    }

    public sealed class PersistableBundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    // Android's API levels; the stand-in phone runs API 29 (Android 10).
    public enum BuildVersionCodes
    {
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)29;
        }
    }

    public static class Environment
    {
        // The phone's shared storage: a folder "sdcard" in the app's data folder (AndroidHost.DataDirectory).
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = Path.Combine(AndroidHost.DataDirectory, "sdcard");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }

    public static class Process
    {
        public static int MyPid()
        {
            return System.Environment.ProcessId;
        }

        // Ends the app's process: what AndroidHost.KillProcess does with it.
        public static void KillProcess(int pid)
        {
            AndroidHost.KillProcess(pid);
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly System.Uri uri;

        Uri(System.Uri uri)
        {
            this.uri = uri;
        }

        // A string that is no absolute URI gives a Uri without host or query, as Android's lenient parser does.
        public static Uri Parse(string uriString)
        {
            System.Uri.TryCreate(uriString, UriKind.Absolute, out System.Uri uri);
            return new Uri(uri);
        }

        public string Host => uri?.Host;

        public string GetQueryParameter(string key)
        {
            if (uri == null || uri.Query.Length < 2)
                return null;
            foreach (string pair in uri.Query.Substring(1).Split('&'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (System.Uri.UnescapeDataString(parts[0]) == key)
                    return parts.Length > 1 ? System.Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
            }
            return null;
        }

        internal string Scheme => uri?.Scheme;

        public override string ToString()
        {
            return uri?.OriginalString ?? "";
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Util
{
    // Logcat: each line goes to AndroidHost.Logcat.
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            return Write('D', tag, msg);
        }

        public static int Info(string tag, string msg)
        {
            return Write('I', tag, msg);
        }

        internal static int Write(char priority, string tag, string msg)
        {
            string line = priority + "/" + tag + ": " + msg;
            AndroidHost.Logcat.WriteLine(line);
            return line.Length;
        }
    }
}

namespace Android.Runtime
{
    // Written on the app's generated Resource class: the stand-in finds the resource names through it.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
    }
}
