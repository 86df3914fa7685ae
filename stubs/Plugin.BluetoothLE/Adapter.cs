// Stand-in for Plugin.BluetoothLE: the phone's Bluetooth adapter as BLEService uses it (status, enabling, scanning,
// paired devices). Its only peripheral is the simulated Beldario console (Server/BeldarioConsole.cs).
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.BluetoothLE.Server;

namespace Plugin.BluetoothLE
{
    public enum AdapterStatus
    {
        Unknown,
        Unsupported,
        Unauthorized,
        Resetting,
        PoweredOff,
        PoweredOn
    }

    [Flags]
    public enum AdapterFeatures
    {
        EnableAdapter = 1,
        OpenSettings = 2
    }

    public interface IAdapter
    {
        AdapterStatus Status { get; }
        AdapterFeatures Features { get; }
        bool IsScanning { get; }
        IObservable<AdapterStatus> WhenStatusChanged();
        IObservable<IScanResult> Scan();
        void StopScan();
        IObservable<IEnumerable<IDevice>> GetPairedDevices();
        void SetAdapterState(bool enable);
        void OpenSettings();
    }

    public interface IScanResult
    {
        IDevice Device { get; }
        IAdvertisementData AdvertisementData { get; }
    }

    public interface IAdvertisementData
    {
        byte[] ManufacturerData { get; }
    }

    public static class CrossBleAdapter
    {
        public static IAdapter Current => Adapter.Instance;
    }

    sealed class ScanResult : IScanResult, IAdvertisementData
    {
        public ScanResult(IDevice device, byte[] manufacturerData)
        {
            Device = device;
            ManufacturerData = manufacturerData;
        }

        public IDevice Device { get; }
        public IAdvertisementData AdvertisementData => this;
        public byte[] ManufacturerData { get; }
    }

    sealed class Adapter : IAdapter
    {
        public static readonly Adapter Instance = new Adapter();

        static readonly TimeSpan AdvertisingInterval = TimeSpan.FromMilliseconds(500);

        readonly LinkEvent<AdapterStatus> statusChanged = new LinkEvent<AdapterStatus>();
        Action stopScan;

        public AdapterStatus Status { get; private set; } = AdapterStatus.PoweredOn;
        public AdapterFeatures Features => BeldarioConsole.AdapterFeatures;
        public bool IsScanning => stopScan != null;

        public IObservable<AdapterStatus> WhenStatusChanged() => statusChanged.AsObservable();

        // Switches the radio on or off (the app through SetAdapterState, or the user through the host setting).
        public void Power(bool on)
        {
            lock (BeldarioConsole.Gate)
            {
                var status = on ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff;
                if (Status == status)
                {
                    return;
                }
                Status = status;
                if (!on)
                {
                    ConsoleDevice.Instance.Drop();
                }
                statusChanged.OnNext(status);
            }
            if (!on)
            {
                StopScan();
            }
        }

        public void SetAdapterState(bool enable) => Power(enable);

        // Opens the phone's Bluetooth settings: nobody is there to switch the radio on, the host may do it.
        public void OpenSettings()
        {
            // Where the library brings up the system's Bluetooth settings screen, this stub shows
            // nothing. It only counts the request in BeldarioConsole.SettingsOpened.
            BeldarioConsole.SettingsOpened++;
        }

        // Reports the console's advertisement every advertising interval until StopScan or disposal.
        public IObservable<IScanResult> Scan()
        {
            // Unlike the library, which reports every peripheral the radio hears, this stub
            // reports only the console's advertisement. It polls for it every 500 ms on
            // Link.Scheduler and sends nothing while the adapter is off or the console has none.
            return Observable.Create<IScanResult>(observer =>
            {
                var stopped = new BooleanDisposable();
                var advertisements = Link.Scheduler.SchedulePeriodic(AdvertisingInterval, () => Link.Guard(() =>
                {
                    var advertisement = Status == AdapterStatus.PoweredOn ? BeldarioConsole.Advertisement() : null;
                    if (!stopped.IsDisposed && advertisement != null)
                    {
                        observer.OnNext(advertisement);
                    }
                }));
                Action stop = null;
                stop = () =>
                {
                    stopped.Dispose();
                    advertisements.Dispose();
                    lock (BeldarioConsole.Gate)
                    {
                        if (stopScan == stop)
                        {
                            stopScan = null;
                        }
                    }
                };
                lock (BeldarioConsole.Gate)
                {
                    stopScan = stop;
                }
                return Disposable.Create(() =>
                {
                    if (!stopped.IsDisposed)
                    {
                        stop();
                    }
                });
            });
        }

        public void StopScan()
        {
            Action stop;
            lock (BeldarioConsole.Gate)
            {
                stop = stopScan;
            }
            stop?.Invoke();
        }

        public IObservable<IEnumerable<IDevice>> GetPairedDevices()
        {
            return Observable.Defer(() => Observable.Return<IEnumerable<IDevice>>(
                BeldarioConsole.Bonded ? new IDevice[] { ConsoleDevice.Instance } : new IDevice[0]));
        }
    }
}
