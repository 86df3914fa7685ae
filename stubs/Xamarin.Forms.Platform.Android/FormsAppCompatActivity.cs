// Stand-in for Xamarin.Forms.Platform.Android: the activity that hosts a Forms application. Its lifecycle drives the
// application's: the first start starts it (OnStart, then its main page shows), a stop sends it to sleep, a restart
// resumes it; the back key goes to the application's pages first.
using AndroidX.AppCompat.App;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AppCompatActivity
    {
        Application _application;
        bool _started;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            _application = application;
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_started || _application == null)
                return;
            _started = true;
            _application.SendStart();
        }

        internal override void OnStopped()
        {
            _application?.SendSleep();
        }

        internal override void OnRestarting()
        {
            _application?.SendResume();
        }

        // A page that does not handle the back key leaves it to the activity, which finishes.
        public override void OnBackPressed()
        {
            if (!FormsHost.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }
}
