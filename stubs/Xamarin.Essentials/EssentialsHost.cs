// Stand-in for Xamarin.Essentials: the platform state that Essentials reads on a phone. Host-facing: the program that
// hosts the app (the Android stand-in, the start program, tests) sets it; the defaults describe the stand-in phone.
using System;

namespace Xamarin.Essentials
{
    public static class EssentialsHost
    {
        static NetworkAccess s_networkAccess = NetworkAccess.Internet;

        // The app's data folder: Preferences keep their file here.
        public static string AppDataDirectory { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        // What Connectivity.NetworkAccess answers; a change raises Connectivity.ConnectivityChanged on the main thread.
        public static NetworkAccess NetworkAccess
        {
            get => s_networkAccess;
            set
            {
                if (s_networkAccess == value)
                    return;
                s_networkAccess = value;
                Connectivity.OnConnectivityChanged(value);
            }
        }

        // What DeviceInfo answers.
        public static string Manufacturer { get; set; } = "BrimeRel";
        public static string Model { get; set; } = "Stand-in phone";
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;
        public static Version Version { get; set; } = new Version(10, 0);

        // What DeviceDisplay.MainDisplayInfo answers, in pixels (the project's reference screen, 720 x 1440).
        public static DisplayInfo MainDisplayInfo { get; set; } = new DisplayInfo(720, 1440, 2);
    }
}
