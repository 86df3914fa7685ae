/*
 * Forwards start and stop requests to MainActivity.Instance, and reports running state from
 * MainActivity.isStarted rather than from the service's own flag.
 */
using BrimeRel.DependencyServices;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.ForegroundServiceManager))]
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
