/*
 * Runs the home screen. Every menu tap goes through a shared IsNavigating_m guard, a stored target
 * in chosenpage_m, and up to two gates before a page opens: a server refresh of the selected
 * device's credits, and a password re-check. A tap records its target only if none is stored,
 * returns while the guard is set, and otherwise starts whichever gate is still pending; each
 * gate's completion handler clears its flag and calls SwitchTochosenPage, which replays the stored
 * handler until it reaches navigation. Server calls share App.servertimer, which holds a timeout
 * and a retry action, and each completion handler drops results unless that timer is live and its
 * request string names the handler. The screen also shows the last activity, fetched from the
 * server or read from the local database, and replays unsent activity lines kept in server.txt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using BrimeRel.Models;
using BrimeRel.Views;
using ObviFen;
using System.Linq.Expressions;
using System.IO;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// Uses members it does not declare (IsNavigating_m, IsWaiting, mPage, DisplayDialog,
    /// CheckNetwork, CheckDevice, CheckCredits, NavBackImgSrc and the popup views), which it
    /// inherits from BLEConnectedViewModel.
    /// </summary>
    public class HomeViewModel : BLEConnectedViewModel
    {
        /// <summary>
        /// Names the handler that SwitchTochosenPage should replay. None means no tap is waiting
        /// and falls to its default case; every other value has its own case there.
        /// </summary>
        private enum eChoicePage
        {
            None,
            CarePage,
            ActivityPage,
            CustomerPage,
            SettingsPage,
            LastCare,
            ProfileList,
            Store
        }

        /// <summary>
        /// Read from App.currentUser on each get and never announced through PropertyChanged, so a
        /// binding shows the user present when it last read the value.
        /// </summary>
        public string FirstName
        {
            get
            {
                return App.currentUser.FirstName;
            }
        }


        /// <summary>
        /// Icon of the care behind the last activity, decoded from Base64 in UpdateLastActivity. It
        /// stays null until a matching care is found, which keeps LaunchAccess false in
        /// OnPageAccessibilityChanged. Like the other setters here, it raises PropertyChanged only
        /// when the new value differs from the stored one, by reference for images.
        /// </summary>
        public ImageSource LastCare
        {
            get { return lastcare_m; }
            set {
                if (value != lastcare_m)
                {
                    lastcare_m = value;
                    OnPropertyChanged("LastCare");
                }

            }

        }

        String lastdate_m = "";
        /// <summary>
        /// Localized long date of the last activity, assigned on the main thread by
        /// UpdateLastActivity.
        /// </summary>
        public String LastDate
        {
            get { return this.lastdate_m; }
            set
            {
                if (value != this.lastdate_m)
                {
                    this.lastdate_m = value;
                    OnPropertyChanged("LastDate");
                }
            }
        }

        String lastduration_m = "";
        public String LastDuration
        {
            get { return this.lastduration_m; }
            set
            {
                if (value != this.lastduration_m)
                {
                    this.lastduration_m = value;
                    OnPropertyChanged("LastDuration");
                }
            }
        }

        string lastactivityname_m = "";
        /// <summary>
        /// Holds the translated label followed directly by the date, care name and duration text as
        /// they are. When no last activity exists, it holds the label alone.
        /// </summary>
        public String AccessLastActivity
        {
            get { return this.lastactivityname_m; }
            set
            {
                if (value != this.lastactivityname_m)
                {
                    this.lastactivityname_m = value;
                    OnPropertyChanged("AccessLastActivity");
                }
            }
        }

        /// <summary>
        /// Enables the control that relaunches the last session. UpdateLastActivity sets it true
        /// once a last activity is shown, and OnPageAccessibilityChanged recomputes it from
        /// PageAccessibility and LastCare.
        /// </summary>
        public bool LaunchAccess
        {
            get { return launchaccess_m; }
            set
            {
                if (value != launchaccess_m)
                {
                    launchaccess_m = value;
                    OnPropertyChanged("LaunchAccess");
                }
            }
        }

        /// <summary>
        /// Each command is bound in the constructor to the On handler of the same name below, so a
        /// tap runs that handler with no parameter.
        /// </summary>
        public ICommand OnLaunchCommand { get; protected set; }

        public ICommand OnCustomerCommand { get; protected set; }

        public ICommand OnActivityCommand { get; protected set; }

        public ICommand OnCaresCommand { get; protected set; }

        public ICommand OnParameterCommand { get; protected set; }

        public ICommand OnStoreCommand { get; protected set; }


        string accounttext_m = "";
        /// <summary>
        /// Has no setter and raises no change. The constructor chooses the profile or account
        /// translation once.
        /// </summary>
        public String AccountText
        {
            get { return accounttext_m; }
        }


        float storeopacity_m = 1.0f;
        /// <summary>
        /// Holds 1.0 or 0.3. It is dimmed only for VelbeNix when App.isInternetOk is false, the
        /// same state in which OnStore ignores taps.
        /// </summary>
        public float StoreOpacity
        {
            get { return storeopacity_m; }
            set
            {
                if (value != this.storeopacity_m)
                {
                    this.storeopacity_m = value;
                    OnPropertyChanged("StoreOpacity");
                }
            }
        }

        /// <summary>
        /// Set on appearing when a device is selected outside VelbeNix. Only EndRefreshDeviceCheck
        /// clears it, so every gated tap runs UpdateCredits until a refresh succeeds or the plan is
        /// unlimited.
        /// </summary>
        bool isUpdateCreditNeeded = false;
        /// <summary>
        /// Takes the secureaccess preference on every home display except the first. It is cleared
        /// only when EndPwdCheck receives an Ok result, so a failed or cancelled check prompts
        /// again on the next tap.
        /// </summary>
        bool isAuthentNeeded = false;
        /// <summary>
        /// When true, OnAppearing reruns its refresh steps on a later appearance, then resets this
        /// flag and chosenpage_m.
        /// </summary>
        bool afterstore_m = false;

        ImageSource lastcare_m = null;

        bool launchaccess_m = false;

        /// <summary>
        /// Target of the first tap made while navigation or a gate is pending. Taps write it only
        /// when it is None, so later taps cannot replace it. It returns to None after a store
        /// visit, in the permission fallback and in CheckIsFreezed.
        /// </summary>
        eChoicePage chosenpage_m = eChoicePage.None;

        /// <summary>
        /// Counts taps that found the guard still set. CheckIsFreezed zeroes it only when a tap
        /// finds the guard clear.
        /// </summary>
        int _nb_click_without_navigate = 0;

        /// <summary>
        /// Prepares labels, the back image and the commands. Page and popup views are not available
        /// yet; OnAppearing looks them up on the first appearance.
        /// </summary>
        public HomeViewModel()
            : base()
        {
            LTAG = "HomePage";

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "!!!!!!!!!!!!!!!!" + LTAG + " Constructor");

            pageaccess_m = ServerTraduction.GetValue("homescreen");

            this.UpdateLogout();

            // With the local database available, no back image is set and OnBackButtonPressed
            // quits the app. Otherwise the logout image is shown and back goes through OnBack.
            if (App.localdbOk)
            {
                NavBackImgSrc = null;
            }
            else
            {
                NavBackImgSrc = LogOutImgSrc;
            }

            OnLaunchCommand = new Command(() => OnLaunch());
            OnCaresCommand = new Command(() => OnCares());
            OnActivityCommand = new Command(() => OnActivity());
            OnCustomerCommand = new Command(() => OnCustomer());
            OnParameterCommand = new Command(() => OnParameter());
            OnStoreCommand = new Command(() => OnStore());

            // No care is selected on arrival; OnLaunch assigns App.currentCare again from the
            // matched session.
            App.currentCare = null;

            // The entry popup starts in password mode because AskPwd is its only user here, and
            // AskPwd sets the flag again before showing it.
            PopUpEntryIsPassword = true;

            // The same opacity rule is reapplied later by ChangeStoreOpacity; only VelbeNix dims
            // the store and uses the profile label.
            if(App.isVelbeNix)
            {
                if(App.isInternetOk)
                    StoreOpacity = 1.0f;
                else
                    StoreOpacity = 0.3f;

                accounttext_m = ServerTraduction.GetValue("profile");
            }
            else
                accounttext_m = ServerTraduction.GetValue("account");

        }

        /// <summary>
        /// Relaunches the last historic session. It finds the care whose SessionID matches
        /// App.lastHistoric across App.CategoryList, fills App.currentActivity, checks that the
        /// duration is offered by that care, then passes the plan, credit and password gates before
        /// handing over to CheckCredits.
        /// </summary>
        void OnLaunch()
        {
            // Any exception raised while building or writing the log line is swallowed, so the tap
            // still proceeds.
            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Click on launch last session - chosenpage_m : " + chosenpage_m.ToString() + " - IsNavigating_m : " + IsNavigating_m.ToString());
            }
            catch (Exception)
            {
            }

            // Runs before the guard test, so repeated taps on a screen stuck with the guard set
            // are counted.
            CheckIsFreezed();

            // Only the first tap is remembered; SwitchTochosenPage replays it after a gate
            // completes.
            if (chosenpage_m == eChoicePage.None)
                chosenpage_m = eChoicePage.LastCare;

            if (IsNavigating_m)
                return;

            // Without a last historic the method returns before raising the guard, so other taps
            // stay usable.
            if (App.lastHistoric == null)
                return;

            IsNavigating_m = true;

            // With no categories loaded or no BLE link at ComOK, CheckDevice takes over and the
            // guard stays raised.
            if ((App.CategoryList.Count == 0) || (BLEService.Instance.getConnectionStatus() != BLEService.eCommState.ComOK))
            {
                CheckDevice();
                return;
            }

            // indexbycare ends up as the position of the historic duration in the care's Times
            // list, or -1 when that duration is not offered.
            bool found = false;
            int indexbycare = 0;
            // The nested search stops at the first care whose SessionID matches and whose
            // conversion is non-null. A match that converts to null keeps the search going, but
            // App.currentCategory has already been set to that category.
            for (int i = 0; i < App.CategoryList.Count; i++)
            {
                for (int j = 0; j < App.CategoryList[i].ListCare.Count(); j++)
                {
                    if (App.CategoryList[i].ListCare[j].SessionID == App.lastHistoric.SessionID)
                    {
                        App.currentCare = BelvivexTreatment.BelvivexCareToBelvivexTreatment(App.CategoryList[i].ListCare[j]);
                        App.currentCategory = App.CategoryList[i];
                        if (App.currentCare != null)
                        {
                            found = true;
                            break;
                        }
                    }
                }

                if (found)
                    break;
            }

            
            if (found)
            {
                // Duration and session come from the historic and the user from App.currentUser.
                // For example, Duration 20 with Times 10, 20 and 30 gives index 1; Duration 25
                // gives -1 and shows the duration dialog.
                App.currentActivity.Duration = App.lastHistoric.Duration;
                App.currentActivity.SessionID = App.lastHistoric.SessionID;
                App.currentActivity.UserID = App.currentUser.ID;
                indexbycare = App.currentCare.Times.FindIndex(x => x.Time == App.currentActivity.Duration);
                if (indexbycare < 0)
                {
                    found = false;
                    // The dialog's final action opens DurationPage so another duration can be
                    // picked. found is reset, and the guard stays raised while leaving.
                    DisplayDialog(ServerTraduction.GetValue("error"),
                                  ServerTraduction.GetValue("durationnotfordevice"),
                                  ServerTraduction.GetValue("ok"),
                                  null,
                                  () =>
                                  {
                                      mPage.Navigate(new DurationPage());
                                  });
                    return;
                }

                // An unlimited plan skips the credit refresh and only applies the password gate.
                // The plan is compared to the literal "unlimited", case-sensitive.
                if (App.selectedDevice.Contract.BusinessPlan == "unlimited")
                {
                    if (isAuthentNeeded)
                    {                        
                        // AskPwd shows the password popup. A confirmed password reaches
                        // EndPwdCheck, which replays this handler through SwitchTochosenPage.
                        AskPwd();
                        return;
                    }
                    else
                    {
                        // CheckCredits receives a callback that clears the guard. When it returns
                        // false the guard is cleared here too; when it returns true nothing more
                        // happens here and the guard stays set.
                        if (!CheckCredits(indexbycare, () => { IsNavigating_m = false; }))
                        {
                            IsNavigating_m = false;
                            return;
                        }
                    }
                }
                else
                {
                    // On metered plans the credit refresh comes before the password. After a
                    // successful refresh, the replay of this handler reaches the password check.
                    if (isUpdateCreditNeeded)
                    {
                        UpdateCredits();
                        return;
                    }
                    else if (isAuthentNeeded)
                    {                        
                        AskPwd();
                        return;
                    }
                    else
                    {
                        if (!CheckCredits(indexbycare, () => { IsNavigating_m = false; }))
                        {
                            IsNavigating_m = false;
                            return;
                        }
                    }
                }
            }
            else
            {
                // No care matched the historic session, so the guard is dropped before the dialog.
                // Its final action opens the category carousel when categories exist, and
                // otherwise only logs.
                IsNavigating_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"),
                              ServerTraduction.GetValue("carenotfordevice"),
                              ServerTraduction.GetValue("ok"),
                              null,
                              () =>
                              {
                                  // CategoryList is read again when the dialog closes, since it
                                  // may have changed while the dialog was open.
                                  if (App.CategoryList.Count > 0)
                                      mPage.Navigate(new CarouselCategoryPage());
                                  else
                                  {
                                      try
                                      {
                                          LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Cannot Navigate to CaresPage because SessionList is empty");
                                      }
                                      catch (Exception){}
                                      
                                      IsNavigating_m = false;
                                  }
                              });
            }
        }

        /// <summary>
        /// Opens the category carousel once categories exist, BLE is at ComOK, and neither the
        /// credit nor the password gate is pending. Otherwise CheckDevice handles the missing link
        /// or list, with the guard left raised.
        /// </summary>
        void OnCares()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Click on Cares  - chosenpage_m : " + chosenpage_m.ToString() + " - IsNavigating_m : " + IsNavigating_m.ToString());

            CheckIsFreezed();

            if (chosenpage_m == eChoicePage.None)
                chosenpage_m = eChoicePage.CarePage;

            if (IsNavigating_m)
                return;

            IsNavigating_m = true;

            // CategoryList is tested for null here, unlike in OnLaunch.
            if ((App.CategoryList != null) &&
                (App.CategoryList.Count > 0) &&
                (BLEService.Instance.getConnectionStatus() == BLEService.eCommState.ComOK))
            {
                // A pending credit refresh wins over the password. EndRefreshDeviceCheck clears it
                // and replays this handler, which then meets the password check if one is needed.
                if (isUpdateCreditNeeded)
                {
                    UpdateCredits();
                    return;
                }
                else if (isAuthentNeeded)
                {                    
                    AskPwd();
                    return;
                }
                else
                    mPage.Navigate(new CarouselCategoryPage());
            }
            else
                CheckDevice();
        }

        /// <summary>
        /// Opens the activity page. VelbeNix opens it at once without device, credit or password
        /// checks; other modes require a selected device with a BLE link at ComOK.
        /// </summary>
        void OnActivity()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Click on Activity - chosenpage_m : " + chosenpage_m.ToString() + " - IsNavigating_m : " + IsNavigating_m.ToString());

            CheckIsFreezed();

            if (chosenpage_m == eChoicePage.None)
                chosenpage_m = eChoicePage.ActivityPage;

            if (IsNavigating_m)
                return;

            IsNavigating_m = true;

            if (App.isVelbeNix)
            {
                mPage.Navigate(new RealActivityPage());
                return;
            }

            // A selected device is one with a nonzero Id and a non-empty MAC address, the same two
            // marks the logout paths reset.
            if ((App.selectedDevice.Id != 0) &&
                (App.selectedDevice.MacAddress != "") &&
                (BLEService.Instance.getConnectionStatus() == BLEService.eCommState.ComOK))
            {
                if (isUpdateCreditNeeded)
                {
                    UpdateCredits();
                    return;
                }
                else if (isAuthentNeeded)
                {                    
                    AskPwd();
                    return;
                }
                else
                    mPage.Navigate(new RealActivityPage());
            }
            else
                CheckDevice();
        }

        /// <summary>
        /// Opens the customer page or, for VelbeNix, the profile list. Only the password gate
        /// applies; no device or credit check is made.
        /// </summary>
        void OnCustomer()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Click on Customer - chosenpage_m : " + chosenpage_m.ToString() + " - IsNavigating_m : " + IsNavigating_m.ToString());

            CheckIsFreezed();

            if (chosenpage_m == eChoicePage.None)
                chosenpage_m = eChoicePage.CustomerPage;

            if (IsNavigating_m)
                return;

            IsNavigating_m = true;



            if (isAuthentNeeded)
            {                
                AskPwd();
                return;
            }


            if(App.isVelbeNix)
                this.mPage.Navigate(new ProfileListPage());
            else
            
                this.mPage.Navigate(new CustomerPage(CustomerViewModel.CustomerType.Display));
        }

        /// <summary>
        /// Opens the parameters page under the same device, BLE, credit and password conditions as
        /// OnActivity outside VelbeNix.
        /// </summary>
        void OnParameter()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Click on Parameter - chosenpage_m : " + chosenpage_m.ToString() + " - IsNavigating_m : " + IsNavigating_m.ToString());

            CheckIsFreezed();

            if (chosenpage_m == eChoicePage.None)
                chosenpage_m = eChoicePage.SettingsPage;

            if (IsNavigating_m)
                return;

            IsNavigating_m = true;

            if ((App.selectedDevice.Id != 0) &&
                (App.selectedDevice.MacAddress != "") &&
                (BLEService.Instance.getConnectionStatus() == BLEService.eCommState.ComOK))
            {
                if (isUpdateCreditNeeded)
                {
                    UpdateCredits();
                    return;
                }
                else if (isAuthentNeeded)
                {                    
                        AskPwd();
                        return;
                }
                else
                    mPage.Navigate(new ParametersPage());
            }
            else
                CheckDevice();
        }

        /// <summary>
        /// With the local database available, it clears the selected device and profile list, logs
        /// out if needed and quits the app, returning false. Otherwise it delegates to OnBack and
        /// returns true.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            if (App.localdbOk)
            {
                // The guard is raised so taps made while the app is quitting are ignored.
                IsNavigating_m = true;
                BLEService.Instance.DisableCom();
                App.lastPage = null;
                App.currentAccount.ProfileList.Clear();
                App.selectedDevice.Id = 0;
                App.selectedDevice.MacAddress = "";
                BLEService.Instance.ResetDevice();
                // isUserLogged is cleared before the background task starts. The app quits after
                // the logout call whether that call finishes or throws.
                if (App.isUserLogged)
                {
                    App.isUserLogged = false;
                    Task.Run(async () =>
                    {
                        try
                        {
                            await App.com.Logout();
                            DependencyService.Get<DependencyServices.IExitService>().Quit();                            
                        }
                        catch (Exception)
                        {
                            DependencyService.Get<DependencyServices.IExitService>().Quit();
                        }
                    });
                }
                else
                {
                    App.isUserLogged = false;                    
                    DependencyService.Get<DependencyServices.IExitService>().Quit();
                }

                return false;
            }
            else
                OnBack();

            return true;
        }

        /// <summary>
        /// Logs the user out and clears the session and device state. With the local database
        /// unavailable, it then returns to LoginScreen.
        /// </summary>
        protected override void OnBack()
        {
            // While another navigation is pending, back is ignored. When no user is logged in,
            // only the guard is raised and BLE communication disabled.
            if (IsNavigating_m)
                return;

            IsNavigating_m = true;

            BLEService.Instance.DisableCom();

            if (App.isUserLogged)
            {
                // CheckNetwork receives two actions. The first sends the logout with a timeout
                // timer and a retry that sends it again; the second resets the state locally
                // without contacting the server.
                CheckNetwork(() =>
                {
                    try
                    {
                        IsWaiting = true;
                        // The request is sent before App.servertimer is replaced. EndLogout acts
                        // only on a response that passes its timer checks, and the retry action
                        // resends the same logout.
                        BeldarioServerCom.Callback(App.com.Logout(), EndLogout);
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndLogout, () =>
                        {
                            BeldarioServerCom.Callback(App.com.Logout(), EndLogout);
                        });
                        App.servertimer.Start();
                    }
                    catch (Exception)
                    {
                        // If sending throws, the timer is stopped and the same reset as in
                        // EndLogout runs at once.
                        if(App.servertimer != null) App.servertimer.Stop();
                        App.servertimer = null;
                        IsWaiting = false;
                        App.isUserLogged = false;
                        App.currentAccount.ProfileList.Clear();
                        App.appParam.IsAppChecked = false;
                        App.selectedDevice.Id = 0;
                        App.selectedDevice.MacAddress = "";
                        BLEService.Instance.ResetDevice();
                        if (!App.localdbOk)
                        {
                            mPage.Navigate(new LoginScreen());
                        }
                    }
                }, () =>
                {
                    App.isUserLogged = false;
                    App.currentAccount.ProfileList.Clear();
                    App.appParam.IsAppChecked = false;
                    App.selectedDevice.Id = 0;
                    App.selectedDevice.MacAddress = "";
                    BLEService.Instance.ResetDevice();
                    if (!App.localdbOk)
                    {
                        mPage.Navigate(new LoginScreen());
                    }
                });
            }
        }

        /// <summary>
        /// Completion of the logout request; it also serves as the timer's timeout handler.
        /// </summary>
        void EndLogout(BaseJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogout");

            IsWaiting = false;

            // The response is dropped unless App.servertimer is live and its request string
            // contains both this handler's name and this view model's ToString. A result arriving
            // after the timer was replaced or cleared is therefore ignored.
            if (App.servertimer == null)
                return;

            if (!App.servertimer.GetRequest().Contains("EndLogout"))
                return;

            if (!App.servertimer.GetRequest().Contains(this.ToString()))
                return;

            if (App.servertimer != null)
                App.servertimer.Stop();

            // Clearing the timer makes any later duplicate response fail the first check.
            App.servertimer = null;

            // The reset marks the session logged out and clears the profiles, the app check and
            // the device marks (Id 0, empty MAC) that the menu handlers test.
            App.isUserLogged = false;
            App.currentAccount.ProfileList.Clear();
            App.appParam.IsAppChecked = false;
            App.selectedDevice.Id = 0;
            App.selectedDevice.MacAddress = "";
            BLEService.Instance.ResetDevice();
            if (!App.localdbOk)
            {
                mPage.Navigate(new LoginScreen());
            }
        }

        /// <summary>
        /// Hooked to the page's appearing event. The first appearance, or one after a store visit,
        /// recomputes the gates and starts a device check; every appearance then calls CheckPopUp.
        /// </summary>
        public void OnAppearing(System.Object sender, System.EventArgs e)
        {
            if (firstAppearing_m || afterstore_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing or afterstore");

                if (firstAppearing_m)
                {
                    // Page, popup and layout views are looked up by name on the first appearance
                    // only. AskPwd depends on the mPopupEntryView found here.
                    mPage = (RealHomePage)CustomViewExtensions.GetCurrentPage();
                    mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                    mPopupDialogView = ((RealHomePage)mPage).FindDialogView("popupContentView");
                    mPopupEntryContentView = mPage.FindByName<ContentView>("popupEntryContentView");
                    mPopupEntryView = ((RealHomePage)mPage).FindEntryView("popupEntryContentView");
                    mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                    // SetPermissionAction receives SearchDevices as one action. The other action
                    // clears the guard, waiting state and chosen page, restores the logout image
                    // without a local database, and starts the pending-upload check.
                    SetPermissionAction(() => SearchDevices(),
                                        () =>
                                        {
                                            IsNavigating_m = false;
                                            IsWaiting = false;
                                            if (!App.localdbOk)
                                            {
                                                NavBackImgSrc = LogOutImgSrc;
                                            }
                                            chosenpage_m = eChoicePage.None;                                            
                                            this.CheckOldSessionProgressAsync();
                                        }, ServerTraduction.GetValue("stop"),
                                        ServerTraduction.GetValue("errorlocationhome"),
                                        ServerTraduction.GetValue("errorblepermhome"));
                }
                else
                {
                    afterstore_m = false;
                    chosenpage_m = eChoicePage.None;
                }

                // Credit actualization
                if ((App.selectedDevice.Id != 0) && !App.isVelbeNix)
                    isUpdateCreditNeeded = true;
                else
                    isUpdateCreditNeeded = false;

                // App.isFirstHome skips the password once, on the first home display, and is
                // consumed here so later displays follow the secureaccess preference.
                if (!App.isFirstHome)
                    isAuthentNeeded = Preferences.Get("secureaccess", false);
                else
                {
                    isAuthentNeeded = false;
                    App.isFirstHome = false;
                }

                // The guard is raised after CheckDevice is handed over, so taps made meanwhile
                // only record chosenpage_m. OnAllReady or the gates later clear it.
                SetFocusOnAppearing(null,()=>CheckDevice());
                IsNavigating_m = true;
            }

            // Receives the first-appearance flag before it is cleared just below.
            CheckPopUp(firstAppearing_m);

            firstAppearing_m = false;
        }

        /// <summary>
        /// Sends the typed password for checking. When the network check fails, a dialog offers a
        /// retry or a cancel that clears the guard and backs out through OnBack.
        /// </summary>
        void OnPwdConfirmed()
        {

            CheckNetwork(() =>
            {                
                SendingAccountEdition();
            }, () =>
            {
                DisplayDialog(ServerTraduction.GetValue("error"),
                              ServerTraduction.GetValue("servernetworkerror"),
                              ServerTraduction.GetValue("retry"),
                              ServerTraduction.GetValue("cancel"),
                              () =>
                              {
                                  // Returning false from the Device.StartTimer callback makes the
                                  // retry run once, 500 ms after the dialog's retry action.
                                  Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                  {
                                      SendingAccountEdition();
                                      return false;
                                  });
                              },
                              () =>
                              { IsWaiting = false; IsNavigating_m = false; if (!App.isVelbeNix) { NavBackImgSrc = LogOutImgSrc; } OnBack(); });
            });            
        }

        /// <summary>
        /// Completion of the password check sent by SendingAccountEdition; it is also the timeout
        /// handler of that request's timer.
        /// </summary>
        void EndPwdCheck(CustomerJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndPwdCheck");

            IsWaiting = false;

            if (App.servertimer == null)
                return;

            // The same timer checks as in EndLogout, keyed to this handler's name, drop responses
            // whose request does not match.
            if (!App.servertimer.GetRequest().Contains("EndPwdCheck"))
                return;

            if (!App.servertimer.GetRequest().Contains(this.ToString()))
                return;

            if (App.servertimer != null)
                App.servertimer.Stop();

            App.servertimer = null;

            // An Ok result clears the password gate for this view model's lifetime, hides the
            // entry popup, restores accessibility and replays the stored tap.
            if (result.Ok)
            {               
                isAuthentNeeded = false;
                IsNavigating_m = false;               
                this.mPopupEntryView.HideDialog();
                PageAccessibility = true;
                if (!App.isVelbeNix) { NavBackImgSrc = LogOutImgSrc; }
                SwitchTochosenPage();
            }
            else
            {
                // On failure only the guard is cleared. isAuthentNeeded stays set, so the next tap
                // prompts again.
                IsNavigating_m = false; DisplayDialog(ServerTraduction.GetValue("error"),
                                                      ServerTraduction.GetValue("errorauthent"),
                                                      ServerTraduction.GetValue("ok"),
                                                      null,
                                                      null);
            }
        }


        /// <summary>
        /// Starts the credit refresh through GettingCredits when CheckNetwork runs its first
        /// action. Otherwise it shows a retry dialog; cancel clears the guard and waiting state.
        /// </summary>
        public void UpdateCredits()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "UpdateCredits");
            CheckNetwork(() =>
            {
                GettingCredits();
            }, () =>
            {
                DisplayDialog(ServerTraduction.GetValue("error"),
                              ServerTraduction.GetValue("servernetworkerror"),
                              ServerTraduction.GetValue("retry"),
                              ServerTraduction.GetValue("cancel"),
                              () =>
                              {
                                  Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                  {
                                      GettingCredits();
                                      return false;
                                  });
                              },
                              () =>
                              { IsWaiting = false; IsNavigating_m = false; if (!App.isVelbeNix) { NavBackImgSrc = LogOutImgSrc; } }
                              );
            });
        }


        /// <summary>
        /// Replays the tap stored in chosenpage_m after a gate or load completes. For example,
        /// tapping Cares with both gates pending runs UpdateCredits, then EndRefreshDeviceCheck,
        /// then this method, then OnCares, then AskPwd, then EndPwdCheck, then this method again,
        /// and finally OnCares opens the carousel.
        /// </summary>
        public void SwitchTochosenPage()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SwitchTochosenPage");

            // Clearing the guard first lets the replayed handler pass its own IsNavigating_m test.
            // chosenpage_m keeps its value, so the handler does not overwrite it.
            IsNavigating_m = false;

            // Under App.isUsureTest outside VelbeNix, the device's real-time usage is overwritten
            // with a fixed figure before any page opens.
            if (App.isUsureTest && (!App.isVelbeNix))
                App.selectedDevice.RealTimeUsageInSeconds = 3564000;

            switch (chosenpage_m)
            {
                case eChoicePage.ActivityPage:
                    OnActivity();
                    break;
                case eChoicePage.CarePage:
                    OnCares();
                    break;
                case eChoicePage.CustomerPage:
                    OnCustomer();
                    break;
                case eChoicePage.LastCare:
                    OnLaunch();
                    break;
                case eChoicePage.SettingsPage:
                    OnParameter();
                    break;
                case eChoicePage.ProfileList:
                    this.OnProfileTap();
                    break;
                case eChoicePage.Store:
                    OnStore();
                    break;
                // With no stored tap, the waiting state ends and, when online, the replay of
                // unsent activity lines starts.
                default:
                    IsWaiting = false;
                    if (!App.localdbOk)
                    {
                        NavBackImgSrc = LogOutImgSrc;
                    }
                    if (App.isInternetOk)
                    this.CheckOldSessionProgressAsync();
                    break;
            }
        }

        /// <summary>
        /// Runs when the base class reports readiness. A selected and connected device triggers
        /// loading the last activity, then credits or the stored tap; otherwise the guard is simply
        /// cleared.
        /// </summary>
        public override void OnAllReady()
        {
            if (App.selectedDevice.MacAddress != "")
            {

                if ((App.selectedDevice.Id != 0) && (BLEService.Instance.getConnectionStatus() == BLEService.eCommState.ComOK))
                {
                    // A null App.lastHistoric makes the lifted comparison null == 0 false. That
                    // case therefore takes the else branch and never requests the last activity
                    // from the server.
                    if ((App.lastHistoric?.ID == 0) && !App.isVelbeNix)
                    {
                        IsWaiting = true;
                        IsNavigating_m = true;

                        CheckNetwork(()=>
                        {
                            // GettingTheLastActivity ends in EndRefreshActivityLast, which
                            // continues to UpdateCredits or SwitchTochosenPage.
                            GettingTheLastActivity();
                        }, () =>
                        {
                            if (!App.localdbOk)
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"),
                                    ServerTraduction.GetValue("servernetworkerror"),
                                    ServerTraduction.GetValue("retry"),
                                    ServerTraduction.GetValue("cancel"),
                                    () =>
                                    {
                                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                        {
                                            GettingTheLastActivity();
                                            return false;
                                        });
                                    },
                                    () => { IsWaiting = false; IsNavigating_m = false; if (!App.localdbOk) { NavBackImgSrc = LogOutImgSrc; }  });
                            }
                            else
                            {
                                // Offline with a local database, a timer is created first so that
                                // EndRefreshActivityLast finds App.servertimer set. The handler
                                // then receives a failed result carrying the timeout message and
                                // continues along its normal failure path.
                                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndRefreshActivityLast, null);
                                App.servertimer.Start();
                                ActivityJsonResult result = new ActivityJsonResult();
                                result.Ok = false;
                                result.Msg = ServerTraduction.GetValue("servertimeout");
                                EndRefreshActivityLast(result);
                            }
                        });
                    }
                    else
                    {
                        // The known historic is shown first, then the credit gate or the stored
                        // tap runs. Both the waiting state and the guard are raised while credits
                        // load.
                        UpdateLastActivity();

                        if (isUpdateCreditNeeded)
                        {                           
                            IsWaiting = true;
                            IsNavigating_m = true;
                            UpdateCredits();
                        }
                        else
                            SwitchTochosenPage();

                    }
                    return;
                }

            }
            // Reached when no MAC is set, or when the device Id is 0 or BLE is not at ComOK.
            IsNavigating_m = false;
        }

        /// <summary>
        /// Opens the store. Unlike the other menu handlers, it neither logs nor calls
        /// CheckIsFreezed, and it skips the credit gate.
        /// </summary>
        void OnStore()
        {
            if (chosenpage_m == eChoicePage.None)
                chosenpage_m = eChoicePage.Store;

            if (IsNavigating_m)
                return;

            // Non-VelbeNix always passes; VelbeNix needs App.isInternetOk. When the test fails the
            // guard is untouched, but an empty choice has already become Store.
            if ( (!App.isVelbeNix) || (App.isInternetOk && App.isVelbeNix) )
            {
                IsNavigating_m = true;

                if (isAuthentNeeded)
                {                    
                        AskPwd();
                        return;                   
                }
                else
                    mPage.Navigate(new StorePage());
            }
        }

        /// <summary>
        /// Profile taps are ignored while the guard is set. This handler neither records
        /// chosenpage_m nor counts stuck taps.
        /// </summary>
        protected override void OnProfileTap()
        {
            if (IsNavigating_m)
                return;

            base.OnProfileTap();
        }

        /// <summary>
        /// Fills the last-activity tile from App.lastHistoric, loading it first from the local
        /// database for VelbeNix when it is missing or has ID 0.
        /// </summary>
        public void UpdateLastActivity()
        {
            String lastactivityname = "";
            if (App.isVelbeNix)
            {
                if ((App.lastHistoric == null || App.lastHistoric.ID == 0))
                {
                    // Only the first row returned is used. Its fields are copied into the existing
                    // App.lastHistoric or a new one; UserID is not among the copied fields.
                    List<HistoricItem> list = App.localdb.GetLastHistoric(App.currentUser.ID);
                    if (list != null && list.Count > 0)
                    {
                        if (App.lastHistoric == null)
                            App.lastHistoric = new HistoricItem();

                        App.lastHistoric.ID = list[0].ID;
                        App.lastHistoric.SessionID = list[0].SessionID;
                        App.lastHistoric.RunningDate = list[0].RunningDate;
                        App.lastHistoric.RunningTime = list[0].RunningTime;
                        App.lastHistoric.Rating = list[0].Rating;
                        App.lastHistoric.RealDuration = list[0].RealDuration;
                        App.lastHistoric.Duration = list[0].Duration;                        
                    }
                }
            }

            // A historic with ID 0 counts as no activity, so only the bare label is shown and
            // LaunchAccess keeps its value.
            if ((App.lastHistoric != null) && (App.lastHistoric.ID != 0))
            {

                // The tile properties are set inside BeginInvokeOnMainThread, so they change after
                // this method has returned.
                Device.BeginInvokeOnMainThread(() =>
                {
                    bool found = false;
                    for (int i = 0; i < App.CategoryList.Count(); i++)
                    {
                        for (int j = 0; j < App.CategoryList[i].ListCare.Count(); j++)
                        {
                            if (App.CategoryList[i].ListCare[j].SessionID == App.lastHistoric.SessionID)
                            {
                                // The decoded bytes are captured, so each stream request from
                                // ImageSource gets a new MemoryStream over the same array.
                                byte[] bitmapData = Convert.FromBase64String(App.CategoryList[i].ListCare[j].NumberBase64);
                                LastCare = ImageSource.FromStream(() => new MemoryStream(bitmapData));
                                lastactivityname = App.CategoryList[i].ListCare[j].Name;
                                found = true;
                                break;
                            }

                        }
                        if (found) break;
                    }

                    // RunningDate is stored as ticks after App.DateRef, so adding DateRef.Ticks
                    // restores the calendar day. Time of day lives separately in RunningTime.
                    DateTime luca = new DateTime(App.lastHistoric.RunningDate + App.DateRef.Ticks);
                    char[] arr = luca.ToLongDateString().ToCharArray();
                    // Long dates in fr-FR begin with a lowercase weekday, so only its first
                    // character is raised to upper case; other cultures keep the text as
                    // formatted.
                    if (DependencyService.Get<ILocalize>().GetCurrentCultureInfo().Name == "fr-FR")
                        arr[0] = Char.ToUpper(arr[0]);

                    LastDate = new string(arr);
                    // Shows Duration in minutes with the translated label. For example, Duration
                    // 20 yields the label, ": 20 min".
                    LastDuration = ServerTraduction.GetValue("duration") + ": " + App.lastHistoric.Duration + " min";
                    AccessLastActivity = ServerTraduction.GetValue("lastActivity") + LastDate + lastactivityname + LastDuration;
                    LaunchAccess = true;
                });
            }
            else
            {
                AccessLastActivity = ServerTraduction.GetValue("lastActivity");
            }
        }

        /// <summary>
        /// Completion of the credit refresh; it also serves as the timeout handler of
        /// GettingCredits' timer. The early returns clear the guard as well as the waiting state.
        /// </summary>
        public void EndRefreshDeviceCheck(DeviceJsonResult result)
        {
            IsWaiting = false;

            if (App.servertimer == null)
            {
                IsNavigating_m = false;
                return;
            }

            // Only the handler name is checked here; this view model's ToString is not part of the
            // test, unlike EndLogout and EndPwdCheck.
            if (!App.servertimer.GetRequest().Contains("EndRefreshDeviceCheck"))
            {
                IsNavigating_m = false;
                return;
            }
               

            if (App.servertimer != null)
                App.servertimer.Stop();

            App.servertimer = null;

            // A good result copies real-time usage and stay credits onto App.selectedDevice,
            // clears the gate and replays the stored tap.
            if (result.Ok)
            {
                IsNavigating_m = false;
                isUpdateCreditNeeded = false;
                App.selectedDevice.RealTimeUsageInSeconds = result.Device.RealTimeUsageInSeconds;
                App.selectedDevice.StayCredits = result.Device.StayCredits;
                SwitchTochosenPage();
            }
            else
            {
                // An unlimited plan proceeds without fresh credits, because its launch path does
                // not depend on them.
                if (App.selectedDevice.Contract.BusinessPlan == "unlimited")
                {
                    IsNavigating_m = false;
                    isUpdateCreditNeeded = false;
                    SwitchTochosenPage();
                }
                else
                {
                    // On metered plans the gate stays set, so the replay after the dialog's OK
                    // runs UpdateCredits again.
                    isUpdateCreditNeeded = true;
                    IsNavigating_m = false;
                    DisplayDialog(ServerTraduction.GetValue("servererror"),
                                  result.Msg,
                                  ServerTraduction.GetValue("ok"),
                                  "",
                                  () =>
                                  {
                                      SwitchTochosenPage();
                                  },
                                  null);
                }
            }
        }

        /// <summary>
        /// Shows the password entry popup when CheckNetwork runs its first action. Otherwise it
        /// clears the guard and restores the logout image outside VelbeNix.
        /// </summary>
        public void AskPwd()
        {

            CheckNetwork(() =>
            {
                // mPopupEntryView comes from the first OnAppearing; when it is missing, the guard
                // is released and the error is logged.
                if (this.mPopupEntryView != null)
                {
                    IsNavigating_m = true;
                    PopUpEntryIsPassword = true;
                    // OnPwdConfirmed runs on confirm. The other action clears the guard and backs
                    // out through OnBack, which logs out a logged-in user.
                    DisplayEntryDialog(ServerTraduction.GetValue("confirmation"),
                                       ServerTraduction.GetValue("password"),
                                       "",
                                       OnPwdConfirmed,
                                       () =>
                                       { IsNavigating_m = false; if (!App.isVelbeNix) { NavBackImgSrc = LogOutImgSrc; } OnBack(); });
                }
                else
                {
                    IsNavigating_m = false;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "mPopupEntryView is null");
                }
            }, () =>
            {
                IsNavigating_m = false;
                if (!App.isVelbeNix) { NavBackImgSrc = LogOutImgSrc; }
            });            
        }

        // Check if there is an existing historic not terminated in file
        public void CheckOldSessionProgressAsync()
        {
            // Starts only while the home page is current and no tap is waiting. The current page
            // is identified by its ToString containing the page class name.
            if (CustomViewExtensions.GetCurrentPage().ToString().Contains("RealHomePage") && (chosenpage_m == eChoicePage.None))
            {

                if (App.isVelbeNix)
                {
                    // For VelbeNix a missing server client is created first, and a logged-out user
                    // gets SA_ServerUpdate.UpdateSA instead of the file replay.
                    if (App.com == null)
                        App.com = BeldarioServerCom.GetInstance(false);

                    if (!App.isUserLogged)
                    {
                        SA_ServerUpdate.UpdateSA();
                        return;
                    }
                }

                // server.txt holds one unsent activity line per row. The replay needs both the
                // file and internet access according to Essentials Connectivity.
                string path = Path.Combine(App.myFileService.GetPath(), "server.txt");
                if (System.IO.File.Exists(path) && Connectivity.NetworkAccess == NetworkAccess.Internet)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "There is server file");
                    Task.Run(()=>
                    {
                        // An empty App.activityprogresslist means no replay is running. The whole
                        // file is read into it and then deleted, so lines that fail again are
                        // appended to a fresh file by UpdateServer.
                        if (App.activityprogresslist.Count == 0)
                        {
                            string line = "";
                            StreamReader file = new StreamReader(path);

                            while ((line = file.ReadLine()) != null)
                            {
                                App.activityprogresslist.Add(line);
                            }

                            file.Close();
                            System.IO.File.Delete(path);
                            if (App.activityprogresslist.Count() > 0)
                            {
                                UpdateServer();
                            }
                        }
                        else
                        {
                            // A replay already in progress causes a single retry after 500 ms,
                            // made only if no tap has been stored by then.
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                if (chosenpage_m == eChoicePage.None)
                                    this.CheckOldSessionProgressAsync();
                                return false;
                            });
                        }
                    });
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "No server file");
                    if (App.isVelbeNix)
                    {
                        SA_ServerUpdate.UpdateSA();
                    }
                }
            }

        }

        /// <summary>
        /// Sends the first queued activity line on a background task, then recurses for the next.
        /// Lines that fail, or that are read while offline, are appended back to server.txt.
        /// </summary>
        void UpdateServer()
        {
            Task.Run(async () =>
            {
                string line = App.activityprogresslist[0];
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "UpdateServer:" + line);                                

                // Fields are comma-separated, and a trailing semicolon on the last field is
                // dropped. For example, "12,5,3;" gives the fields 12, 5 and 3.
                string[] words = line.Split(',');
                words[words.Length - 1] = words[words.Length - 1].Replace(";", "");
                // Lines with 3 or at least 6 fields are processed. Lines with 1, 2, 4 or 5 fields
                // are removed from the queue without being sent or saved.
                if ((words.Length == 8) || (words.Length >= 6) || (words.Length == 3))
                {
                    try
                    {
                        // The first field must equal the current account ID; lines for another
                        // account leave the queue without being saved back.
                        if (words[0] == App.currentAccount.ID.ToString())
                        {
                            DateTime outdatetime;
                            // The date is parsed with the ParseExact pattern shown. It comes from
                            // the seventh field of an 8-field line, from the last field of 6 or 7
                            // fields, and for 3-field lines it is the current local time.
                            if (words.Length == 8)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "date for 8 :" + words[6]);
                                outdatetime = DateTime.ParseExact(words[6], "yyyy/MM/dd HH:mm:ss:fff", null);
                            }
                            else if (words.Length >= 6)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "date for 6/7 :" + words[words.Length - 1]);
                                outdatetime = DateTime.ParseExact(words[words.Length - 1], "yyyy/MM/dd HH:mm:ss:fff", null);
                            }
                            else
                            {
                                outdatetime = DateTime.Now;
                            }

                            // Connectivity is tested again here because the network may have
                            // dropped since the file was read.
                            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                            {
                                // The saved copy always ends with a newline, so later appends
                                // start on a new line.
                                string tosave = line;
                                if (tosave.Contains("\n") == false)
                                    tosave = tosave + "\n";

                                try
                                {
                                    ActivityJsonResult result = null;
                                    // The field count picks the call. 3 fields evaluate an
                                    // activity, 8 create one with an extra trailing number, 7
                                    // create one without it, and any other count of 6 or more
                                    // reports an activity state using fields 1 to 4 and the parsed
                                    // date.
                                    if (words.Length == 3)
                                        result = await App.com.ActivityEvaluate(Convert.ToInt32(words[1]), Convert.ToInt32(words[2]));
                                    else if (words.Length == 8)
                                        result = await App.com.ActivityCreation(Convert.ToInt32(words[1]), Convert.ToInt32(words[2]), Convert.ToInt32(words[3]), Convert.ToInt32(words[4]), null, Convert.ToInt32(words[5]), outdatetime, Convert.ToInt32(words[7]));
                                    else if (words.Length == 7)
                                        result = await App.com.ActivityCreation(Convert.ToInt32(words[1]), Convert.ToInt32(words[2]), Convert.ToInt32(words[3]), Convert.ToInt32(words[4]), null, Convert.ToInt32(words[5]), outdatetime, null);
                                    else
                                        result = await App.com.ActivityState(Convert.ToInt32(words[1]), words[2], words[3], Convert.ToInt32(words[4]), outdatetime);

                                    // Both a false Ok and an exception write the line back for a
                                    // later replay.
                                    if (!result.Ok)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Update server failed, save: " + tosave);
                                        System.IO.File.AppendAllText(Path.Combine(App.myFileService.GetPath(), "server.txt"), tosave);
                                    }
                                }
                                catch (Exception)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info,LTAG, "Update server failed catch , save: " + tosave);
                                    System.IO.File.AppendAllText(Path.Combine(App.myFileService.GetPath(), "server.txt"), tosave);
                                }
                            }
                            else
                            {
                                // Offline, the line is kept unchanged for the next replay.
                                System.IO.File.AppendAllText(Path.Combine(App.myFileService.GetPath(), "server.txt"), line + "\n");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A date that does not parse, or any other failure before sending, also
                        // keeps the line in the file.
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Exception with outdatetime: " + ex.ToString());
                        System.IO.File.AppendAllText(Path.Combine(App.myFileService.GetPath(), "server.txt"), line + "\n");
                    }
                }

                // The line leaves the queue in every case, whether it was sent, saved or dropped.
                App.activityprogresslist.RemoveAt(0);
                if (App.activityprogresslist.Count() > 0)
                {
                    if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        UpdateServer();
                    }
                    else
                    {
                        // Without internet, all remaining lines are written back in order and the
                        // queue is emptied, which lets the next check reload the file.
                        string filepath = Path.Combine(App.myFileService.GetPath(), "server.txt");
                        for (int i = 0; i < App.activityprogresslist.Count(); i++)
                        {
                            System.IO.File.AppendAllText(filepath, App.activityprogresslist[i] + "\n");
                        }
                        App.activityprogresslist.Clear();
                    }
                }
                else
                {
                    // Once the queue is drained the file check runs again, so any lines written
                    // back are retried while the home page stays idle.
                    this.CheckOldSessionProgressAsync();
                }
            });
        }
      

        /// <summary>
        /// Completion of the last-activity request, also used as its timeout handler and by
        /// OnAllReady's offline path. It stores the result as App.lastHistoric, then moves on to
        /// the credit gate or the stored tap.
        /// </summary>
        public void EndRefreshActivityLast(ActivityJsonResult result)
        {

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndRefreshActivityLast");

            if (App.servertimer == null)
            {
                IsWaiting = false;
                return;
            }

            if (!App.servertimer.GetRequest().Contains("EndRefreshActivityLast"))
            {
                IsWaiting = false;
                return;
            }

            if (App.servertimer != null)
                App.servertimer.Stop();

            App.servertimer = null;

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndRefreshActivityLast, result:" + result.Ok);

            if (result.Ok)
            {
                if (result.Activity != null)
                {
                    // The start is split into its calendar day and its time of day. For example, a
                    // start at 14:30 gives RunningTime of 14.5 h, which is 522,000,000,000 ticks.
                    DateTime rundate = result.Activity.DateStart.Date;
                    DateTime runtime = result.Activity.DateStart;
                    HistoricItem historic = new HistoricItem()
                    {
                        RunningDate = rundate.Ticks - App.DateRef.Ticks,
                        RunningTime = runtime.Ticks - rundate.Ticks,
                        ID = 0,
                        Duration = result.Activity.Duration,
                        Rating = 0,
                        SessionID = 0,
                        UserID = App.currentUser.ID,
                    };

                    App.lastHistoric = historic;

                    // Id, care Id and Rating are nullable; when any is null the value from the
                    // initializer, 0, stays.
                    if(result.Activity.Id != null)
                        App.lastHistoric.ID = (int)result.Activity.Id.Value;

                    if(result.Activity.Care.Id != null)
                        App.lastHistoric.SessionID = (int)result.Activity.Care.Id.Value;

                    if(result.Activity.Rating != null)
                        App.lastHistoric.Rating = (int)result.Activity.Rating.Value;
                    // The tile is redrawn only when the server returned an activity. An empty
                    // result leaves ID 0, so the next OnAllReady asks the server again.
                    UpdateLastActivity();
                }
                else
                    App.lastHistoric = new HistoricItem() { ID = 0 };

                IsWaiting = false;
                // The guard stays raised here so taps only record a choice while UpdateCredits
                // runs or until SwitchTochosenPage clears it.
                IsNavigating_m = true;

            }
            else
            {
                IsWaiting = false;
                IsNavigating_m = true;
            }

            if (isUpdateCreditNeeded)
                UpdateCredits();
            else
            {
                IsWaiting = false;
                IsNavigating_m = true;
                SwitchTochosenPage();
            }
        }

        /// <summary>
        /// Checks the password typed into the entry popup by sending an account edition request. It
        /// carries the account's current email, names and newsletter flag, with the typed text in
        /// all three last arguments; EndPwdCheck treats an Ok reply as a correct password.
        /// </summary>
        public void SendingAccountEdition()
        {
            // The text is read once, so the timer's retry resends the same value even if the entry
            // changes.
            String confirm = PopUpEntryInput;

            try
            {
                IsWaiting = true;
                BeldarioServerCom.Callback(App.com.AccountEdition(App.currentAccount.Email,
                                                           App.currentAccount.FirstName,
                                                           App.currentAccount.LastName,
                                                           App.currentAccount.NewsLetter,
                                                           confirm,
                                                           confirm,
                                                           confirm), EndPwdCheck);
                // The retry action repeats the identical request. EndPwdCheck is also the timeout
                // handler.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndPwdCheck, () =>
                {
                    BeldarioServerCom.Callback(App.com.AccountEdition(App.currentAccount.Email,
                           App.currentAccount.FirstName,
                           App.currentAccount.LastName,
                           App.currentAccount.NewsLetter,
                           confirm,
                           confirm,
                           confirm), EndPwdCheck);

                });
                App.servertimer.Start();
            }
            catch (Exception)
            {
                if (App.servertimer != null)
                    App.servertimer.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsNavigating_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("ok"), null, null);

            }

        }
        /// <summary>
        /// Requests the user's last activity on the selected device. Here the timer is created
        /// before the request is sent.
        /// </summary>
        public void GettingTheLastActivity()
        {
            try
            {
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndRefreshActivityLast, () =>
                {
                        // App.selectedDevice.Id is read through Value, which throws for a null Id.
                        // That exception lands in the catch below.
                        BeldarioServerCom.Callback(App.com.ActivityLast(App.currentUser.ID, App.selectedDevice.Id.Value), EndRefreshActivityLast);
                    });
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request ActivityLast");
                BeldarioServerCom.Callback(App.com.ActivityLast (App.currentUser.ID, App.selectedDevice.Id.Value), EndRefreshActivityLast);
                App.servertimer.Start();
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request ActivityLast Failed :" + e.ToString());
                if (App.servertimer != null)
                    App.servertimer.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsNavigating_m = false;
                // The error dialog appends the exception text to the translated message.
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror")+e.ToString(), ServerTraduction.GetValue("ok"), null, null);
            }
        }

            /// <summary>
            /// Refreshes the selected device's credits by sending its MAC address and
            /// App.appParam.Firmware. EndRefreshDeviceCheck handles the reply, the timeout and each
            /// retry.
            /// </summary>
            public void GettingCredits()
        {
            try
            {
                IsWaiting = true;
                BeldarioServerCom.Callback(App.com.DeviceCheck(App.selectedDevice.MacAddress, App.appParam.Firmware), EndRefreshDeviceCheck);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndRefreshDeviceCheck, () =>
                {
                    BeldarioServerCom.Callback(App.com.DeviceCheck(App.selectedDevice.MacAddress, App.appParam.Firmware), EndRefreshDeviceCheck);
                });
                App.servertimer.Start();
            }
            catch (Exception ex)
            {
                if (App.servertimer != null)
                    App.servertimer.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsNavigating_m = false;
                // The dialog's action clears the guard and waiting state again and restores the
                // logout image outside VelbeNix.
                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("servernetworkerror")+ex.ToString(), ServerTraduction.GetValue("ok"), null, () => { IsWaiting = false; IsNavigating_m = false; if (!App.isVelbeNix) { NavBackImgSrc = LogOutImgSrc; } });

            }

        }

        /// <summary>
        /// Reapplies the store dimming rule from the constructor. When online, idle and with a
        /// server client, it also starts the replay of unsent activity lines.
        /// </summary>
        public void ChangeStoreOpacity()
        {
            if (App.isVelbeNix)
            {
                if (App.isInternetOk)
                    StoreOpacity = 1.0f;
                else
                    StoreOpacity = 0.3f;
            }

            if (App.isInternetOk && (chosenpage_m == eChoicePage.None) && (App.com != null))
            {
                this.CheckOldSessionProgressAsync();
            }
        }

        /// <summary>
        /// LaunchAccess requires both an accessible page and a last-care icon; losing either
        /// disables the relaunch control.
        /// </summary>
        protected override void OnPageAccessibilityChanged()
        {
            if (PageAccessibility && (LastCare != null))
                LaunchAccess = true;
            else
                LaunchAccess = false;
        }

        /// <summary>
        /// Releases a guard that seems stuck. Each tap made while IsNavigating_m is set increments
        /// the counter; taps one to three only log, and the fourth (counter 4 &gt; 3) clears the
        /// guard and the stored choice so the current tap can proceed.
        /// </summary>
        void CheckIsFreezed()
        {
            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check is freezed - chosenpage_m : " + chosenpage_m.ToString() + " - IsNavigating_m : " + IsNavigating_m.ToString());

                if (IsNavigating_m)
                {
                     // The counter is not zeroed on recovery. After the reset the current handler
                     // raises the guard again, so a further tap made while it is set sees a count
                     // of 5 and resets at once.
                     if (++_nb_click_without_navigate > 3)
                    {
                        IsNavigating_m = false;
                        chosenpage_m = eChoicePage.None;
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check is freezed - Trying to restore...");
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check is freezed - Seems KO - Counter : " + _nb_click_without_navigate.ToString());
                    }
                   
                }
                else
                {
                    // A tap that finds the guard clear proves navigation is working, so the count
                    // starts over.
                    _nb_click_without_navigate = 0;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check is freezed - Seems OK - reset Counter");                   
                }

            }
            catch (Exception ex)
            {
                // Even the failure log is wrapped, so this check never throws into the tap
                // handlers.
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check is freezed Exception : " + ex.Message);
                }catch(Exception)
                { }
            }
        }

        
    }
}
