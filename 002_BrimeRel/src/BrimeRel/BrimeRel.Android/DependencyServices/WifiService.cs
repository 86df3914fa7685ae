/*
 * Reads and turns on the phone's Wi-Fi through Android's WifiManager, fetched from the application
 * context at each call. Only switching on is offered; nothing here turns Wi-Fi off.
 */
using Android.Content;
using Android.Net.Wifi;
using BrimeRel.DependencyServices;
using NativeApp = Android.App.Application;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.WifiService))]
namespace BrimeRel.Droid.DependencyServices
{
    public class WifiService : IWifiService
    {
        public bool IsWifiOn()
        {
            WifiManager wifiManager = (WifiManager)NativeApp.Context.GetSystemService(Context.WifiService);
            return wifiManager.IsWifiEnabled;
        }

        public void SetWifiOn()
        {
            WifiManager wifiManager = (WifiManager)NativeApp.Context.GetSystemService(Context.WifiService);
            wifiManager.SetWifiEnabled(true);
        }
    }
}
