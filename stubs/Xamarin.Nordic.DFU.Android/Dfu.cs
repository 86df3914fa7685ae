// Stand-in for Xamarin.Nordic.DFU.Android: the initiator that starts the app's DfuBaseService with the device and the
// zip, the service that connects to the console in DFU mode and sends it the zip's firmware image packet by packet on
// the console's clock, and the listeners that hear the progress (on the main thread).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Concurrency;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Plugin.BluetoothLE.Server;

namespace Xamarin.Nordic.DFU.Android
{
    public interface IDfuProgressListener
    {
        void OnDfuProcessStarted(string deviceAddress);
        void OnProgressChanged(string deviceAddress, int percent, float speed, float avgSpeed, int currentPart, int partsTotal);
        void OnDfuCompleted(string deviceAddress);
        void OnError(string deviceAddress, int error, int errorType, string message);
    }

    // A listener that overrides only the callbacks it needs.
    public class DfuProgressListenerAdapter : Java.Lang.Object, IDfuProgressListener
    {
        public virtual void OnDfuProcessStarted(string deviceAddress)
        {
        }

        public virtual void OnProgressChanged(string deviceAddress, int percent, float speed, float avgSpeed, int currentPart, int partsTotal)
        {
        }

        public virtual void OnDfuCompleted(string deviceAddress)
        {
        }

        public virtual void OnError(string deviceAddress, int error, int errorType, string message)
        {
        }
    }

    public interface IDfuLogListener
    {
        void OnLogEvent(string deviceAddress, int level, string message);
    }

    public static class DfuServiceListenerHelper
    {
        static readonly List<IDfuProgressListener> s_listeners = new List<IDfuProgressListener>();

        /// <summary>
        /// The context argument is ignored in this stub, and the listener hears every device's
        /// events; the library registers a broadcast receiver through that context.
        /// </summary>
        public static void RegisterProgressListener(Context context, IDfuProgressListener listener)
        {
            lock (s_listeners)
            {
                if (!s_listeners.Contains(listener))
                    s_listeners.Add(listener);
            }
        }

        public static void UnregisterProgressListener(Context context, IDfuProgressListener listener)
        {
            lock (s_listeners)
                s_listeners.Remove(listener);
        }

        // The service's progress reaches the listeners registered when it is delivered, on the main thread.
        internal static void Broadcast(Action<IDfuProgressListener> callback)
        {
            MainLooper.Post(() =>
            {
                List<IDfuProgressListener> listeners;
                lock (s_listeners)
                    listeners = s_listeners.ToList();
                foreach (IDfuProgressListener listener in listeners)
                    callback(listener);
            });
        }
    }

    /// <summary>
    /// This controller has no members, unlike the library's, which can pause, resume and abort the
    /// running update.
    /// </summary>
    public sealed class DfuServiceController : Java.Lang.Object
    {
        internal DfuServiceController()
        {
        }
    }

    // The settings of one update, handed to the service in its start intent.
    public sealed class DfuServiceInitiator : Java.Lang.Object
    {
        internal const string DeviceAddressExtra = "no.nordicsemi.android.dfu.extra.EXTRA_DEVICE_ADDRESS";
        internal const string FilePathExtra = "no.nordicsemi.android.dfu.extra.EXTRA_FILE_PATH";
        internal const string ForegroundExtra = "no.nordicsemi.android.dfu.extra.EXTRA_FOREGROUND_SERVICE";
        internal const string PacketReceiptExtra = "no.nordicsemi.android.dfu.extra.EXTRA_PRN_ENABLED";
        internal const string DisableNotificationExtra = "no.nordicsemi.android.dfu.extra.EXTRA_DISABLE_NOTIFICATION";
        internal const string ButtonlessExtra = "no.nordicsemi.android.dfu.extra.EXTRA_UNSAFE_EXPERIMENTAL_BUTTONLESS_DFU";

        readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        public DfuServiceInitiator(string deviceAddress)
        {
            settings[DeviceAddressExtra] = deviceAddress;
        }

        public DfuServiceInitiator SetForeground(bool foreground) => Set(ForegroundExtra, foreground);

        public DfuServiceInitiator SetPacketsReceiptNotificationsEnabled(bool enabled) => Set(PacketReceiptExtra, enabled);

        public DfuServiceInitiator SetDisableNotification(bool disableNotification) => Set(DisableNotificationExtra, disableNotification);

        public DfuServiceInitiator SetUnsafeExperimentalButtonlessServiceInSecureDfuEnabled(bool enable) => Set(ButtonlessExtra, enable);

        public DfuServiceInitiator SetZip(string path) => Set(FilePathExtra, path);

        public DfuServiceController Start(Context context, Java.Lang.Class service)
        {
            var intent = new Intent(context, service.Type);
            foreach (KeyValuePair<string, object> setting in settings)
                intent.PutValue(setting.Key, setting.Value);
            context.StartService(intent);
            return new DfuServiceController();
        }

        DfuServiceInitiator Set(string key, object value)
        {
            settings[key] = value;
            return this;
        }
    }

    // The DFU service: one update at a time. It opens the zip, connects to the console in DFU mode, sends the image
    // in packets on the console's clock, and on the last one the console reboots into its application with the
    // version the zip's name carries ("Ble_2.0.zip": 2.0). It shows no notification (the app disables them).
    public abstract class DfuBaseService : Service
    {
        internal const int ErrorFileInvalid = 1;
        internal const int ErrorDeviceNotFound = 2;
        internal const int ErrorDeviceDisconnected = 3;
        internal const int ErrorTypeOther = 0;
        internal const int ErrorTypeCommunication = 1;
        const int PacketSize = 20;
        static readonly TimeSpan PacketInterval = TimeSpan.FromMilliseconds(10);

        bool updating;

        /// <summary>
        /// Never read in this stub; the library uses it as the activity that its progress
        /// notification opens.
        /// </summary>
        protected abstract Java.Lang.Class NotificationTarget { get; }

        protected virtual bool IsDebug => false;

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        /// <summary>
        /// A start request that arrives while an update runs is dropped here, whereas the library's
        /// service, an IntentService, queues it and runs it after the current one.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (updating)
                return StartCommandResult.Sticky;
            var address = (string)intent.Extras.Values[DfuServiceInitiator.DeviceAddressExtra];
            intent.Extras.Values.TryGetValue(DfuServiceInitiator.FilePathExtra, out object path);
            byte[] image = ReadImage((string)path);
            if (image == null)
                Fail(address, ErrorFileInvalid, ErrorTypeOther, "The zip holds no firmware image: " + path);
            else if (!BeldarioConsole.ConnectDfu(address))
                Fail(address, ErrorDeviceNotFound, ErrorTypeCommunication, "No DFU target at " + address);
            else
            {
                updating = true;
                Trace(address, "connected, sending " + image.Length + " bytes");
                DfuServiceListenerHelper.Broadcast(listener => listener.OnDfuProcessStarted(address));
                Send(address, image, VersionOf((string)path), 0, 0);
            }
            return StartCommandResult.Sticky;
        }

        void Send(string address, byte[] image, string version, int sent, int reported)
        {
            BeldarioConsole.Clock.Schedule(PacketInterval, () =>
            {
                if (!BeldarioConsole.DfuLinkUp)
                {
                    BeldarioConsole.DisconnectDfu();
                    Fail(address, ErrorDeviceDisconnected, ErrorTypeCommunication, "The console was lost at " + sent + " bytes");
                    return;
                }
                sent = Math.Min(sent + PacketSize, image.Length);
                int percent = sent * 100 / image.Length;
                if (percent > reported)
                {
                    // Speed and average speed are one fixed figure here, and the part counts are
                    // always 1 of 1, unlike the library, which measures the transfer rate and
                    // counts the zip's parts.
                    float speed = (float)(PacketSize / PacketInterval.TotalMilliseconds);
                    DfuServiceListenerHelper.Broadcast(listener => listener.OnProgressChanged(address, percent, speed, speed, 1, 1));
                }
                if (sent < image.Length)
                {
                    Send(address, image, version, sent, percent);
                    return;
                }
                Trace(address, "image sent, the console restarts with nRF " + version);
                BeldarioConsole.CompleteDfu(version);
                DfuServiceListenerHelper.Broadcast(listener => listener.OnDfuCompleted(address));
                End();
            });
        }

        void Fail(string address, int error, int errorType, string message)
        {
            Trace(address, message);
            DfuServiceListenerHelper.Broadcast(listener => listener.OnError(address, error, errorType, message));
            End();
        }

        void End()
        {
            updating = false;
            StopSelf();
        }

        void Trace(string address, string message)
        {
            if (IsDebug)
                Log.Debug("DfuBaseService", address + ": " + message);
        }

        // The firmware image: the zip's .bin entry (or its first entry).
        static byte[] ReadImage(string path)
        {
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    ZipArchiveEntry entry = zip.Entries.FirstOrDefault(candidate => candidate.Name.EndsWith(".bin")) ?? zip.Entries.FirstOrDefault();
                    if (entry == null || entry.Length == 0)
                        return null;
                    using (var image = new MemoryStream())
                    using (Stream stream = entry.Open())
                    {
                        stream.CopyTo(image);
                        return image.ToArray();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return null;
            }
        }

        static string VersionOf(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            int separator = name.LastIndexOf('_');
            return separator < 0 ? null : name.Substring(separator + 1);
        }
    }
}
