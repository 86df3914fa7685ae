/*
 * Launcher activity shown with the splash theme that hands control to MainActivity as soon as it
 * resumes.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;


namespace BrimeRel.Droid
{
    /// <summary>
    /// NoHistory keeps this activity off the back stack, so pressing Back from MainActivity does
    /// not bring the splash back.
    /// </summary>
    [Activity(Theme = "@style/MainTheme.Splash", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait, NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize)]
    class SplashActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        public const string LTAG = "Beldario>>>SplashActivity";

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
            Log.Debug(LTAG, "OnCreate");
        }

        // Launches the startup task
        protected override void OnResume()
        {
            Log.Debug(LTAG, "OnResume");
            base.OnResume();
            // This runs on every resume, not only the first, so each return to this activity
            // starts MainActivity again.
            StartActivity(new Intent(Application.Context, typeof(MainActivity)));
        }

        public override void OnBackPressed()
        {
            Log.Debug(LTAG, "OnBackPressed");
            base.OnBackPressed();

        }
    }
}
