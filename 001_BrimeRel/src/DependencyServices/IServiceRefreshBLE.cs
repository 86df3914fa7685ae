using Plugin.BluetoothLE;

namespace BrimeRel.DependencyServices
{
    /// <summary>Platform help for the console's pairing (bond state, the system's pairing pop-up).</summary>
    public interface IServiceRefreshBLE
    {
        void AndroidAck();
        int GetBondState(IDevice bledevice);
        bool IsBondingPopUpDisplayed();
    }
}
