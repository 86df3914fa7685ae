using Plugin.BluetoothLE;

namespace BrimeRel.DependencyServices
{
    /// <summary>The Nordic DFU upload of a firmware zip to the console's BLE module.</summary>
    public interface IDfuService
    {
        void SetDfuDevice(IDevice dfudevice);
        void SetDfuZipFile(string zipfile);
        void StartUpdate();
        void Dispose();
    }
}
