namespace BrimeRel.DependencyServices
{
    /// <summary>Starts and stops the foreground service that keeps a session running in the background.</summary>
    public interface IForegroundServiceManager
    {
        void StartService();
        void StopService();
        bool IsServiceRunning();
    }
}
