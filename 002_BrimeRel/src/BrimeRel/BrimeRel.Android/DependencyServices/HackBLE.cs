/*
 * Bluetooth helpers for shared code: a one-second classic discovery cycle, a numeric bond state
 * for a BLE plugin device, and the bonding-popup flag MainActivity keeps.
 */
using BrimeRel.DependencyServices;
using Android.Bluetooth;
using Plugin.BluetoothLE;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.HackBLE))]
namespace BrimeRel.Droid.DependencyServices
{
    class HackBLE : IServiceRefreshBLE
    {
        /// <summary>
        /// Blocks the calling thread for the full second between starting and cancelling discovery.
        /// </summary>
        public void AndroidAck()
        {
            //Scan cycle for Android
            BluetoothAdapter.DefaultAdapter.StartDiscovery();
            //Wait for one second
            System.Threading.Thread.Sleep(1000);
            BluetoothAdapter.DefaultAdapter.CancelDiscovery();
        }

        /// <summary>
        /// Maps Bonded to 2, Bonding to 1 and any other state to 0. The plugin device's native
        /// object must be an Android BluetoothDevice for the cast to succeed.
        /// </summary>
        public int GetBondState(Plugin.BluetoothLE.IDevice bledevice)
        {
            BluetoothDevice device = (BluetoothDevice)bledevice.NativeDevice;
            if (device.BondState == Bond.Bonded)
                return 2;
            else if (device.BondState == Bond.Bonding)
                return 1;
            return 0;
        }

        public bool IsBondingPopUpDisplayed()
        {
            return MainActivity.mObscured;
        }
    }
}
