/*
 * Turns the Nordic DFU library's callbacks into BLEService.HandleDfu statuses: start, progress,
 * completion and abort. Only the percentage is passed on; speeds, parts and the device address are
 * dropped.
 */
using BrimeRel.Models;
using Xamarin.Nordic.DFU.Android;

namespace BrimeRel.Droid.DependencyServices
{
    /// <summary>Hands the DFU service's progress to BLEService, which tells the upgrade page.</summary>
    public class DfuProgressListener : DfuProgressListenerAdapter
    {
        public override void OnDfuProcessStarted(string deviceAddress)
        {
            BLEService.Instance.HandleDfu(BLEService.eDfuStatus.DfuStarted);
        }

        public override void OnProgressChanged(string deviceAddress, int percent, float speed, float avgSpeed, int currentPart, int partsTotal)
        {
            BLEService.Instance.HandleDfu(BLEService.eDfuStatus.DfuProgress, percent);
        }

        public override void OnDfuCompleted(string deviceAddress)
        {
            BLEService.Instance.HandleDfu(BLEService.eDfuStatus.DfuCompleted);
        }

        public override void OnError(string deviceAddress, int error, int errorType, string message)
        {
            // Every error, whatever its code, type or message, reports DfuAborted.
            BLEService.Instance.HandleDfu(BLEService.eDfuStatus.DfuAborted);
        }
    }
}
