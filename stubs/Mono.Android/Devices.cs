// Stand-in for Mono.Android: the phone's radios as 002 uses them (Android.Bluetooth, Android.Locations,
// Android.Net.Wifi). The Bluetooth device is the simulated console of the Plugin.BluetoothLE stand-in. Android.Media and
// Android.Speech.Tts are imported by 002, which calls nothing in them.
using Plugin.BluetoothLE.Server;

namespace Android.Bluetooth
{
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12
    }

    // The phone's Bluetooth adapter, which is on (002 reads no adapter state).
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        internal bool IsDiscovering { get; private set; }

        public bool StartDiscovery()
        {
            IsDiscovering = true;
            return true;
        }

        public bool CancelDiscovery()
        {
            IsDiscovering = false;
            return true;
        }
    }

    // The console as Android knows it: its MAC address and whether the phone is bonded with it, read as they are now.
    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice()
        {
        }

        public string Address => BeldarioConsole.MacAddress;

        public Bond BondState => BeldarioConsole.Bonded ? Bond.Bonded : Bond.None;
    }
}

namespace Android.Locations
{
    // The GPS is on or off as AndroidHost.LocationOn says.
    public sealed class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        internal static readonly LocationManager Instance = new LocationManager();

        LocationManager()
        {
        }

        public bool IsProviderEnabled(string provider)
        {
            return provider == GpsProvider && Android.App.AndroidHost.LocationOn;
        }
    }
}

namespace Android.Net.Wifi
{
    // The Wi-Fi is on or off as AndroidHost.WifiOn says; the app may switch it on.
    public sealed class WifiManager : Java.Lang.Object
    {
        internal static readonly WifiManager Instance = new WifiManager();

        WifiManager()
        {
        }

        public bool IsWifiEnabled => Android.App.AndroidHost.WifiOn;

        public bool SetWifiEnabled(bool enabled)
        {
            Android.App.AndroidHost.WifiOn = enabled;
            return true;
        }
    }
}

namespace Android.Media
{
    public sealed class MediaPlayer : Java.Lang.Object
    {
        MediaPlayer()
        {
        }
    }
}

namespace Android.Speech.Tts
{
    public sealed class TextToSpeech : Java.Lang.Object
    {
        TextToSpeech()
        {
        }
    }
}
