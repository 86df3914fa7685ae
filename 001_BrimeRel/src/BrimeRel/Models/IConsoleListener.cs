using System;

namespace BrimeRel.Models
{
    /// <summary>What BLEService reports to the page that listens to the console (BLEConnectedViewModel).</summary>
    public interface IConsoleListener
    {
        void OnBleAdapterOff();
        void OnBleAdapterOn();
        void OnBleDisconnect();
        void OnBleError(Exception e);
        void OnBleTimeOut();
        void OnBoundingIssue();
        void OnPairingIssue();
        void OnBTL();
        void OnComReady();
        void OnDataReceived(byte[] data);
        void OnMtuChanged(int size);
        void OnSearchFinished();
    }
}
