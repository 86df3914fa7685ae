/*
 * Android implementation of the shared app-version service, registered through the Xamarin.Forms
 * dependency attribute below. The version and name lookups read the running app's package info
 * from the application context. SearchUpgrade opens the app's store page and then ends the current
 * process.
 */
using Android.Content;
using NativeApp = Android.App.Application;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.AppVersion))]
namespace BrimeRel.Droid.DependencyServices
{
    public class AppVersion : BrimeRel.DependencyServices.IAppVersion
    {
        public string GetVersion()
        {
            Context context = NativeApp.Context;
            Android.Content.PM.PackageManager manager = context.PackageManager;
            // Flags value 0 requests only the basic package info, which is enough for VersionName
            // and ApplicationInfo.
            Android.Content.PM.PackageInfo info = manager.GetPackageInfo(context.PackageName, 0);
            return info.VersionName;
        }
        public string GetApkName()
        {
            Context context = NativeApp.Context;
            Android.Content.PM.PackageManager manager = context.PackageManager;
            Android.Content.PM.PackageInfo info = manager.GetPackageInfo(context.PackageName, 0);
            string apk = info.ApplicationInfo.ProcessName;
            // The display name depends on whether the process name contains the marker substring;
            // any other process name gets the default name.
            if (apk.Contains("myBelvivex_SA")) return "myBelvivex'm"; else return "myBelvivex";


        }

        public void SearchUpgrade()
        {
            Intent intent = null;
            try
            {
                // The market scheme targets an installed store app; if no activity can handle it,
                // the catch below retries with the web page for the same package id.
                intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + NativeApp.Context.PackageName));

                intent.SetFlags(ActivityFlags.NewTask
                            | ActivityFlags.ClearTask);
                StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + NativeApp.Context.PackageName));

                intent.SetFlags(ActivityFlags.NewTask
                            | ActivityFlags.ClearTask);
                StartActivity(intent);
            }



            //suppression de l'application que l'on quitte et on relance l'application officiel
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());  //kill current g_app from task manager
            System.Environment.Exit(1);
        }
        /// <summary>
        /// MainActivity is started in a fresh, cleared task first, and the store intent is then
        /// started on top of it.
        /// </summary>
        private void StartActivity(Intent intent)
        {
            Intent i = new Intent(NativeApp.Context, typeof(MainActivity));
            i.SetFlags(ActivityFlags.NewTask
                        | ActivityFlags.ClearTask);
            NativeApp.Context.StartActivity(i);

            NativeApp.Context.StartActivity(intent);
        }
        public string GetUserVersion()
        {
            return GetVersion();
        }
    }
}
