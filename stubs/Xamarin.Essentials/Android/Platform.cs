// Stand-in for Xamarin.Essentials (Android): Platform.Init, which MainActivity calls. The platform state that Essentials
// reads is set by the host (EssentialsHost), so there is nothing to take from the activity here.
namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle)
        {
        }
    }
}
