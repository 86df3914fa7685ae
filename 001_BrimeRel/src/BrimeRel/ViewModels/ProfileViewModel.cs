/*
 * Backs a profile form that runs in one of three modes (creation, modification or display), chosen
 * once in the constructor. In display and ordinary modification, the constructor fills the bound
 * properties from App.currentSelectedUser. The sex and pathology entries open a list popup, and
 * UpdateForm writes the chosen item back. OnSave checks both names, then either sends the profile
 * through SendProfilEdition or feeds EndProfilEdition a failed result for local saving.
 * EndProfilEdition writes the outcome into App.currentAccount.ProfileList,
 * App.currentSelectedUser, App.currentUser and the local database, then navigates. OnAppearing
 * must run first, because it sets mPage and the popup views that the tap and save handlers use.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using BrimeRel.Models;
using BrimeRel.Views;
using ObviFen;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// One instance drives one page. The mode passed to the constructor decides which fields are
    /// filled, which ones accept input, and which of the Save, Modify and New commands do anything.
    /// </summary>
    public class ProfileViewModel : PopUpViewModel
    {

        /// <summary>
        /// Read by the accessibility getters, OnModify, OnNew, OnSave, SendProfilEdition and
        /// EndProfilEdition to pick their branch.
        /// </summary>
        public enum ProfileType
        {
            Creation,
            Modification,
            Display
        };

        /// <summary>
        /// Both focus commands take EventArgs and forward to the matching tap handler, so focusing
        /// an entry and tapping it open the same list popup.
        /// </summary>
        public ICommand SexFocused { protected set; get; }                // called when Sex entry focused
        public ICommand PathologyFocused { protected set; get; }                // called when Pathology entry focused
        public ICommand PathologyTapCommand { protected set; get; }                // called when Pathology entry tapped
        public ICommand SexTapCommand { protected set; get; }                // called when Sex entry tapped
        public ICommand OnSaveCommand { protected set; get; }      // called when user taps on Save button
        public ICommand OnModifyCommand { protected set; get; }      // called when user taps on Modify button
        public ICommand OnNewCommand { protected set; get; }      // called when user taps on New button

        /// <summary>
        /// Set once in the constructor and never changed afterwards, so one view model stays in one
        /// mode for the life of its page.
        /// </summary>
        private ProfileType profiletype_m;

        /// <summary>
        /// A text made only of spaces means nothing is selected. OnSexTap and SendProfilEdition
        /// compare the trimmed text with "", so "  " sends no sex value to the server.
        /// </summary>
        private string sexentrytext_m = "  ";
        public string SexEntryText
        {
            // Unlike most setters in this class, this one raises PropertyChanged even when the
            // value is unchanged.
            set
            {
                sexentrytext_m = value;
                OnPropertyChanged("SexEntryText");
            }

            get { return sexentrytext_m; }
        }

        /// <summary>
        /// Uses the same spaces-only convention as the sex text; OnPathologyTap and
        /// SendProfilEdition treat a blank trimmed value as no pathology.
        /// </summary>
        private string pathologyentrytext_m = "  ";
        public string PathologyEntryText
        {
            set
            {
                pathologyentrytext_m = value;
                OnPropertyChanged("PathologyEntryText");
            }

            get { return pathologyentrytext_m; }
        }

        /// <summary>
        /// OnSave, SendProfilEdition and EndProfilEdition read these backing fields directly rather
        /// than the properties.
        /// </summary>
        private string lastname_m = "";
        private string firstname_m = "";
        private string height_m = "";
        private string weight_m = "";

        /// <summary>
        /// Stored as raw text. SendProfilEdition parses it with int.Parse only when it is not "",
        /// so "175" is sent as 175 and "" as null.
        /// </summary>
        public string UHeight
        {
            set
            {
                if (value != height_m)
                {
                    height_m = value;
                    OnPropertyChanged("UHeight");
                }
            }

            get { return height_m; }
        }

        /// <summary>
        /// Like UHeight, kept as text until SendProfilEdition parses it; EndProfilEdition stores
        /// the text unchanged in the profile.
        /// </summary>
        public string Weight
        {
            set
            {
                if (value != weight_m)
                {
                    weight_m = value;
                    OnPropertyChanged("Weight");
                }
            }

            get { return weight_m; }
        }


        public string FirstName
        {
            set
            {
                if (value != firstname_m)
                {
                    // A label color other than PassiveColor means OnSave left the field in its
                    // error state. Editing the name restores the normal label text and colors. For
                    // example, after a save with an empty first name, typing "A" brings back the
                    // regular label.
                    if (FirstnameLabelColor != (Color)Application.Current.Resources["PassiveColor"])
                    {
                        // Replacing the "missing" text here also triggers the FirstnameLabel
                        // setter, which turns an error-colored entry back to ActiveColor.
                        FirstnameLabel = BrimeRel.Models.ServerTraduction.GetValue("firstname");
                        FirstnameLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        FirstnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    firstname_m = value;
                    OnPropertyChanged("FirstName");
                }
            }
            get { return firstname_m; }
        }




        public string LastName
        {
            set
            {
                if (value != lastname_m)
                {
                    // Same recovery as in FirstName: typing a new last name clears the error state
                    // that OnSave set on the label and entry.
                    if (LastnameLabelColor != (Color)Application.Current.Resources["PassiveColor"])
                    {
                        LastnameLabel = BrimeRel.Models.ServerTraduction.GetValue("lastname");
                        LastnameLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        LastnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    lastname_m = value;
                    OnPropertyChanged("LastName");
                }
            }
            get { return lastname_m; }
        }

        private Color linecolor_m;
        /// <summary>
        /// The constructor sets ActiveColor in the creation and modification modes, and
        /// SeparatorColor in display mode.
        /// </summary>
        public Color LineColor
        {
            set
            {
                if (value != linecolor_m)
                {
                    linecolor_m = value;
                    OnPropertyChanged("LineColor");
                }
            }
            get { return linecolor_m; }
        }



        private ImageSource modifpng_m;

        public ImageSource ModifPng
        {
            set
            {
                if (value != modifpng_m)
                {
                    modifpng_m = value;
                    OnPropertyChanged("ModifPng");
                }
            }

            get { return modifpng_m; }
        }

        private bool isinputtransparent_m;

        /// <summary>
        /// True in display mode and while a save is in flight. The failure and cancel paths of
        /// OnSave, EndProfilEdition and SendProfilEdition set it back to false.
        /// </summary>
        public bool IsInputTransparent
        {
            set
            {
                if (value != isinputtransparent_m)
                {
                    isinputtransparent_m = value;
                    OnPropertyChanged("IsInputTransparent");
                }
            }

            get { return isinputtransparent_m; }
        }


        private bool isnameinputtransparent_m;

        /// <summary>
        /// Kept apart from IsInputTransparent so the names can stay locked while the other fields
        /// are editable, as in the modification branch reached from the login screen.
        /// </summary>
        public bool IsNameInputTransparent
        {
            set
            {
                if (value != isnameinputtransparent_m)
                {
                    isnameinputtransparent_m = value;
                    OnPropertyChanged("IsNameInputTransparent");
                }
            }

            get { return isnameinputtransparent_m; }
        }




        private float modifyopacity_m;

        /// <summary>
        /// The constructor gives 1 to the button that acts in the current mode and 0.3 to the
        /// other. This matches OnModify acting only in display mode and OnSave returning early
        /// there.
        /// </summary>
        public float ModifyOpacity
        {
            set
            {
                if (value != modifyopacity_m)
                {
                    modifyopacity_m = value;
                    OnPropertyChanged("ModifyOpacity");
                }
            }
            get { return modifyopacity_m; }
        }

        private float saveopacity_m;

        public float SaveOpacity
        {
            set
            {
                if (value != saveopacity_m)
                {
                    saveopacity_m = value;
                    OnPropertyChanged("SaveOpacity");
                }
            }
            get { return saveopacity_m; }
        }

        private bool isnextenabled_m;

        /// <summary>
        /// True only in the modification branch reached from the login screen; every other path
        /// leaves it false.
        /// </summary>
        public bool IsNextEnabled
        {
            set
            {
                if (value != isnextenabled_m)
                {
                    isnextenabled_m = value;
                    OnPropertyChanged("IsNextEnabled");
                }
            }
            get { return isnextenabled_m; }
        }

        /// <summary>
        /// Filled when the instance is built. OnSave swaps in the "lastnamemissing" text, and the
        /// LastName setter puts this keyed text back.
        /// </summary>
        private string lastnamelabel_m = ServerTraduction.GetValue("lastname");

        public string LastnameLabel
        {
            set
            {
                if (value != lastnamelabel_m)
                {
                    // A label change is the cue that the error is resolved, so an entry still in
                    // ErrorColor goes back to ActiveColor before the new text is stored.
                    if (lastnameentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        LastnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    lastnamelabel_m = value;
                    OnPropertyChanged("LastnameLabel");
                }
            }

            get { return lastnamelabel_m; }
        }

        private string firstnamelabel_m = ServerTraduction.GetValue("firstname");

        public string FirstnameLabel
        {
            set
            {
                if (value != firstnamelabel_m)
                {
                    // Mirrors the last-name label: changing the text resets an error-colored entry
                    // to ActiveColor.
                    if (firstnameentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        FirstnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    firstnamelabel_m = value;
                    OnPropertyChanged("FirstnameLabel");
                }
            }

            get { return firstnamelabel_m; }
        }

        private Color lastnameentrycolor_m;

        public Color LastnameEntryColor
        {
            set
            {
                if (value != lastnameentrycolor_m)
                {
                    lastnameentrycolor_m = value;
                    OnPropertyChanged("LastnameEntryColor");
                }
            }

            get { return lastnameentrycolor_m; }
        }

        private Color lastnamelabelcolor_m;

        public Color LastnameLabelColor
        {
            set
            {
                if (value != lastnamelabelcolor_m)
                {
                    lastnamelabelcolor_m = value;
                    OnPropertyChanged("LastnameLabelColor");
                }
            }

            get { return lastnamelabelcolor_m; }
        }
        private Color firstnameentrycolor_m;

        public Color FirstnameEntryColor
        {
            set
            {
                if (value != firstnameentrycolor_m)
                {
                    firstnameentrycolor_m = value;
                    OnPropertyChanged("FirstnameEntryColor");
                }
            }

            get { return firstnameentrycolor_m; }
        }

        private Color firstnamelabelcolor_m;

        public Color FirstnameLabelColor
        {
            set
            {
                if (value != firstnamelabelcolor_m)
                {
                    firstnamelabelcolor_m = value;
                    OnPropertyChanged("FirstnameLabelColor");
                }
            }

            get { return firstnamelabelcolor_m; }
        }


        //////////////////////////////// Accessibility /////////////////////////////////////



        public string FirstNameAccess
        {
            get
            {
                // In both editing modes the accessible text is a keyed prompt; in display mode it
                // is the field value itself.
                if (profiletype_m == ProfileType.Creation)
                {
                    return ServerTraduction.GetValue("enterfirstname");
                }
                else if (profiletype_m == ProfileType.Modification)
                {
                    return ServerTraduction.GetValue("modiffirstname");
                }
                else
                {
                    return FirstName;
                }
            }
        }

        public string LastNameAccess
        {
            get
            {
                if (profiletype_m == ProfileType.Creation)
                {
                    return ServerTraduction.GetValue("enterlastname");
                }
                else if (profiletype_m == ProfileType.Modification)
                {
                    return ServerTraduction.GetValue("modiflastname");
                }
                else
                {
                    return LastName;
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the name getters: a prompt while editing and the stored
        /// height text in display mode.
        /// </summary>
        public string HeightAccess
        {
            get
            {
                if (profiletype_m == ProfileType.Creation)
                {
                    return ServerTraduction.GetValue("enterheight");
                }
                else if (profiletype_m == ProfileType.Modification)
                {
                    return ServerTraduction.GetValue("modifheight");
                }
                else
                {
                    return UHeight;
                }
            }
        }

        public string WeightAccess
        {
            get
            {
                if (profiletype_m == ProfileType.Creation)
                {
                    return ServerTraduction.GetValue("enterweight");
                }
                else if (profiletype_m == ProfileType.Modification)
                {
                    return ServerTraduction.GetValue("modifweight");
                }
                else
                {
                    return Weight;
                }
            }
        }


        public string SexAccess
        {
            get
            {
                // Creation and modification give the same prompt: the "selectsex" text, a period,
                // then the "doubletaptolist" text.
                if (profiletype_m == ProfileType.Creation)
                {
                    return ServerTraduction.GetValue("selectsex") + "." + ServerTraduction.GetValue("doubletaptolist");
                }
                else if (profiletype_m == ProfileType.Modification)
                {
                    return ServerTraduction.GetValue("selectsex") + "." + ServerTraduction.GetValue("doubletaptolist");
                }
                else
                {
                    return SexEntryText;
                }
            }
        }

        public string PathologyAccess
        {
            get
            {
                // Builds the pathology prompt the same way as SexAccess; only display mode returns
                // the chosen pathology text.
                if (profiletype_m == ProfileType.Creation)
                {
                    return ServerTraduction.GetValue("selectpatho") + "." + ServerTraduction.GetValue("doubletaptolist");
                }
                else if (profiletype_m == ProfileType.Modification)
                {
                    return ServerTraduction.GetValue("selectpatho") + "." + ServerTraduction.GetValue("doubletaptolist");
                }
                else
                {
                    return PathologyEntryText;
                }
            }
        }


        //////////////////////////////// Accessibility /////////////////////////////////////

        public ProfileViewModel(ProfileType type)
        {

            // The colors are set before any name is assigned. That way the FirstName and LastName
            // setters called below find PassiveColor and leave the labels as they are.
            LastnameLabelColor = (Color)Application.Current.Resources["PassiveColor"];
            FirstnameLabelColor = (Color)Application.Current.Resources["PassiveColor"];
            LastnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
            FirstnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];

            // Stored before the branches so that any accessibility getter read during construction
            // already sees the right mode.
            profiletype_m = type;

            // Creation starts from empty names, height and weight, and the spaces-only selection
            // texts, with every entry editable.
            if (type == ProfileType.Creation)
            {
                LTAG = "ProfileCreationPage";
                pageaccess_m = ServerTraduction.GetValue("profilecreationscreen");
                LastName = "";
                FirstName = "";
                SaveOpacity = 1;
                ModifyOpacity = (float)0.3;
                IsInputTransparent = false;
                IsNameInputTransparent = false;
                UHeight = "";
                Weight = "";
                PathologyEntryText = "  ";
                SexEntryText = "  ";
                LineColor = (Color)Application.Current.Resources["ActiveColor"];
                LogName = ServerTraduction.GetValue("profile");

            }
            else if (type == ProfileType.Display)
            {
                // Display mode loads every field from App.currentSelectedUser and locks all input.
                // The stored sex and pathology keys become texts through the ProfilModel
                // dictionaries; EndProfilEdition does the reverse lookup from text back to key.
                LTAG = "ProfileDisplayPage";
                SaveOpacity = (float)0.3;
                ModifyOpacity = 1;
                LineColor = (Color)Application.Current.Resources["SeparatorColor"];

                LastName = App.currentSelectedUser.LastName;
                FirstName = App.currentSelectedUser.FirstName;
                UHeight = App.currentSelectedUser.Height;
                Weight = App.currentSelectedUser.Weight;
                PathologyEntryText = ProfilModel.PathologyDictionary[App.currentSelectedUser.Pathology];
                SexEntryText = ProfilModel.SexDictionary[App.currentSelectedUser.Sexe];
                IsInputTransparent = true;
                IsNameInputTransparent = true;
            }
            else
            {
                // Modification mode unlocks the inputs. It then chooses between two starting
                // states based on the previous page and the current page.
                LTAG = "ProfileModifPage";
                pageaccess_m = ServerTraduction.GetValue("modifprofilescreen");
                SaveOpacity = 1;
                ModifyOpacity = (float)0.3;
                LineColor = (Color)Application.Current.Resources["ActiveColor"];
                IsInputTransparent = false;
                App.Log.Info(LTAG, "lastpage:" + CustomViewExtensions.GetLastPageName());
                // Reached from the login screen onto a page whose name contains "Customer": the
                // back image is hidden and the names are kept but locked. Height, weight, sex and
                // pathology start blank, and IsNextEnabled is set.
                if ((CustomViewExtensions.GetLastPageName() != null) && CustomViewExtensions.GetLastPageName().Contains("LoginScreen") && CustomViewExtensions.GetCurrentPage().ToString().Contains("Customer"))
                {
                    NavBackImgSrc = null;
                    LastName = App.currentSelectedUser.LastName;
                    FirstName = App.currentSelectedUser.FirstName;
                    IsNextEnabled = true;
                    UHeight = "";
                    Weight = "";
                    PathologyEntryText = "  ";
                    SexEntryText = "  ";
                    IsNameInputTransparent = true;
                }
                else
                {
                    // The ordinary modification path preloads every field from
                    // App.currentSelectedUser and leaves the names editable.
                    LastName = App.currentSelectedUser.LastName;
                    FirstName = App.currentSelectedUser.FirstName;
                    UHeight = App.currentSelectedUser.Height;
                    Weight = App.currentSelectedUser.Weight;
                    PathologyEntryText = ProfilModel.PathologyDictionary[App.currentSelectedUser.Pathology];
                    SexEntryText = ProfilModel.SexDictionary[App.currentSelectedUser.Sexe];
                    IsNextEnabled = false;
                    IsNameInputTransparent = false;
                }
            }


            // focus entry commands
            SexTapCommand = new Command(() => OnSexTap());
            // The commands are created only after the fields are set, so no handler can run
            // against a half-built state.
            SexFocused = new Command<EventArgs>(OnSex);
            PathologyTapCommand = new Command(() => OnPathologyTap());
            PathologyFocused = new Command<EventArgs>(OnPathology);

            OnNewCommand = new Command(() => OnNew());
            OnModifyCommand = new Command(() => OnModify());
            OnSaveCommand = new Command(() => OnSave());
            OnBackCommand = new Command(() => OnBack());

            // The starting texts are handed to ProfilModel. The tap handlers repeat this with the
            // current text before each popup opens.
            ProfilModel.UpdateSexList(SexEntryText);
            ProfilModel.UpdatePathologyList(PathologyEntryText);



        }

        /// <summary>
        /// called when sex entry selected => click on the entry 
        /// show a dialog box with choices
        /// </summary>
        void OnSexTap()
        {
            // The current text is passed on only when it is not blank, so the spaces-only default
            // skips the update.
            if ((sexentrytext_m.Trim() != "") && (sexentrytext_m != null))
            {
                ProfilModel.UpdateSexList(sexentrytext_m);
            }
            // mPopupListView is assigned in OnAppearing. Until the page has appeared, a tap does
            // nothing.
            if (mPopupListView != null)
            {
                // UpdateForm is the selection callback, and it uses this same keyed title to tell
                // which list was shown.
                DisplayListDialog(ServerTraduction.GetValue("sexe"), ProfilModel.SexList, UpdateForm);
                mPopupListView.NextFocus = mPopupListView.NextFocus1;
            }
        }



        /// <summary>
        /// called when sex entry is focused
        /// </summary>
        void OnSex(EventArgs e)
        {
            OnSexTap();
        }

        void OnPathology(EventArgs e)
        {
            OnPathologyTap();
        }

        /// <summary>
        /// called when pathology entry selected
        /// show a dialog box with choices
        /// </summary>
        void OnPathologyTap()
        {
            // Same rule as OnSexTap: a blank pathology text is not passed to ProfilModel.
            if ((pathologyentrytext_m.Trim() != "") && (pathologyentrytext_m != null))
            {
                ProfilModel.UpdatePathologyList(pathologyentrytext_m);
            }

            if (mPopupListView != null)
            {
                // The popup title is the keyed "pathology" text, which UpdateForm matches to send
                // the selection into PathologyEntryText.
                DisplayListDialog(ServerTraduction.GetValue("pathology"), ProfilModel.PathologyList, UpdateForm);
                mPopupListView.NextFocus = mPopupListView.NextFocus1;
            }
        }

        private void UpdateForm()
        {
            if (mPopupListView != null)
            {
                // Which list produced the selection is decided by comparing the popup title with
                // the keyed titles used in OnSexTap and OnPathologyTap. A title matching neither
                // leaves both texts untouched.
                if (PopUpListTitleText == ServerTraduction.GetValue("pathology"))
                {
                    PathologyEntryText = GetSelectedItemText();

                }
                else if (PopUpListTitleText == ServerTraduction.GetValue("sexe"))
                {
                    SexEntryText = GetSelectedItemText();

                }
            }
        }

        /// <summary>
        /// method called when 'Modif' button is tapped
        /// goes to Modif screen
        /// </summary>
        private void OnModify()
        {
            // Only display mode reacts; it opens a new page with its own view model in
            // Modification mode.
            if (profiletype_m == ProfileType.Display)
            {

                mPage.Navigate(new RealProfileEditionPage(ProfileType.Modification));
            }
        }

        /// <summary>
        /// called when profile creation has been validated
        /// </summary>
        private void OnSave()
        {
            // Display mode has no save. In the editing modes the checks below run in a fixed
            // order, and only the first failure is reported per tap.
            if (profiletype_m == ProfileType.Display)
                return;

            if ((firstname_m == "") || (firstname_m == null))
            {
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "User click on Save");
                }
                catch (Exception)
                {

                }

                // The label is set before the entry color because the FirstnameLabel setter turns
                // an error-colored entry back to ActiveColor; the reverse order would undo the
                // error color.
                FirstnameLabel = ServerTraduction.GetValue("firstnamemissing");
                FirstnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                FirstnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];

                return;

            }
            else if ((lastname_m == "") || (lastname_m == null))
            {
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "last name missing");
                }
                catch (Exception)
                {

                }

                // Same ordering as for the first name: the label text first, then the error
                // colors, so the LastnameLabel setter cannot reset the entry.
                LastnameLabel = ServerTraduction.GetValue("lastnamemissing");
                LastnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                LastnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                return;
            }
            else if (!Regex.IsMatch(firstname_m, "^[^<>={}]*$"))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "firstname notvalide");

                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("firstnamenotvalid"),
                    ServerTraduction.GetValue("ok"), null, () =>
                    {
                        FirstnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                        FirstnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                    }, null);


                return;
            }
            else if (!Regex.IsMatch(lastname_m, "^[^<>={}]*$"))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "lastname notvalide");

                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("lastnamenotvalid"),
                 ServerTraduction.GetValue("ok"), null, () =>
                 {
                     LastnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                     LastnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                 }, null);


                return;
            }
            else
            {

                // Locks the form and hides the back image while the save runs. OnBackButtonPressed
                // ignores the back key while NavBackImgSrc is null.
                IsInputTransparent = true;

                NavBackImgSrc = null;


                if (App.isUserLogged)
                {
                    // The first callback sends the request; the second handles the case where the
                    // network check fails.
                    CheckNetwork(() =>
                    {
                        SendProfilEdition();
                    }, () =>
                    {
                        // Without a local database nothing can be saved offline, so the user
                        // chooses between retry and cancel.
                        if (App.localdbOk == false)
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"),
                                ServerTraduction.GetValue("servernetworkerror"),
                                ServerTraduction.GetValue("retry"),
                                ServerTraduction.GetValue("cancel"), () =>
                                {

                                    // Retry waits 500 ms and sends once; returning false stops the
                                    // timer after that single run.
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {
                                        SendProfilEdition();
                                        return false; // True = Repeat again, False = Stop the timer
                                    });

                                }, () =>
                                {
                                    // Cancel restores input and the back image so the user can
                                    // leave or edit again.
                                    IsInputTransparent = false;

                                    NavBackImgSrc = BackImgSrc;

                                }, false);

                        }
                        else
                        {
                            // EndProfilEdition ignores a call when App.servertimer is null, or
                            // when its GetRequest() text lacks "EndProfilEdition" or this view
                            // model's ToString(). The timer is therefore created and started
                            // before the direct call below, which stops and clears it again.
                            App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout),
                                EndProfilEdition);
                            App.servertimer.Start();
                            ProfilJsonResult result;
                            result = new ProfilJsonResult
                            {
                                Ok = false,
                                Msg = ServerTraduction.GetValue("servertimeout")
                            };

                            EndProfilEdition(result);
                        }

                    });
                }
                else
                {
                    // A user who is not logged in never contacts the server. The same failed
                    // result is built locally, and with a local database EndProfilEdition saves
                    // the profile there.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndProfilEdition);
                    App.servertimer.Start();
                    ProfilJsonResult result;
                    result = new ProfilJsonResult
                    {
                        Ok = false,
                        Msg = ServerTraduction.GetValue("servertimeout")
                    };

                    EndProfilEdition(result);

                }
            }

        }

        /// <summary>
        /// method called when 'New' button is tapped
        /// goes to Creation screen
        /// </summary>
        private void OnNew()
        {
            if (profiletype_m == ProfileType.Display)
            {

                mPage.Navigate(new RealProfileEditionPage(ProfileType.Creation));
            }

        }




        /// <summary>
        /// Handles both a server reply and a locally built failure. Once the guards pass, bEdit
        /// becomes true on success, or on failure while App.localdbOk is set. Otherwise an error
        /// dialog is shown. When bEdit is true, the profile is written to the account, the selected
        /// and current users and the local database, depending on the mode.
        /// </summary>
        private void EndProfilEdition(ProfilJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilEdition");

            bool bEdit = false;
            // Cleared before the guards, so the waiting state ends even for a call that is
            // ignored.
            IsWaiting = false;

            if (App.servertimer == null)
            {
                return;
            }

            // The request text of the timer must name this method and this instance; calls meant
            // for another request or another view model stop here.
            if ((!App.servertimer.GetRequest().Contains("EndProfilEdition")) ||
                (!App.servertimer.GetRequest().Contains(ToString())))
            {
                return;
            }

            // Both the server callback and the timer can call this method. The first call to pass
            // clears the timer, so a later one returns at the null check above.
            App.servertimer?.Stop();
            App.servertimer = null;

            // Success with an Id other than 0 is applied directly. An Id of 0 counts as success
            // only when a local database can hold the profile.
            if (result.Ok)
            {
                if (result.Profil.Id != 0)
                {
                    bEdit = true;
                }
                else
                {
                    if (!App.localdbOk)
                    {
                        IsWaiting = false;
                        // The dialog and the input unlock are pushed to the main thread because
                        // this method may run from the server callback or the timer.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            IsInputTransparent = false;
                            DisplayDialog(ServerTraduction.GetValue("servererror"),
                                ServerTraduction.GetValue("noprofilfound"), ServerTraduction.GetValue("ok"), "", () =>
                                {
                                    NavBackImgSrc = BaseViewModel.BackImgSrc;
                                }, null);
                        });
                    }
                    else
                    {
                        bEdit = true;
                    }
                }

            }
            else
            {
                if (!App.localdbOk)
                {
                    IsWaiting = false;

                    // Only the input unlock is marshalled to the main thread here; the dialog
                    // shows the server's own message from result.Msg.
                    Device.BeginInvokeOnMainThread(() => { IsInputTransparent = false; });
                    DisplayDialog(ServerTraduction.GetValue("servererror"), result.Msg,
                        ServerTraduction.GetValue("ok"), "", () =>
                        {
                            NavBackImgSrc = BaseViewModel.BackImgSrc;
                        }, null);
                }
                else
                {
                    bEdit = true;
                }
            }

            if (bEdit)
            {
                // Built from the backing fields with each name's first letter made uppercase. The
                // sex and pathology keys are found by matching the displayed text against the
                // dictionary values. When no value matches, FirstOrDefault yields a default pair,
                // so the key is the key type's default. ModificationDate is the tick count since
                // App.DateRef.
                User tempProfil = new User
                {
                    LastName = FirstLetterToUpperCase(lastname_m),
                    FirstName = FirstLetterToUpperCase(firstname_m),
                    Sexe = ProfilModel.SexDictionary.FirstOrDefault(x => x.Value == SexEntryText).Key,
                    Height = height_m,
                    Weight = weight_m,
                    ID = 0,
                    Pathology = ProfilModel.PathologyDictionary.FirstOrDefault(x => x.Value == PathologyEntryText).Key,
                    ModificationDate = DateTime.Now.Ticks - App.DateRef.Ticks,
                    AccountID = App.currentAccount.ID
                };


                if (profiletype_m == ProfileType.Modification)
                {
                    // Modification keeps the selected user's ID. The first account entry with that
                    // ID is updated in place, and its ServerID is copied into tempProfil. If no
                    // entry matches, ServerID keeps its default.
                    tempProfil.ID = App.currentSelectedUser.ID;

                    // on met à jour le profil dans currentAccount
                    for (int i = 0; i < App.currentAccount.ProfileList.Count; i++)
                    {
                        if (App.currentAccount.ProfileList[i].ID == tempProfil.ID)
                        {
                            App.currentAccount.ProfileList[i].LastName = FirstLetterToUpperCase(lastname_m);
                            App.currentAccount.ProfileList[i].FirstName = FirstLetterToUpperCase(firstname_m);
                            App.currentAccount.ProfileList[i].Sexe =
                                ProfilModel.SexDictionary.FirstOrDefault(x => x.Value == SexEntryText).Key;
                            App.currentAccount.ProfileList[i].Height = height_m;
                            App.currentAccount.ProfileList[i].Weight = weight_m;
                            App.currentAccount.ProfileList[i].Pathology =
                                ProfilModel.PathologyDictionary.FirstOrDefault(x => x.Value == PathologyEntryText)
                                    .Key;
                            App.currentAccount.ProfileList[i].ModificationDate = DateTime.Now.Ticks - App.DateRef.Ticks;
                            tempProfil.ServerID = App.currentAccount.ProfileList[i].ServerID;

                            break;
                        }
                    }

                    // on met à jour les valeurs dans le currentSelectedUser
                    App.currentSelectedUser.LastName = FirstLetterToUpperCase(lastname_m);
                    App.currentSelectedUser.FirstName = FirstLetterToUpperCase(firstname_m);
                    App.currentSelectedUser.Sexe = ProfilModel.SexDictionary.FirstOrDefault(x => x.Value == SexEntryText).Key;
                    App.currentSelectedUser.Height = height_m;
                    App.currentSelectedUser.Weight = weight_m;
                    // The selected user's ID is replaced by the server ID only when the server
                    // accepted the edit; a local-only save keeps the old ID.
                    if (result.Ok)
                    {
                        App.currentSelectedUser.ID = result.Profil.Id.Value;
                    }
                    App.currentSelectedUser.Pathology =
                        ProfilModel.PathologyDictionary.FirstOrDefault(x => x.Value == PathologyEntryText).Key;
                    App.currentSelectedUser.ServerID = tempProfil.ServerID;

                    // mise à jour du currentUser si on modifie le profil courant
                    if (CustomViewExtensions.GetLastPageName().Contains("CustomerPage"))
                    {

                        App.currentUser.LastName = FirstLetterToUpperCase(lastname_m);
                        App.currentUser.FirstName = FirstLetterToUpperCase(firstname_m);
                        App.currentUser.Sexe = ProfilModel.SexDictionary.FirstOrDefault(x => x.Value == SexEntryText).Key;
                        App.currentUser.Height = height_m;
                        App.currentUser.Weight = weight_m;
                        App.currentUser.ID = App.currentSelectedUser.ID;
                        App.currentUser.Pathology =
                            ProfilModel.PathologyDictionary.FirstOrDefault(x => x.Value == PathologyEntryText).Key;

                        mPage.Navigate(new Views.RealHomePage());
                        return;
                    }
                    else if (tempProfil.ID == App.currentUser.ID)
                    {
                        App.currentUser.LastName = FirstLetterToUpperCase(lastname_m);
                        App.currentUser.FirstName = FirstLetterToUpperCase(firstname_m);
                        App.currentUser.Sexe = ProfilModel.SexDictionary.FirstOrDefault(x => x.Value == SexEntryText).Key;
                        App.currentUser.Height = height_m;
                        App.currentUser.Weight = weight_m;
                        App.currentUser.AccountID = App.currentAccount.ID;
                        App.currentUser.ID = App.currentSelectedUser.ID;
                        App.currentUser.Pathology =
                            ProfilModel.PathologyDictionary.FirstOrDefault(x => x.Value == PathologyEntryText).Key;
                        App.currentUser.ServerID = tempProfil.ServerID;

                    }

                    // save patient in localdb
                    if ((App.isVelbeNix) && (App.localdb.SaveModifUser(tempProfil) < 1))
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG,
                            "EndProfilEdition : Failed to save modif profil into localdb");
                    }

                    User.SortProfils();

                    mPage.Navigate(new ProfileListPage());
                }
                else if (profiletype_m == ProfileType.Creation)
                {
                    // A profile the server created keeps the server's ID and is marked with
                    // ServerID true.
                    if ((result.Ok) && (result.Profil.Id != null))
                    {
                        tempProfil.ID = result.Profil.Id ?? default(int);
                        tempProfil.ServerID = true;
                    }
                    else
                    {
                        tempProfil.ServerID = false;
                        // Offline IDs are kept negative, one below the smallest ID in the local
                        // database. If the minimum is 5, the new ID is -1; if it is 0, -1; if it
                        // is -3, -4.
                        int id = App.localdb.GetUserMinID();
                        if (id > 0)
                        {
                            tempProfil.ID = -1;
                        }
                        else
                        {
                            tempProfil.ID = id - 1;
                        }
                    }

                    // save new patient in localdb
                    if ((App.isVelbeNix) && (App.localdb.SaveModifUser(tempProfil) < 1))
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG,
                            "EndProfilEdition : Failed to save modif profil into localdb");
                    }

                    // The new profile joins the account list before sorting, so ProfileListPage
                    // shows it in order.
                    App.currentAccount.ProfileList.Add(tempProfil);

                    User.SortProfils();

                    mPage.Navigate(new ProfileListPage());
                }
            }
        }

        ///////////////////////////  PopUpViewModel methods ///////////////////////////////


        private bool IsNavigating_m = false;

        //***************************************************************************
        // method called when the content is visible
        //***************************************************************************
        public void OnAppearing(object sender, EventArgs e)
        {

            // The first appearance finds the page and its popup views by name; later appearances
            // only log. The cast assumes the current page is a RealProfileEditionPage.
            if (firstAppearing_m)
            {
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                }
                catch (Exception)
                {
                }

                mPage = (RealProfileEditionPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((RealProfileEditionPage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((RealProfileEditionPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((RealProfileEditionPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                mPopupListContentView = ((RealProfileEditionPage)mPage).FindByName<ContentView>("popupListContentView");
                mPopupListView = ((RealProfileEditionPage)mPage).FindListView("popupListContentView");
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
            }
            // CheckPopUp runs on every appearance and is told whether this is the first, before
            // the flag is cleared.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        public bool OnBackButtonPressed()
        {

            // While a save is running, or on the login modification path, NavBackImgSrc is null
            // and the back key does nothing. True is returned in every case.
            if (NavBackImgSrc != null)
            {
                OnBack();
            }

            return (true);
        }

        /// <summary>
        /// Back always leads to ProfileListPage, whatever the mode, and at most once per instance
        /// because of IsNavigating_m.
        /// </summary>
        protected override void OnBack()
        {

            if (IsNavigating_m)
                return;

            IsNavigating_m = true;

            mPage.Navigate(new ProfileListPage());

        }



        void SendProfilEdition()
        {
            // Creation sends no ID, so the request carries null. Modification sends the selected
            // user's ID.
            int? tempID = null;
            if (profiletype_m == ProfileType.Modification)
            {
                tempID = App.currentSelectedUser.ID;
            }

            int? sex = null;
            // A blank sex text sends null. Otherwise the key is the first one whose dictionary
            // value equals the displayed text.
            if (sexentrytext_m.Trim() != "")
            {
                sex = ProfilModel.SexDictionary.FirstOrDefault(x => x.Value == SexEntryText).Key;
            }

            try
            {
                // int.Parse throws on text that is not a whole number, such as "1,75" or "abc".
                // The catch below then unlocks the form and shows the exception text.
                int? size = null;
                if (height_m != "")
                {
                    size = int.Parse(height_m);
                }

                int? weight = null;
                if (weight_m != "")
                {
                    weight = int.Parse(weight_m);
                }

                int? patho = null;
                if (pathologyentrytext_m.Trim() != "")
                {
                    patho = ProfilModel.PathologyDictionary.FirstOrDefault(x => x.Value == PathologyEntryText).Key;
                }


                // The first letter of each backing name field is made uppercase in place, without
                // raising PropertyChanged. The request below sends these capitalized names.
                char[] letters = firstname_m.ToCharArray();
                letters[0] = char.ToUpper(letters[0]);
                firstname_m = new string(letters);

                letters = null;
                letters = lastname_m.ToCharArray();
                letters[0] = char.ToUpper(letters[0]);
                lastname_m = new string(letters);

                IsWaiting = true;

                // The reply is routed to EndProfilEdition, and the timer created next is the one
                // whose presence that method checks.
                ObviFen.BeldarioServerCom.Callback(
                    App.com.ProfilEdition(firstname_m, lastname_m, tempID, null, sex, size, weight, patho),
                    EndProfilEdition);

                // The timer also points at EndProfilEdition. Its third argument repeats the same
                // ProfilEdition request with the same values.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndProfilEdition, () =>
                {
                    ObviFen.BeldarioServerCom.Callback(
                    App.com.ProfilEdition(firstname_m, lastname_m, tempID, null, sex, size, weight, patho),
                    EndProfilEdition);
                });

                App.servertimer.Start();

            }
            catch (Exception e)
            {
                // On any exception the pending timer is stopped and cleared, so a late call to
                // EndProfilEdition is ignored at its null check.
                App.servertimer?.Stop();
                App.servertimer = null;

                IsWaiting = false;
                IsInputTransparent = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(),
                    ServerTraduction.GetValue("ok"), null, () =>
                    {
                        NavBackImgSrc = BaseViewModel.BackImgSrc;
                    }, null);
            }
        }



        /// <summary>
        /// Returns "" for null or empty input and otherwise uppercases only the first character:
        /// "marie" gives "Marie" and "dupont-x" gives "Dupont-x".
        /// </summary>
        private string FirstLetterToUpperCase(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            char[] a = s.ToCharArray();
            a[0] = char.ToUpper(a[0]);
            return new string(a);
        }

    }
}
