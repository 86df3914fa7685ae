/*
 * Drives the application's start-up and lifecycle, and keeps session state in static members that
 * the rest of the app shares. OnStart resets that state when no page is remembered. It then sets
 * culture, language, theme, screen metrics and a persistent install GUID, and loads categories and
 * sessions from the local SQLite store only when a marker file exists. GetAccountAndProfil then
 * restores the last account and profile from saved preferences and the database. Navigate picks
 * the first page from localdbOk and the profile count, or rebuilds the remembered page, while
 * connectivity, sleep and resume events update shared flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Timers;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrimeRel.Models;
using BrimeRel.Resources;
using BrimeRel.Themes;
using BrimeRel.Views;

using BrimeRel.DependencyServices;

using ObviFen;
using System.Runtime.CompilerServices;
using System.Linq;

namespace BrimeRel
{
    public partial class App : Application
    {
        /// <summary>
        /// Invoked by OnResume with a null sender and empty EventArgs, so subscribers can react
        /// when the app returns to the foreground.
        /// </summary>
        public System.EventHandler OnResumeHandler;
        /// <summary>
        /// Shared database connection, created by the first LoadDatabase call and reused after
        /// that; it stays null when LoadDatabase never runs.
        /// </summary>
        public static BelvivexDataBaseSync localdb = null;

        public App()
        {
        }

        protected override void OnStart()
        {
            // DbPath must be set before LoadDatabase creates the connection further down.
            BelvivexDataBaseSync.DbPath = GetSavePath("BrimeRel.db");

            // The marker file decides whether the local database is loaded at all; without it
            // localdbOk stays false and Navigate ends on the login screen.
            isSimplyAsia = File.Exists(SimpleAsiaFilePath);

            localdbOk = false;

            // Static members outlive an App instance within the same process, so the full reset
            // runs only when no page was remembered; otherwise the state is kept so Navigate can
            // rebuild lastPage.
            if (lastPage == null)
            {
                currentActivity = null;
                lastHistoric = null;
                currentUser = new User()
                {
                    ID = 0,
                    AccountID = 0
                };

                currentAccount = new Account()
                {
                    ID = 0,
                    ProfileList = new List<User> { }
                };

                currentSelectedUser = new User()
                {
                    ID = 0,
                    AccountID = 0
                };

                isUserLogged = false;
                lastPage = null;

                appParam = new AppParam();
                CategoryList = new List<Category>();
                SessionList = new ObservableCollection<BelvivexTreatment>();
                currentCare = null;
                currentCategory = null;
                com = null;
                servertimer = null;
                isLedSet = false;
                isInBackground = false;
                isFirstHome = true;
                activityprogresslist = new List<String>();

                selectedDevice = new ObviFen.Device()
                {
                    Id = 0,
                    MacAddress = "",
                    Model = null,
                    SerialNumber = ""
                };

                curlogFile = "";
                localdbOk = false;
                isInternetOk = false;

                Log = null;
                MyThemeUtils = null;
                CurrentTrad = null;
                traductions = null;

                myAssetHelper = null;
                myFileService = null;
                myLocationService = null;
                myWifiService = null;

                isInBackground = false;



                Log = DependencyService.Get<BrimeRel.DependencyServices.ILogService>();
                // The culture is reset before it is read, so AppResources and appParam.Langue
                // follow the current device locale.
                DependencyService.Get<ILocalize>().ResetCultureInfo();// reset Culture
                if ((Xamarin.Forms.Device.RuntimePlatform == "iOS") || (Xamarin.Forms.Device.RuntimePlatform == "Android"))
                {
                    var ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                    AppResources.Culture = ci;
                    DependencyService.Get<ILocalize>().SetLocale(ci); // set the cult AND recreate the current culture Object


                    Log.Info("Beldario>>>App", "OnStart : ci.ToString= " + ci.ToString());
                    // Traditional Chinese is told apart by the full culture name, because its
                    // two-letter code is the same as other Chinese cultures; e.g. "zh-TW" gives
                    // "tw", while "fr-FR" gives "fr".
                    if (ci.ToString().Contains("zh-TW"))
                    {
                        appParam.Langue = "tw";

                    }
                    else
                    {
                        appParam.Langue = ci.TwoLetterISOLanguageName;
                    }


                    Log.Info("Beldario>>>App", "OnStart : appParam.Langue= " + appParam.Langue);


                    myAssetHelper = DependencyService.Get<BrimeRel.DependencyServices.IAssetHelper>();
                    myFileService = DependencyService.Get<BrimeRel.DependencyServices.IFileService>();
                    myLocationService = DependencyService.Get<BrimeRel.DependencyServices.ILocationService>();
                    myWifiService = DependencyService.Get<BrimeRel.DependencyServices.IWifiService>();

                }

                // Each start writes to its own log file, named with the start date and time in
                // yyyyMMdd_HHmmss form under the path given by the file service.
                curlogFile = myFileService.GetFwPath() + "/logstendo_" + string.Format("{0:yyyyMMdd_HHmmss}", DateTime.Now) + ".txt";
                // The start begins with BLE communication disabled and the device state reset.
                BLEService.Instance.DisableCom();
                BLEService.Instance.ResetDevice();

                currentActivity = new HistoricItem()
                {
                    SessionID = 0,
                    Duration = 0,
                    RunningDate = 0,
                    RunningTime = 0,
                    Rating = 0,
                    UserID = 0
                };
                // Keeps isInternetOk current while the app runs; Navigate also sets it once from
                // the network access at that moment.
                Connectivity.ConnectivityChanged += ConnectivityChanged;

            }

            if (Log != null)
            {
                if (lastPage != null)
                {
                    Log.Info("Beldario>>>App", "OnStart : lastPage = " + lastPage.ToString());
                }
            }


            // InitializeComponent runs here in OnStart rather than in the constructor, after the
            // static state is ready and before the theme is loaded.
            InitializeComponent();

            MyThemeUtils = DependencyService.Get<BrimeRel.DependencyServices.IThemeUtils>();
            ThemeManager.firstload_m = true;
            ThemeManager.LoadTheme();
            var displayInfo = DeviceDisplay.MainDisplayInfo;
            var width = displayInfo.Width;
            var height = displayInfo.Height;
            var density = displayInfo.Density;
            // Scaling uses the raw pixel width and height from MainDisplayInfo; density is stored
            // separately in appParam.
            RefDevice.SetScalingFactor(width, height);


            appParam.Height = height.ToString();
            appParam.Width = width.ToString();

            appParam.Density = density;

            appParam.Manufacturer = DeviceInfo.Manufacturer;
            appParam.OS = DeviceInfo.Platform.ToString() + " - " + DeviceInfo.Version.ToString();
            appParam.Model = DeviceInfo.Model;
            // Joins the package name and version, e.g. name "app" and version "1.2" give
            // "app_v1.2".
            appParam.AppVersion = DependencyService.Get<IAppVersion>().GetApkName() + "_v" + DependencyService.Get<IAppVersion>().GetVersion();

            Log.Info("Beldario>>>App", "AppVersion :" + appParam.AppVersion);


            // The GUID is generated only when none is stored, then kept in Preferences, so later
            // starts reuse the same value.
            appParam.GUID = Preferences.Get("beldario_id", string.Empty);

            if (string.IsNullOrWhiteSpace(appParam.GUID))
            {
                appParam.GUID = Guid.NewGuid().ToString();
                Preferences.Set("beldario_id", appParam.GUID);
            }

            isLogFileActive = true;
            localdbOk = false;

            // LoadDatabase must run before GetAccountAndProfil, which branches on the localdbOk
            // value it sets.
            if (isSimplyAsia)
                LoadDatabase();

            // The server base address comes from the BELDARIO_URL environment variable when it is
            // set, otherwise from a fixed default.
            ObviFen.BeldarioServerCom.UrlBase = Environment.GetEnvironmentVariable("BELDARIO_URL") ?? "https://appserver.example";

            // Order matters: restoring the account can clear localdbOk, and Navigate reads it to
            // choose the first page.
            GetAccountAndProfil();
            Navigate();
        }

        protected override void OnResume()
        {
            // The flag is cleared before subscribers run, so they see the app as in the
            // foreground.
            isInBackground = false;
            base.OnResume();
            Log.Info("Beldario>>>App", "OnResume isInBackground = false");


            // keep warning display of pattern info when pattern in edit mode
            OnResumeHandler?.Invoke(null, new EventArgs());
        }

        protected override void OnSleep()
        {
            base.OnSleep();
            // Set after the base call; OnResume clears it again.
            isInBackground = true;
            Log.Info("Beldario>>>App", "OnSleep isInBackground = true");


        }
        void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // Any access level other than full Internet, such as ConstrainedInternet or Local,
            // counts as offline.
            if (e.NetworkAccess != NetworkAccess.Internet)
            {
                isInternetOk = false;
            }
            else
            {
                isInternetOk = true;// have to check if we can really download sthg
            }

            // The visible page is matched by its ToString text and then cast, so only a shown home
            // or parameters page refreshes its store or user guide opacity for the new state.
            if (BrimeRel.Views.CustomViewExtensions.GetCurrentPage().ToString().Contains("RealHomePage"))
            {
                RealHomePage _rhp = (RealHomePage)(BrimeRel.Views.CustomViewExtensions.GetCurrentPage());
                _rhp.ChangeStoreOpacity();
            }
            else if (BrimeRel.Views.CustomViewExtensions.GetCurrentPage().ToString().Contains("Parameters2Page"))
            {
                Parameters2Page parameters2Page = (Parameters2Page)(BrimeRel.Views.CustomViewExtensions.GetCurrentPage());
                parameters2Page.ChangeUserGuideOpacity();
            }
        }

        public static string GetSavePath(string file)
        {
            // Android resolves to the Personal folder and other platforms to LocalApplicationData,
            // so the database and marker files share one per-platform location.
            return Path.Combine(Environment.GetFolderPath(Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ? System.Environment.SpecialFolder.Personal : System.Environment.SpecialFolder.LocalApplicationData), file);
        }

        public static bool HasAcceptPP
        {
            get
            {
                bool ret;
                // Only the file's existence counts; its content is never read here.
                ret = File.Exists(PPAcceptationFilePath);
                return ret;
            }
        }
        public static void AcceptPP()
        {
            // Creating this file is what makes HasAcceptPP return true on later checks.
            File.WriteAllText(PPAcceptationFilePath, new DateTime().ToString());

        }



        public static void LoadDatabase()
        {
            // Creates the shared connection lazily; later calls reuse it.
            if (localdb == null)
                localdb = new BelvivexDataBaseSync();

            if (localdb == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Failed to establish sqlite connection");
                return;
            }

            List<Category> CateT = localdb.GetCategory();
            // With no categories, CategoryList keeps its previous content and localdbOk stays
            // false.
            if (CateT != null && CateT.Count > 0)
            {
                CategoryList.Clear();
                for (int i = 0; i < CateT.Count; i++)
                {
                    var SessT = localdb.GetBelvivexCaresFromCatID(CateT[i].CategoryID);
                    if (SessT.Count != 0)
                    {
                        for (int j = 0; j < SessT.Count; j++)
                        {
                            var ListPts = localdb.GetRelatedSessionPoints(SessT[j].SessionID);
                            // A session is kept only with at least two points and one time entry.
                            // After RemoveAt, j steps back so the element that shifted into slot j
                            // is not skipped; e.g. with sessions A, B, C and B rejected at j=1, j
                            // becomes 0, the loop raises it to 1, and C is checked next.
                            if (ListPts == null || ListPts.Count < 2)
                            {
                                SessT.RemoveAt(j);
                                j--;
                                continue;
                            }
                            SessT[j].ListPoints = ListPts;

                            var Times = localdb.GetRelatedSessionTimes(SessT[j].SessionID);
                            if (Times == null || Times.Count < 1)
                            {
                                SessT.RemoveAt(j);
                                j--;
                                continue;
                            }
                            SessT[j].Times = Times;
                        }

                    }
                    // Categories whose sessions were all pruned are left out of CategoryList.
                    if (SessT.Count > 0)
                    {
                        CateT[i].ListCare = SessT;
                        CategoryList.Add(CateT[i]);
                    }
                }
                // localdbOk becomes true only when at least one category with a usable session was
                // loaded.
                if (CategoryList.Count > 0)
                {
                    localdbOk = true;
                }

            }

        }


        private void GetAccountAndProfil()
        {
            // Credentials saved by an earlier login; an empty email leaves nothing to restore and
            // sends Navigate to the login screen.
            string Email = Preferences.Get("lastUserEmail", "");
            string Password = Preferences.Get("lastUserPwd", "");


            if (Email != "")
            {

                // Without a loaded database, only the email and password are copied onto the
                // current account object.
                if (!localdbOk)
                {
                    currentAccount.Email = Email;
                    if (Password != "")
                        currentAccount.Password = Password;
                }
                else
                {
                    // Replaces the account object; a null result falls to the else branch, which
                    // builds a minimal account and marks the database unusable.
                    currentAccount = localdb.GetAccountFromEmail(Email);
                    if (currentAccount != null)
                    {
                        var prls = localdb.GetUsers();
                        currentAccount.ProfileList = localdb.GetUserFromAccountID(currentAccount.ID);
                        if (Password != "")
                        {
                            currentAccount.Password = Password;
                        }
                        // The first profile is always copied into currentSelectedUser. currentUser
                        // is filled only when that profile is the only one; otherwise profiles are
                        // sorted and Navigate shows the profile list.
                        if (currentAccount.ProfileList != null && currentAccount.ProfileList.Count >= 1)
                        {
                            currentSelectedUser.ID = currentAccount.ProfileList[0].ID;
                            currentSelectedUser.LastName = currentAccount.ProfileList[0].LastName;
                            currentSelectedUser.FirstName = currentAccount.ProfileList[0].FirstName;
                            currentSelectedUser.Sexe = currentAccount.ProfileList[0].Sexe;
                            currentSelectedUser.Height = currentAccount.ProfileList[0].Height;
                            currentSelectedUser.Weight = currentAccount.ProfileList[0].Weight;
                            currentSelectedUser.Pathology = currentAccount.ProfileList[0].Pathology;

                            if (currentAccount.ProfileList.Count == 1)
                            {
                                currentUser.ID = currentAccount.ProfileList[0].ID;
                                currentUser.LastName = currentAccount.ProfileList[0].LastName;
                                currentUser.FirstName = currentAccount.ProfileList[0].FirstName;
                                currentUser.Sexe = currentAccount.ProfileList[0].Sexe;
                                currentUser.Height = currentAccount.ProfileList[0].Height;
                                currentUser.Weight = currentAccount.ProfileList[0].Weight;
                                currentUser.Pathology = currentAccount.ProfileList[0].Pathology;
                            }
                            else
                            {
                                User.SortProfils();
                            }
                            // Loading parameters can still clear localdbOk if no ParamInfo row
                            // exists.
                            GetParamFromLocalDB();
                        }
                        else
                        {
                            // An account without profiles is treated like a missing database, so
                            // Navigate shows the login screen.
                            localdbOk = false;
                        }

                    }
                    else
                    {
                        currentAccount = new Account()
                        {
                            ID = 0,
                            Email = Email
                        };
                        if (Password != "")
                        {
                            currentAccount.Password = Password;
                        }
                        localdbOk = false;
                    }

                }
            }
            else
            {
                localdbOk = false;

            }
        }





        public async static void CleanLog()
        {

            // The storage permission is only checked, never requested, so without it old log files
            // are left in place; as async void, callers cannot await the deletion.
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage) == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
            {
                Log.DeleteOldFile();

            }
            else
            {
                return;
            }
        }

        public static void EndAppLogCreation(BaseJsonResult result)
        {
            // Only a failed result is logged; a successful one needs no action.
            if (!result.Ok)
            {
                Log.Info(TAG, "server log failed");
            }
        }

        public static void InitSessionList(List<BelvivexCare> BelvivexCareList)
        {
            // Rebuilds the list in the same ObservableCollection instance, so bound views get the
            // Clear and Add notifications.
            SessionList.Clear();
            for (int i = 0; i < BelvivexCareList.Count; i++)
            {
                // Declared per iteration so each image lambda captures this item's own bytes.
                ImageSource img2source = null;
                ImageSource imgsource = null;
                byte[] img2Bytes = null;
                byte[] imgBytes = null;

                // A null or empty string leaves the image null; invalid base64 throws, is logged,
                // and the item is still added without that image.
                if (BelvivexCareList[i].NumberBase64 != null && BelvivexCareList[i].NumberBase64 != "")
                {
                    try
                    {
                        img2Bytes = Convert.FromBase64String(BelvivexCareList[i].NumberBase64);
                        // FromStream opens a new MemoryStream over the same byte array each time
                        // the image is requested.
                        img2source = ImageSource.FromStream(() => new MemoryStream(img2Bytes));
                    }
                    catch (Exception e)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, "BelvivexTreatment", "failed to convert img2 to ImageSource : " + e.ToString());
                    }
                }

                if (BelvivexCareList[i].ImgBase64 != null && BelvivexCareList[i].ImgBase64 != "")
                {
                    try
                    {
                        imgBytes = Convert.FromBase64String(BelvivexCareList[i].ImgBase64);
                        imgsource = ImageSource.FromStream(() => new MemoryStream(imgBytes));
                    }
                    catch (Exception e)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, "BelvivexTreatment", "failed to convert img1 to ImageSource : " + e.ToString());
                    }
                }
                // The base64 strings are carried over too, alongside the decoded ImageSource
                // values.
                BelvivexTreatment stCare = new BelvivexTreatment()
                {
                    SessionID = BelvivexCareList[i].SessionID,
                    Number = null,
                    Image = null,
                    Name = BelvivexCareList[i].Name,
                    RefPressure = BelvivexCareList[i].RefPressure,
                    ListPoints = BelvivexCareList[i].ListPoints,
                    StayCredits = BelvivexCareList[i].StayCredits,
                    Times = BelvivexCareList[i].Times,
                    NbBase64 = BelvivexCareList[i].NumberBase64,
                    ImgBase64 = BelvivexCareList[i].ImgBase64,
                };

                if (img2source != null)
                {
                    stCare.Number = img2source;
                }
                if (imgsource != null)
                {
                    stCare.Image = imgsource;
                }
                SessionList.Add(stCare);

            }

        }

        public static void KeepForeground(bool b)
        {
            // While b is true the screen is kept from turning off.
            DeviceDisplay.KeepScreenOn = b;
        }

        public void Navigate()
        {
            BrimeRel.Models.LoggerHelper.Log(BrimeRel.Models.LoggerHelper.eLogLevel.Warn, "App", "Navigate");

            // Refreshes isInternetOk at navigation, because the change event only fires when
            // access changes.
            if (Xamarin.Essentials.Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                isInternetOk = true;
            }
            else
            {
                isInternetOk = false;
            }

            if (lastPage == null)
            {
                if (localdbOk)
                {
                    isUserLogged = false;
                    // The server update status is reset before the home or profile page is shown.
                    SA_ServerUpdate.ResetStatus();
                    // One profile leads to the home page, two or more to the profile list; an
                    // empty list cannot reach here, because GetAccountAndProfil clears localdbOk
                    // for it.
                    if (currentAccount.ProfileList.Count == 1)
                        MainPage = new NavigationPage(new RealHomePage());
                    else
                        MainPage = new NavigationPage(new ProfileListPage());
                }
                else
                {
                    var result = new LoginScreen();
                    MainPage = new NavigationPage(result);
                }
            }
            else
            {
                // Pages are matched by substring of lastPage's text, so order counts.
                // "SessionPage" also occurs in "EndSessionPage", hence the exclusion, and
                // "ActivityPage" rebuilds RealActivityPage. Any unmatched name falls back to the
                // login screen.
                if (lastPage.ToString().Contains("RealHomePage"))
                {
                    MainPage = new NavigationPage(new RealHomePage());
                }
                else if (lastPage.ToString().Contains("ActivityPage"))
                {
                    MainPage = new NavigationPage(new RealActivityPage());
                }
                else if (lastPage.ToString().Contains("SessionPage") && !lastPage.ToString().Contains("EndSessionPage"))
                {
                    MainPage = new NavigationPage(new SessionPage());
                }
                else if (lastPage.ToString().Contains("EndSessionPage"))
                {
                    MainPage = new NavigationPage(new EndSessionPage());
                }
                else if (lastPage.ToString().Contains("ReinitPage"))
                {
                    MainPage = new NavigationPage(new ReinitPage());
                }
                else if (lastPage.ToString().Contains("UpgradePage"))
                {
                    MainPage = new NavigationPage(new UpgradePage());
                }
                else if (lastPage.ToString().Contains("Parameters2Page"))
                {
                    MainPage = new NavigationPage(new Parameters2Page());
                }

                else
                {
                    MainPage = new NavigationPage(new LoginScreen());
                }


            }

        }


        private void GetParamFromLocalDB()
        {
            ParamInfo pinfo = localdb.GetParamInfo();
            if (pinfo != null)
            {
                String Traduction = "";
                String UserUrls = "";

                appParam.IsAppChecked = false;
                appParam.IsUpdateRequired = AppParam.UpgradeState.NO;
                appParam.SAVPhone = pinfo.SAVPhone;

                // Saved native texts are used only when the device language equals the language
                // saved with them; e.g. saved "fr" with device language "de" selects the default
                // translation and URLs.
                if (appParam.Langue != pinfo.NativeLang)
                {
                    Traduction = pinfo.DefaultTraduction;
                    UserUrls = pinfo.DefaultUserUrls;
                }
                else
                {
                    Traduction = pinfo.Traduction;
                    UserUrls = pinfo.UserUrls;
                }

                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, "BelvivexTreatment", "native language : " + appParam.Langue + "  saved natif : " + pinfo.NativeLang);

                // Replaces the global translation table with the JSON chosen above.
                ServerTraduction.Current = JsonConvert.DeserializeObject<Dictionary<string, string>>(Traduction);

                Dictionary<string, string> UserUrlsDico = new Dictionary<string, string>();

                UserUrlsDico = JsonConvert.DeserializeObject<Dictionary<string, string>>(UserUrls);

                // Both the "user_manual" and "buy" keys must be present, since the Dictionary
                // indexer throws on a missing key.
                if (UserUrlsDico != null)
                {
                    appParam.UserGuideUrl = UserUrlsDico["user_manual"];
                    appParam.ShopUrl = UserUrlsDico["buy"];
                }
            }
            else
                localdbOk = false;
        }

        void PopUpEntryDefaultDialog_DialogShow(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Stores the translations and URLs from the last install check as defaults, recording the
        /// current language as NativeLang. GetParamFromLocalDB then reads the native fields on a
        /// later start in that same language. Returns the save result from the store unchanged.
        /// </summary>
        public static int SaveAppParamFromLastAppInstallCheck()
        {

            LanguageJsonResult LanguageResult = LastAppInstallCheckJsonResult;

            string TraductionJson = "";
            string UserUrlsJson = "";



            TraductionJson = JsonConvert.SerializeObject(LanguageResult.Translations);
            UserUrlsJson = JsonConvert.SerializeObject(LanguageResult.Urls);
            ParamInfo pinfo = new ParamInfo()
            {
                GUID = appParam.GUID,
                DefaultUserUrls = UserUrlsJson,
                SAVPhone = appParam.SAVPhone,
                ServerUrl = ObviFen.BeldarioServerCom.UrlBase,
                DefaultTraduction = TraductionJson,
                NativeLang = appParam.Langue

            };

            // For "gb" and "en" the defaults are copied into the native fields too; for other
            // languages Traduction and UserUrls are left as the new ParamInfo holds them.
            if (appParam.Langue == "gb" || appParam.Langue == "en")
            {
                pinfo.Traduction = pinfo.DefaultTraduction;
                pinfo.UserUrls = pinfo.DefaultUserUrls;
            }

            return localdb.SaveModifParamInfo(pinfo);

        }

        internal static void Close()
        {
            // Close asks the platform exit service to Quit, while Kill below calls its Kill
            // method.
            DependencyService.Get<BrimeRel.DependencyServices.IExitService>().Quit();
        }



        internal static void Kill()
        {
            DependencyService.Get<BrimeRel.DependencyServices.IExitService>().Kill();
        }

    }// end of class App
}
