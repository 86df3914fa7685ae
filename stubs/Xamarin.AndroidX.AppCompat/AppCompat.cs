// Stand-in for Xamarin.AndroidX.AppCompat: the activity and the image button of the AppCompat library, which add
// nothing that 002 calls to Android's own.
using Android.Content;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatImageButton : Android.Widget.ImageButton
    {
        public AppCompatImageButton(Context context) : base(context)
        {
        }
    }
}
