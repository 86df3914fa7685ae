using System;

namespace BrimeRel.DependencyServices
{
    /// <summary>What BLEService reports to the Android foreground service while a session runs in the background.</summary>
    public interface IForegroundServiceListener
    {
        void OnBleDisconnect();
        void OnBleError(Exception e);
        void OnDataReceived(byte[] data);
    }
}
