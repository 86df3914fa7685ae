// Stand-in for Plugin.BluetoothLE: the peripheral as BLEService uses it (connection and its status, MTU, bonding).
// The one peripheral is the simulated Beldario console; its GATT table comes from Server/BeldarioConsole.cs.
using System;
using System.Linq;
using Plugin.BluetoothLE.Server;

namespace Plugin.BluetoothLE
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum ConnectionPriority
    {
        High
    }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; } = true;
        public ConnectionPriority AndroidConnectionPriority { get; set; }
    }

    public interface IDevice
    {
        string Name { get; }
        Guid Uuid { get; }
        ConnectionStatus Status { get; }
        object NativeDevice { get; }
        void Connect(ConnectionConfig config = null);
        void CancelConnection();
        IObservable<ConnectionStatus> WhenStatusChanged();
        IObservable<int> WhenMtuChanged();
        IObservable<int> RequestMtu(int size);
        IObservable<bool> PairingRequest();
    }

    sealed class ConsoleDevice : IDevice
    {
        public static readonly ConsoleDevice Instance = new ConsoleDevice();

        const int DefaultMtu = 23;
        const int MaximumMtu = 517;
        static readonly TimeSpan ConnectionTime = TimeSpan.FromMilliseconds(100);

        readonly LinkEvent<ConnectionStatus> statusChanged = new LinkEvent<ConnectionStatus>();
        readonly LinkEvent<int> mtuChanged = new LinkEvent<int>();

        public string Name => BeldarioConsole.AdvertisedName;

        // Android's form of a peripheral's id: its Bluetooth address in the last 12 hex digits.
        public Guid Uuid => new Guid("00000000-0000-0000-0000-" + BeldarioConsole.MacAddress.Replace(":", ""));

        public ConnectionStatus Status { get; private set; }

        public object NativeDevice => BeldarioConsole.NativeDeviceFactory != null ? BeldarioConsole.NativeDeviceFactory(this) : this;

        // The console's characteristics on the current connection (a new set on each connection).
        public GattCharacteristic[] Characteristics { get; private set; } = new GattCharacteristic[0];

        public int Mtu { get; private set; } = DefaultMtu;

        public IObservable<ConnectionStatus> WhenStatusChanged() => statusChanged.AsObservable();

        public IObservable<int> WhenMtuChanged() => mtuChanged.AsObservable();

        // Connecting lasts until the console is in range; it then connects (the console stops advertising).
        public void Connect(ConnectionConfig config = null)
        {
            lock (BeldarioConsole.Gate)
            {
                if (Status != ConnectionStatus.Disconnected)
                {
                    return;
                }
                SetStatus(ConnectionStatus.Connecting);
            }
            Link.Run(() =>
            {
                lock (BeldarioConsole.Gate)
                {
                    if (Status == ConnectionStatus.Connecting && BeldarioConsole.InRange)
                    {
                        Characteristics = BeldarioConsole.Services();
                        Mtu = DefaultMtu;
                        SetStatus(ConnectionStatus.Connected);
                    }
                }
            }, ConnectionTime);
        }

        // As on a phone, the link goes down a moment later, on the link thread: until then Status is unchanged.
        public void CancelConnection()
        {
            Link.Run(() =>
            {
                lock (BeldarioConsole.Gate)
                {
                    Drop();
                }
            }, Link.ConnectionInterval);
        }

        // The link ends (the app cancels, the radio goes off, or the console reboots).
        public void Drop()
        {
            if (Status == ConnectionStatus.Disconnected)
            {
                return;
            }
            foreach (var characteristic in Characteristics)
            {
                characteristic.Close();
            }
            Characteristics = new GattCharacteristic[0];
            SetStatus(ConnectionStatus.Disconnected);
            BeldarioConsole.OnDisconnected();
        }

        public bool Holds(GattCharacteristic characteristic)
        {
            return Status == ConnectionStatus.Connected && Characteristics.Contains(characteristic);
        }

        public IObservable<int> RequestMtu(int size)
        {
            return Link.Call(() =>
            {
                lock (BeldarioConsole.Gate)
                {
                    if (Status != ConnectionStatus.Connected)
                    {
                        throw new InvalidOperationException("The console is not connected");
                    }
                    Mtu = Math.Min(size, MaximumMtu);
                    mtuChanged.OnNext(Mtu);
                    return Mtu;
                }
            });
        }

        // Bonding "Just Works": it succeeds whenever the console can be reached.
        public IObservable<bool> PairingRequest()
        {
            return Link.Call(() =>
            {
                lock (BeldarioConsole.Gate)
                {
                    bool reachable = Status == ConnectionStatus.Connected || BeldarioConsole.InRange;
                    if (reachable)
                    {
                        BeldarioConsole.Bonded = true;
                    }
                    return reachable;
                }
            });
        }

        void SetStatus(ConnectionStatus status)
        {
            Status = status;
            statusChanged.OnNext(status);
        }
    }
}
