/*
 * Drives the login screen: it holds the bound email and password fields with their labels, colors
 * and accessibility texts, and runs login, account creation and password reset against the server.
 * Every server action first passes CheckAppParam. When the install check is still due,
 * CheckAppParam starts AppInstallCheck, and EndCheckAppInstall or EndSetDefaultLanguage later
 * resume the action recorded in wantconnection_m, EntryVisibility or wantnew_m. Each request
 * stores a MyTimer in the shared App.servertimer, and every End handler ignores replies unless
 * that timer's GetRequest() text names the handler and this object. IsInputTransparent serves as a
 * busy flag. A successful login loads the profiles and then navigates.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using BrimeRel.Views;
using BrimeRel.Models;
using BrimeRel.DependencyServices;
using System.Windows.Input;
using BrimeRel.Themes;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// Allows one login-screen action at a time. The busy flag, the pending-action flags and
    /// App.servertimer together decide whether a tap starts work, waits for a running install
    /// check, or is ignored.
    /// </summary>
    public class ConnectionViewModel : BLEConnectedViewModel
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionViewModel() : base()
        {
            // Tag passed with every log entry that this class writes.
            LTAG = "LoginPage";
            // Builds the version text as "v:" followed by the user version from the IAppVersion
            // service, and reuses it as AccessProfile.
            LogName = "v:" + DependencyService.Get<IAppVersion>().GetUserVersion();
            AccessProfile = LogName;
            // Clears the global current user to ID 0 and empty names, so no profile stays selected
            // while the login screen is shown. EndProfilList fills it again when only one profile
            // exists.
            App.currentUser.ID = 0;
            App.currentUser.FirstName = "";
            App.currentUser.LastName = "";
            ProfileSrc = null;
            NavBackImgSrc = null;

            // Label texts come from ServerTraduction, so they use whatever translations are
            // current when the view model is built. EndCheckAppInstall may replace those
            // translations later.
            PwdLabel = ServerTraduction.GetValue("password");
            EmailLabel = ServerTraduction.GetValue("email");
            PwdTokenLabel = ServerTraduction.GetValue("pwdtoken");

            // Entries start in ActiveColor. The UEmail and UPassword setters compare against this
            // exact value to decide whether an error state left by Login must be undone.
            EmailEntryColor = (Color)Application.Current.Resources["ActiveColor"];
            PwdEntryColor = (Color)Application.Current.Resources["ActiveColor"];
            // Label colors are set after the label texts on purpose. The EmailLabel and PwdLabel
            // setters switch their label color to ActiveColor whenever the text changes, so these
            // lines put PassiveColor back.
            EmailLabelColor = (Color)Application.Current.Resources["PassiveColor"];
            PwdLabelColor = (Color)Application.Current.Resources["PassiveColor"];
            PopUpEntryIsPassword = false;
            // Page accessibility text: the app version followed by the translated login screen
            // name.
            pageaccess_m = App.appParam.AppVersion + ServerTraduction.GetValue("loginscreen");

            // Both eye images are loaded from embedded resources in the current theme's folder, as
            // BrimeRel.Images.<theme>.pwdshown.png and .pwdhidden.png, and kept on PopUpViewModel.
            // HideShowPwd compares Eye with these two objects, so Eye must only ever be assigned
            // from them.
            PopUpViewModel.EyeActivated = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".pwdshown.png");
            PopUpViewModel.EyeDisabled = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".pwdhidden.png");

            // This starting pair matches the first branch of HideShowPwd: the activated image with
            // the tap-to-show text, while PwdShown still holds its initial true.
            Eye = PopUpViewModel.EyeActivated;
            PwdEyeAcces = ServerTraduction.GetValue("taptoshowpwd");
            // Each command calls its handler with no parameter and has no CanExecute test. The
            // busy checks inside the handlers are therefore the only guard against repeated taps.
            OnConnectionCommand = new Command(() => OnConnection());
            OnNewCommand = new Command(() => OnNew());
            OnPasswordLostCommand = new Command(() => OnPasswordLost());
            HideShowPwdCommand = new Command(() => HideShowPwd());
            OnPricacyPolicyCommand = new Command(() => ShowPrivacyPolicy());
            // Prefills the form from the last connected account when one exists with a non-empty
            // email. Otherwise the accessibility hints announce that both fields are missing.
            if (App.currentAccount != null && App.currentAccount.Email != "")
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "There is previous connected account :" + App.currentAccount.Email);
                // The UEmail setter also runs here. Because the email is non-empty and no password
                // is set yet, it writes a pwdrelated hint that the branches below overwrite. The
                // setter leaves EmailEntryAccess alone for non-empty values, hence the next line.
                UEmail = App.currentAccount.Email;
                EmailEntryAccess = App.currentAccount.Email;
                // Reads the encrypted password that EndLogin stores under the "lastUserPwd"
                // preference key. The default "" means none is stored.
                string pwd = Xamarin.Essentials.Preferences.Get("lastUserPwd", "");
                if (pwd != "")
                {
                    PwdEntryAccess = ServerTraduction.GetValue("pwdmemorized");
                    // Decrypts with App.secretkey. The UPassword setter then marks pwdchanged true
                    // and updates the password hint.
                    UPassword = Crypto.DESDecrypt(pwd, App.secretkey);
                    pwdchanged = true;
                }
                else
                {
                    PwdEntryAccess = ServerTraduction.GetValue("pwdrelated") + UEmail;
                    UPassword = "";
                }
                // Whichever branch ran, pwdchanged ends false, overriding the true set by the
                // UPassword setter. Login therefore treats a prefilled password as not typed and
                // decrypts the stored preference again.
                pwdchanged = false;
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "No connected account");
                EmailEntryAccess = ServerTraduction.GetValue("emailmissing");
                PwdEntryAccess = ServerTraduction.GetValue("pwdmissing");
                UPassword = "";
                pwdchanged = false;
            }

            // Resets the globally selected device, so no previous device id or MAC address carries
            // over.
            App.selectedDevice.Id = 0;
            App.selectedDevice.MacAddress = "";
            // Cached session and category lists are dropped only when the local database is not
            // usable. With App.localdbOk true they are kept.
            if ( (App.SessionList.Count != 0) && (!App.localdbOk) )  App.SessionList.Clear();
            if ( (App.CategoryList.Count != 0) && (!App.localdbOk) ) App.CategoryList.Clear();
            // Clears the last historic entry and the firmware text left by a previous session.
            if (App.lastHistoric != null) App.lastHistoric = null;
            App.appParam.Firmware = "";
        }
        /// <summary>
        /// Called when connection button is pressed
        /// </summary>
        protected void OnConnection()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnConnection");
            // Busy guard. While IsInputTransparent is true another action is running, so this tap
            // is dropped without changing any flag.
            if (IsInputTransparent == true)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsInputTransparent:" + IsInputTransparent.ToString());
                return;
            }
            // Marks the page busy and records that a login is wanted. EndCheckAppInstall and
            // EndSetDefaultLanguage read wantconnection_m and call Login once the install check is
            // done.
            IsInputTransparent = true;
            wantconnection_m = true;

            // An install check is already in flight. Return with the page still busy and
            // wantconnection_m set, so that check's completion handler runs Login.
            if (isappchecking_m == true)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "isappchecking_m:" + isappchecking_m.ToString());
                return;
            }
            // False means CheckAppParam either started a check, whose handler will resume Login,
            // or showed the upgrade dialog. In both cases nothing more is done here.
            if (CheckAppParam() == false)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "App.appParam.IsAppChecked" + App.appParam.IsAppChecked.ToString());
                return;
            }
            Login();
        }
        /// <summary>
        /// Validates the form, then sends the login request, whose reply arrives in EndLogin. Each
        /// validation failure releases the busy flag and clears wantconnection_m, so a later
        /// install check does not log in by itself.
        /// </summary>
        private void Login()
        {
            // Empty or null email: the label shows the missing-email text, and both entry and
            // label turn ErrorColor. The color is set after the text because the EmailLabel setter
            // resets the label color when its text changes.
            if ((email_m == "")||(email_m==null))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "email missing");
                EmailLabel = ServerTraduction.GetValue("emailmissing");
                EmailEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                EmailLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                wantconnection_m = false;
                return;
            }
            if ((email_m.Contains("@") == false) || (email_m.Contains(".") == false) || (email_m.Contains(" ") == true))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "email wrong format");
                EmailLabel = ServerTraduction.GetValue("email") + " : " + ServerTraduction.GetValue("invalidentry");
                EmailEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                EmailLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                wantconnection_m = false;
                return;
            }

            // Checks the field value, which may hold the decrypted stored password rather than a
            // typed one.
            if ((password_m == "") || (password_m == null))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "password missing");
                PwdLabel = ServerTraduction.GetValue("pwdmissing");
                PwdEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                PwdLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                wantconnection_m = false;
                return;
            }
            // Copies email and password into locals, so the first send, the timer's resend and the
            // retry dialog all send the same values even if the fields change meanwhile.
            string tmpemail = email_m;
            string tmppwd = "";
            // A typed password (pwdchanged true) is sent as is. Otherwise the stored preference is
            // decrypted again, and tmppwd stays "" when nothing is stored.
            if (pwdchanged == true) tmppwd = password_m;
            else
            {
                string pwd = Xamarin.Essentials.Preferences.Get("lastUserPwd", "");
                if (pwd != "") tmppwd = Crypto.DESDecrypt(pwd, App.secretkey);
            }
            // CheckNetwork gets two actions. The first sends the request; the second is the
            // network-failure path that offers Retry and Cancel.
            CheckNetwork(() =>
            {
                try
                {
                    IsWaiting = true;
                    // Sends the request and routes its reply to EndLogin. The MyTimer built next
                    // takes the same handler plus a lambda that re-sends the same login. EndLogin
                    // accepts a reply only while this timer is in App.servertimer.
                    ObviFen.BeldarioServerCom.Callback(App.com.Login(tmpemail,tmppwd), EndLogin);
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndLogin,
                    () =>
                    {
                        ObviFen.BeldarioServerCom.Callback(App.com.Login(tmpemail, tmppwd), EndLogin);
                    });
                    App.servertimer.Start();
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, " Login request failed: " + e.ToString());
                    App.servertimer?.Stop();
                    App.servertimer = null;
                    IsWaiting = false;
                    IsInputTransparent = false;
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"), null, null, null,false);
                }
            },
            () =>
            {
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                  () =>
                  {
                      // Returning false from the callback makes Device.StartTimer fire once, so
                      // each Retry press yields exactly one new request after 500 ms.
                      Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                      {
                          try
                          {
                              IsWaiting = true;
                              ObviFen.BeldarioServerCom.Callback(App.com.Login(tmpemail, tmppwd), EndLogin);
                              App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndLogin,
                              () =>
                              {
                                  ObviFen.BeldarioServerCom.Callback(App.com.Login(tmpemail, tmppwd), EndLogin);
                              });
                              App.servertimer.Start();
                          }
                          catch (Exception e)
                          {
                              LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, " Login request failed: " + e.ToString());
                              App.servertimer?.Stop();
                              App.servertimer = null;
                              IsWaiting = false;
                              IsInputTransparent = false;
                              DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"), null, null, null,false);
                          }
                          return false;
                      });
                      return ;
                  },
                  () =>
                  {
                      // Cancel unlocks the page and hides the waiting state; wantconnection_m
                      // keeps its value.
                      IsWaiting = false;
                      IsInputTransparent = false;
                      return ;
                  }, false);
                return ;
            });
        }

        /// <summary>
        /// Called when new account button is pressed
        /// </summary>
        private void OnNew()
        {
            // Same busy guard as OnConnection: a tap during another action is dropped.
            if (IsInputTransparent == true)
            {
                return;
            }

            // Records the create-account request and clears EntryVisibility. The resume code in
            // EndCheckAppInstall and EndSetDefaultLanguage tests EntryVisibility before wantnew_m,
            // so leaving it true would send the flow to OnPasswordLost instead.
            IsInputTransparent = true;
            wantnew_m = true;
            EntryVisibility = false;
            // A check that is already running will resume through wantnew_m when it completes.
            if (isappchecking_m)
            {
                return;
            }
            // Forcing IsAppChecked false makes CheckAppParam take its first branch and run a fresh
            // install check. Account creation is then reached only through the resume code, which
            // opens CustomerPage in Creation mode when no login is pending.
            App.appParam.IsAppChecked = false;
            CheckAppParam();
        }

        /// <summary>
        /// Starts the install check. It marks the check as running in isappchecking_m, picks the
        /// language code and sends device and app details; the reply goes to EndCheckAppInstall.
        /// </summary>
        private void AppInstallCheck()
        {
            App.Log.Info(LTAG, "AppInstallCheck");

            isappchecking_m = true;
            string mylang = "";
            // isVelbeNix always checks with "gb"; otherwise the app language is used. Any code
            // containing "TW" is sent as "tw", so "zh-TW" becomes "tw".
            if (App.isVelbeNix) mylang = "gb"; else mylang = App.appParam.Langue;
            if (mylang.Contains("TW")) mylang = "tw";
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request AppInstallCheck: mylang:" + mylang);
            try
            {
                // Creates the server client on first use; later calls reuse App.com.
                if (App.com == null) App.com = ObviFen.BeldarioServerCom.GetInstance();
                IsWaiting = true;
                // The request carries the install GUID, manufacturer, OS, model, screen height and
                // width, app version and the chosen language.
                ObviFen.BeldarioServerCom.Callback(App.com.AppInstallCheck(App.appParam.GUID, App.appParam.Manufacturer, App.appParam.OS, App.appParam.Model, App.appParam.Height, App.appParam.Width, App.appParam.AppVersion, mylang), EndCheckAppInstall);
                // The resend lambda captures mylang, so a resend uses the same language even if
                // App.appParam.Langue changes in between.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndCheckAppInstall,
                    () =>
                    {
                        ObviFen.BeldarioServerCom.Callback(App.com.AppInstallCheck(App.appParam.GUID, App.appParam.Manufacturer, App.appParam.OS, App.appParam.Model, App.appParam.Height, App.appParam.Width, App.appParam.AppVersion, mylang), EndCheckAppInstall);
                    });
                App.servertimer.Start();
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, " AppInstallCheck request failed: " + e.ToString());
                App.servertimer?.Stop();
                App.servertimer = null;
                isappchecking_m = false;
                IsWaiting = false;
                IsInputTransparent = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("ok"), null, null, null,false);
            }
        }
        /// <summary>
        /// Handles the install check reply. It records the check and upgrade state and loads URLs,
        /// log level and translations. Once translations are ready, it resumes the pending user
        /// action.
        /// </summary>
        private void EndCheckAppInstall(ObviFen.AppInstallCheckJsonResult appInstallCheckJsonResult)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndCheckAppInstall");
            // Set when translations are usable, so the pending action may resume at the end of
            // this method.
            bool othertranslation = false;
            // A null timer means the request already finished or was dropped, so this reply is
            // stale.
            if (App.servertimer == null) return;
            // The timer's request text must name this handler and this instance. A reply meant for
            // another handler or another view model is only logged.
            if (!App.servertimer.GetRequest().Contains("EndCheckAppInstall") || !App.servertimer.GetRequest().Contains(ToString()))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, App.servertimer.GetRequest() + "  " + ToString());
                return;
            }
            // Accepts the reply: the timer is stopped and released, and the check no longer counts
            // as running.
            App.servertimer?.Stop();
            App.servertimer = null;
            isappchecking_m = false;
            // IsAppChecked follows the server's Ok flag. Later failures in this method set it back
            // to false.
            App.appParam.IsAppChecked = appInstallCheckJsonResult.Ok;
            if (appInstallCheckJsonResult.Ok)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "AppInstallCheck ok, url : " + ObviFen.BeldarioServerCom.UrlBase);
                // A required upgrade leaves IsAppChecked true but sets IsUpdateRequired to YES, so
                // CheckAppParam later shows the upgrade dialog without asking the server. The OK
                // button here calls SearchUpgrade, and no pending action is resumed.
                if (appInstallCheckJsonResult.MustUpgrade)
                {
                    IsWaiting = false;
                    App.appParam.IsUpdateRequired = AppParam.UpgradeState.YES;
                    IsInputTransparent = false;
                    DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("appupgradereq"), ServerTraduction.GetValue("ok"), null, () => DependencyService.Get<IAppVersion>().SearchUpgrade(), null,false);
                }
                else
                {
                    App.appParam.IsUpdateRequired = AppParam.UpgradeState.NO;
                    // Stores the whole reply globally. This happens before the lookups below, so
                    // the reply is kept even if one of them throws.
                    App.LastAppInstallCheckJsonResult = appInstallCheckJsonResult;
                    try
                    {
                        // Reads the support phone, user manual and shop links by key. If any
                        // lookup or later step in this block throws, the catch marks the app
                        // unchecked and unlocks the page without showing a dialog.
                        App.appParam.SAVPhone = appInstallCheckJsonResult.Urls["sav_phone"];
                        App.appParam.UserGuideUrl = appInstallCheckJsonResult.Urls["user_manual"];
                        App.appParam.ShopUrl = appInstallCheckJsonResult.Urls["buy"];
                        // The log level comes from the reply's Debug value.
                        App.appParam.LogLevel = appInstallCheckJsonResult.Debug;
                        // Replaces the current translation table with the one sent by the server.
                        ServerTraduction.Current = appInstallCheckJsonResult.Translations;
                        App.Log.Info(LTAG, "password:" + ServerTraduction.Current["password"]);
                        App.appParam.IsAppChecked = appInstallCheckJsonResult.Ok;
                        // In isVelbeNix mode the parameters are saved locally first, and a result
                        // above 0 counts as success. With "gb" or "en" as app language nothing
                        // more is needed. Otherwise the native language is requested, and the flow
                        // continues in EndSetDefaultLanguage.
                        if (App.isVelbeNix)
                        {
                            if (App.SaveAppParamFromLastAppInstallCheck() > 0)
                            {
                                if ((App.appParam.Langue == "gb") || (App.appParam.Langue == "en"))
                                {
                                    othertranslation = true;
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "native language = " + App.appParam.Langue);
                                    try
                                    {
                                        IsWaiting = true;
                                        // Here the timer is stored before the request is sent, so
                                        // EndSetDefaultLanguage finds a matching App.servertimer
                                        // even for a fast reply.
                                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndSetDefaultLanguage,
                                            () =>
                                            {
                                                ObviFen.BeldarioServerCom.Callback(App.com.LanguageSet(App.appParam.Langue), EndSetDefaultLanguage);
                                            });
                                        ObviFen.BeldarioServerCom.Callback(App.com.LanguageSet(App.appParam.Langue), EndSetDefaultLanguage);
                                        App.servertimer.Start();
                                    }
                                    catch (Exception e)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, " EndSetDefaultLanguage request failed: " + e.ToString());
                                        App.servertimer?.Stop();
                                        App.servertimer = null;
                                        IsWaiting = false;
                                        IsInputTransparent = false;
                                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("ok"), null, null, null,false);
                                    }
                                }
                            }
                            else
                            {
                                // The local save failed. IsAppChecked is reset so the next action
                                // repeats the check, and the user sees the local database error.
                                IsWaiting = false;
                                IsInputTransparent = false;
                                App.appParam.IsAppChecked = false;
                                DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("notregistereddefaulttraduction"), ServerTraduction.GetValue("ok"), null, null, null,false);
                                return;
                            }
                        }
                        else othertranslation = true;
                    }
                    catch (Exception e)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "Failed to get Urls : " + e.ToString());
                        App.appParam.IsAppChecked = false;
                        IsWaiting = false;
                        IsInputTransparent = false;
                    }
                }
            }
            else
            {
                // The server refused the check: the page is unlocked and the server's message
                // shown. IsAppChecked is already false from the Ok flag, so the next action checks
                // again.
                IsInputTransparent = false;
                isappchecking_m = false;
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "AppInstallCheck KO");
                DisplayDialog(ServerTraduction.GetValue("servererror"), appInstallCheckJsonResult.Msg, ServerTraduction.GetValue("ok"), null, null, null,false);
            }

            // Resumes the pending action in a fixed priority: login first, then password reset
            // (EntryVisibility), then account creation, else wait for the user. A check started on
            // first appearance has none of these flags set and lands in the last case.
            if (othertranslation == true)
            {
                App.appParam.IsAppChecked = appInstallCheckJsonResult.Ok;
                App.appParam.IsUpdateRequired = AppParam.UpgradeState.NO;
                // The busy flag must be cleared before resuming, because OnPasswordLost returns at
                // once while IsInputTransparent is true.
                IsInputTransparent = false;
                if (wantconnection_m == true)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "redirect to Login");
                    Login();
                }

                else if (EntryVisibility)

                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "redirect to OnpasswordLost");
                    OnPasswordLost();
                }
                else if (wantnew_m == true)
                {
                    // Account creation opens CustomerPage in Creation mode.
                    mPage.Navigate(new CustomerPage(CustomerViewModel.CustomerType.Creation));
                }
                else
                {
                    IsWaiting = false;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "wait for touch");
                }

            }
        }
            /// <summary>
            /// Handles the native-language reply in isVelbeNix mode. It stores translations and
            /// URLs locally, switches the current translations and resumes the pending action like
            /// EndCheckAppInstall. Unlike the other handlers, it also clears IsWaiting when it
            /// drops a reply.
            /// </summary>
            public void EndSetDefaultLanguage(ObviFen.LanguageJsonResult result)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage");
                if (App.servertimer == null)
                {
                    IsWaiting = false;
                    return;
                }
                if (!App.servertimer.GetRequest().Contains("EndSetDefaultLanguage") || !App.servertimer.GetRequest().Contains(ToString()))
                {
                    IsWaiting = false; LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, App.servertimer.GetRequest() + "  " + ToString());
                    return;
                }
                App.servertimer?.Stop();
                App.servertimer = null;
                // Both Translations and Urls must be present; otherwise the local translation
                // error dialog is shown.
                if ((result.Translations != null) && (result.Urls != null))
                {
                    string traduction = "";
                    string urls = "";
                    // Both are serialized to JSON with Newtonsoft.Json and stored as text in the
                    // local ParamInfo record.
                    if (result.Urls != null) urls = Newtonsoft.Json.JsonConvert.SerializeObject(result.Urls);
                    if (result.Translations != null) traduction = Newtonsoft.Json.JsonConvert.SerializeObject(result.Translations);
                    // Without a ParamInfo record nothing is stored and the current translations
                    // are kept, but the pending action still resumes below.
                    ParamInfo paraminfo = App.localdb.GetParamInfo();
                    if (paraminfo != null)
                    {
                        paraminfo.NativeLang = App.appParam.Langue;
                        paraminfo.Traduction = traduction;
                        paraminfo.UserUrls = urls;
                        paraminfo.NativeLang = App.appParam.Langue;
                        // A save result below 1 is only logged; the new translations are applied
                        // anyway.
                        if (App.localdb.SaveModifParamInfo(paraminfo) < 1) LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage: failed to update Paraminfo");
                        ServerTraduction.Current = result.Translations;
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage: native = " + App.appParam.Langue);
                    }
                    // Same resume order as EndCheckAppInstall, with the busy flag cleared first so
                    // OnPasswordLost can run.
                    IsInputTransparent = false;
                    if (wantconnection_m == true)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "redirect to Login");
                        Login();
                    }
                    else if (EntryVisibility)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "redirect to OnpasswordLost");
                        OnPasswordLost();
                    }
                    else if (wantnew_m == true)
                    {
                        mPage.Navigate(new CustomerPage(CustomerViewModel.CustomerType.Creation));
                    }
                    else
                    {
                        IsWaiting = false;
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "wait for touch");
                    }

                }
                else
                {
                    // On this failure IsAppChecked stays true from the install check, so
                    // CheckAppParam passes on the next action and the language is not requested
                    // again.
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage: resultko : " + result.Msg);
                    IsInputTransparent = false;
                    IsWaiting = false;
                    DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("notregisteredlocaltraduction"), ServerTraduction.GetValue("ok"), null, null, null,false);

                }
            }

            /// <summary>
            /// Checks the application installation and upgrade state with the server
            /// </summary>
            private bool CheckAppParam()
            {
                // Returns true only when the install check passed and IsUpdateRequired is neither
                // YES nor NOT_CHECKED. A false return means either a check was started or offered,
                // with its handler resuming the pending action, or the upgrade dialog is up.
                // Callers must stop on false.
                if (App.appParam.IsAppChecked == false)
                {
                    var current = Xamarin.Essentials.Connectivity.NetworkAccess;
                    CheckNetwork(
                        () =>
                        {
                            AppInstallCheck();
                        },
                        () =>
                        {
                            // Network-failure path: Retry runs AppInstallCheck once after 500 ms,
                            // and Cancel unlocks the page and clears isappchecking_m.
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                            () =>
                            {
                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                {
                                    AppInstallCheck();
                                    return false;
                                });
                                return;
                            },
                            () =>
                            {
                                IsInputTransparent = false;
                                isappchecking_m = false;
                                IsWaiting = false;
                                return;
                            }, false);
                            return ;
                        });
                    return false;
                }
                else if (App.appParam.IsUpdateRequired == AppParam.UpgradeState.YES)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "App upgrade is needed");
                    IsInputTransparent = false;
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("appupgradereq"), ServerTraduction.GetValue("ok"), null, () => DependencyService.Get<IAppVersion>().SearchUpgrade(), null,false);
                    return false;
                }
                else if (App.appParam.IsUpdateRequired == AppParam.UpgradeState.NOT_CHECKED)
                {
                    CheckNetwork(
                        () =>
                        {
                            AppInstallCheck();
                        },
                        () =>
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                            () =>
                            {
                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                {
                                    AppInstallCheck();
                                    return false;
                                });
                                return;
                            },
                            () =>
                            {
                                IsInputTransparent = false;
                                isappchecking_m = false;
                                IsWaiting = false;
                                return;
                            }, false);
                            return ;
                        });
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Handles the login reply. On success it fills App.currentAccount, stores the email
            /// and password preferences and loads the profile list. On failure it repeats the
            /// install check when the server asks for it, or shows the server's message.
            /// </summary>
            private void EndLogin(ObviFen.CustomerJsonResult result)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogin");
                // Cleared before the stale-reply checks, so even a dropped reply ends the waiting
                // indicator.
                IsWaiting = false;
                if (App.servertimer == null)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogin : App.servertimer null");
                    return;
                }
                if (!App.servertimer.GetRequest().Contains("EndLogin") || !App.servertimer.GetRequest().Contains(ToString()))
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogin : App.servertimer wrong request");
                    return;
                }
                App.servertimer?.Stop();
                App.servertimer = null;
                if (result.Ok)
                {
                    // A success without a customer or without its Id is treated as a server error.
                    // Id is nullable and is cast to int below.
                    if ((result.Customer == null) || (result.Customer.Id == null))
                    {
                        IsInputTransparent = false;
                        DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("servercustomernull"), ServerTraduction.GetValue("ok"), null, null, null,false);
                        return;
                    }

                    App.currentAccount.ID = (int)result.Customer.Id;
                    // The account email comes from the email field, not from the copy that was
                    // sent with the request.
                    App.currentAccount.Email = email_m;
                    App.currentAccount.FirstName = result.Customer.Firstname;
                    App.currentAccount.LastName = result.Customer.Lastname;
                    App.currentAccount.NbCredit = result.Customer.NbCredit;
                    App.currentAccount.NewsLetter = result.Customer.NewsLetter;
                    App.LastPw = password_m;
                    // In isVelbeNix mode the account is saved locally only when no account with
                    // this email exists yet. A save returning less than 1 aborts before any
                    // preference is written.
                    if (App.isVelbeNix && (App.localdb.GetAccountFromEmail(email_m) == null) && (App.localdb.SaveModifAccount(App.currentAccount) < 1))
                    {
                        IsInputTransparent = false;
                        IsWaiting = false;
                        DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("accountnotsaved"), ServerTraduction.GetValue("ok"), null, null, null,false);
                        return;
                    }
                    if (App.isLogFileActive)
                        App.CleanLog();
                    // Remembers the email under the "lastUserEmail" preference key.
                    Xamarin.Essentials.Preferences.Set("lastUserEmail", App.currentAccount.Email);
                    // KeepPwd is always true in isVelbeNix mode. Otherwise it is true only if a
                    // password is already stored, so without isVelbeNix this method never stores a
                    // first password.
                    if (App.isVelbeNix == true) App.currentAccount.KeepPwd = true;
                    else if (Xamarin.Essentials.Preferences.Get("lastUserPwd", "") != "") App.currentAccount.KeepPwd = true;
                    else App.currentAccount.KeepPwd = false;

                    // The stored password is rewritten only when it was typed or none is stored.
                    // Example: without isVelbeNix and nothing stored, KeepPwd is false and "" is
                    // written. With isVelbeNix, a typed password is encrypted with App.secretkey
                    // and stored.
                    if ((pwdchanged == true) || (Xamarin.Essentials.Preferences.Get("lastUserPwd", "") == ""))
                    {
                        if (App.currentAccount.KeepPwd == true) Xamarin.Essentials.Preferences.Set("lastUserPwd", Crypto.DESEncrypt(password_m, App.secretkey));
                        else Xamarin.Essentials.Preferences.Set("lastUserPwd", "");
                    }
                    // Resets the BLE service's device and marks the user as logged in. The waiting
                    // indicator stays on while the profile list loads, and its reply goes to
                    // EndProfilList.
                    BLEService.Instance.ResetDevice();
                    IsWaiting = true;
                    App.isUserLogged = true;
                    CheckNetwork(() =>
                        {
                            GettingProfilsList();
                        },
                        () =>
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                            () =>
                            {
                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                {
                                    GettingProfilsList();
                                    return false;
                                });
                                return;
                            },
                            () =>
                            {
                                IsWaiting = false;
                                IsInputTransparent = false;
                                return;
                            }, false);
                            return ;
                        });
                    return;
                }
                {
                    // The success branch always returns, so this bare block runs only for a failed
                    // login.
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, result.Msg);
                    // A message naming AppInstallCheck means the server wants a new install check.
                    // wantconnection_m is still true, so Login runs again after a successful
                    // check.
                    if (result.Msg.Contains("AppInstallCheck"))
                    {
                        CheckNetwork(
                            () =>
                            {
                                AppInstallCheck();
                            },
                            () =>
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () =>
                                {
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {
                                        AppInstallCheck();
                                        return false;
                                    });
                                    return;
                                },
                                () =>
                                {
                                    IsInputTransparent = false;
                                    isappchecking_m = false;
                                    IsWaiting = false;
                                    return;
                                }, false);
                                return ;
                            });
                        return;
                    }
                    else
                    {
                        IsWaiting = false;
                        isappchecking_m = false;
                        // Any other failure: the page stays blocked until the dialog's OK, whose
                        // action clears IsInputTransparent.
                        DisplayDialog(ServerTraduction.GetValue("servererror"), result.Msg, ServerTraduction.GetValue("ok"), null, () => IsInputTransparent = false, null,false);
                    }
                }
            }
            /// <summary>
            /// Handles the profile list reply. It rebuilds App.currentAccount.ProfileList from the
            /// server profiles and checks the local copy in isVelbeNix mode. It then selects the
            /// first profile and navigates.
            /// </summary>
            private void EndProfilList(ObviFen.ProfilsListJsonResult profilListResult)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, profilListResult.Msg);
                IsWaiting = false;
                if (App.servertimer == null)
                {
                    return;
                }
                if (!App.servertimer.GetRequest().Contains("EndProfilList") || !App.servertimer.GetRequest().Contains(ToString()))
                {
                    return;
                }
                App.servertimer?.Stop();
                App.servertimer = null;
                if (profilListResult.Ok)
                {
                    // The old list is cleared before the empty check, so an empty server list
                    // leaves the account with no profiles.
                    if (App.currentAccount != null && App.currentAccount.ProfileList != null) App.currentAccount.ProfileList.Clear();
                    App.isFirstHome = true;
                    if (App.lastHistoric != null)
                        App.lastHistoric.ID = 0;
                    if ((profilListResult.Profils == null) || (profilListResult.Profils.Count == 0))
                    {
                        IsInputTransparent = false;
                        DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("servernoprofillist"), ServerTraduction.GetValue("ok"), null, null, null,false);
                        return;
                    }
                    foreach (ObviFen.Profil pr in profilListResult.Profils)
                    {
                        // Each server profile becomes a User marked as server-backed with the
                        // license accepted, bound to the current account. ModificationDate is
                        // today's date at midnight, counted in ticks from App.DateRef.
                        User user = new User()
                        {
                            LastName = pr.Lastname,
                            FirstName = pr.Firstname,
                            AcceptationCLUF = true,
                            ID = (int)pr.Id,
                            ModificationDate = DateTime.Now.Date.Ticks - App.DateRef.Ticks,
                            ServerID = true,
                            AccountID = App.currentAccount.ID,
                        };

                        // Size, weight and sex are copied only when present: size and weight as
                        // text, sex as its integer value.
                        if (pr.Size != null) user.Height = pr.Size.ToString();
                        if (pr.Weight != null) user.Weight = pr.Weight.ToString();
                        if (pr.Sex != null) user.Sexe = (Int32)pr.Sex.Value;
                        // The pathology number is the part after the first underscore of its name.
                        // "p_3" gives 3, "p_3_x" also gives 3, and a name without an underscore
                        // leaves Pathology unset.
                        if (pr.Pathology != null)
                        {
                            var splitted = pr.Pathology.Name.Split('_');
                            if (splitted.Length >= 2)
                                user.Pathology = Int32.Parse(splitted[1]);
                        }
                        // In isVelbeNix mode each profile is also saved to the local database.
                        App.currentAccount.ProfileList.Add(user);
                        if (App.isVelbeNix)
                            App.localdb.SaveModifUser(user);
                    }

                    // The local profile count for this account must equal the server count. Any
                    // difference stops here with a local database error.
                    if (App.isVelbeNix && (App.localdb.GetUserFromAccountID(App.currentAccount.ID).Count != profilListResult.Profils.Count))
                    {
                        IsWaiting = false;
                        IsInputTransparent = false;
                        DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("profilenotsaved"), ServerTraduction.GetValue("ok"), null, null, null,false);

                        return;
                    }
                    // The first profile always becomes the selected user.
                    App.currentSelectedUser.ID = App.currentAccount.ProfileList[0].ID;
                    App.currentSelectedUser.LastName = App.currentAccount.ProfileList[0].LastName;
                    App.currentSelectedUser.FirstName = App.currentAccount.ProfileList[0].FirstName;
                    App.currentSelectedUser.Sexe = App.currentAccount.ProfileList[0].Sexe;
                    App.currentSelectedUser.Height = App.currentAccount.ProfileList[0].Height;
                    App.currentSelectedUser.Weight = App.currentAccount.ProfileList[0].Weight;
                    App.currentSelectedUser.Pathology = App.currentAccount.ProfileList[0].Pathology;
                    App.currentSelectedUser.ServerID = App.currentAccount.ProfileList[0].ServerID;
                    App.currentSelectedUser.ApkDeleted = App.currentAccount.ProfileList[0].ApkDeleted;
                    // With exactly one profile, it also becomes the current user and the app goes
                    // to the home page. With several, the list is sorted and the user picks from
                    // ProfileListPage.
                    if (App.currentAccount.ProfileList.Count == 1)
                    {
                        App.currentUser.ID = App.currentAccount.ProfileList[0].ID;
                        App.currentUser.LastName = App.currentAccount.ProfileList[0].LastName;
                        App.currentUser.FirstName = App.currentAccount.ProfileList[0].FirstName;
                        App.currentUser.Sexe = App.currentAccount.ProfileList[0].Sexe;
                        App.currentUser.Height = App.currentAccount.ProfileList[0].Height;
                        App.currentUser.Weight = App.currentAccount.ProfileList[0].Weight;
                        App.currentUser.Pathology = App.currentAccount.ProfileList[0].Pathology;
                        App.currentUser.ServerID = App.currentAccount.ProfileList[0].ServerID;
                        App.currentUser.ApkDeleted = App.currentAccount.ProfileList[0].ApkDeleted;

                        mPage.Navigate(new RealHomePage());
                    }
                    else
                    {
                        User.SortProfils();
                        mPage.Navigate(new ProfileListPage());
                    }
                }
                else
                {
                    IsWaiting = false;
                    IsInputTransparent = false;
                    DisplayDialog(ServerTraduction.GetValue("servererror"), profilListResult.Msg, ServerTraduction.GetValue("ok"), null, null, null,false);
                }
            }
            /// <summary>
            /// Handles a pathology list reply. It keeps the pathologies, or an empty list when the
            /// call failed, then requests the profile list with the same network handling as
            /// EndLogin.
            /// </summary>
            private void EndPathologiesList(ObviFen.PathologiesListJsonResult result)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndPathologiesList");
                IsWaiting = false;
                if (App.servertimer == null)
                {
                    return;
                }
                if (!App.servertimer.GetRequest().Contains("EndPathologiesList") || !App.servertimer.GetRequest().Contains(ToString()))
                {
                    return;
                }
                App.servertimer?.Stop();
                App.servertimer = null;
                pathologyList_m = new List<ObviFen.Pathology>();
                if (result.Ok)
                {
                    pathologyList_m = result.Pathologies;
                }
                CheckNetwork(() =>
                    {
                        GettingProfilsList();
                    },
                    () =>
                    {
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                        () =>
                        {
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                GettingProfilsList();
                                return false;
                            });
                            return;
                        },
                        () =>
                        {
                            IsWaiting = false;
                            IsInputTransparent = false;
                            return;
                        }, false);
                        return ;
                    });
            }

            /// <summary>
            /// Runs on each appearance of the page. With the privacy policy accepted, the first
            /// call binds to the LoginScreen and its popup views, registers the permission actions
            /// and starts the server setup, while later calls only log. Without acceptance, the
            /// privacy dialog page is shown once.
            /// </summary>
            public void OnAppearing(object sender, EventArgs e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAppearing");
                if (App.HasAcceptPP)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Has accepted pricacy policy");
                    if (firstAppearing_m == true)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                        // mPage and the popup views are taken from the current page, which must be
                        // a LoginScreen. The popup and entry dialogs used later depend on these
                        // lookups.
                        mPage = (LoginScreen)CustomViewExtensions.GetCurrentPage();

                        mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                        mPopupDialogView = ((LoginScreen)mPage).FindDialogView("popupContentView");
                        mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                        mPopupEntryContentView = mPage.FindByName<ContentView>("popupEntryContentView");
                        mPopupEntryView = ((LoginScreen)mPage).FindEntryView("popupEntryContentView");

                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "before SetPermissionAction");

                        // GetLocation is registered for both permission actions, together with the
                        // stop text and the location and BLE permission error texts.
                        SetPermissionAction(GetLocation, GetLocation, ServerTraduction.GetValue("stop"), ServerTraduction.GetValue("errorlocationhome"), ServerTraduction.GetValue("errorblepermhome"));
                        SetFocusOnAppearing(((LoginScreen)mPage).FocusOnAppearing);
                        // Without a server client yet, CheckWritePerm is called. Otherwise
                        // CheckAppParam runs once after 100 ms, because the timer callback returns
                        // false.
                        if (App.com == null) // Check Write permission on first display
                        {
                            CheckWritePerm();
                        }
                        else
                        {
                            Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                            {
                                CheckAppParam();
                                return false;
                            });
                        }
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
                    }
                    // CheckPopUp is told whether this is the first appearance; the flag is cleared
                    // only after that call.
                    CheckPopUp(firstAppearing_m == true);
                    firstAppearing_m = false;


                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Has not accepted pricacy policy");
                    // firstAppearingDialog_m keeps the privacy dialog from being pushed on every
                    // appearance.
                    if (firstAppearingDialog_m == true)
                    {
                        mPage = (LoginScreen)CustomViewExtensions.GetCurrentPage();
                        ShowPricacyPolicyDialog();
                        firstAppearingDialog_m = false;
                    }
                }

            }

            /// <summary>
            /// Called when the "Password lost" display button is pressed
            /// </summary>
            private void OnPasswordLost()
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnPasswordLost");
                // Same busy guard as OnConnection.
                if (IsInputTransparent == true)
                {
                    return;
                }
                // Setting EntryVisibility true records the reset request for the resume code and
                // switches OnTokenValid into token checking.
                IsInputTransparent = true;
                EntryVisibility = true;
                // When a check had to start, the resume code calls OnPasswordLost again after
                // clearing the busy flag.
                if (CheckAppParam() == false)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "App.appParam.IsAppChecked" + App.appParam.IsAppChecked.ToString());
                    return;
                }
                else
                {
                    // Sends the reset request for the current email field; the reply goes to
                    // EndPasswordReset.
                    CheckNetwork(
                    () =>
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + " before PasswordReset");
                        SendingPwdReset();
                    },
                    () =>
                    {
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                        () =>
                        {
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                SendingPwdReset();
                                return false;
                            });
                            return ;
                        },
                        () =>
                        {
                            IsWaiting = false;
                            IsInputTransparent = false;
                            return ;
                        }, false);
                        return ;
                    });
                }
            }
            /// <summary>
            /// Handles the reset request reply. On success it asks for the token in the entry
            /// popup. On failure it repeats the install check when the server asks for it, or shows
            /// the message.
            /// </summary>
            private void EndPasswordReset(ObviFen.BaseJsonResult result)
            {

                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndPasswordReset");
                IsWaiting = false;
                if (App.servertimer == null)
                {
                    return;
                }
                if (!App.servertimer.GetRequest().Contains("EndPasswordReset") || !App.servertimer.GetRequest().Contains(ToString()))
                {
                    return;
                }
                App.servertimer?.Stop();
                App.servertimer = null;
                if (result.Ok)
                {
                    if (mPopupEntryView != null)
                    {
                        // The token dialog stays open, with the page busy, until OnTokenValid or
                        // OnTokenCancel closes it.
                        DisplayEntryDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("pwdtoken"), "", () => OnTokenValid(), () => OnTokenCancel());
                    }
                    else LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EndPasswordReset: mPopupENtryDialogView is null");
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "EndPasswordReset : " + result.Msg);
                    // As in EndLogin, an AppInstallCheck message triggers a new check.
                    // EntryVisibility is still true, so the reset resumes afterwards unless a
                    // login is also pending.
                    if (result.Msg.Contains("AppInstallCheck"))
                    {
                        CheckNetwork(
                            () =>
                            {
                                AppInstallCheck();
                            },
                            () =>
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () =>
                                {
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {
                                        AppInstallCheck();
                                        return false;
                                    });
                                    return;
                                },
                                () =>
                                {
                                    IsInputTransparent = false;
                                    isappchecking_m = false;
                                    IsWaiting = false;
                                    return;
                                }, false);
                                return ;
                            });
                        return;
                    }
                    else
                    {
                        IsInputTransparent = false;
                        DisplayDialog(ServerTraduction.GetValue("servererror"), result.Msg, ServerTraduction.GetValue("ok"), null, null, null,false);
                    }
                }
            }
            /// <summary>
            /// Cancel of the token popup: unlocks the page, hides the popup and restores page
            /// accessibility.
            /// </summary>
            private void OnTokenCancel()
            {
                IsInputTransparent = false;
                if (mPopupEntryView != null)
                {
                    mPopupEntryView.HideDialog();
                    PageAccessibility = true;
                }
            }
            /// <summary>
            /// OK of the token popup. In reset mode an empty token marks the entry red and keeps
            /// the popup open; otherwise the colors are restored and the token is sent for
            /// validation. Outside reset mode the popup simply closes.
            /// </summary>
            private void OnTokenValid()
            {
                if (EntryVisibility)
                {
                    if (PopUpEntryInput == "")
                    {
                        PopUpEntryMessageText = ServerTraduction.GetValue("saventryerror");
                        PopUpEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                        PopUpEntryLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                        return;
                    }
                    else
                    {
                        PopUpEntryLabelColor = (Color)Application.Current.Resources["PopupTextColor"];
                        PopUpEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                        CheckNetwork(() => { SendingPwdResetValidation(); },
                        () =>
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                             () =>
                             {
                                 Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                 {
                                     SendingPwdResetValidation();
                                     return false;
                                 });
                                 return ;
                             },
                             () =>
                             {
                                 IsInputTransparent = false;
                                 IsWaiting = false;
                                 return ;
                             }, false);
                            return ;
                        });
                    }
                }
                else
                {
                    if (mPopupEntryView != null)
                    {
                        mPopupEntryView.HideDialog();
                        PageAccessibility = true;
                    }
                    IsInputTransparent = false;
                }
            }
            /// <summary>
            /// Handles the token validation reply. On success it closes the popup, unlocks the page
            /// and reports that a new password was sent. On failure it clears the entry and marks
            /// it red, keeping the popup and the busy state for another try.
            /// </summary>
            private void EndPasswordResetValidation(ObviFen.BaseJsonResult result)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndPasswordResetValidation");
                IsWaiting = false;
                if (App.servertimer == null)
                {
                    return;
                }
                if (!App.servertimer.GetRequest().Contains("EndPasswordResetValidation") || !App.servertimer.GetRequest().Contains(ToString()))
                {
                    return;
                }
                App.servertimer?.Stop();
                App.servertimer = null;
                if (result.Ok)
                {
                    if (mPopupEntryView != null)
                    {
                        mPopupEntryView.HideDialog();
                        PageAccessibility = true;
                    }
                    IsInputTransparent = false;
                    DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("newpwdsent"), ServerTraduction.GetValue("ok"), null, null, null,false);
                }
                else
                {
                    PopUpEntryMessageText = ServerTraduction.GetValue("saventryerror");
                    PopUpEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                    PopUpEntryLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                    PopUpEntryInput = "";
                }
            }
            #region GetURL_BLE

            /// <summary>
            /// Second step of the permission action: sets up the server client and starts the
            /// install check.
            /// </summary>
            private void GetLocation2()
            {
                GetNetwork();
            }

            /// <summary>
            /// Permission action registered in OnAppearing. On the network path it continues with
            /// GetLocation2. On the failure path it unlocks the page and, on the main thread, shows
            /// a dialog whose Retry calls GetLocation again.
            /// </summary>
            private void GetLocation()
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "GetLocation");
                CheckNetwork(
                    () =>
                    {
                        GetLocation2();
                    },
                    () =>
                    {
                        IsInputTransparent = false;
                        IsWaiting = false;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"), GetLocation, null,false);
                        });
                        return;
                    });
            }
            /// <summary>
            /// Sets App.com from BeldarioServerCom.GetInstance. When a client is returned, it
            /// starts AppInstallCheck through the usual retry handling. A null client or any
            /// exception shows the server network error dialog.
            /// </summary>
            private void GetNetwork()
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "GetNetwork");
                try
                {
                    App.com = ObviFen.BeldarioServerCom.GetInstance();
                    if (App.com != null)
                    {
                        CheckNetwork(
                            () =>
                            {
                                AppInstallCheck();
                            },
                            () =>
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () =>
                                {
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {
                                        AppInstallCheck();
                                        return false;
                                    });
                                    return;
                                },
                                () =>
                                {
                                    IsInputTransparent = false;
                                    isappchecking_m = false;
                                    IsWaiting = false;
                                    return;
                                }, false);
                                return ;
                            });
                    }
                    else
                    {
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("getservernetworkerror"), ServerTraduction.GetValue("ok"), null, null, null,false);
                    }
                }
                catch (Exception e)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("getservernetworkerror"), ServerTraduction.GetValue("ok"), null, null, null,false);
                }
            }

            #endregion

            /// <summary>
            /// Back on the login screen clears App.lastPage and quits the app through the
            /// IExitService dependency.
            /// </summary>
            public bool OnBackButtonPressed()
            {
                App.lastPage = null;
                DependencyService.Get<IExitService>().Quit();
                return false;
            }

            #region Server Call
            /// <summary>
            /// Requests the profile list, and EndProfilList handles the reply. If sending throws,
            /// the page is unlocked and a network error is shown.
            /// </summary>
            public void GettingProfilsList()
            {
                try
                {
                    IsWaiting = true;
                    ObviFen.BeldarioServerCom.Callback(App.com.ProfilsList(), EndProfilList);
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndProfilList,
                    () =>
                    {
                        ObviFen.BeldarioServerCom.Callback(App.com.ProfilsList(), EndProfilList);
                    });
                    App.servertimer.Start();
                }
                catch (Exception e)
                {
                    App.servertimer?.Stop();
                    App.servertimer = null;
                    IsWaiting = false;
                    IsInputTransparent = false;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Error server :" + e.ToString());
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("ok"), null, null, null,false);
                }
            }
            /// <summary>
            /// Sends a password reset for email_m. The resend lambda reads email_m again when it
            /// runs, unlike Login, which captures its values.
            /// </summary>
            public void SendingPwdReset()
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + " before PasswordReset");
                try
                {
                    IsWaiting = true;
                    ObviFen.BeldarioServerCom.Callback(App.com.PasswordReset(email_m), EndPasswordReset);
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndPasswordReset,
                    () =>
                    {
                        ObviFen.BeldarioServerCom.Callback(App.com.PasswordReset(email_m), EndPasswordReset);
                    });
                    App.servertimer.Start();
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "Request PasswordReset failed : " + e.ToString());
                    App.servertimer?.Stop();
                    App.servertimer = null;
                    IsWaiting = false;
                    IsInputTransparent = false;
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"), null, null, null,false);
                    return;
                }
            }
            /// <summary>
            /// Sends the email and the token typed in PopUpEntryInput, and the resend lambda reads
            /// both again. If sending throws, the token popup is also closed before the error
            /// dialog.
            /// </summary>
            public void SendingPwdResetValidation()
            {
                try
                {
                    IsWaiting = true;
                    ObviFen.BeldarioServerCom.Callback(App.com.PasswordResetValidation(email_m, PopUpEntryInput), EndPasswordResetValidation);
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndPasswordResetValidation,
                    () =>
                    {
                        ObviFen.BeldarioServerCom.Callback(App.com.PasswordResetValidation(email_m, PopUpEntryInput), EndPasswordResetValidation);
                    });
                    App.servertimer.Start();
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "Request PasswordResetValidation failed:" + e.ToString());
                    App.servertimer?.Stop();
                    App.servertimer = null;
                    IsWaiting = false;
                    IsInputTransparent = false;
                    if (mPopupEntryView != null)
                    {
                        mPopupEntryView.HideDialog();
                        PageAccessibility = true;
                    }
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"), null, null, null,false);
                }
            }
            #endregion
            #region Eye Button

            /// <summary>
            /// Toggles Eye, its accessibility text and PwdShown together. Starting from
            /// EyeActivated with PwdShown true, one call gives EyeDisabled, the tap-to-hide text
            /// and false; a second call restores all three. Eye and PwdShown stay paired only while
            /// nothing else sets them.
            /// </summary>
            public void HideShowPwd()
            {
                if (Eye == PopUpViewModel.EyeDisabled)
                {
                    Eye = PopUpViewModel.EyeActivated;
                    PwdEyeAcces = ServerTraduction.GetValue("taptoshowpwd");
                }
                else
                {
                    Eye = PopUpViewModel.EyeDisabled;
                    PwdEyeAcces = ServerTraduction.GetValue("taptohidepwd");
                }
                PwdShown = !PwdShown;
            }

            #endregion

            #region Pricacy Policy
            /// <summary>
            /// Opens the privacy policy page modally; the push is not awaited.
            /// </summary>
            public void ShowPrivacyPolicy()
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Open pricacy policy page");
                mPage.Navigation.PushModalAsync(new PrivacyPolicyPage());
            }


            /// <summary>
            /// Pushes the acceptance dialog page and passes this view model to it.
            /// </summary>
            private void ShowPricacyPolicyDialog()
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Show pricacy policy dialog");
                mPage.Navigation.PushModalAsync(new PrivacyPolicyDialogPage(this));
            }
            #endregion
            /// <summary>
            /// Backing values of UEmail and UPassword. Login and the reset requests read these
            /// fields directly.
            /// </summary>
            private string email_m = "";
            private string password_m = "";
            private string emaillabel_m = "";
            private string pwdlabel_m = "";
            private string pwdtoken_m = "";
            private string pwdtokenlabel_m = "";
            /// <summary>
            /// Initialized from the application resources when the object is created, before the
            /// constructor body runs.
            /// </summary>
            private Color entrycolor_m = (Color)Application.Current.Resources["ActiveColor"];
            /// <summary>
            /// The four entry and label colors keep the default Color until the constructor assigns
            /// them.
            /// </summary>
            private Color emailentrycolor_m;
            private Color pwdentrycolor_m;
            private Color emaillabelcolor_m;
            private Color pwdlabelcolor_m;
            /// <summary>
            /// Backs IsInputTransparent, the busy flag.
            /// </summary>
            private bool isinputtransparent_m = false;
            /// <summary>
            /// Filled only by EndPathologiesList.
            /// </summary>
            private List<ObviFen.Pathology> pathologyList_m = null;
            /// <summary>
            /// Pending-action flags read by the resume code after an install check, tested in this
            /// order: login, then EntryVisibility for a reset, then new account.
            /// </summary>
            private bool wantconnection_m = false;
            private bool isentryvisible_m = false;
            private bool wantnew_m = false;
            /// <summary>
            /// Becomes true once UPassword changes. It tells Login and EndLogin that the password
            /// field holds a typed value.
            /// </summary>
            private bool pwdchanged = false;
            private string pwdentryaccess_m = "";
            private string emailentryaccess_m = "";
            private string connectaccess_m = "";
            /// <summary>
            /// True while an install check request is in flight. OnConnection and OnNew then leave
            /// the resume to that check's handler instead of starting another.
            /// </summary>
            private bool isappchecking_m = false;
            /// <summary>
            /// Backs PwdShown; starts true.
            /// </summary>
            private bool pwdhidden_m = true;
            private ImageSource eyeimg_m = null;
            private string pwdeyeaccess_m = "";
            private bool firstAppearingDialog_m = true;
            Style emailstyle_m = Application.Current.Resources["activeEntry"] as Style;

            /// <summary>
            /// Email bound to the entry. On a real change it first leaves any error state, putting
            /// the label text and colors back to normal, then updates the accessibility hints. A
            /// non-empty email refreshes the password hint, and an empty one sets the missing-email
            /// hint.
            /// </summary>
            public string UEmail
            {
                get { return email_m; }
                set
                {
                    if (value != email_m)
                    {
                        if (emailentrycolor_m != (Color)Application.Current.Resources["ActiveColor"])
                        {
                            EmailLabel = ServerTraduction.GetValue("email");
                            EmailEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                            // Must follow the EmailLabel assignment, because that setter turns the
                            // label ActiveColor.
                            EmailLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        }
                        email_m = value;
                        OnPropertyChanged("UEmail");
                        if (value != "")
                        {
                            if (UPassword != "") PwdEntryAccess = ServerTraduction.GetValue("pwdmemorized");
                            else PwdEntryAccess = ServerTraduction.GetValue("pwdrelated") + email_m;
                        }
                        else EmailEntryAccess = ServerTraduction.GetValue("emailmissing");
                    }
                }
            }
            /// <summary>
            /// Password bound to the entry. Any real change sets pwdchanged, which makes Login send
            /// this value instead of the stored one. It clears the error state the same way as
            /// UEmail.
            /// </summary>
            public string UPassword
            {
                get { return password_m; }
                set
                {
                    if (value != password_m)
                    {
                        if (pwdentrycolor_m != (Color)Application.Current.Resources["ActiveColor"])
                        {
                            PwdLabel = ServerTraduction.GetValue("password");
                            PwdEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                            PwdLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        }
                        password_m = value;
                        pwdchanged = true;
                        OnPropertyChanged("UPassword");
                        // The hint is "memorized" for a non-empty password; otherwise it relates
                        // to the email if one is set, else it reports the password as missing.
                        if (value != "") PwdEntryAccess = ServerTraduction.GetValue("pwdmemorized");
                        else
                        {
                            if (UEmail != "") PwdEntryAccess = ServerTraduction.GetValue("pwdrelated") + UEmail;
                            else PwdEntryAccess = ServerTraduction.GetValue("pwdmissing");
                        }
                    }
                }
            }
            /// <summary>
            /// Token text. A change restores the token label and EntryColor whenever EntryColor
            /// shows another color.
            /// </summary>
            public string PwdToken
            {
                get { return pwdtoken_m; }
                set
                {
                    if (value != pwdtoken_m)
                    {
                        if (entrycolor_m != (Color)Application.Current.Resources["ActiveColor"])
                        {
                            PwdTokenLabel = ServerTraduction.GetValue("pwdtoken");
                            EntryColor = (Color)Application.Current.Resources["ActiveColor"];
                        }
                        pwdtoken_m = value;
                        OnPropertyChanged("PwdToken");
                    }
                }
            }
            /// <summary>
            /// Changing the label text also resets EntryColor to ActiveColor.
            /// </summary>
            public string PwdTokenLabel
            {
                get { return pwdtokenlabel_m; }
                set
                {
                    if (value != pwdtokenlabel_m)
                    {
                        if (entrycolor_m != (Color)Application.Current.Resources["ActiveColor"])
                        {
                            EntryColor = (Color)Application.Current.Resources["ActiveColor"];
                        }
                        pwdtokenlabel_m = value;
                        OnPropertyChanged("PwdTokenLabel");
                    }
                }
            }
            /// <summary>
            /// Changing the text sets the label color to ActiveColor when it is not already.
            /// Callers that want another color must assign it after the text.
            /// </summary>
            public string EmailLabel
            {
                get { return emaillabel_m; }
                set
                {
                    if (value != emaillabel_m)
                    {
                        if (emaillabelcolor_m != (Color)Application.Current.Resources["ActiveColor"])
                        {
                            EmailLabelColor = (Color)Application.Current.Resources["ActiveColor"];
                        }
                        emaillabel_m = value;
                        OnPropertyChanged("EmailLabel");
                    }
                }
            }
            /// <summary>
            /// Same rule as EmailLabel, for the password label.
            /// </summary>
            public string PwdLabel
            {
                get { return pwdlabel_m; }
                set
                {
                    if (value != pwdlabel_m)
                    {
                        if (pwdlabelcolor_m != (Color)Application.Current.Resources["ActiveColor"])
                        {
                            PwdLabelColor = (Color)Application.Current.Resources["ActiveColor"];
                        }
                        pwdlabel_m = value;
                        OnPropertyChanged("PwdLabel");
                    }
                }
            }
            /// <summary>
            /// Like the other setters here, raises PropertyChanged only when the value actually
            /// changes.
            /// </summary>
            public Color EntryColor
            {
                get { return entrycolor_m; }
                set
                {
                    if (value != entrycolor_m)
                    {
                        entrycolor_m = value;
                        OnPropertyChanged("EntryColor");
                    }
                }
            }
            public Color EmailEntryColor
            {
                get { return emailentrycolor_m; }
                set
                {
                    if (value != emailentrycolor_m)
                    {
                        emailentrycolor_m = value;
                        OnPropertyChanged("EmailEntryColor");
                    }
                }
            }
            public Style EmailStyle
            {
                get { return emailstyle_m; }
                set
                {
                    if (value != emailstyle_m)
                    {
                        emailstyle_m = value;
                        OnPropertyChanged("EmailStyle");
                    }
                }
            }
            public Color EmailLabelColor
            {
                get { return emaillabelcolor_m; }
                set
                {
                    if (value != emaillabelcolor_m)
                    {
                        emaillabelcolor_m = value;
                        OnPropertyChanged("EmailLabelColor");
                    }
                }
            }
            public Color PwdEntryColor
            {
                get { return pwdentrycolor_m; }
                set
                {
                    if (value != pwdentrycolor_m)
                    {
                        pwdentrycolor_m = value;
                        OnPropertyChanged("PwdEntryColor");
                    }
                }
            }
            public Color PwdLabelColor
            {
                get { return pwdlabelcolor_m; }
                set
                {
                    if (value != pwdlabelcolor_m)
                    {
                        pwdlabelcolor_m = value;
                        OnPropertyChanged("PwdLabelColor");
                    }
                }
            }
            /// <summary>
            /// Busy flag bound to the page. Each user action sets it true at its start, and it is
            /// set false when an action fails, is cancelled or finishes.
            /// </summary>
            public bool IsInputTransparent
            {
                get { return isinputtransparent_m; }
                set
                {
                    if (value != isinputtransparent_m)
                    {
                        isinputtransparent_m = value;
                        OnPropertyChanged("IsInputTransparent");
                    }
                }
            }
            /// <summary>
            /// Bound visibility value that also records a pending password reset.
            /// </summary>
            public bool EntryVisibility
            {
                get { return isentryvisible_m; }
                set
                {
                    if (value != isentryvisible_m)
                    {
                        isentryvisible_m = value;
                        OnPropertyChanged("EntryVisibility");
                    }
                }
            }
            public string EmailEntryAccess
            {
                get { return emailentryaccess_m; }
                set
                {
                    if (value != emailentryaccess_m)
                    {
                        emailentryaccess_m = value;
                        OnPropertyChanged("EmailEntryAccess");
                    }
                }
            }
            public string PwdEntryAccess
            {
                get { return pwdentryaccess_m; }
                set
                {
                    if (value != pwdentryaccess_m)
                    {
                        pwdentryaccess_m = value;
                        OnPropertyChanged("PwdEntryAccess");
                    }
                }
            }
            /// <summary>
            /// True if password has to be hidden
            /// </summary>
            public bool PwdShown
            {
                // Returns pwdhidden_m. Only HideShowPwd changes it, through SetProperty.
                get
                {
                    return pwdhidden_m;
                }
                private set
                {
                    SetProperty(ref pwdhidden_m, value);
                }
            }
            /// <summary>
            /// Eye button image source
            /// </summary>
            public ImageSource Eye
            {
                // HideShowPwd compares this value with the two images held on PopUpViewModel.
                get { return eyeimg_m; }
                set
                {
                    if (value != eyeimg_m)
                    {
                        eyeimg_m = value;
                        OnPropertyChanged("Eye");
                    }
                }
            }
            /// <summary>
            /// Eye accessibility text
            /// </summary>
            public string PwdEyeAcces
            {
                get { return pwdeyeaccess_m; }
                set
                {
                    if (value != pwdeyeaccess_m)
                    {
                        pwdeyeaccess_m = value;
                        OnPropertyChanged("PwdEyeAcces");
                    }
                }
            }

            /// <summary>
            /// Connection command
            /// </summary>
            public ICommand OnConnectionCommand { get; protected set; }

            /// <summary>
            /// New command
            /// </summary>
            public ICommand OnNewCommand { get; protected set; }

            /// <summary>
            /// Runs OnPasswordLost.
            /// </summary>
            public ICommand OnPasswordLostCommand { get; protected set; }

            /// <summary>
            /// Runs HideShowPwd.
            /// </summary>
            public ICommand HideShowPwdCommand { get; protected set; }

            /// <summary>
            /// Opens the privacy policy page through ShowPrivacyPolicy.
            /// </summary>
            public ICommand OnPricacyPolicyCommand { get; protected set; }
        }
    }
