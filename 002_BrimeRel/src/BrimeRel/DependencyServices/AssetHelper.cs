/*
 * Opens a file from the Android app's bundled assets and returns it as a stream for shared code.
 */
using System.IO;
using Xamarin.Forms.Xaml;
using NativeApp = Android.App.Application;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.AssetHelper))]
namespace BrimeRel.Droid.DependencyServices
{
    public class AssetHelper : BrimeRel.DependencyServices.IAssetHelper
    {
        public Stream GetAssetPath(string filename)
        {

            Stream retval = null;
            // A null or empty name yields null instead of a stream; otherwise the caller owns the
            // opened stream and must close it.
            if (filename != null && filename != "")
            {
                Android.Content.Res.AssetManager assets = NativeApp.Context.Assets;
                retval = assets.Open(filename);
            }
            return retval;
        }
    }
}
