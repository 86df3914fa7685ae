// Stand-in for UniversalBeacon.Library: the provider of Bluetooth advertisement packets on Android. MainActivity creates
// one and registers it as the IBluetoothPacketProvider service; nothing of it is called, so it never scans.
using Android.Content;
using UniversalBeacon.Library.Core.Interfaces;

namespace UniversalBeacon.Library.Core.Interfaces
{
    public interface IBluetoothPacketProvider
    {
    }
}

namespace UniversalBeacon.Library
{
    public sealed class AndroidBluetoothPacketProvider : IBluetoothPacketProvider
    {
        public AndroidBluetoothPacketProvider(Context context)
        {
        }
    }
}
