using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Xamarin.Forms;

using BrimeRel.DependencyServices;
using BrimeRel.Models;

using ObviFen;

namespace BrimeRel
{
    // The APP's shared state, read and written as App.X: the dependency services, the server client and its timer, the
    // account, user, device and care in use, the categories and cares, the app's flags, translations and files.
    // App.OnStart gives most of them their start values.
    public partial class App : Application
    {
        private const string TAG = "Beldario>>>App";

        // The two server waits of MyTimer, in ms (the timer retries once after one wait and reports a timeout after
        // three), the DES key of the saved password (Crypto takes its first 8 characters), the origin of the dates kept
        // in the local database (HistoricItem.RunningDate, User.ModificationDate), and the account that sees the
        // console's PID settings.
        public static int serverShortTimeout = 10000;
        public static int serverLongTimeout = 30000;
        public static string secretkey = "BrimeRel-DES-key";
        public static readonly DateTime DateRef = new DateTime(2000, 1, 1);
        public static string AdminEmail = "admin@example.org";

        public static ILogService Log;
        public static IFileService myFileService;
        public static IAssetHelper myAssetHelper;
        public static ILocationService myLocationService;
        public static IWifiService myWifiService;
        public static IThemeUtils MyThemeUtils;

        public static BeldarioServerCom com;
        public static MyTimer servertimer;
        public static AppInstallCheckJsonResult LastAppInstallCheckJsonResult;
        public static AppParam appParam;

        public static Account currentAccount;
        public static User currentUser;
        public static User currentSelectedUser;
        public static string LastPw;
        public static bool isUserLogged;

        public static ObviFen.Device selectedDevice;
        public static string Nrf = "";
        public static string Audio = "";
        public static bool isLedSet;

        public static List<Category> CategoryList;
        public static Category currentCategory;
        public static ObservableCollection<BelvivexTreatment> SessionList;
        public static BelvivexTreatment currentCare;
        public static HistoricItem currentActivity;
        public static HistoricItem lastHistoric;
        public static List<string> activityprogresslist;

        public static bool localdbOk;
        public static bool isInternetOk;
        public static bool isInBackground;
        public static bool isFirstHome;
        public static bool isLogFileActive;
        public static bool isUsureTest;
        public static Page lastPage;
        public static string curlogFile;
        private static Dictionary<string, string> CurrentTrad;
        private static Dictionary<string, string> traductions;

        /// <summary>Offline mode: the console's contract allows it; the local database then keeps the account and the cares.</summary>
        public static bool isVelbeNix;

        /// <summary>The offline mode under the name App.OnStart sets it by (the flag file is there).</summary>
        public static bool isSimplyAsia
        {
            get { return isVelbeNix; }
            set { isVelbeNix = value; }
        }

        // The APP's files sit beside its database (BelvivexDataBaseSync.DbPath, set first in App.OnStart).
        /// <summary>The flag file of the offline mode, written when the mode starts.</summary>
        public static string QuabeLorFilePath => Path.Combine(Path.GetDirectoryName(BelvivexDataBaseSync.DbPath), "offline.txt");
        private static string SimpleAsiaFilePath => QuabeLorFilePath;
        /// <summary>Written when the user accepts the privacy policy.</summary>
        private static string PPAcceptationFilePath => Path.Combine(Path.GetDirectoryName(BelvivexDataBaseSync.DbPath), "pp_accepted.txt");
    }
}
