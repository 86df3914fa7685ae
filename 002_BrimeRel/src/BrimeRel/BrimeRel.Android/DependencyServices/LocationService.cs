/*
 * Reports whether the GPS provider is enabled. It can also open the system location settings and
 * return a task that resolves to the GPS state once MainActivity raises an activity result.
 */
using Android.Content;
using Android.Locations;
using BrimeRel.DependencyServices;
using Plugin.CurrentActivity;
using System.Threading.Tasks;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.LocationService))]
namespace BrimeRel.Droid.DependencyServices
{
    public class LocationService : ILocationService
    {
        //Dependency Interface function implementation

        public bool GetGPSStatus()
        {
            var locationManager = (LocationManager)MainActivity.Instance.GetSystemService(Context.LocationService);
            var valid = locationManager.IsProviderEnabled(LocationManager.GpsProvider);
            return valid;
        }

        /// <summary>
        /// The listener subscribes before the settings screen opens, so the result cannot be
        /// missed; request code 2 tags the launch.
        /// </summary>
        public Task<bool> RequestGPS()
        {
            var listener = new ActivityResultListener(MainActivity.Instance);
            var intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
            MainActivity.Instance.StartActivityForResult(intent, 2);
            return listener.Task;
        }

        /// <summary>
        /// One-shot bridge from MainActivity's ActivityResult event to a Task&lt;bool&gt;; it
        /// unsubscribes on the first result it receives.
        /// </summary>
        private class ActivityResultListener
        {
            public Task<bool> Task => Complete.Task;
            private TaskCompletionSource<bool> Complete = new TaskCompletionSource<bool>();

            public ActivityResultListener(MainActivity activity)
            {
                var activityResult = MainActivity.Instance;
                activityResult.ActivityResult += OnActivityResult;
            }

            private void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
            {
                var activityResult = MainActivity.Instance;
                activityResult.ActivityResult -= OnActivityResult;
                var locationManager = (LocationManager)MainActivity.Instance.GetSystemService(Context.LocationService);
                // The answer comes from re-reading the GPS provider, not from resultCode, so it
                // reflects whatever the user left switched on. TrySetResult ignores any later
                // attempt to complete the task.
                var valid = locationManager.IsProviderEnabled(LocationManager.GpsProvider);
                Complete.TrySetResult(valid);
            }

        }

    }
}
