/*
 * Drives a profile picker page: it lists the account's profiles, highlights the selected one, and
 * lets the user add, edit, launch or delete a profile, or leave through back or logout. Selection
 * is kept in the shared App.currentSelectedUser, and launching copies it into App.currentUser.
 * Every handler is gated by the isbusy_m flag. The constructor sets that flag and OnAppearing
 * clears it, so input is ignored until the page has appeared and its popup views have been found.
 * Deletion and logout send a server request and arm App.servertimer. Their End callbacks act only
 * while that timer is still set.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using BrimeRel.DependencyServices;
using BrimeRel.Views;
using BrimeRel.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using static BrimeRel.Views.CustomViewExtensions;

namespace BrimeRel.ViewModels
{
    public class ProfileListViewModel : PopUpViewModel
    {
        // Local vars
        private readonly Int64 LONGPRESSED_TICK = new TimeSpan(0, 0, 3).Ticks;
        /// <summary>
        /// SEPARATE_TICK is 500 ms, which is 5,000,000 ticks of 100 ns. LONGPRESSED_TICK just above
        /// is 3 s, or 30,000,000 ticks.
        /// </summary>
        private readonly Int64 SEPARATE_TICK = new TimeSpan(0, 0, 0, 0, 500).Ticks;
        /// <summary>
        /// Re-entry guard shared by all commands. Each handler returns at once while it is true. It
        /// is cleared by dialog cancel actions, by failure paths, at the end of the touch handlers
        /// and in OnAppearing.
        /// </summary>
        bool isbusy_m;
        /// <summary>
        /// Timestamps of the latest Android press event and of the previous one. They are compared
        /// in OnTouch to tell a fresh tap from repeated events of a held finger.
        /// </summary>
        DateTime lastpressed_m = DateTime.Now;
        DateTime firstpressed_m = DateTime.Now;
        /// <summary>
        /// Ticks summed over consecutive Android press events that arrive less than SEPARATE_TICK
        /// apart. When it exceeds LONGPRESSED_TICK while the selected profile is held, the delete
        /// dialog opens.
        /// </summary>
        Int64 pressedDelay_m;
        /// <summary>
        /// Index of the highlighted profile in both ProfileList and ItemsSource. -1 means none.
        /// ChangeSelection relies on the two lists having the same order.
        /// </summary>
        private int selectedindex = -1;
        bool ispressed_m;
        public ICommand OnModifyCommand { protected set; get; }
        public ICommand OnNewCommand { protected set; get; }
        public ICommand OnProfileLaunchCommand { protected set; get; }
        public ICommand OnListViewItemSelected { protected set; get; }
        public ICommand OnItemTouched { set; get; }
        public ICommand OnItemLongTouched { set; get; }
        /// <summary>
        /// Field initializers run before the constructor body, so the list is filled from
        /// App.currentAccount.ProfileList when the view model is built. It is a separate collection
        /// holding the same User objects. Border changes show in both lists, but removals must be
        /// made in each.
        /// </summary>
        private ObservableCollection<User> itemsSource_m = new ObservableCollection<User>(App.currentAccount.ProfileList);
        public ObservableCollection<User> ItemsSource
        {
            get => itemsSource_m;
            set
            {
                itemsSource_m = value;
                OnPropertyChanged(nameof(ItemsSource));
            }
        }

        // Constructor
        public ProfileListViewModel()
        {
            LTAG = "ProfileListPage";
            pageaccess_m = ServerTraduction.GetValue("profilelistscreen");
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ProfileListPage");
            // Starts busy, so taps are ignored until OnAppearing. UpdateBorderColor then marks the
            // selected profile before the page binds to ItemsSource.
            isbusy_m = true;
            // Update color list
            UpdateBorderColor();
            PopUpEntryIsPassword = true;
            OnNewCommand = new Command(() => { OnNewProfile(); });
            OnModifyCommand = new Command(() => { OnModify(); });
            OnProfileLaunchCommand = new Command(() => { OnLaunchProfile(); });
            // Touch and long touch pass the tapped item as an object. Their handlers drop anything
            // that is not a User.
            OnListViewItemSelected = new Command<object>(OnProfileSelected);
            OnItemTouched = new Command<object>(OnTouch);
            OnItemLongTouched = new Command<object>(OnLongTouch);
            // Save Last User login in Phone
            Preferences.Set("lastUserEmail", App.currentAccount.Email);
            // An empty or single-space LogName means no user is logged into a profile. In that
            // case the nav button shows nothing when App.isVelbeNix is set, and the logout image
            // otherwise. Any other name gets the back image.
            if (LogName.Length == 0 || LogName == " ")
            {
                if (App.isVelbeNix)
                {
                    NavBackImgSrc = null;
                }
                else
                {
                    NavBackImgSrc = LogOutImgSrc;
                }
            }
            else
            {
                NavBackImgSrc = BackImgSrc;
            }
        }


        /// <summary>
        /// Sets isbusy_m and navigates to the creation page. Nothing here clears the flag, so it
        /// stays set until OnAppearing runs again.
        /// </summary>
        private void OnNewProfile()
        {
            if (isbusy_m)
            {
                return;
            }
            isbusy_m = true;
            CustomViewExtensions.Navigate(GetCurrentPage(), new RealProfileEditionPage(ProfileViewModel.ProfileType.Creation));
        }
        /// <summary>
        /// Edits the selected profile. When the secureaccess preference is on and the selected
        /// profile differs from the active user, the password popup must be confirmed first.
        /// </summary>
        private void OnModify()
        {
            if (isbusy_m)
            {
                return;
            }
            isbusy_m = true;
            // If another user's profile is selected in secure mode, ask for the password before modifying
            if (Preferences.Get("secureaccess", false) && App.currentUser.ID != App.currentSelectedUser.ID)
            {
                if (mPopupEntryView != null)
                {
                    PopUpEntryIsPassword = true;
                    // Confirming calls OnPwdConfirmed. Cancel clears isbusy_m, hides the popup and
                    // restores PageAccessibility.
                    DisplayEntryDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("password"), "", () => OnPwdConfirmed(), () => { isbusy_m = false; mPopupEntryView.HideDialog(); PageAccessibility = true; });
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "OnSave: mPopupENtryDialogView is null");
                }
                return;
            }
            // Reached when secure access is off or the user edits their own profile.
            CustomViewExtensions.Navigate(mPage, new RealProfileEditionPage(ProfileViewModel.ProfileType.Modification));
        }

        /// <summary>
        /// Sets BorderColor to 1 on the profile whose ID matches App.currentSelectedUser and to 0
        /// on all others, and records its index. With no selected user, the first profile is
        /// marked. That case expects ProfileList to hold at least one entry.
        /// </summary>
        private void UpdateBorderColor()
        {
            if (App.currentSelectedUser != null)
            {
                for (int i = 0; i < App.currentAccount.ProfileList.Count; i++)
                {
                    if (App.currentAccount.ProfileList[i].ID == App.currentSelectedUser.ID)
                    {
                        App.currentAccount.ProfileList[i].BorderColor = 1;
                        selectedindex = i;
                    }
                    else
                    {
                        App.currentAccount.ProfileList[i].BorderColor = 0;
                    }
                }
            }
            else
            {
                App.currentAccount.ProfileList[0].BorderColor = 1;
                selectedindex = 0;
            }
        }

        /// <summary>
        /// Compares the text typed in the popup with the stored lastUserPwd preference after
        /// Crypto.DESDecrypt with App.secretkey. On a match it opens the modification page. On a
        /// mismatch it clears isbusy_m and shows an authentication error.
        /// </summary>
        private void OnPwdConfirmed()
        {
            string savedPwd = Crypto.DESDecrypt(Preferences.Get("lastUserPwd", ""), App.secretkey);
            if (PopUpEntryInput == savedPwd)
            {
                CustomViewExtensions.Navigate(mPage, new RealProfileEditionPage(ProfileViewModel.ProfileType.Modification));
            }
            else
            {
                isbusy_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorauthent"), ServerTraduction.GetValue("ok"));
            }
        }

        /// <summary>
        /// Makes the selected profile the active one and opens the home page. The fields are copied
        /// into the existing App.currentUser object rather than swapping the reference, so every
        /// holder of that object sees the new values.
        /// </summary>
        private void OnLaunchProfile()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnLaunchProfile");
            if (isbusy_m)
            {
                return;
            }
            isbusy_m = true;
            IsWaiting = true;
            // user is the main sequence information so we transfert current Selected user -> user
            App.currentUser.FirstName = App.currentSelectedUser.FirstName;
            App.currentUser.LastName = App.currentSelectedUser.LastName;
            App.currentUser.ID = App.currentSelectedUser.ID;
            App.currentUser.Height = App.currentSelectedUser.Height;
            App.currentUser.Weight = App.currentSelectedUser.Weight;
            App.currentUser.Sexe = App.currentSelectedUser.Sexe;
            App.currentUser.Pathology = App.currentSelectedUser.Pathology;
            App.currentUser.AccountID = App.currentSelectedUser.AccountID;
            App.currentUser.ServerID = App.currentSelectedUser.ServerID;
            // Reset last activity as we jump into a sequence
            if (App.lastHistoric != null)  // no transfert : it is set to null in LocalDB : SetCurrentUserInLocal
            {
                // Clears the last activity record before entering the home page.
                App.lastHistoric = null;
            }

            CustomViewExtensions.Navigate(mPage, new RealHomePage());
        }
        /// <summary>
        /// Single-tap handler. A tap on another profile selects it. On Android, holding the already
        /// selected profile long enough opens the delete confirmation, detected from the spacing of
        /// repeated press events.
        /// </summary>
        public void OnTouch(object obj)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnTouch : " + isbusy_m.ToString());
            if (obj == null)
            {
                return;
            }
            var user = obj as User;
            if (user == null)
            {
                return;
            }
            if (isbusy_m)
            {
                return;
            }
            isbusy_m = true;
            // On Android, a held finger keeps firing this handler. The gap between events decides
            // whether this is a new press or part of one long press.
            if (Device.RuntimePlatform == Device.Android)
            {
                firstpressed_m = DateTime.Now;
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "firstpressed_m : " + firstpressed_m.ToString("%hh:mm:ss.fff") + "lastpressed_m : " + lastpressed_m.ToString("%hh:mm:ss.fff") + "  " + user.FirstName);
                // New pressed
                if (firstpressed_m.Ticks - lastpressed_m.Ticks > SEPARATE_TICK)
                {
                    // More than 500 ms since the last event means a new press, so the accumulated
                    // delay restarts at zero.
                    lastpressed_m = DateTime.Now;
                    pressedDelay_m = 0;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "first press");
                }
                else // less than half a second : long press bcse in Android, when you keep your finger on button, it continues to send pressed event
                {
                    // Events under 500 ms apart add their gap. For example, events every 200 ms
                    // add 2,000,000 ticks each. After 15 of them the sum is 30,000,000, which is
                    // not yet greater than LONGPRESSED_TICK. The 16th gives 32,000,000 and opens
                    // the dialog.
                    pressedDelay_m += firstpressed_m.Ticks - lastpressed_m.Ticks;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "long press :" + pressedDelay_m.ToString());

                    lastpressed_m = DateTime.Now;
                }
            }
            else // simulate iOS long pressed, this is yet implented below
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "iOS pressed");
                // 500 ticks is far below LONGPRESSED_TICK, so on other platforms this handler
                // never opens the delete dialog. There, deletion goes through OnLongTouch.
                pressedDelay_m = 500;
            }
            // If the object different from Selected user, update selection
            if (user.ID != App.currentSelectedUser.ID)
            {
                // Touching a different profile resets the long-press count and moves the
                // selection.
                pressedDelay_m = 0;
                ChangeSelection(user);
            }
            else // simplest way (in opposition to event) to detect long press
            {
                // The delete confirmation runs DeleteProfile. Its cancel action clears isbusy_m
                // and restores the back image.
                if (pressedDelay_m > LONGPRESSED_TICK)
                {
                    isbusy_m = true;
                    DisplayDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("deleteprofile"), ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("cancel"), () => DeleteProfile(), () => { isbusy_m = false; NavBackImgSrc=BackImgSrc; });
                }
            }
            isbusy_m = false;
        }
        /// <summary>
        /// Long-touch handler. On a different profile it moves the selection. On the selected
        /// profile it opens the delete confirmation straight away, with no timing check.
        /// </summary>
        private void OnLongTouch(object obj)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnLongTouch : " + isbusy_m.ToString());
            if (obj == null)
            {
                return;
            }
            var user = obj as User;
            if (user == null)
            {
                return;
            }
            if (isbusy_m)
            {
                return;
            }
            isbusy_m = true;
            // If the object different from Selected user, update selection
            if (user.ID != App.currentSelectedUser.ID)
            {
                pressedDelay_m = 0;
                ChangeSelection(user);
            }
            else
            {
                isbusy_m = true;
                DisplayDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("deleteprofile"), ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("cancel"), () => DeleteProfile(), () => { isbusy_m = false; NavBackImgSrc = BackImgSrc; });
            }
            isbusy_m = false;
        }

        /// <summary>
        /// Moves the highlight to the given user and copies that user's fields into
        /// App.currentSelectedUser. It does nothing when the ID is not in ProfileList or is already
        /// at the recorded index. selectedindex is updated before that check either way.
        /// </summary>
        void ChangeSelection(User selected)
        {
            int previousId = selectedindex;
            selectedindex = App.currentAccount.ProfileList.FindIndex(x => x.ID == selected.ID);
            if (selectedindex >= 0 && selectedindex != previousId)
            {
                if (previousId >= 0 && previousId < App.currentAccount.ProfileList.Count)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " before changing color1, lastselected :" + previousId.ToString());
                    // The previous item is reset only if its index is still inside ProfileList's
                    // bounds. After a deletion, the old index can equal the new count.
                    // OnPropertyChanged on each item makes the list redraw its border.
                    ItemsSource[previousId].BorderColor = 0;
                    ItemsSource[previousId].OnPropertyChanged();
                }
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " before changing color2, selectedindex:" + selectedindex.ToString());
                ItemsSource[selectedindex].BorderColor = 1;
                ItemsSource[selectedindex].OnPropertyChanged();
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " after changing color2");

                // Fields are copied into the shared App.currentSelectedUser object instead of
                // replacing it. BorderColor and the other properties not listed keep their values.
                App.currentSelectedUser.ID = selected.ID;
                App.currentSelectedUser.FirstName = selected.FirstName;
                App.currentSelectedUser.LastName = selected.LastName;
                App.currentSelectedUser.Height = selected.Height;
                App.currentSelectedUser.Weight = selected.Weight;
                App.currentSelectedUser.Sexe = selected.Sexe;
                App.currentSelectedUser.Pathology = selected.Pathology;
                App.currentSelectedUser.AccountID = selected.AccountID;
                App.currentSelectedUser.ServerID = selected.ServerID;
            }
        }

        /// <summary>
        /// Only logs. Selection is handled by the touch commands.
        /// </summary>
        private void OnProfileSelected(object profile)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnProfileSelected!!");
        }

        /// <summary>
        /// Returns a new User with the nine identity and body fields copied. Any other User
        /// properties are left at their defaults. Used to reset the selection to the active user
        /// without sharing the object.
        /// </summary>
        internal static User CopyUser(User source)
        {
            return new User
            {
                ID = source.ID,
                FirstName = source.FirstName,
                LastName = source.LastName,
                Height = source.Height,
                Weight = source.Weight,
                Sexe = source.Sexe,
                Pathology = source.Pathology,
                AccountID = source.AccountID,
                ServerID = source.ServerID
            };
        }

        /// <summary>
        /// Deletes the selected profile. When logged in and CheckNetwork runs its first action, the
        /// server is asked and EndProfileDeletion handles the reply. All other paths arm a long
        /// timer and call EndProfileDeletion directly with a failed servertimeout result. That
        /// result either shows an error or, with the local database available, deletes locally.
        /// </summary>
        private void DeleteProfile()
        {
            // Send Proifle deletion to Server
            if (App.isUserLogged)
            {
                // CheckNetwork gets two actions. The first sends the request and the second
                // handles the other outcome.
                CheckNetwork(() =>
                {
                    try
                    {
                        // Disable button.
                        IsWaiting = true;

                        var request = App.com.ProfilDeletion(App.currentSelectedUser.ID);

                        ObviFen.BeldarioServerCom.Callback(request, EndProfileDeletion);
                        // The short-timeout timer is built with EndProfileDeletion and an action
                        // that resends the deletion for the same selected ID. App.servertimer must
                        // be set before a reply arrives, because EndProfileDeletion ignores
                        // replies while it is null.
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndProfileDeletion, () =>
                        {
                            var retryRequest = App.com.ProfilDeletion(App.currentSelectedUser.ID);
                            ObviFen.BeldarioServerCom.Callback(retryRequest, EndProfileDeletion);
                        });
                        App.servertimer.Start();
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Eror in Request ProfilDeletion:" + ex.ToString());
                        // When building or sending the request throws, the timer is dropped and
                        // the busy flags are cleared.
                        App.servertimer?.Stop();
                        App.servertimer = null;
                        IsWaiting = false;
                        isbusy_m = false;
                        // Fallback operations
                        if (!App.localdbOk)
                        {
                            // The timer is armed before the direct call so the guards in
                            // EndProfileDeletion let this synthetic failure through.
                            App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndProfileDeletion);
                            App.servertimer.Start();
                            EndProfileDeletion(new ObviFen.BaseJsonResult() { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
                        }
                    }
                },
                () =>
                {
                    // Fallback operations
                    if (!App.localdbOk)
                    {
                        // Without the local database, the user can retry or cancel. Cancel clears
                        // IsWaiting and isbusy_m.
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"), () =>
                        {
                            // Returning false makes Device.StartTimer fire once, so the retry
                            // reruns DeleteProfile a single time after 500 ms.
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { DeleteProfile(); return false; });
                        }, () => { IsWaiting = false; isbusy_m = false; });
                    }
                    else
                    {
                        // With the local database available, a forced failure lets
                        // EndProfileDeletion go on with local deletion.
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndProfileDeletion);
                        App.servertimer.Start();
                        EndProfileDeletion(new ObviFen.BaseJsonResult() { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
                    }

                });
            }
            else
            {
                // Not logged in, so the server is skipped and the same forced failure path is
                // used.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndProfileDeletion);
                App.servertimer.Start();
                EndProfileDeletion(new ObviFen.BaseJsonResult() { Ok = false, Msg = ServerTraduction.GetValue("servertimeout") });
            }
        }

        /// <summary>
        /// Handles the deletion result from the server callback, the timer or the direct fallback
        /// calls. On success, or on failure with the local database (unless it is the first
        /// profile), it removes the selected profile from storage and both lists, moves the
        /// selection and resets the nav button.
        /// </summary>
        private void EndProfileDeletion(ObviFen.BaseJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfileDeletion");

            bool Deletion = false;
            IsWaiting = false;
            // A null timer means the request was already handled or cancelled, so late callbacks
            // stop here.
            if (App.servertimer == null)
            {
                return;
            }
            // Proceeds only when the timer's request string contains both EndProfileDeletion and
            // this object's ToString(). Any other result is ignored.
            if (
                !((App.servertimer.GetRequest().Contains("EndProfileDeletion")) && (App.servertimer.GetRequest().Contains(ToString()))))
            { return; }
            App.servertimer?.Stop();
            App.servertimer = null;

            // Server success deletes outright. A failure needs the checks below.
            if (result.Ok)
            {
                Deletion = true;
            }
            else
            {
                // Without the local database, a failure only shows the server message. After it is
                // dismissed, the nav button is reset as in the success path.
                if (!App.localdbOk)
                {
                    isbusy_m = false;
                    // Show dialog
                    DisplayDialog(ServerTraduction.GetValue("servererror"), result.Msg, ServerTraduction.GetValue("ok"), null, () =>
                    {
                        if (!App.isVelbeNix)
                        {
                            if (App.currentUser.ID != 0)
                            {
                                NavBackImgSrc = BackImgSrc;
                            }
                            else
                            {
                                NavBackImgSrc = LogOutImgSrc;
                            }
                        }
                        else
                        {
                            if (GetLastPageName() != null && GetLastPageName() != "")
                            {
                                NavBackImgSrc = BackImgSrc;
                            }
                        }
                    });

                }
                else // if we're in localdb mode, in error case, we delete then user affect on __nullserv__ (means no server Access) when sync will be possible, evth will be nulserv replaced by auto+
                {
                    // Profile 0 can not be deleted
                    if (App.currentSelectedUser.ID == App.currentAccount.ProfileList[0].ID)
                    {
                        // Profile 0 is refused. Any open dialog is hidden first, then the refusal
                        // dialog is shown from a one-shot 250 ms timer.
                        if (mPopupDialogView.IsOpen)
                        {
                            mPopupDialogView.HideDialog();
                            PageAccessibility = true;
                        }
                        isbusy_m = false;
                        Device.StartTimer(TimeSpan.FromMilliseconds(250), () => { DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("mainuserdeletion"), ServerTraduction.GetValue("ok"), null, () =>
                        {
                            if (!App.isVelbeNix)
                            {
                                if (App.currentUser.ID != 0)
                                {
                                    NavBackImgSrc = BackImgSrc;
                                }
                                else
                                {
                                    NavBackImgSrc = LogOutImgSrc;
                                }
                            }
                            else
                            {
                                if (GetLastPageName() != null && GetLastPageName() != "")
                                {
                                    NavBackImgSrc = BackImgSrc;
                                }
                            }
                        }); return false; });
                    }
                    else
                    {
                        // Local database mode: a failed server call still deletes, and the change
                        // is recorded locally below.
                        Deletion = true;
                    }
                }
            }
            // Reached on server success or on a local database fallback for a profile other than
            // the first.
            if (Deletion == true)
            {
                if (App.isVelbeNix)
                {
                    // On server success the row is removed from the local database. Otherwise the
                    // user is kept but flagged ApkDeleted, with ModificationDate set to the ticks
                    // elapsed since App.DateRef, and then saved.
                    if (result.Ok)
                    {
                        App.localdb.DeleteUserWithID(App.currentSelectedUser);
                    }
                    else
                    {
                        App.currentSelectedUser.ModificationDate = DateTime.Now.Ticks - App.DateRef.Ticks;
                        App.currentSelectedUser.ApkDeleted = true;
                        App.localdb.SaveModifUser(App.currentSelectedUser);
                    }
                }
                // Deleting the active user's own profile resets the active user to ID 0 and blank
                // names. The nav button logic below keys off that 0.
                if (App.currentUser.ID == App.currentSelectedUser.ID)
                {
                    LogName = "";
                    App.currentUser.ID = 0;
                    App.currentUser.FirstName = "";
                    App.currentUser.LastName = "";
                }
                // Removes the first matching entry from the account list. ItemsSource is a
                // separate collection, so it is cleaned next.
                for (int i = 0; i < App.currentAccount.ProfileList.Count; i++)
                {
                    if (App.currentAccount.ProfileList[i].ID == App.currentSelectedUser.ID)
                    {
                        App.currentAccount.ProfileList.Remove(App.currentAccount.ProfileList[i]);
                        break;
                    }
                }
                ((ProfileListPage)mPage).GetListView();
                for (int i = 0; i < ItemsSource.Count; i++)
                {
                    if (ItemsSource[i].ID == App.currentSelectedUser.ID)
                    {
                        ItemsSource.Remove(ItemsSource[i]);
                        // selectedindex is set to the deleted position so ChangeSelection clears
                        // the item now there. For example, with [A,B,C] and B deleted at 1, both
                        // lists become [A,C]. ChangeSelection(A) then resets C's border, marks A
                        // and makes A selected. Deleting at 0 selects the new first item with no
                        // reset.
                        if (i > 0)
                        {
                            selectedindex = i;
                            ChangeSelection(App.currentAccount.ProfileList[i - 1]);
                        }
                        else
                        {
                            selectedindex = -1;
                            ChangeSelection(App.currentAccount.ProfileList[0]);
                        }
                        break;
                    }
                }
                isbusy_m = false;
                // Non-VelbeNix mode shows back when a user is active and logout otherwise.
                // VelbeNix mode shows back only when a previous page name exists, otherwise
                // leaving the image unchanged.
                if (!App.isVelbeNix)
                {
                    if (App.currentUser.ID != 0)
                    {
                        NavBackImgSrc = BackImgSrc;
                    }
                    else
                    {
                        NavBackImgSrc = LogOutImgSrc;
                    }
                }
                else
                {
                    if (GetLastPageName() != null && GetLastPageName() != "")
                    {
                        NavBackImgSrc = BackImgSrc;
                    }
                }
            }
        }

        //==========================================================
        // Return to previous page
        //==========================================================
        protected override void OnBack()
        {
            // Back action. It logs out and returns to the login screen when there is no previous
            // page, the previous page is a LoginScreen, or no user is active. Otherwise it resets
            // the selection to the active user and returns to the home or customer page.
            if (isbusy_m)
            {
                return;
            }
            isbusy_m = true;

            // GetLastPageName() is null-checked before Contains is called on it.
            if (GetLastPageName() == null || GetLastPageName().Contains("LoginScreen") || App.currentUser.ID == 0)
            {

                // The first action sends Logout and leaves the cleanup to EndLogout, using the
                // same timer-and-retry scheme as DeleteProfile.
                CheckNetwork(() =>
                {
                    try
                    {
                        // Disable button.
                        IsWaiting = true;

                        var request = App.com.Logout();

                        ObviFen.BeldarioServerCom.Callback(request, EndLogout);
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndLogout, () =>
                        {
                            var retryRequest = App.com.Logout();
                            ObviFen.BeldarioServerCom.Callback(retryRequest, EndLogout);
                        });
                        App.servertimer.Start();
                    }
                    catch (Exception ex)
                    {
                        App.servertimer?.Stop();
                        App.servertimer = null;
                        IsWaiting = false;
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Failed to send Server Request Logout : " + ex.ToString());
                        // If sending fails, the state cleanup and navigation are done here, since
                        // EndLogout will not run.
                        App.isUserLogged = false;
                        App.currentAccount.ProfileList.Clear();
                        App.appParam.IsAppChecked = false;
                        App.selectedDevice.Id = 0;
                        App.selectedDevice.MacAddress = "";
                        BLEService.Instance.ResetDevice();
                        // Navigate to Login page
                        CustomViewExtensions.Navigate(mPage, new LoginScreen());
                    }
                },
                () =>
                {
                    // The second CheckNetwork action does the same cleanup and goes to the login
                    // screen without contacting the server.
                    App.isUserLogged = false;
                    App.currentAccount.ProfileList.Clear();
                    App.appParam.IsAppChecked = false;
                    App.selectedDevice.Id = 0;
                    App.selectedDevice.MacAddress = "";
                    BLEService.Instance.ResetDevice();
                    // Navigate to Login page
                    CustomViewExtensions.Navigate(mPage, new LoginScreen());
                });
            }
            else
            {
                // Selection is reset to a detached copy of the active user, so later selection
                // changes do not alter App.currentUser.
                App.currentSelectedUser = CopyUser(App.currentUser);
                if (App.isVelbeNix)
                {
                    CustomViewExtensions.Navigate(mPage, new RealHomePage());
                }
                else
                {
                    CustomViewExtensions.Navigate(mPage, new CustomerPage(CustomerViewModel.CustomerType.Display));
                }
            }
        }
        // ==========================================================================//
        // useful for quitting app with back button
        //	Returns:
        //		True if you do NOT want to pop the page
        //		False if you DO want to pop the page
        public bool OnBackButtonPressed()
        {
            // Hardware back handler. While busy it blocks the pop. In VelbeNix mode it quits the
            // app when no previous page exists or no user is active, and otherwise goes home. In
            // other modes it delegates to OnBack.
            if (isbusy_m)
            {
                return true;
            }
            else if (App.isVelbeNix)
            {
                // Quit app if no user registered or no one logged
                if (GetLastPageName() == null || App.currentUser.ID == 0)
                {
                    // Kill connection before login screen navigation
                    BLEService.Instance.DisableCom();
                    App.lastPage = null;
                    // The logged-in state is captured before it is reset, to decide whether a
                    // logout request must be sent before quitting.
                    bool wasLogged = App.isUserLogged;
                    App.isUserLogged = false;
                    App.currentAccount.ProfileList.Clear();
                    App.appParam.IsAppChecked = false;
                    App.selectedDevice.Id = 0;
                    App.selectedDevice.MacAddress = "";
                    BLEService.Instance.ResetDevice();
                    if (wasLogged)
                    {
                        App.isUserLogged = false;
                        // Logout runs on a background task. Quit is called whether it completes or
                        // throws.
                        System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                await App.com.Logout();
                                DependencyService.Get<IExitService>().Quit();
                            }
                            catch (System.Exception)
                            {
                                DependencyService.Get<IExitService>().Quit();
                            }
                        });
                    }
                    else
                    {
                        App.isUserLogged = false;
                        DependencyService.Get<IExitService>().Quit();
                    }
                    return false;
                }
                else
                {
                    // A user is active and a previous page exists, so the selection is reset to
                    // the active user and the home page opens.
                    App.currentSelectedUser = CopyUser(App.currentUser);
                    CustomViewExtensions.Navigate(mPage, new RealHomePage());
                    return true;
                }
            }
            else
            {
                // Returning true keeps the page on the stack, and OnBack does its own navigation.
                OnBack();
                return true;
            }
        }
        /// <summary>
        /// Completes the logout started in OnBack. It uses the same null-timer and request-string
        /// guards as EndProfileDeletion, then clears the login, profile and device state and opens
        /// the login screen.
        /// </summary>
        private void EndLogout(ObviFen.BaseJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndLogout");
            IsWaiting = false;
            if (App.servertimer == null)
            {
                return;
            }
            if (
                !((App.servertimer.GetRequest().Contains("EndLogout")) && (App.servertimer.GetRequest().Contains(ToString()))))
            { return; }
            App.servertimer?.Stop();
            App.servertimer = null;
            App.isUserLogged = false;
            App.currentAccount.ProfileList.Clear();
            App.appParam.IsAppChecked = false;
            App.selectedDevice.Id = 0;
            App.selectedDevice.MacAddress = "";
            BLEService.Instance.ResetDevice();
            // Navigate to Login page
            CustomViewExtensions.Navigate(mPage, new LoginScreen());
        }
        /// <summary>
        /// On the first appearance it captures the page and looks up its popup and layout views by
        /// name. The edit and delete flows need these views. Every appearance then restores popup
        /// state and focus and clears isbusy_m, which re-enables the commands after the constructor
        /// or a navigation set it.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                mPage = (ProfileListPage)GetCurrentPage();
                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((ProfileListPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                mPopupEntryContentView = mPage.FindByName<ContentView>("popupEntryContentView");
                mPopupEntryView = ((ProfileListPage)mPage).FindEntryView("popupEntryContentView");
            }
            // Receives the first-appearance flag before it is cleared on the next line.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
            SetFocusOnAppearing(((ProfileListPage)mPage).FocusOnAppearing);
            isbusy_m = false;
        }
    }
}
