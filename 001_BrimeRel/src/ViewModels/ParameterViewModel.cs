/*
 * Backs the parameters menu page. The OnNext command turns a page-number string into a ParamPage
 * and navigates to that sub-page, for Upgrade and Reinit only after a server password check when
 * the "secureaccess" preference is set. Confirming the password popup sends AccountEdition with
 * the typed text, and EndPwdCheck navigates according to pwdcheck_m. isbusy_m is a shared lock,
 * set on entering OnNext or OnBack and cleared by cancel and error paths, so that only one action
 * runs at a time. Views are found by name on first appearance.
 */
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

using BrimeRel.Models;
using BrimeRel.Views;

using ObviFen;
using BrimeRel.Views.PopupDialogs;

namespace BrimeRel.ViewModels
{

    public class ParameterViewModel : PopUpViewModel
    {
        /// <summary>
        /// Records which protected page a password check unlocks; it is set in OnNext before the
        /// popup and read in EndPwdCheck.
        /// </summary>
        enum ePwdCheck
        {
            None,
            Reset,
            Upgrade
        }
        /// <summary>
        /// Values 0 to 3 are matched against the number passed to OnNextCommand; for example, "2"
        /// selects Reinit.
        /// </summary>
        private enum ParamPage
        {
            Param2,
            Upgrade,
            Reinit,
            SAV
        }
        #region Binding

        public ICommand OnNextCommand { get; protected set; }
        public ICommand OnCancelCommand { get; protected set; }
        public ICommand OnPricacyPolicyCommand { get; protected set; }

        private PopupDialogView popupsav;

        private string savcode_m = Crypto.DESEncrypt("1234", App.secretkey);
        public string SavCode {
            get {
                return savcode_m;
            }
        }
        private string savtoken_m;
        /// <summary>
        /// Any change made while the label colour is not PassiveColor first restores the default
        /// label text and both colours. Once restored, further edits only store the value.
        /// </summary>
        public string SAVToken
        {
            get
            {
                return savtoken_m;
            }
            set
            {
                if (value != savtoken_m)
                {
                    if (labelentrycolor != (Color)Xamarin.Forms.Application.Current.Resources["PassiveColor"])
                    {
                        EntryLabel = ServerTraduction.GetValue("saventrylabel");
                        EntryColor = (Color)Xamarin.Forms.Application.Current.Resources["ActiveColor"];
                        LabelEntryColor = (Color)Xamarin.Forms.Application.Current.Resources["PassiveColor"];
                    }
                    savtoken_m = value;
                    OnPropertyChanged("SAVToken");
                }
            }
        }
 
        
        private string entrylabel_m = ServerTraduction.GetValue("saventrylabel");
        public string EntryLabel
        {
            get
            {
                return entrylabel_m;
            }
            set
            {
                if (value != entrylabel_m)
                {
                    entrylabel_m = value;
                    OnPropertyChanged("EntryLabel");
                }
            }
        }
        private Color labelentrycolor = (Color)Xamarin.Forms.Application.Current.Resources["PassiveColor"];
        public Color LabelEntryColor
        {
            get
            {
                return labelentrycolor;
            }
            set
            {
                if (value != labelentrycolor)
                {
                    labelentrycolor = value;
                    OnPropertyChanged("LabelEntryColor");
                }
            }
        }

        private Color entrycolor_m = (Color)Xamarin.Forms.Application.Current.Resources["ActiveColor"];
        public Color EntryColor
        {
            get
            {
                return entrycolor_m;
            }
            set
            {
                if (value != entrycolor_m)
                {
                    entrycolor_m = value;
                    OnPropertyChanged("EntryColor");
                }
            }
        }
        /// <summary>
        /// Hidden when App.isVelbeNix is set, matching OnNext, which skips Reinit in that case.
        /// </summary>
        public bool ReinitVisibility
        {
            get
            {
                if (App.isVelbeNix == true)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        #endregion

        public ParameterViewModel()
        {
            LTAG = "ParametersPage";
            pageaccess_m = ServerTraduction.GetValue("paramscreen");
            OnNextCommand = new Command<string>((string number) =>
            {
               // The command parameter must be numeric text; Int32.Parse throws on anything else.
               OnNext(Int32.Parse(number));
            });
            OnCancelCommand = new Command(()=>
            {
                OnCancel();
            });
            OnPricacyPolicyCommand = new Command(()=>
            {
                ShowPrivacyPolicy();
            });
            // The entry popup masks its input by default; ShowPwdPopup sets this again before each
            // use.
            PopUpEntryIsPassword = true;
        }

        /// <summary>
        /// Reentrancy lock for OnNext and OnBack, so double taps cannot start two navigations or
        /// popups.
        /// </summary>
        private bool isbusy_m = false;
        private void OnNext(Int32 page)
        {
            if (isbusy_m == true)
            {
                return;
            }
            isbusy_m = true;
            switch (page)
            {
                case (Int32)ParamPage.Param2:
                    mPage.Navigate(new Parameters2Page());
                    break;
                case (Int32)ParamPage.Upgrade:
                    pwdcheck_m = ePwdCheck.Upgrade;
                    // With "secureaccess" unset (default false), the Upgrade page opens without a
                    // password.
                    if (Preferences.Get("secureaccess", false) == true)
                    {
                        CheckNetwork(()=> { ShowPwdPopup(); },() => 
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () => {
                                    // Retry shows the password popup again after 500 ms; cancel
                                    // releases the lock so another choice can be made.
                                    Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { ShowPwdPopup(); return false; }); },
                            ()=> { isbusy_m = false; });
                        });
                    }
                    else
                    {
                        mPage.Navigate(new UpgradePage());
                    }
                    break;
                case (Int32)ParamPage.Reinit:
                    if (App.isVelbeNix == false)
                    {
                        pwdcheck_m = ePwdCheck.Reset;
                        if (Preferences.Get("secureaccess", false) == true)
                        {
                            CheckNetwork(() => { ShowPwdPopup(); }, () =>
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                    () => { Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { ShowPwdPopup(); return false; }); },
                                ()=> { isbusy_m = false; });
                            });
                        }
                        else
                        {
                            mPage.Navigate(new ReinitPage());
                        }
                    }
                    break;
                case (Int32)ParamPage.SAV:
                    // The admin account goes straight to the after-sales page. Other users get the
                    // SAV dialog, and the lock is released right away because the dialog stays on
                    // this page.
                    if (App.currentAccount.Email == App.AdminEmail)
                    {
                        mPage.Navigate(new AfterSalesServicePage());

                    }
                    else if (mPopupSAVContentView != null)
                    { 
                        // AbsoluteLayout.LowerChild moves the entry popup to the back so it cannot
                        // cover the SAV dialog.
                        mMainAbsoluteLayout.LowerChild(mPopupEntryContentView);
                        DisplaySAVDialog();
                        isbusy_m = false;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Releases the lock, then hides popupsav and moves it to the back when it is set.
        /// </summary>
        private void OnCancel()
        {
            isbusy_m = false;
            if (popupsav != null)
            {
                popupsav.IsVisible = false;

                mMainAbsoluteLayout.LowerChild(popupsav);
            }
        }
        /// <summary>
        /// The SAV, entry and dialog views are looked up by name on the ParametersPage only once;
        /// later appearances only log. CheckPopUp receives the flag before it is cleared.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m == true)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                mPage = ((ParametersPage)CustomViewExtensions.GetCurrentPage());
                mPopupSAVContentView = mPage.FindByName<ContentView>("popupSAVContentView");
                mPopupSAVDialogView = ((ParametersPage)mPage).FindSAVDialogView("popupSAVContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                mPopupEntryContentView = mPage.FindByName<ContentView>("popupEntryContentView");
                mPopupEntryView = ((ParametersPage)mPage).FindEntryView("popupEntryContentView");
                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((ParametersPage)mPage).FindDialogView("popupContentView");
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnWakeUp");
            }
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }
        /// <summary>
        /// Sets the lock and leaves for the home page; nothing clears it afterwards because this
        /// page is being left.
        /// </summary>
        protected override void OnBack()
        {
            if (isbusy_m == true)
            {
                return;
            }
            isbusy_m = true;
            mPage.Navigate(new RealHomePage());
        }
        /// <summary>
        /// Always consumes the system back; OnBack runs only when NavBackImgSrc is set.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            if (NavBackImgSrc != null)
            {
                OnBack();
            }
            return true;
        }

        private ePwdCheck pwdcheck_m = ePwdCheck.None;
        /// <summary>
        /// Called when the password popup is confirmed. Retry after a network error sends the check
        /// again after 500 ms; cancel releases the lock.
        /// </summary>
        private void OnPwdConfirmed()
        {
            CheckNetwork(() => {
                SendChckPwd();
            }, () => 
            {
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                    () => { Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { SendChckPwd(); return false; }); },
                ()=> { isbusy_m = false; });
            });
        }

        /// <summary>
        /// IsWaiting is cleared before any check. The response is ignored unless App.servertimer's
        /// request text names both EndPwdCheck and this instance. Stopping and nulling the timer
        /// then drops later duplicates.
        /// </summary>
        private void EndPwdCheck(CustomerJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndPwdCheck");
            IsWaiting = false;
            if (App.servertimer == null)
            {
                return;
            }
            if (App.servertimer.GetRequest().Contains("EndPwdCheck") == false || App.servertimer.GetRequest().Contains(this.ToString()) == false)
            { 
                return;
            }
            App.servertimer?.Stop();
            App.servertimer = null;
            if (result.Ok == true)
            {//utilisateur reconnu
                // The page opened depends on pwdcheck_m; with None, a successful check opens
                // nothing.
                if (pwdcheck_m == ePwdCheck.Reset)
                {
                    mPopupEntryView.HideDialog();
                    PageAccessibility = true;
                    mPage.Navigate(new ReinitPage());
                }
                else if (pwdcheck_m == ePwdCheck.Upgrade)
                {
                    mPopupEntryView.HideDialog();
                    PageAccessibility = true;
                    mPage.Navigate(new UpgradePage());
                }
            }
            else
            {
                // On a rejected password the lock is released and the popup stays open for another
                // try.
                isbusy_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorauthent"), ServerTraduction.GetValue("ok"));
            }
        }
        /// <summary>
        /// The typed text is stored in PopUpEntryInput, which SendChckPwd reads. Cancel releases
        /// the lock, restores page access and hides the popup.
        /// </summary>
        public void ShowPwdPopup()
        {
            if (mPopupEntryView != null)
            {
                PopUpEntryIsPassword = true;
                DisplayEntryDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("password"), "", OnPwdConfirmed,
                    () => 
                    {
                        isbusy_m = false;
                        PageAccessibility = true;
                        mPopupEntryView.HideDialog();
                    });
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, LTAG + "OnSave: mPopupENtryDialogView is null");
            }
        }

        /// <summary>
        /// The typed text is passed as all three password arguments of AccountEdition, together
        /// with the current account's name, email and newsletter values. EndPwdCheck treats
        /// result.Ok as acceptance. The timer receives EndPwdCheck and a lambda that resends the
        /// same request.
        /// </summary>
        public void SendChckPwd()
        {
            String confirm = PopUpEntryInput;
            try
            {
                IsWaiting = true;
                App.com.AccountEdition(App.currentAccount.Email, App.currentAccount.FirstName, App.currentAccount.LastName, App.currentAccount.NewsLetter,
                    confirm, confirm, confirm).Callback(EndPwdCheck);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndPwdCheck,
                () =>
                {
                    App.com.AccountEdition(App.currentAccount.Email, App.currentAccount.FirstName, App.currentAccount.LastName, App.currentAccount.NewsLetter,
                        confirm, confirm, confirm).Callback(EndPwdCheck);
                });
                App.servertimer.Start();
            }
            catch (Exception error)
            {
                // On an exception, the timer is cleared so a late response is ignored, and the
                // lock and waiting state are released before the error is shown.
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                isbusy_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + error.ToString(), ServerTraduction.GetValue("ok"));
            }
        }

        public void ShowPrivacyPolicy()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Open pricacy policy page");
            // PushModalAsync is not awaited, so this method returns before the page is shown.
            mPage.Navigation.PushModalAsync(new PrivacyPolicyPage());
        }
    }
}
