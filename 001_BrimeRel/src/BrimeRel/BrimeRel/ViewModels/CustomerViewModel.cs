/*
 * A view model for a customer account screen that works in three modes: creating an account,
 * editing it, or showing it read-only. The mode passed to the constructor sets which buttons are
 * dimmed, whether input is blocked through IsInputTransparent, and how the checkbox accessibility
 * texts read. OnSave checks the fields in a fixed order and stops at the first failure, marking
 * that field with ErrorColor. It then either sends an account creation after a network check, or
 * asks for a password in an entry popup and sends an account edition. Both requests end in
 * EndAccountCreation, which is guarded by the shared App.servertimer. After a creation, the
 * profile list is fetched, and the profile edition page opens when exactly one profile comes back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ObviFen;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Xamarin.Essentials;
using System.Text.RegularExpressions;
using BrimeRel.Views;
using BrimeRel.Models;
using System.Net.Mail;
using System.Net.NetworkInformation;
using BrimeRel.DependencyServices;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// Holds the entry texts, label texts and colors bound by CustomerPage. isNavigating_m and
    /// IsInputTransparent together act as a lock against repeated taps while a request or a
    /// navigation is under way.
    /// </summary>
    public class CustomerViewModel : PopUpViewModel
    {
        /// <summary>
        /// The mode is stored once in the constructor and never changes afterwards, so a switch of
        /// mode is done by navigating to a new CustomerPage.
        /// </summary>
        public enum CustomerType
        {
            Creation,
            Modification,
            Display
        };

        /// <summary>
        /// Backing fields for the entries; the setters below compare against these to skip
        /// unchanged values.
        /// </summary>
        string email_m = "";
        string password_m = "";
        string password2_m = "";

        /// <summary>
        /// Label texts start as the localized field names; validation in OnSave swaps them for
        /// error messages, and the field setters put the names back.
        /// </summary>
        string emaillabel_m = ServerTraduction.GetValue("email");
        string pwdlabel_m = ServerTraduction.GetValue("password");
        string pwdlabel2_m = ServerTraduction.GetValue("password2");
        string lastnamelabel_m = ServerTraduction.GetValue("lastname");
        string firstnamelabel_m = ServerTraduction.GetValue("firstname");
        string lastname_m = "";
        string firstname_m = "";
        /// <summary>
        /// Label colors start as PassiveColor and entry colors as ActiveColor; ErrorColor on either
        /// one marks a field that failed validation in OnSave.
        /// </summary>
        Color lastnamelabelcolor_m = (Color)Application.Current.Resources["PassiveColor"];
        Color firstnamelabelcolor_m = (Color)Application.Current.Resources["PassiveColor"];
        Color emaillabelcolor_m = (Color)Application.Current.Resources["PassiveColor"];
        Color pwdlabelcolor_m = (Color)Application.Current.Resources["PassiveColor"];
        Color pwdlabelcolor2_m = (Color)Application.Current.Resources["PassiveColor"];
        Color lastnameentrycolor_m = (Color)Application.Current.Resources["ActiveColor"];
        Color firstnameentrycolor_m = (Color)Application.Current.Resources["ActiveColor"];
        Color emailentrycolor_m = (Color)Application.Current.Resources["ActiveColor"];
        Color pwdentrycolor_m = (Color)Application.Current.Resources["ActiveColor"];
        Color pwdentrycolor2_m = (Color)Application.Current.Resources["ActiveColor"];

        /// <summary>
        /// Accessibility texts for the two image checkboxes, rebuilt whenever NewLetterChkBx or
        /// KeepPwdChkBx changes.
        /// </summary>
        string newsletteraccess_m = "";
        string keeppwdaccess_m = "";

        /// <summary>
        /// Opacities of the Modify and Save buttons; the constructor sets one to 1.0 and the other
        /// to 0.3 depending on the mode.
        /// </summary>
        float modifyopacity_m;
        float saveopacity_m;
        Color linecolor_m;
        bool isinputtransparent_m;
        /// <summary>
        /// Only Creation mode sets this to true; in Display mode it is never assigned, so it keeps
        /// its default of false.
        /// </summary>
        bool isnextenabled_m;
        /// <summary>
        /// Becomes true when either password entry is edited after the constructor's reset. It
        /// decides whether the typed password is sent and stored, or the stored or confirmation
        /// password is used instead.
        /// </summary>
        bool pwdchanged;

        CustomerType customertype_m;
        /// <summary>
        /// Shared by every instance and reassigned by each constructor. Checkbox state is read by
        /// comparing with these images by reference, so chkBx_m and pwdChkBx_m are only ever given
        /// Checked or UnChecked.
        /// </summary>
        protected static ImageSource Checked;
        protected static ImageSource UnChecked;

        /// <summary>
        /// Newsletter and keep-password checkbox states, kept as the image currently shown rather
        /// than as a bool.
        /// </summary>
        ImageSource chkBx_m;
        ImageSource pwdChkBx_m;
        /// <summary>
        /// Commands are created in the constructor and bound by the page; the setters are protected
        /// so that only this class or a subclass can replace them.
        /// </summary>
        public ICommand OnSaveCommand { protected set; get; }
        public ICommand OnModifyCommand { protected set; get; }
        public ICommand OnProfileCommand { protected set; get; }
        public ICommand OnNewLetter { protected set; get; }
        public ICommand OnKeepPwd { protected set; get; }

        /// <summary>
        /// Unlike pwdchanged, only UPassword sets this flag, and it only picks the prompt text of
        /// the confirmation popup in OnSave.
        /// </summary>
        bool haspwdchanged_m;
        /// <summary>
        /// Set before each navigation and cleared on every failure or cancel path; while it is
        /// true, OnModify, OnProfile, OnSave and OnBack return at once.
        /// </summary>
        bool isNavigating_m;

        /// <summary>
        /// Email entry text. When the entry still shows ErrorColor from a failed save, any edit
        /// restores the plain label text and its normal colors before storing the value.
        /// </summary>
        public string UEmail
        {
            get { return email_m; }
            set
            {
                if (value != email_m)
                {

                    if (emailentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        EmailLabel = ServerTraduction.GetValue("email");
                        EmailLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        EmailEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    email_m = value;
                    OnPropertyChanged("UEmail");
                }
            }
        }

        /// <summary>
        /// Sets both password flags. A user who types a new password therefore switches the popup
        /// prompt to the old password and switches the sent password to the typed one.
        /// </summary>
        public string UPassword
        {
            get { return password_m; }
            set
            {
                if (value != password_m)
                {
                    haspwdchanged_m = true;
                    if (pwdentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        PwdLabel = ServerTraduction.GetValue("password");
                        PwdLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        PwdEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    password_m = value;
                    pwdchanged = true;
                    OnPropertyChanged("UPassword");
                }
            }
        }

        /// <summary>
        /// The confirmation entry only sets pwdchanged, not haspwdchanged_m, so editing just this
        /// field keeps the popup prompt on the plain password text.
        /// </summary>
        public string UPassword2
        {
            get { return password2_m; }
            set
            {
                if (value != password2_m)
                {
                    if (pwdentrycolor2_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        PwdLabel2 = ServerTraduction.GetValue("password2");
                        PwdLabelColor2 = (Color)Application.Current.Resources["PassiveColor"];
                        PwdEntryColor2 = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    password2_m = value;
                    pwdchanged = true;
                    OnPropertyChanged("UPassword2");
                }
            }
        }

        /// <summary>
        /// When the label text changes while the entry shows ErrorColor, the entry is set back to
        /// PassiveColor, unlike the email label, which goes back to ActiveColor.
        /// </summary>
        public string LastnameLabel
        {
            get { return lastnamelabel_m; }
            set
            {
                if (value != lastnamelabel_m)
                {
                    if (lastnameentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        LastnameEntryColor = (Color)Application.Current.Resources["PassiveColor"];
                    }
                    lastnamelabel_m = value;
                    OnPropertyChanged("LastnameLabel");
                }
            }
        }

        /// <summary>
        /// Same rule as LastnameLabel: a label change on an errored entry makes that entry
        /// PassiveColor.
        /// </summary>
        public string FirstnameLabel
        {
            get { return firstnamelabel_m; }
            set
            {
                if (value != firstnamelabel_m)
                {
                    if (firstnameentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        FirstnameEntryColor = (Color)Application.Current.Resources["PassiveColor"];
                    }
                    firstnamelabel_m = value;
                    OnPropertyChanged("FirstnameLabel");
                }
            }
        }

        /// <summary>
        /// Changing the label of an errored email entry puts the entry back to ActiveColor.
        /// </summary>
        public string EmailLabel
        {
            get { return emaillabel_m; }
            set
            {
                if (value != emaillabel_m)
                {
                    if (emailentrycolor_m == (Color)Application.Current.Resources["ErrorColor"])
                    {
                        EmailEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    emaillabel_m = value;
                    OnPropertyChanged("EmailLabel");
                }
            }
        }

        /// <summary>
        /// This setter tests the label color rather than the entry color, so setting an error text
        /// in OnSave first resets any old error colors, which OnSave then sets again.
        /// </summary>
        public string PwdLabel
        {
            get { return pwdlabel_m; }
            set
            {
                if (value != pwdlabel_m)
                {
                    if (pwdlabelcolor_m != (Color)Application.Current.Resources["PassiveColor"])
                    {
                        PwdLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        PwdEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    pwdlabel_m = value;
                    OnPropertyChanged("PwdLabel");
                }
            }
        }

        /// <summary>
        /// Same rule as PwdLabel, applied to the confirmation field.
        /// </summary>
        public string PwdLabel2
        {
            get { return pwdlabel2_m; }
            set
            {
                if (value != pwdlabel2_m)
                {
                    if (pwdlabelcolor2_m != (Color)Application.Current.Resources["PassiveColor"])
                    {
                        PwdLabelColor2 = (Color)Application.Current.Resources["PassiveColor"];
                        PwdEntryColor2 = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    pwdlabel2_m = value;
                    OnPropertyChanged("PwdLabel2");
                }
            }
        }

        /// <summary>
        /// After a failed save, the first name label color is ErrorColor. The first edit then
        /// restores the label text, and that call also sets the still-errored entry to
        /// PassiveColor. The next two lines leave the label at PassiveColor and the entry at
        /// ActiveColor.
        /// </summary>
        public string FirstName
        {
            get { return firstname_m; }
            set
            {
                if (value != firstname_m)
                {
                    if (firstnamelabelcolor_m != (Color)Application.Current.Resources["PassiveColor"])
                    {
                        FirstnameLabel = ServerTraduction.GetValue("firstname");
                        FirstnameLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        FirstnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    firstname_m = value;
                    OnPropertyChanged("FirstName");
                }
            }
        }
        /// <summary>
        /// Same reset sequence as FirstName, applied to the last name field.
        /// </summary>
        public string LastName
        {
            get { return lastname_m; }
            set
            {
                if (value != lastname_m)
                {
                    if (lastnamelabelcolor_m != (Color)Application.Current.Resources["PassiveColor"])
                    {
                        LastnameLabel = ServerTraduction.GetValue("lastname");
                        LastnameLabelColor = (Color)Application.Current.Resources["PassiveColor"];
                        LastnameEntryColor = (Color)Application.Current.Resources["ActiveColor"];
                    }
                    lastname_m = value;
                    OnPropertyChanged("LastName");
                }
            }
        }

        /// <summary>
        /// Text that ToogleCheck announces to the screen reader; it is set only from the
        /// NewLetterChkBx setter.
        /// </summary>
        public string NewsLetterAccess
        {
            get { return newsletteraccess_m; }
            set
            {
                if (value != newsletteraccess_m)
                {
                    newsletteraccess_m = value;
                    OnPropertyChanged("NewsLetterAccess");
                }
            }
        }

        /// <summary>
        /// Accessibility hints are computed at read time: they are empty while input is blocked and
        /// otherwise hold the localized edit hint for each field.
        /// </summary>
        public string FirstNameAccess
        {
            get { if (IsInputTransparent) return ""; else return ServerTraduction.GetValue("modiffirstname"); }
        }

        public string LastNameAccess
        {
            get { if (IsInputTransparent) return ""; else return ServerTraduction.GetValue("modiflastname"); }
        }

        public string EmailAccess
        {
            get { if (IsInputTransparent) return ""; else return ServerTraduction.GetValue("modifemail"); }
        }

        public string PwdAccess
        {
            get { if (IsInputTransparent) return ""; else return ServerTraduction.GetValue("modifpwd"); }
        }

        /// <summary>
        /// Text that TooglePwdCheck announces; it is set only from the KeepPwdChkBx setter.
        /// </summary>
        public string KeepPwdAccess
        {
            get
            {
                return keeppwdaccess_m;
            }
            set
            {
                if (value != keeppwdaccess_m)
                {
                    keeppwdaccess_m = value;
                    OnPropertyChanged("KeepPwdAccess");
                }
            }
        }

        /// <summary>
        /// Stores the new image and builds the accessibility text as label, colon, then the checked
        /// or unchecked word. Outside Display mode a period and the double-tap hint are appended,
        /// so a checked box in Creation mode reads newsletter:checked.double-tap-hint.
        /// </summary>
        public ImageSource NewLetterChkBx
        {
            get
            {
                return chkBx_m;
            }
            set
            {
                if (chkBx_m != value)
                {
                    chkBx_m = value;
                    string msg = "";
                    if (value == Checked)
                    {
                        msg = ServerTraduction.GetValue("newsletter") + ":" + ServerTraduction.GetValue("imgcheck");
                    }
                    else
                    {
                        msg = ServerTraduction.GetValue("newsletter") + ":" + ServerTraduction.GetValue("imguncheck");
                    }
                    if (customertype_m != CustomerType.Display)
                        NewsLetterAccess = msg + "." + ServerTraduction.GetValue("doubletaptotoggle");
                    else
                        NewsLetterAccess = msg;
                    OnPropertyChanged("NewLetterChkBx");
                }
            }
        }

        /// <summary>
        /// Same construction as NewLetterChkBx, using the saved-password label and KeepPwdAccess.
        /// </summary>
        public ImageSource KeepPwdChkBx
        {
            get
            {
                return pwdChkBx_m;
            }
            set
            {
                if (pwdChkBx_m != value)
                {
                    pwdChkBx_m = value;
                    string msg = "";
                    if (value == Checked)
                    {
                        msg = ServerTraduction.GetValue("savedpwd") + ":" + ServerTraduction.GetValue("imgcheck");
                    }
                    else
                    {
                        msg = ServerTraduction.GetValue("savedpwd") + ":" + ServerTraduction.GetValue("imguncheck");
                    }
                    if (customertype_m != CustomerType.Display)
                        KeepPwdAccess = msg + "." + ServerTraduction.GetValue("doubletaptotoggle");
                    else
                        KeepPwdAccess = msg;
                    OnPropertyChanged("KeepPwdChkBx");
                }
            }
        }
        /// <summary>
        /// Separator line color: SeparatorColor in Display mode and ActiveColor in the editable
        /// modes.
        /// </summary>
        public Color LineColor
        {
            get { return linecolor_m; }
            set
            {
                if (value != linecolor_m)
                {
                    linecolor_m = value;
                    OnPropertyChanged("LineColor");
                }
            }
        }


        /// <summary>
        /// True blocks editing: it stays true for the whole of Display mode and is also set while
        /// the password popup or a server request is pending. ToogleCheck, TooglePwdCheck and
        /// OnSave do nothing while it is true.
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
        /// The constructor sets 1.0 in Display mode and 0.3 in the editable modes; nothing else in
        /// this class changes it.
        /// </summary>
        public float ModifyOpacity
        {
            get
            {
                return modifyopacity_m;
            }
            set
            {
                if (value != modifyopacity_m)
                {
                    modifyopacity_m = value;
                    OnPropertyChanged("ModifyOpacity");
                }
            }
        }

        /// <summary>
        /// The reverse of ModifyOpacity: 0.3 in Display mode and 1.0 in Creation and Modification.
        /// </summary>
        public float SaveOpacity
        {
            get
            {
                return saveopacity_m;
            }
            set
            {
                if (value != saveopacity_m)
                {
                    saveopacity_m = value;
                    OnPropertyChanged("SaveOpacity");
                }
            }
        }


        /// <summary>
        /// The color properties below are plain notifying wrappers. The field and label setters
        /// above compare their backing fields with the ErrorColor and PassiveColor resources to
        /// decide whether an error display must be cleared.
        /// </summary>
        public Color LastnameEntryColor
        {
            get
            {
                return lastnameentrycolor_m;
            }
            set
            {
                if (value != lastnameentrycolor_m)
                {
                    lastnameentrycolor_m = value;
                    OnPropertyChanged("LastnameEntryColor");
                }
            }
        }

        public Color LastnameLabelColor
        {
            get
            {
                return lastnamelabelcolor_m;
            }
            set
            {
                if (value != lastnamelabelcolor_m)
                {
                    lastnamelabelcolor_m = value;
                    OnPropertyChanged("LastnameLabelColor");
                }
            }
        }

        public Color FirstnameEntryColor
        {
            get
            {
                return firstnameentrycolor_m;
            }
            set
            {
                if (value != firstnameentrycolor_m)
                {
                    firstnameentrycolor_m = value;
                    OnPropertyChanged("FirstnameEntryColor");
                }
            }
        }


        public Color FirstnameLabelColor
        {
            get
            {
                return firstnamelabelcolor_m;
            }
            set
            {
                if (value != firstnamelabelcolor_m)
                {
                    firstnamelabelcolor_m = value;
                    OnPropertyChanged("FirstnameLabelColor");
                }
            }
        }

        public Color PwdEntryColor
        {
            get
            {
                return pwdentrycolor_m;
            }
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
            get
            {
                return pwdlabelcolor_m;
            }
            set
            {
                if (value != pwdlabelcolor_m)
                {
                    pwdlabelcolor_m = value;
                    OnPropertyChanged("PwdLabelColor");
                }
            }
        }

        public Color PwdEntryColor2
        {
            get
            {
                return pwdentrycolor2_m;
            }
            set
            {
                if (value != pwdentrycolor2_m)
                {
                    pwdentrycolor2_m = value;
                    OnPropertyChanged("PwdEntryColor2");
                }
            }
        }


        public Color PwdLabelColor2
        {
            get
            {
                return pwdlabelcolor2_m;
            }
            set
            {
                if (value != pwdlabelcolor2_m)
                {
                    pwdlabelcolor2_m = value;
                    OnPropertyChanged("PwdLabelColor2");
                }
            }
        }

        public Color EmailLabelColor
        {
            get
            {
                return emaillabelcolor_m;
            }
            set
            {
                if (value != emaillabelcolor_m)
                {
                    emaillabelcolor_m = value;
                    OnPropertyChanged("EmailLabelColor");
                }
            }
        }

        public Color EmailEntryColor
        {
            get
            {
                return emailentrycolor_m;
            }
            set
            {
                if (value != emailentrycolor_m)
                {
                    emailentrycolor_m = value;
                    OnPropertyChanged("EmailEntryColor");
                }
            }
        }

        /// <summary>
        /// Bound to a Next control: true only in Creation mode, false in Modification, and left at
        /// its default of false in Display.
        /// </summary>
        public bool IsNextEnabled
        {
            get
            {
                return isnextenabled_m;
            }
            set
            {
                if (value != isnextenabled_m)
                {
                    isnextenabled_m = value;
                    OnPropertyChanged("IsNextEnabled");
                }
            }
        }

        /// <summary>
        /// Loads the checkbox images first, because the checkbox setters called below compare
        /// against Checked. Then it fills the fields for the mode, sets the visual state, and only
        /// at the end clears the password-change flags raised by that filling.
        /// </summary>
        public CustomerViewModel(CustomerType type)
        {
            customertype_m = type;
            // The images come from embedded resources inside a folder named after the current
            // theme file, so a theme change affects only view models constructed afterwards.
            Checked = ImageSource.FromResource("BrimeRel.Images." + Themes.ThemeManager.CurrentThemeFile() + ".yesnewsletter.png");
            UnChecked = ImageSource.FromResource("BrimeRel.Images." + Themes.ThemeManager.CurrentThemeFile() + ".nonewsletter.png");

            // In Creation mode the setters see values equal to their empty fields and return, so
            // no change flag or notification is raised; the newsletter box starts checked and
            // keep-password starts unchecked.
            if (type == CustomerType.Creation)
            {
                LTAG = "CustomerCreationPage";
                LastName = "";
                FirstName = "";
                UEmail = "";
                UPassword = "";
                UPassword2 = "";
                pwdchanged = false;
                LogName = ServerTraduction.GetValue("profile");
                NewLetterChkBx = Checked;
                KeepPwdChkBx = UnChecked;

            }
            else
            {
                // Modification and Display start from the logged-in account held in
                // App.currentAccount.
                LastName = App.currentAccount.LastName;
                FirstName = App.currentAccount.FirstName;
                UEmail = App.currentAccount.Email;
                // Both password entries get the same fixed text, so OnSave's emptiness and match
                // checks pass unless the user edits one of them. pwdchanged is reset right after,
                // so this filling does not count as an edit.
                UPassword = "myfake";
                UPassword2 = "myfake";
                pwdchanged = false;
                if (!App.currentAccount.NewsLetter)
                {
                    NewLetterChkBx = UnChecked;
                }
                else
                {
                    NewLetterChkBx = Checked;
                }
                // Keep-password shows checked exactly when a non-empty value is stored under
                // lastUserPwd in Preferences.
                if (Preferences.Get("lastUserPwd", "") == "")
                {
                    KeepPwdChkBx = UnChecked;
                }
                else
                {
                    KeepPwdChkBx = Checked;
                }
            }


            // Display mode blocks input, dims Save, and uses the separator color for lines.
            if (type == CustomerType.Display)
            {
                LTAG = "CustomerDisplayPage";
                pageaccess_m = ServerTraduction.GetValue("customerscreen");
                SaveOpacity = 0.3f;
                ModifyOpacity = 1.0f;
                LineColor = (Color)Application.Current.Resources["SeparatorColor"];
                IsInputTransparent = true;
            }
            else
            {
                // Creation also passes through here, so its LTAG ends as CustomerModifPage and
                // both editable modes share the same opacities, line color and unblocked input.
                LTAG = "CustomerModifPage";
                pageaccess_m = ServerTraduction.GetValue("customermodifscreen");
                SaveOpacity = 1.0f;
                ModifyOpacity = 0.3f;
                LineColor = (Color)Application.Current.Resources["ActiveColor"];
                IsInputTransparent = false;

                if (type == CustomerType.Modification)
                {
                    IsNextEnabled = false;
                }
                else
                {
                    IsNextEnabled = true;

                }
            }

            // UPassword set this flag during prefilling in the non-creation modes; it is cleared
            // so that only user edits count.
            haspwdchanged_m = false;
            // The base popup entry is masked because it asks for a password.
            PopUpEntryIsPassword = true;
            OnProfileCommand = new Command(() => OnProfile());
            OnModifyCommand = new Command(() => OnModify());
            OnSaveCommand = new Command(() => OnSave());
            OnBackCommand = new Command(() => OnBack());
            OnNewLetter = new Command(() => ToogleCheck());

            OnKeepPwd = new Command(() => TooglePwdCheck());
        }

        /// <summary>
        /// Flips the newsletter box only while input is allowed. The new accessibility text is
        /// announced once after 500 ms, since the timer callback returns false.
        /// </summary>
        void ToogleCheck()
        {
            if (!IsInputTransparent)
            {
                if (chkBx_m == Checked)
                {
                    NewLetterChkBx = UnChecked;
                }
                else
                {
                    NewLetterChkBx = Checked;
                }
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    DependencyService.Get<IAccessibility>().AnnounceAccessibility(NewsLetterAccess);
                    return false;
                });
            }
        }


        /// <summary>
        /// Same flip-and-announce sequence as ToogleCheck, for the keep-password box and
        /// KeepPwdAccess.
        /// </summary>
        void TooglePwdCheck()
        {
            if (!IsInputTransparent)
            {
                if (pwdChkBx_m == Checked)
                {
                    KeepPwdChkBx = UnChecked;
                }
                else
                {
                    KeepPwdChkBx = Checked;
                }
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    DependencyService.Get<IAccessibility>().AnnounceAccessibility(KeepPwdAccess);
                    return false;
                });
            }
        }

        void ShowProfil()
        {
        }

        /// <summary>
        /// Only Display mode opens the editing page. isNavigating_m stays true here; the new page
        /// brings its own view model, which starts with the flag cleared.
        /// </summary>
        void OnModify()
        {
            if (isNavigating_m)
                return;

            if (customertype_m == CustomerType.Display)
            {
                isNavigating_m = true;
                mPage.Navigate(new CustomerPage(CustomerType.Modification));
            }
        }

        /// <summary>
        /// The save action. It checks the fields in this order: first name, last name, forbidden
        /// characters, email, password, confirmation, then whether the two passwords match. The
        /// first failure marks its field and returns; after all checks pass, it branches on the
        /// mode.
        /// </summary>
        void OnSave()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "User click on Save");

            // Nothing happens in Display mode, while a popup or request holds the input, or during
            // a navigation.
            if (IsInputTransparent || isNavigating_m)
                return;

            // Both null and empty are rejected. The label turns into an error message, and typing
            // in the field later restores it through the FirstName setter.
            if (firstname_m == "" || firstname_m == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "firstname missing");
                FirstnameLabel = ServerTraduction.GetValue("firstnamemissing");
                FirstnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                FirstnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }
            if (lastname_m == "" || lastname_m == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "last name missing");
                LastnameLabel = ServerTraduction.GetValue("lastnamemissing");
                LastnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                LastnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }

            // The whole name must consist of characters other than <, >, =, { and }. For example
            // "Anna" passes and "Anna{" fails; an empty string would match, but the checks above
            // already rejected it.
            if (!Regex.IsMatch(firstname_m, "^[^<>={}]*$"))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "firstname notvalide");
                FirstnameLabel = ServerTraduction.GetValue("firstnamenotvalid");
                FirstnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                FirstnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                return;
            }

            // Same character rule as for the first name, with the error shown on the last name
            // field.
            if (!Regex.IsMatch(lastname_m, "^[^<>={}]*$"))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "lastname notvalide");
                LastnameLabel = ServerTraduction.GetValue("lastnamenotvalid");
                LastnameLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                LastnameEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                return;
            }

            // Null or empty email; the error clears through the UEmail setter once the user types.
            if (email_m == "" || email_m == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "email missing");
                EmailLabel = ServerTraduction.GetValue("emailmissing");
                EmailLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                EmailEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }
            // A loose format test: the text needs an @ and a dot anywhere in it and must contain
            // no space. "a@b" fails for lack of a dot, while "a.b@c" passes.
            if (!email_m.Contains("@") || !(email_m.Contains(".")) || email_m.Contains(" "))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "email wrong format");
                EmailLabel = ServerTraduction.GetValue("email") + " : " + ServerTraduction.GetValue("invalidentry");
                EmailLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                EmailEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }

            // In Modification and Display these fields hold the fixed prefill text, so this check
            // fails only after the user clears them.
            if (password_m == "" || password_m == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "password missing");
                PwdLabel = ServerTraduction.GetValue("pwdmissing");
                PwdEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                PwdLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }
            if (password2_m == "" || password2_m == null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "password confirmation missing");
                PwdLabel2 = ServerTraduction.GetValue("pwdmissing");
                PwdEntryColor2 = (Color)Application.Current.Resources["ErrorColor"];
                PwdLabelColor2 = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }

            // Exact, case-sensitive comparison; only the confirmation field is marked on a
            // mismatch.
            if (password_m != password2_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "passwords mismatch");
                PwdLabel2 = ServerTraduction.GetValue("pwderrormatching");
                IsInputTransparent = false;
                PwdEntryColor2 = (Color)Application.Current.Resources["ErrorColor"];
                PwdLabelColor2 = (Color)Application.Current.Resources["ErrorColor"];
                IsInputTransparent = false;
                isNavigating_m = false;
                return;
            }



            // With NavBackImgSrc null, OnBack does nothing, so the user cannot leave while the
            // request runs. The failure and cancel paths set it back to BaseViewModel.BackImgSrc.
            NavBackImgSrc = null;

            // Creation goes straight to the server after a network check. On a network failure, a
            // dialog offers a retry, which calls Creation2 once after 500 ms, or a cancel, which
            // releases both locks.
            if (customertype_m == CustomerType.Creation)
            {
                CheckNetwork(() =>
                {
                    Creation2();
                },
                () =>
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                    () =>
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            Creation2();
                            return false;
                        });
                    },
                    () =>
                    {
                        isNavigating_m = false;
                        IsInputTransparent = false;
                    }, false);
                });
            }
            else if (customertype_m == CustomerType.Modification)
            {

                // If the main password entry was edited, the popup asks for the old password;
                // otherwise it asks for the password itself. OnModifConfirmed and
                // SendingAccountCreation read the answer from PopUpEntryInput.
                if (haspwdchanged_m)
                {
                    PopUpEntryMessageText = ServerTraduction.GetValue("oldpwd");

                }
                else
                {
                    PopUpEntryMessageText = ServerTraduction.GetValue("password");
                }
                // Input is blocked while the popup is open, but isNavigating_m is cleared so that
                // the popup's own buttons can proceed.
                IsInputTransparent = true;
                isNavigating_m = false;
                if (mPopupEntryView != null)
                {
                    PopUpEntryIsPassword = true;
                    // The confirm button leads to OnModifConfirmed and the cancel button to
                    // OnModifCancelled, which hides the popup and unlocks the page.
                    DisplayEntryDialog(ServerTraduction.GetValue("confirmation"), PopUpEntryMessageText, "", () => { OnModifConfirmed(); },
                    () =>
                    {
                        OnModifCancelled();
                    });
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnSave: mPopupENtryDialogView is null");
                }
            }
        }

        /// <summary>
        /// Sends the account creation with the form values. The password is the typed one when a
        /// password entry was edited; otherwise it is the decrypted value from lastUserPwd, or an
        /// empty string if nothing is stored.
        /// </summary>
        void Creation2()
        {
            string tmppwd = "";
            bool newsletter = false;
            if (chkBx_m == Checked)
            {
                newsletter = true;
            }

            if (pwdchanged)
            {
                tmppwd = password_m;
            }
            else
            {
                string pwd = Preferences.Get("lastUserPwd", "");
                if (pwd != "")
                    tmppwd = Crypto.DESDecrypt(pwd, App.secretkey);
            }

            try
            {
                IsWaiting = true;
                // The result is routed to EndAccountCreation; tmppwd is passed for both password
                // arguments of AccountCreation.
                ObviFen.BeldarioServerCom.Callback<CustomerJsonResult>(App.com.AccountCreation(email_m, firstname_m, lastname_m, newsletter, tmppwd, tmppwd), (result) => EndAccountCreation(result));
                // The timer is created after the request and stored in App.servertimer, which
                // EndAccountCreation checks before handling any result. It is also given
                // EndAccountCreation and an action that sends the identical request again.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndAccountCreation,
                () =>
                {
                    ObviFen.BeldarioServerCom.Callback<CustomerJsonResult>(App.com.AccountCreation(email_m, firstname_m, lastname_m, newsletter, tmppwd, tmppwd), (result) => EndAccountCreation(result));
                });
                App.servertimer.Start();
            }
            catch (Exception e)
            {
                // If sending throws, the timer is stopped and cleared, the locks are released, and
                // the exception text is appended to the network error dialog.
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsInputTransparent = false;
                isNavigating_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"));
            }
        }
        /// <summary>
        /// Handles the result of both the creation request and the edition request. It acts only
        /// while App.servertimer exists and names this handler and this object, so late or
        /// duplicate results are ignored.
        /// </summary>
        public void EndAccountCreation(CustomerJsonResult creationResult)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndAccountCreation");

            // The waiting indicator is cleared before the guards, so even an ignored result hides
            // it.
            IsWaiting = false;
            if (App.servertimer == null)
            {
                return;
            }

            // The request text of the timer must contain both "EndAccountCreation" and this
            // object's ToString() text for the result to be handled here.
            if (!(App.servertimer.GetRequest().Contains("EndAccountCreation") && App.servertimer.GetRequest().Contains(ToString())))
                return;

            // Stopping and nulling the shared timer makes any further copy of this result stop at
            // the null check above.
            App.servertimer?.Stop();
            App.servertimer = null;


            mPopupEntryView.HideDialog();
            PageAccessibility = true;
            // On success the form values are copied into App.currentAccount, the checkbox images
            // become bools, and the credit count comes from the server's Customer object.
            if (creationResult.Ok)
            {
                if (mPopupEntryView != null)
                {
                    mPopupEntryView.HideDialog();
                    PageAccessibility = true;
                }

                App.currentAccount.LastName = lastname_m;
                App.currentAccount.FirstName = firstname_m;
                App.currentAccount.Email = email_m;
                if (chkBx_m == Checked)
                {
                    App.currentAccount.NewsLetter = true;
                }
                else
                {
                    App.currentAccount.NewsLetter = false;
                }
                if (pwdChkBx_m == Checked)
                {
                    App.currentAccount.KeepPwd = true;
                }
                else
                {
                    App.currentAccount.KeepPwd = false;
                }
                App.currentAccount.NbCredit = creationResult.Customer.NbCredit;

                // After a creation, the typed password is stored encrypted when keep-password is
                // checked and cleared otherwise. The user is marked as logged in, and the profile
                // list is fetched with the same network-check-and-retry pattern used in OnSave.
                if (customertype_m == CustomerType.Creation)
                {
                    if (App.currentAccount.KeepPwd)
                    {
                        Preferences.Set("lastUserPwd", Crypto.DESEncrypt(password_m, App.secretkey));

                    }
                    else
                    {
                        Preferences.Set("lastUserPwd", "");
                    }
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
                                            },
                                            () =>
                                            {
                                                IsInputTransparent = false;
                                                isNavigating_m = false;
                                            }, false);
                            });

                }
                else
                {
                    // navigation to display
                    if (customertype_m == CustomerType.Modification)
                        mPage.Navigate(new CustomerPage(CustomerType.Display));
                }



            }
            else
            {
                // On failure, the server message is logged and shown. Every dialog button path
                // clears the locks and restores the back button on the main thread.
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "Account creation failed: " + creationResult.Msg);
                // Compares the exact server message text. On a match, the localized
                // already-registered message is shown, the email and password entries are emptied,
                // and the email field is marked with ErrorColor.
                if (creationResult.Msg == "Un compte existe déjà avec cet email.")
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("alreadyRegisteredEmail"), ServerTraduction.GetValue("ok"), null, () =>
                    {
                        // The UI updates run through BeginInvokeOnMainThread, because the dialog
                        // callback may not run on the main thread.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            IsInputTransparent = false;
                            isNavigating_m = false;
                            NavBackImgSrc = BaseViewModel.BackImgSrc;
                            UPassword = "";
                            UEmail = "";
                            EmailLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                            EmailEntryColor = (Color)Application.Current.Resources["ErrorColor"];

                        });

                    });
                }
                else
                    DisplayDialog(ServerTraduction.GetValue("servererror"), creationResult.Msg, ServerTraduction.GetValue("ok"), null, () =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            isNavigating_m = false;
                            IsInputTransparent = false;
                            NavBackImgSrc = BaseViewModel.BackImgSrc;
                        });
                    });
            }
        }
        /// <summary>
        /// Opens the profile list, but only from Display mode; the flag prevents a second tap from
        /// navigating twice.
        /// </summary>
        void OnProfile()
        {
            if (isNavigating_m)
                return;

            if (customertype_m == CustomerType.Display)
            {
                isNavigating_m = true;
                mPage.Navigate(new ProfileListPage());
            }
        }


        /// <summary>
        /// Runs when the password popup is confirmed; confirm holds what the user typed there. If
        /// the password was edited, the new password is stored when keep-password is checked. If
        /// not, the popup answer is stored, since it is then the current password. An unchecked box
        /// clears lastUserPwd either way.
        /// </summary>
        void OnModifConfirmed()
        {
            // sendreequest
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request AccountEdition");
            IsInputTransparent = true;
            string confirm = PopUpEntryInput;
            if (pwdchanged)
            {
                if (pwdChkBx_m == Checked)
                {
                    Preferences.Set("lastUserPwd", Crypto.DESEncrypt(password_m, App.secretkey));

                }
                else
                {
                    Preferences.Set("lastUserPwd", "");
                }

            }
            else
            {
                if (pwdChkBx_m != Checked)
                {
                    Preferences.Set("lastUserPwd", "");
                }
                else
                {
                    Preferences.Set("lastUserPwd", Crypto.DESEncrypt(confirm, App.secretkey));

                }
            }

            // Sends the edition after a network check; a network failure offers a retry after 500
            // ms or a cancel that releases the locks.
            CheckNetwork(() =>
                        {
                            SendingAccountCreation();
                        },
                        () =>
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                        () =>
                                        {
                                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                            {
                                                SendingAccountCreation();
                                                return false;
                                            });
                                        },
                                        () =>
                                        {
                                            IsInputTransparent = false;
                                            isNavigating_m = false;
                                        }, false);
                        });
        }

        /// <summary>
        /// Closing the popup without confirming returns the page to its editable state and brings
        /// back the back button that OnSave removed.
        /// </summary>
        void OnModifCancelled()
        {
            if (mPopupEntryView != null)
            {
                mPopupEntryView.HideDialog();
                PageAccessibility = true;
            }
            IsInputTransparent = false;
            isNavigating_m = false;
            NavBackImgSrc = BaseViewModel.BackImgSrc;
        }

        /// <summary>
        /// Handles the profile list fetched after an account creation. It uses the same timer guard
        /// as EndAccountCreation, but keyed on "EndProfilList".
        /// </summary>
        void EndProfilList(ProfilsListJsonResult profilListResult)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndProfilList");
            IsWaiting = false;

            if (App.servertimer == null)
            {
                return;
            }

            if (!(App.servertimer.GetRequest().Contains("EndProfilList") && App.servertimer.GetRequest().Contains(ToString())))
                return;

            App.servertimer?.Stop();
            App.servertimer = null;


            if (profilListResult.Ok)
            {
                // The account's profile list is cleared and rebuilt from the server result, with
                // empty or zero defaults for the optional values.
                App.currentAccount.ProfileList.Clear();
                foreach (var pro in profilListResult.Profils)
                {
                    var newuser = new User()
                    {
                        LastName = pro.Lastname,
                        FirstName = pro.Firstname,
                        AcceptationCLUF = true,
                        ID = pro.Id.Value,
                        Height = "",
                        Weight = "",
                        Sexe = 0,
                        Pathology = 0,

                    };
                    // Size and weight are nullable on the server side and are stored as strings;
                    // when a value is missing, the field keeps its empty string.
                    if (pro.Size.HasValue)
                    {
                        newuser.Height = pro.Size.ToString();
                    }
                    if (pro.Weight.HasValue)
                    {
                        newuser.Weight = pro.Weight.ToString();
                    }
                    if (pro.Sex.HasValue)
                    {
                        newuser.Sexe = pro.Sex.Value;
                    }
                    // The pathology number is the second underscore-separated piece of its name,
                    // so a name such as A_12 or A_12_B gives 12. A name without an underscore
                    // leaves 0, and a non-numeric second piece makes int.Parse throw a
                    // FormatException.
                    if (pro.Pathology != null)
                    {
                        string[] sto = pro.Pathology.Name.Split('_');
                        if (sto.Length >= 2)
                        {
                            newuser.Pathology = int.Parse(sto[1]);
                        }
                    }
                    App.currentAccount.ProfileList.Add(newuser);
                }
                // A fresh account is expected to come back with exactly one profile. That profile
                // is copied twice, into the current user and the selected user, and the profile
                // edition page opens in Modification mode. Any other count, zero included, only
                // logs a warning.
                if (App.currentAccount.ProfileList.Count == 1)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Navigate to ProfilePageModif");
                    App.currentUser = ProfileListViewModel.CopyUser(App.currentAccount.ProfileList[0]);
                    App.currentSelectedUser = ProfileListViewModel.CopyUser(App.currentAccount.ProfileList[0]);
                    mPage.Navigate(new RealProfileEditionPage(ProfileViewModel.ProfileType.Modification));
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "!!!!Return multiple profil at account creation!!!!!!!!!!!!!!");
                }



            }
            else
            {
                // On failure, the server message is shown both in the email label and in a dialog,
                // and the locks are released on the main thread.
                LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error when getting profiles : " + profilListResult.Msg);
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsInputTransparent = false;
                    isNavigating_m = false;
                    EmailLabel = profilListResult.Msg;
                    EmailLabelColor = (Color)Application.Current.Resources["ErrorColor"];
                    EmailEntryColor = (Color)Application.Current.Resources["ErrorColor"];
                    DisplayDialog(ServerTraduction.GetValue("servererror"), profilListResult.Msg, ServerTraduction.GetValue("ok"), null, () =>
                    {
                        NavBackImgSrc = BaseViewModel.BackImgSrc;
                    });
                });
            }

        }

        /// <summary>
        /// On the first appearance, the page and the popup views are looked up by name. Every popup
        /// and navigation call above relies on these references, so they stay null until this runs.
        /// CheckPopUp receives whether this is the first appearance.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                mPage = (CustomerPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((CustomerPage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((CustomerPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((CustomerPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                mPopupEntryContentView = ((CustomerPage)mPage).FindByName<ContentView>("popupEntryContentView");
                mPopupEntryView = ((CustomerPage)mPage).FindEntryView("popupEntryContentView");
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
            }
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }
        /// <summary>
        /// Sends the hardware back press through the same OnBack logic and always returns true.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBackButtonPressed");
            OnBack();
            return true;
        }


        /// <summary>
        /// Does nothing while navigating or while a save has removed the back button by setting
        /// NavBackImgSrc to null.
        /// </summary>
        protected override void OnBack()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack");
            if (isNavigating_m)
                return;

            if (NavBackImgSrc != null)
            {
                isNavigating_m = true;
                // The page goes back to the login screen when the previous page's name contains
                // LoginScreen or no user is selected (ID 0). Otherwise, Modification returns to
                // Display and the other modes go to the home page.
                if ((CustomViewExtensions.GetLastPageName().Contains("LoginScreen")) || (App.currentUser.ID == 0))
                {
                    mPage.Navigate(new LoginScreen());
                }
                else
                {
                    if (customertype_m == CustomerType.Modification)
                    {
                        mPage.Navigate(new CustomerPage(CustomerType.Display));
                    }
                    else
                    {
                        mPage.Navigate(new RealHomePage());
                    }
                }
            }
        }


        /*########################################################################################################
 *                                      Account Creation(from here after login button pushed)
 * ########################################################################################################
 */
        /*######################################
                    Getting profiles List
  * ####################################### */
        public void GettingProfilsList()
        {

            // Requests the account's profiles, sending results to EndProfilList. The timer is set
            // up like the one in Creation2, and a thrown exception clears the timer, releases the
            // locks and shows the error text.
            try
            {
                IsWaiting = true;
                ObviFen.BeldarioServerCom.Callback<ProfilsListJsonResult>(App.com.ProfilsList(),
                        (result) =>
                        {
                            EndProfilList(result);
                        });
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout),
                                    EndProfilList,
                                    () =>
                                    {
                                        ObviFen.BeldarioServerCom.Callback<ProfilsListJsonResult>(App.com.ProfilsList(),
                                            (result) =>
                                            {
                                                EndProfilList(result);
                                            });
                                    });
                App.servertimer.Start();
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "Request ProfilsList failed: " + e.ToString());
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsInputTransparent = false;
                isNavigating_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"));
            }
        }

        /// <summary>
        /// Sends the account edition with confirm, the popup answer, as the current password. The
        /// new password is the typed one when a password entry was edited, and otherwise confirm
        /// again; for example, after editing only the name and typing "abc" in the popup, both
        /// new-password arguments are "abc".
        /// </summary>
        private void SendingAccountCreation()
        {
            IsInputTransparent = true;
            bool newsletter = false;
            string confirm = PopUpEntryInput;
            if (chkBx_m == Checked)
            {
                newsletter = true;
            }
            string tmppwd = "";
            if (pwdchanged)
            {
                tmppwd = password_m;
            }
            else
            {
                tmppwd = confirm;
            }
            try
            {
                IsWaiting = true;
                // The result goes to EndAccountCreation, whose guard looks for that handler name
                // in the timer's request, so both requests share one end handler.
                ObviFen.BeldarioServerCom.Callback<CustomerJsonResult>(App.com.AccountEdition(email_m, firstname_m, lastname_m, newsletter, confirm, tmppwd, tmppwd), (result) => EndAccountCreation(result));
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndAccountCreation,
                () =>
                {
                    ObviFen.BeldarioServerCom.Callback<CustomerJsonResult>(App.com.AccountEdition(email_m, firstname_m, lastname_m, newsletter, confirm, tmppwd, tmppwd), (result) => EndAccountCreation(result));
                });
                App.servertimer.Start();
            }
            catch (Exception e)
            {
                // The same cleanup as in Creation2: the timer is cleared, the locks are released,
                // and the exception text is shown.
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsInputTransparent = false;
                isNavigating_m = false;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(), ServerTraduction.GetValue("ok"));
            }
        }
    }

}
