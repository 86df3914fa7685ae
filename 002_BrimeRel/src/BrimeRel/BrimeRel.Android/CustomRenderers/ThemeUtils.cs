/*
 * Android side of the theme service. It stores the chosen theme under "LastTheme" and relaunches
 * MainActivity. It colours the status and navigation bars to match the theme, and it forces a
 * redraw of a Forms view through its native renderer.
 */
using BrimeRel.DependencyServices;
using Xamarin.Forms.Platform.Android;
using GraphColor = Android.Graphics.Color;
using Xamarin.Essentials;
using Android.Content;
using Xamarin.Forms;
using Android.App;
using Xamarin.Forms.Platform.Android.AppCompat;
using static BrimeRel.Themes.ThemeManager;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.ThemeUtils))]
namespace BrimeRel.Droid.DependencyServices
{
    public class ThemeUtils : IThemeUtils
    {
        /// <summary>
        /// Theme numbers; 0 is the value other code compares "LastTheme" against.
        /// </summary>
        public const int BELDARIO_V1 = 0;
        public const int MASK = 1;

        public void ChangeToTheme(int theme)
        {
            App.Log.Debug("Theme", "ChangeToTheme: " + theme.ToString());

            MainActivity.isChangingTheme = true;
            Preferences.Set("LastTheme", theme);

            Intent i = new Intent(Android.App.Application.Context, typeof(MainActivity));
            // NewTask with ClearTask discards the current activity stack, so a fresh MainActivity
            // is created instead of the running one being reused.
            i.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
            Android.App.Application.Context.StartActivity(i);
        }

        public void InvalidateView(Xamarin.Forms.View page)
        {
            var ainview = GetNativeContent(page);
            // PostInvalidate schedules the redraw on the UI thread, so this can be called from any
            // thread.
            ainview.PostInvalidate();
        }

        public static Android.Views.View GetNativeContent(Xamarin.Forms.View view)
        {
            var renderer = Xamarin.Forms.Platform.Android.Platform.GetRenderer(view);
            // On Android a renderer is itself a native view, so the renderer object is returned
            // cast to View.
            return (Android.Views.View)renderer;
        }

        public void SetBarTheme(int theme)
        {
            App.Log.Debug("Theme", "SetBarTheme: " + theme.ToString());

            GraphColor _c;
            // Theme 0 gets near-black bars; any other theme gets the light tone SoundButton shows
            // when released.
            if (theme == 0)
            {
                _c = new GraphColor(0, 1, 1);
            }
            else
            {
                _c = new GraphColor(226, 183, 166);
            }

            Android.App.Activity activity = Android.App.Application.Context.GetActivity();
            // When GetActivity finds no activity, the bars are left unchanged.
            if (activity != null)
            {
                activity.Window.SetNavigationBarColor(_c);
                activity.Window.SetStatusBarColor(_c);
            }
        }
    }
}
