// Stand-in for Plugin.BluetoothLE: GATT characteristics as BLEService uses them (discovery, write with response,
// notifications) and the library's extension methods it calls. What a write does is the console's business.
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.BluetoothLE.Server;

namespace Plugin.BluetoothLE
{
    public class CharacteristicGattResult
    {
        internal CharacteristicGattResult(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    public interface IGattCharacteristic
    {
        Guid Uuid { get; }
        bool IsNotifying { get; }
        IObservable<CharacteristicGattResult> Write(byte[] value);
        IObservable<CharacteristicGattResult> EnableNotifications();
        IObservable<CharacteristicGattResult> DisableNotifications();
        IObservable<CharacteristicGattResult> WhenNotificationReceived();
    }

    public static class Extensions
    {
        // Reports the characteristics of the connected device's services.
        public static IObservable<IGattCharacteristic> WhenAnyCharacteristicDiscovered(this IDevice device)
        {
            return Observable.Create<IGattCharacteristic>(observer =>
            {
                var cancel = new BooleanDisposable();
                Link.Run(() =>
                {
                    var console = (ConsoleDevice)device;
                    if (console.Status != ConnectionStatus.Connected)
                    {
                        return;
                    }
                    foreach (var characteristic in console.Characteristics)
                    {
                        if (!cancel.IsDisposed)
                        {
                            observer.OnNext(characteristic);
                        }
                    }
                });
                return cancel;
            });
        }

        public static bool IsConnected(this IDevice device) => device.Status == ConnectionStatus.Connected;

        /// <summary>
        /// Reads whether the console was given a write action, not the characteristic's property
        /// flags as Plugin.BluetoothLE does, and throws InvalidCastException for any
        /// IGattCharacteristic other than this stub's own.
        /// </summary>
        public static bool CanWrite(this IGattCharacteristic characteristic) => ((GattCharacteristic)characteristic).CanWrite;
    }

    sealed class GattCharacteristic : IGattCharacteristic
    {
        readonly Action<byte[]> written;
        readonly bool canNotify;
        readonly LinkEvent<CharacteristicGattResult> notifications = new LinkEvent<CharacteristicGattResult>();

        // written: what the console does with a value written to it (null: not writable).
        public GattCharacteristic(string uuid, Action<byte[]> written, bool canNotify)
        {
            Uuid = new Guid(uuid);
            this.written = written;
            this.canNotify = canNotify;
        }

        public Guid Uuid { get; }
        public bool IsNotifying { get; private set; }
        public bool CanWrite => written != null;

        public IObservable<CharacteristicGattResult> Write(byte[] value)
        {
            var data = (byte[])value.Clone();
            return Link.Call(() =>
            {
                lock (BeldarioConsole.Gate)
                {
                    if (!ConsoleDevice.Instance.Holds(this))
                    {
                        throw new InvalidOperationException("The characteristic's connection is closed");
                    }
                    if (written == null)
                    {
                        throw new InvalidOperationException("The characteristic cannot be written");
                    }
                    written(data);
                    return new CharacteristicGattResult(data);
                }
            });
        }

        public IObservable<CharacteristicGattResult> EnableNotifications() => SetNotifications(true);

        public IObservable<CharacteristicGattResult> DisableNotifications() => SetNotifications(false);

        public IObservable<CharacteristicGattResult> WhenNotificationReceived() => notifications.AsObservable();

        // The console sends a value: it reaches the app only while notifications are on.
        public void Notify(byte[] data)
        {
            if (IsNotifying)
            {
                notifications.OnNext(new CharacteristicGattResult(data));
            }
        }

        public void Close()
        {
            IsNotifying = false;
        }

        IObservable<CharacteristicGattResult> SetNotifications(bool enable)
        {
            return Link.Call(() =>
            {
                lock (BeldarioConsole.Gate)
                {
                    if (!canNotify)
                    {
                        throw new InvalidOperationException("The characteristic cannot notify");
                    }
                    if (enable && !ConsoleDevice.Instance.Holds(this))
                    {
                        throw new InvalidOperationException("The characteristic's connection is closed");
                    }
                    IsNotifying = enable;
                    return new CharacteristicGattResult(null);
                }
            });
        }
    }
}
