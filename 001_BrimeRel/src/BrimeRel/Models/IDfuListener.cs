namespace BrimeRel.Models
{
    /// <summary>What BLEService.HandleDfu reports to the upgrade screen during a Nordic DFU.</summary>
    public interface IDfuListener
    {
        void OnDfuStarted();
        void OnDfuProgress(int progress);
        void OnDfuCompleted();
        void OnDfuAborted();
    }
}
