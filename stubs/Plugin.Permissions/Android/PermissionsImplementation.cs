// Stand-in for Plugin.Permissions (Android): OnRequestPermissionsResult, which MainActivity forwards to. Requests are
// answered at once here (RequestPermissionsAsync), so no request waits for this result: it is accepted and left.
namespace Plugin.Permissions
{
    public partial class PermissionsImplementation
    {
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
