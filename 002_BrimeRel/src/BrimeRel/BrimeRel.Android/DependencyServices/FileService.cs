/*
 * Supplies storage locations: the external storage root, the files directly inside it, and the
 * app's personal folder, where ForegroundService writes server.txt.
 */
using System;
using System.IO;
using BrimeRel.DependencyServices;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.FileService))]
namespace BrimeRel.Droid.DependencyServices
{
    public class FileService : IFileService
    {
        public string[] GetFirmwareFiles()
        {
            // Returns full paths of top-level files only; subfolders are not listed or searched.
            return Directory.GetFiles(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath);
        }

        public string GetPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }

        public string GetFwPath()
        {
            return Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        }

    }
}
