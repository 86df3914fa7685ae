/*
 * Android implementation of the shared exit service. Quit asks the running MainActivity instance
 * to finish, while Kill ends the whole app process at once.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BrimeRel.Droid.DependencyServices;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.ExitService))]
namespace BrimeRel.Droid.DependencyServices
{
    public class ExitService : BrimeRel.DependencyServices.IExitService
    {
        public void Quit()
        {
            App.Log.Debug("beldario>>>Droid.DependencyServices", "Quit");
            // Relies on MainActivity having set its static Instance before this is called.
            MainActivity.Instance.OnFinish();
            

        }

        public void Kill()
        {
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid()); //kill current app from task manager
        }
    }
}
