/*
 * Drives the startup sequence behind the second splash screen as a chain of server calls, each
 * finished by a callback. The chain runs an app-install check, an optional native-language
 * request, a login, a profile-list fetch, and then creates locally made profiles on the server
 * before it navigates. Each step keeps its pending request in the shared App.servertimer. Each End
 * handler ignores a response unless that timer exists and its request string names both the
 * handler and this instance; it then stops and clears the timer before moving on. Profiles are
 * reconciled between App.currentAccount.ProfileList, the local database and the server list by
 * comparing modification timestamps. A failed install check, login or profile fetch ends in
 * NextPage, which picks the first real page by profile count.
 */
using System;
using System.Collections.Generic;
using BrimeRel.Models;
using ObviFen;
using Newtonsoft.Json;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;


namespace BrimeRel.ViewModels
{
    public class Splash2ViewModel
    {
        /// <summary>
        /// Tag passed with every log line from this class so its entries can be told apart from
        /// other pages' logs.
        /// </summary>
        const string LTAG = "SplashPage2";

        /// <summary>
        /// Queue of profiles created on this device that the server does not know. EndProfilList
        /// fills it, and RegisterUser and EndAddProfile drain it from the head, one server call at
        /// a time.
        /// </summary>
        private List<User> ServerUnknown = new List<User>();
        /// <summary>
        /// Profiles judged deleted on the server. They are collected during the index scan in
        /// EndProfilList and removed from ProfileList only afterwards, so removals cannot shift the
        /// indexes that scan is walking.
        /// </summary>
        private List<User> UsertoDelete = new List<User>();

        public Splash2ViewModel()
        {
        }

        /// <summary>
        /// Has the event-handler signature so it can be wired to a page's Appearing event, and it
        /// is the start of the whole chain.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            // Returning false from the callback makes Device.StartTimer fire only once.
            // GetAppParams therefore runs a single time, 250 ms after the page appears, and not
            // inside the appearing call itself.
            Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
            {
                GetAppParams();
                return false;
            });

        }

        /// <summary>
        /// First step. The install check is sent only when Xamarin.Essentials reports Internet
        /// access and a server connection object exists. Every other case goes straight to NextPage
        /// with no login or profile sync.
        /// </summary>
        void GetAppParams()
        {
            App.Log.Info(LTAG, "GetAppParams");
            if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                // App.com is created lazily and reused by all later steps. If GetInstance still
                // yields null, the else branch below skips the server entirely.
                if (App.com == null)
                {
                    App.com = BeldarioServerCom.GetInstance(false);
                }

                if (App.com != null)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "call EndCheckAppInstall with  default language :gb");
                    try
                    {
                        // The timer receives the short timeout, the handler EndCheckAppInstall,
                        // and an action that repeats the same AppInstallCheck call with the fixed
                        // language "gb". The handlers later compare the timer's request string
                        // against their own name.
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndCheckAppInstall, () =>
                        {
                            BeldarioServerCom.Callback(App.com.AppInstallCheck(App.appParam.GUID, App.appParam.Manufacturer, App.appParam.OS, App.appParam.Model, App.appParam.Height, App.appParam.Width, App.appParam.AppVersion, "gb"), EndCheckAppInstall);
                        });
                        App.servertimer.Start();
                        // The request itself; BeldarioServerCom.Callback routes its result to
                        // EndCheckAppInstall.
                        BeldarioServerCom.Callback(App.com.AppInstallCheck(App.appParam.GUID, App.appParam.Manufacturer, App.appParam.OS, App.appParam.Model, App.appParam.Height, App.appParam.Width, App.appParam.AppVersion, "gb"), EndCheckAppInstall);
                    }
                    catch (Exception)
                    {
                        // After an exception the timer is cleared, so a late response is dropped
                        // by the null check at the top of the handler.
                        App.servertimer.Stop();
                        App.servertimer = null;
                        NextPage();
                    }
                }
                else
                {
                    NextPage();
                }
            }
            else
            {
                NextPage();
            }
        }

        /// <summary>
        /// Destination of the chain. Both branches set MainPage inside BeginInvokeOnMainThread
        /// because this method is reached from server callbacks, and page changes belong on the UI
        /// thread.
        /// </summary>
        void NextPage()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "NextPage");
            // Exactly one profile opens RealHomePage directly. Zero profiles, or two and more,
            // open ProfileListPage; for example, a sync that leaves three profiles lets the user
            // pick from the list.
            if (App.currentAccount.ProfileList.Count == 1)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage = new NavigationPage(new Views.RealHomePage());
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage = new NavigationPage(new Views.ProfileListPage());
                });
            }

        }

        /// <summary>
        /// Handles the install-check response. On Ok it stores the upgrade flag, service URLs, log
        /// level and translations, and persists them in ParamInfo. It then continues either to
        /// Login or to a native-language request first.
        /// </summary>
        void EndCheckAppInstall(AppInstallCheckJsonResult appInstallCheckJsonResult)
        {
            string mylang;
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndCheckAppInstall");

            // A null timer means this request was already finished or abandoned, so the response
            // is dropped without any effect.
            if (App.servertimer == null)
            {
                return;
            }

            // The timer's request string must contain both the handler name and this instance's
            // ToString. A response belonging to another step or another instance is logged and
            // ignored, and the timer is left running.
            if ((!App.servertimer.GetRequest().Contains("EndCheckAppInstall")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, App.servertimer.GetRequest() + "  " + this.ToString());
                return;
            }

            if (App.servertimer != null)
            {
                App.servertimer.Stop();
            }

            // Cleared before any further call, because the later steps each create their own
            // App.servertimer.
            App.servertimer = null;

            if (appInstallCheckJsonResult.Ok)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "AppInstallCheck ok, url : " + BeldarioServerCom.UrlBase);
                // Only a true MustUpgrade changes the flag here; a false one leaves whatever
                // IsUpdateRequired value was already set.
                if (appInstallCheckJsonResult.MustUpgrade)
                {
                    App.appParam.IsUpdateRequired = AppParam.UpgradeState.YES;
                }
                try
                {
                    // These key lookups sit inside the try. An exception from any of them, or from
                    // the saves below, is caught, logged as a warning, and ends in NextPage.
                    App.appParam.SAVPhone = appInstallCheckJsonResult.Urls["sav_phone"];
                    App.appParam.UserGuideUrl = appInstallCheckJsonResult.Urls["user_manual"];
                    App.appParam.ShopUrl = appInstallCheckJsonResult.Urls["buy"];
                    App.appParam.LogLevel = appInstallCheckJsonResult.Debug;
                    // The server translations take effect for the app at once, before they are
                    // persisted.
                    ServerTraduction.Current = appInstallCheckJsonResult.Translations;
                    String DefaultTraduction = "";
                    // The default translations and URLs are kept as JSON text so they can be
                    // stored in ParamInfo string fields.
                    DefaultTraduction = JsonConvert.SerializeObject(appInstallCheckJsonResult.Translations);
                    String DefaultUserUrls = "";
                    DefaultUserUrls = JsonConvert.SerializeObject(appInstallCheckJsonResult.Urls);
                    App.appParam.IsAppChecked = true;
                    ParamInfo paramInfo = App.localdb.GetParamInfo();
                    if (paramInfo != null)
                    {
                        paramInfo.DefaultTraduction = DefaultTraduction;
                        paramInfo.DefaultUserUrls = DefaultUserUrls;
                        // For "gb" or "en", the default set already is the native language. It is
                        // therefore also saved as the current Traduction and UserUrls, and no
                        // language request is needed.
                        if ((App.appParam.Langue == "gb") || (App.appParam.Langue == "en"))
                        {
                            paramInfo.NativeLang = App.appParam.Langue; ;
                            paramInfo.Traduction = DefaultTraduction;
                            paramInfo.UserUrls = DefaultUserUrls;
                        }
                        // A return value below 1 from SaveModifParamInfo is treated as a failed
                        // save. It is only logged, and the chain carries on.
                        if (App.localdb.SaveModifParamInfo(paramInfo) < 1)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndCheckAppInstall: failed to update paraminfo into localdb");
                        }
                        if ((App.appParam.Langue == "gb") || (App.appParam.Langue == "en"))
                        {
                            // English language settings go straight to login.
                            Login();
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage with native language = " + App.appParam.Langue);
                            // Any language code containing "TW" (case-sensitive) is sent as "tw",
                            // so "zh-TW" becomes "tw". Other codes are sent unchanged; for
                            // example, "fr" stays "fr".
                            mylang = App.appParam.Langue;
                            if (mylang.Contains("TW"))
                            {
                                mylang = "tw";
                            }
                            try
                            {
                                // Same timer pattern, now pointing at EndSetDefaultLanguage, which
                                // calls Login once it has stored the native-language data.
                                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndSetDefaultLanguage, () =>
                                {
                                    BeldarioServerCom.Callback(App.com.LanguageSet(mylang), EndSetDefaultLanguage);
                                });
                                BeldarioServerCom.Callback(App.com.LanguageSet(mylang), EndSetDefaultLanguage);
                                App.servertimer.Start();
                            }
                            catch (Exception)
                            {
                                App.servertimer.Stop();
                                App.servertimer = null;
                                NextPage();
                            }
                        }
                    }
                    else
                    {
                        // Without a ParamInfo record nothing is persisted, and both the language
                        // request and the login are skipped.
                        NextPage();
                    }
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "Failed to get Urls : " + e.ToString());
                    NextPage();
                }
            }
            else
            {
                // A non-Ok check sets the upgrade flag to NO and skips the login and profile sync.
                App.appParam.IsUpdateRequired = AppParam.UpgradeState.NO;
                NextPage();
            }
        }


        /// <summary>
        /// Requests the account's profiles. When offline, or on an exception, it builds a failed
        /// result carrying the translated "servertimeout" text and passes it to EndProfilList
        /// itself.
        /// </summary>
        public void GettingProfilsList()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "GettingProfilsList");
            if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                try
                {
                    BeldarioServerCom.Callback(App.com.ProfilsList(), EndProfilList);
                    // The timer pairs EndProfilList with an action that repeats the ProfilsList
                    // call.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndProfilList, () =>
                    {
                        BeldarioServerCom.Callback(App.com.ProfilsList(), EndProfilList);
                    });
                    App.servertimer.Start();
                }
                catch (Exception)
                {
                    ProfilsListJsonResult res = new ProfilsListJsonResult();
                    res.Ok = false;
                    res.Msg = ServerTraduction.GetValue("servertimeout");
                    EndProfilList(res);
                }
            }
            else
            {
                ProfilsListJsonResult res = new ProfilsListJsonResult();
                res.Ok = false;
                res.Msg = ServerTraduction.GetValue("servertimeout");
                EndProfilList(res);
            }
        }

        /// <summary>
        /// Logs in with the account email and the stored password. The password is decrypted with
        /// App.secretkey at the moment each call is built, both in the first request and in the
        /// repeat action. Offline or failing calls reach EndLogin as a non-Ok result.
        /// </summary>
        public void Login()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Login");
            if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                try
                {
                    BeldarioServerCom.Callback(App.com.Login(App.currentAccount.Email, Crypto.DESDecrypt(App.currentAccount.Password, App.secretkey)), EndLogin);
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndLogin, () =>
                    {
                        BeldarioServerCom.Callback(App.com.Login(App.currentAccount.Email, Crypto.DESDecrypt(App.currentAccount.Password, App.secretkey)), EndLogin);
                    });
                    App.servertimer.Start();
                }
                catch (Exception)
                {
                    CustomerJsonResult res = new CustomerJsonResult();
                    res.Ok = false;
                    res.Msg = ServerTraduction.GetValue("servertimeout");
                    EndLogin(res);
                }
            }
            else
            {
                CustomerJsonResult res = new CustomerJsonResult();
                res.Ok = false;
                res.Msg = ServerTraduction.GetValue("servertimeout");
                EndLogin(res);
            }
        }

        /// <summary>
        /// After the shared timer guards, success sets App.isUserLogged, which later gates
        /// background server updates and profile creation, and continues with the profile list. A
        /// failed login goes to NextPage without syncing.
        /// </summary>
        void EndLogin(CustomerJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogin");
            if (App.servertimer == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogin : App.servertimer null");
                return;
            }

            if ((!App.servertimer.GetRequest().Contains("EndLogin")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogin : App.servertimer wrong request");
                return;
            }

            App.servertimer?.Stop();
            App.servertimer = null;
            if (result.Ok)
            {
                App.isUserLogged = true;
                GettingProfilsList();
            }
            else
            {
                NextPage();
            }
        }


        /// <summary>
        /// Reconciles the server profile list with App.currentAccount.ProfileList and the local
        /// database in two passes: server to local, then local to server. It ends either by
        /// creating unknown local profiles on the server or with NextPage.
        /// </summary>
        void EndProfilList(ProfilsListJsonResult profilListResult)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList");
            if (App.servertimer == null)
            {
                return;
            }

            if ((!App.servertimer.GetRequest().Contains("EndProfilList")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                return;
            }

            App.servertimer?.Stop();
            App.servertimer = null;

            if (profilListResult.Ok)
            {
                // A null or empty server list leaves all local profiles untouched and skips both
                // passes.
                if ((profilListResult.Profils == null) || (profilListResult.Profils.Count == 0))
                {
                    NextPage();
                }
                else
                {
                    //comparaison pour voir si vu sur le serveur mais pas en local
                    foreach (Profil p in profilListResult.Profils)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname);
                        // A profile without an ID stops the whole sync. Changes already applied to
                        // earlier profiles in this loop stay in place.
                        if (!p.Id.HasValue)
                        {
                            //error on server
                            NextPage();
                            return;
                        }

                        // tmp is the server profile in local form. Fields the server leaves out
                        // keep these defaults, and ServerID true marks the profile as known to the
                        // server.
                        User tmp = new User()
                        {

                            LastName = p.Lastname,
                            FirstName = p.Firstname,
                            AcceptationCLUF = true,
                            ID = p.Id.Value,
                            Height = "",
                            Weight = "",
                            Sexe = 0,
                            Pathology = 0,
                            AccountID = App.currentAccount.ID,
                            ModificationDate = 0,
                            ServerID = true,
                            ApkDeleted = false
                        };

                        // Size maps to Height, and numbers are kept as text; for example, a size
                        // of 180 becomes "180".
                        if (p.Size.HasValue)
                        {
                            tmp.Height = p.Size.ToString();
                        }
                        if (p.Weight.HasValue)
                        {
                            tmp.Weight = p.Weight.ToString();
                        }
                        if (p.Sex.HasValue)
                        {
                            tmp.Sexe = p.Sex.Value;
                        }
                        if (p.Pathology != null)
                        {
                            if (p.Pathology.Id.HasValue)
                            {
                                tmp.Pathology = p.Pathology.Id.Value;
                            }
                        }
                        if (p.DateUpd != null)
                        {

                            // Timestamps are stored as ticks since App.DateRef. A server edit one
                            // second after DateRef gives 10,000,000, because a tick is 100 ns.
                            // Local ModificationDate values are compared on this same scale.
                            tmp.ModificationDate = p.DateUpd.Ticks - App.DateRef.Ticks;
                        }

                        //Check if server user id exist in local database
                        bool findit = false;
                        // Linear search by ID. A match decides between leaving the entry as it is,
                        // taking the server copy, or pushing the local copy to the server.
                        for (int x = 0; x < App.currentAccount.ProfileList.Count; x++)
                        {
                            if (App.currentAccount.ProfileList[x].ID == tmp.ID)
                            {
                                findit = true;
                                if (User.HaveSameInfo(tmp, App.currentAccount.ProfileList[x]))
                                {
                                    //no modif don't change localprofillist
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "no modif");
                                }
                                else if (tmp.ModificationDate > App.currentAccount.ProfileList[x].ModificationDate)
                                {
                                    // The server copy wins when its timestamp is strictly newer;
                                    // for example, server 500 against local 300. It replaces the
                                    // list entry and is saved locally.
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "modif on server  are more recent => take it (2)");

                                    App.currentAccount.ProfileList[x] = tmp;
                                    // An entry at index 0 is mirrored into App.currentSelectedUser
                                    // field by field. Existing references to that object therefore
                                    // see the new values.
                                    if (x == 0)
                                    {
                                        App.currentSelectedUser.ID = tmp.ID;
                                        App.currentSelectedUser.FirstName = tmp.FirstName;
                                        App.currentSelectedUser.LastName = tmp.LastName;
                                        App.currentSelectedUser.Height = tmp.Height;
                                        App.currentSelectedUser.Weight = tmp.Weight;
                                        App.currentSelectedUser.Sexe = tmp.Sexe;
                                        App.currentSelectedUser.Pathology = tmp.Pathology;
                                        App.currentSelectedUser.AccountID = tmp.AccountID;
                                        App.currentSelectedUser.ServerID = tmp.ServerID;
                                        App.currentSelectedUser.ModificationDate = tmp.ModificationDate;
                                    }
                                    App.localdb.SaveModifUser(tmp);
                                }
                                else
                                {
                                    //update server
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "modif on local are recent => update server");
                                    // When the data differs and the server timestamp is equal or
                                    // older (for example, server 300 against local 500), the local
                                    // copy is sent to the server. This happens only when
                                    // App.isInternetOk and App.isUserLogged are both true.
                                    if (App.isInternetOk && App.isUserLogged)
                                    {
                                        //async to update server
                                        int? size;
                                        int? weight;

                                        // An empty Height or Weight is sent as null. Any other
                                        // value must parse as a whole number, for example "72" to
                                        // 72.
                                        size = null;
                                        weight = null;
                                        if (App.currentAccount.ProfileList[x].Height != "")
                                        {
                                            size = int.Parse(App.currentAccount.ProfileList[x].Height);
                                        }
                                        if (App.currentAccount.ProfileList[x].Weight != "")
                                        {
                                            weight = int.Parse(App.currentAccount.ProfileList[x].Weight);
                                        }
                                        string fname, lname;
                                        int _sex, patho, iD;
                                        // Values are copied into locals before Task.Run, so the
                                        // background call uses them as they are now even if the
                                        // list entry changes later.
                                        fname = App.currentAccount.ProfileList[x].FirstName;
                                        lname = App.currentAccount.ProfileList[x].LastName;
                                        _sex = App.currentAccount.ProfileList[x].Sexe;
                                        patho = App.currentAccount.ProfileList[x].Pathology;
                                        iD = App.currentAccount.ProfileList[x].ID;
                                        // This task is not awaited: the sync continues at once,
                                        // and the outcome is only logged.
                                        System.Threading.Tasks.Task.Run(async () =>
                                        {
                                            try
                                            {
                                                ProfilJsonResult res = await App.com.ProfilEdition(fname, lname, iD,
                                                    null, _sex, size, weight, patho);
                                                if (!res.Ok)
                                                {
                                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Server update failed for UserID:" + iD.ToString());
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Server update failed for UserID:" + iD.ToString());
                                            }
                                        });
                                    }
                                }
                                // Setting x to Count ends the loop after the first ID match.
                                x = App.currentAccount.ProfileList.Count;
                            }
                        }

                        if (!findit)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "not found on local");
                            //si user a été deleted on apk il faut le delete sur le serveur
                            User todel = App.localdb.GetUserApkDeleted(tmp.ID);
                            if (todel != null)
                            {
                                //compare modif timestamp if exist user deleted on ===> undelete or deleted on server
                                //delete on apk mais modifié avant deletion on apk depuis serveur
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "was deleted on local");
                                // Timestamps decide the outcome. A server edit newer than the
                                // local deletion (for example, deletion 300 against server 500)
                                // restores the profile locally; otherwise the deletion is sent to
                                // the server in the background.
                                if (todel.ModificationDate < tmp.ModificationDate)
                                {
                                    tmp.ApkDeleted = false;
                                    App.currentAccount.ProfileList.Add(tmp);

                                    if (App.localdb.SaveModifUser(tmp) < 1)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "failed to save/update into local base");
                                    }
                                }
                                else
                                {
                                    if (App.isInternetOk && App.isUserLogged)
                                    {
                                        // Fire-and-forget: both the result and any exception are
                                        // discarded.
                                        System.Threading.Tasks.Task.Run(async () =>
                                        {
                                            try
                                            {
                                                _ = await App.com.ProfilDeletion(tmp.ID);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // No local trace of this ID exists, so the profile is new on the
                                // server. It is saved locally and appended to the list.
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList :" + p.Firstname + "was created on server");
                                //create
                                if (App.localdb.SaveModifUser(tmp) < 1)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Failed et save new user on server into local database");
                                }
                                App.currentAccount.ProfileList.Add(tmp);

                            }
                        }
                    }
                    //comparaison pour voir si localement mais plus sur le serveur
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList : compare with locale db");
                    // Second pass. Profiles added or replaced in the first pass carry server IDs,
                    // so they match here and are skipped.
                    for (int i = 0; i < App.currentAccount.ProfileList.Count; i++)
                    {
                        bool findit = false;
                        for (int j = 0; j < profilListResult.Profils.Count; j++)
                        {
                            if (profilListResult.Profils[j].Id.Value == App.currentAccount.ProfileList[i].ID)
                            {
                                findit = true;
                                // Setting j to Count ends the inner search after the first match.
                                j = profilListResult.Profils.Count;
                            }
                        }
                        if (!findit)
                        {
                            //local profil not found on server : unknown : to create ou to delete
                            //ca peut venir d'un login effectué depuis un autre smartphone ou par l'IHA
                            // ou server supprimé par IHA ou creation apk non transmise au serveur
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList : unknown : " + App.currentAccount.ProfileList[i].FirstName);
                            // ServerID false means the profile was created here and never reached
                            // the server, so it is queued for creation. True means the server no
                            // longer has it, so it is deleted from the database and queued for
                            // removal from the list.
                            if (!App.currentAccount.ProfileList[i].ServerID)
                            {
                                //a créer SVP
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList : created by apk");
                                ServerUnknown.Add(App.currentAccount.ProfileList[i]);

                            }
                            else
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList : deleted by server");
                                App.localdb.DeleteUserWithID(App.currentAccount.ProfileList[i]);
                                UsertoDelete.Add(App.currentAccount.ProfileList[i]);
                            }
                        }
                    }
                    //Delete user in local profillist
                    while (UsertoDelete.Count > 0)
                    {
                        // Removal by ID happens after the scan, always taking the head of
                        // UsertoDelete until the queue is empty. A missing index (-1) is only
                        // logged.
                        int index = App.currentAccount.ProfileList.FindIndex(x => { return (x.ID == UsertoDelete[0].ID); });
                        if (index >= 0)
                        {
                            App.currentAccount.ProfileList.RemoveAt(index);
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList : failed to suppress from ProfileList (not found)" + UsertoDelete[0].FirstName);
                        }
                        if (App.localdb.DeleteUserWithID(UsertoDelete[0]) < 1)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList : failed to delete from locale db " + UsertoDelete[0].FirstName);
                        }
                        UsertoDelete.RemoveAt(0);
                    }

                    // A non-empty creation queue starts the RegisterUser and EndAddProfile loop,
                    // which ends in NextPage; an empty queue goes to NextPage now.
                    if (ServerUnknown.Count > 0)
                    {
                        //register
                        RegisterUser();

                    }
                    else
                    {
                        //continue
                        NextPage();
                    }
                }

            }
            else
            {
                NextPage();
            }
        }

        /// <summary>
        /// Handles one creation result for ServerUnknown[0]. After the timer guards, the head is
        /// removed whatever the outcome, so one failed creation does not hold back the remaining
        /// entries.
        /// </summary>
        void EndAddProfile(ProfilJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndAddProfile: ServerUnknown.Count " + ServerUnknown.Count.ToString());
            if (App.servertimer == null)
            {
                return;
            }

            if ((!App.servertimer.GetRequest().Contains("EndAddProfile")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                return;
            }

            App.servertimer.Stop();
            App.servertimer = null;

            if (result.Ok)
            {
                if (result.Profil != null)
                {
                    if (result.Profil.Id.HasValue)
                    {
                        // The local record is deleted under its device ID and saved again with the
                        // server ID and ServerID true, so later syncs match it by ID. The save
                        // runs only if the delete reported at least one affected row.
                        if (App.localdb.DeleteUserWithID(ServerUnknown[0])>0)
                        {
                             
                            ServerUnknown[0].ID = result.Profil.Id.Value;
                            ServerUnknown[0].ServerID = true;
                            if (App.localdb.SaveModifUser(ServerUnknown[0])<1)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndAddProfile : failed to replace user with good id");
                            }
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndAddProfile : failed to delete user");
                        }
                    }
                } 
            }
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndAddProfile : continue");
            // The next queued profile is registered, or NextPage follows once the queue is empty.
            ServerUnknown.RemoveAt(0);
            if (ServerUnknown.Count > 0)
            {
                RegisterUser();
            }
            else
            {
                NextPage();
            }
        }

        /// <summary>
        /// Sends one creation request for the head of ServerUnknown. An empty queue goes straight
        /// to NextPage.
        /// </summary>
        void RegisterUser()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RegisterUser");

            if (ServerUnknown.Count == 0)
            {
                NextPage();
                return;
            }
            // Creation is attempted only when App.isInternetOk and App.isUserLogged are both true.
            if (App.isInternetOk && App.isUserLogged)
            {
                int? height, weight;
                string fname, lname;
                int? _sex, _patho;

                // Here an empty Height or Weight is sent as 0, unlike the null used in the update
                // path. For example, Height "" and Weight "70" send 0 and 70.
                height = 0;
                weight = 0;
                if (ServerUnknown[0].Height != "")
                {
                    height = int.Parse(ServerUnknown[0].Height);
                }
                if (ServerUnknown[0].Weight != "")
                {
                    weight = int.Parse(ServerUnknown[0].Weight);
                }
                fname = ServerUnknown[0].FirstName;
                lname = ServerUnknown[0].LastName;
                _sex = ServerUnknown[0].Sexe;
                _patho = ServerUnknown[0].Pathology;

                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RegisterUser : try to create on server");

                    // A null ID asks the server for a new profile. The repeat action reuses the
                    // values captured above.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndAddProfile, () =>
                    {
                        BeldarioServerCom.Callback(App.com.ProfilEdition(fname, lname,null,
                            null,
                            _sex,
                            height,
                            weight,
                            _patho),
                            EndAddProfile);
                    });
                    BeldarioServerCom.Callback(App.com.ProfilEdition(fname, lname, null,
                    null,
                    _sex,
                    height,
                    weight,
                    _patho),
                    EndAddProfile);
                    App.servertimer.Start();
                }
                catch (Exception)
                {
                    // After an exception the request is built once more, this time reading fields
                    // from ServerUnknown[0] directly. A second exception only clears the timer.
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RegisterUser : try to create on server => on catch");
                    App.servertimer.Stop();
                    App.servertimer = null;
                    try
                    {
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndAddProfile, () =>
                        {
                            BeldarioServerCom.Callback(App.com.ProfilEdition(ServerUnknown[0].FirstName, ServerUnknown[0].LastName,
                            null,
                            null,
                            ServerUnknown[0].Sexe,
                            height,
                            weight,
                            ServerUnknown[0].Pathology),
                            EndAddProfile);
                        });
                        BeldarioServerCom.Callback(App.com.ProfilEdition(ServerUnknown[0].FirstName, ServerUnknown[0].LastName,
                        null,
                        null,
                        ServerUnknown[0].Sexe,
                        height,
                        weight,
                        ServerUnknown[0].Pathology),
                        EndAddProfile);
                        App.servertimer.Start();
                    }
                    catch (Exception)
                    {

                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RegisterUser : try to create on server => on catch (2)");
                        App.servertimer.Stop();
                        App.servertimer = null;
                    }

                }
            }
        }

        /// <summary>
        /// Stores the native-language translations and URLs returned by LanguageSet. Once the timer
        /// guards pass, Login runs in every case, even when nothing was stored.
        /// </summary>
        public void EndSetDefaultLanguage(LanguageJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage");
            if (App.servertimer == null)
            {
                return;
            }

            if ((!App.servertimer.GetRequest().Contains("EndSetDefaultLanguage")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, App.servertimer.GetRequest() + "  " + this.ToString());
                return;
            }

            App.servertimer?.Stop();
            App.servertimer = null;

            // Data is stored only when both translations and URLs are present. Otherwise the
            // server message is logged and ParamInfo keeps its earlier values.
            if ((result.Translations != null) && (result.Urls != null))
            {
                string trad = "";
                string urls = "";

                if (result.Urls != null)
                {
                    urls = JsonConvert.SerializeObject(result.Urls);
                }
                if (result.Translations != null)
                {
                    trad = JsonConvert.SerializeObject(result.Translations);
                }
                //maj param info
                ParamInfo paramInfo = App.localdb.GetParamInfo();
                // Without a ParamInfo record, neither the save nor the switch of
                // ServerTraduction.Current to the native translations happens.
                if (paramInfo != null)
                {
                    // The native set becomes the current Traduction and UserUrls, stored next to
                    // the default set that EndCheckAppInstall saved.
                    paramInfo.NativeLang = App.appParam.Langue;
                    paramInfo.Traduction = trad;
                    paramInfo.UserUrls = urls;
                    paramInfo.NativeLang = App.appParam.Langue;
                    if (App.localdb.SaveModifParamInfo(paramInfo) < 1)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage: failed to update Paraminfo");
                    }

                    //traduction a utilisée par defaut !!
                    ServerTraduction.Current = result.Translations;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage: native = " + App.appParam.Langue);
                }
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndSetDefaultLanguage: resultko : " + result.Msg);

            }
            // The chain continues with login, whether or not the language data arrived.
            Login();
        }
    }
}
