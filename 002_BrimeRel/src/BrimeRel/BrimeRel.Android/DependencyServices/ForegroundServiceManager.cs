using BrimeRel.DependencyServices;

namespace BrimeRel.Droid.DependencyServices
{
    class ForegroundServiceManager : IForegroundServiceManager
    {
        public void StartService()
        {
            MainActivity.Instance.StartService();
        }

        public void StopService()
        {
            MainActivity.Instance.StopService();
        }

        public bool IsServiceRunning()
        {
            return MainActivity.isStarted;
        }
    }
}
