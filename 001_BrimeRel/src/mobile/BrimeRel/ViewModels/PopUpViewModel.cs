/*
 * A base view model that drives four in-page popups by setting bindable text, color, padding and
 * command properties that the popup views bind to: a message dialog with optional OK and cancel
 * buttons, a text-entry dialog with a show/hide password toggle, a list picker, and a SAV contact
 * dialog. Each Display method does nothing unless its view field has been assigned. When it does
 * run, it hides the navigation back image, turns page accessibility off, updates the bound texts
 * on the main thread, and builds fresh commands that capture the caller's callbacks. Shared
 * helpers check network and GPS availability with timers and check credits and usage before
 * navigating to session pages. When a page appears, CheckPopUp builds an accessibility
 * announcement from whichever popup is open, then runs the focus and after-speech actions
 * registered through SetFocusOnAppearing.
 */
namespace BrimeRel.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Xamarin.Forms;
    using BrimeRel.Models;
    using BrimeRel.Themes;
    using BrimeRel.DependencyServices;
    using BrimeRel.Views.PopupDialogs;
    using BrimeRel.Views;
    using Application = Xamarin.Forms.Application;
    using Xamarin.Essentials;

    /// <summary>
    /// Base view model handling the popup dialogs of a page
    /// </summary>
    public class PopUpViewModel : BaseViewModel
    {
        /// <summary>
        /// Upper bound on polls in CheckNetwork. The poll that raises nbtry to this value runs
        /// cmdKO and stops the timer, so two failed polls end the check.
        /// </summary>
        public static readonly int MAX_INTERNET_NBTRY = 2;

        /// <summary>
        /// Poll counter for the CheckNetwork timer. Every new check resets it to zero, so two
        /// checks running at once share and reset the same counter.
        /// </summary>
        protected int nbtry;

        #region Constructor

        /// <summary>
        /// Sets the tag that the log calls in this class use, then logs the construction.
        /// </summary>
        public PopUpViewModel()
        {
            LTAG = "PopUpViewModel";
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Constructor");
        }

        #endregion

        #region popup and popup modal view

        /// <summary>
        /// The title, message and button texts below feed the generic dialog shown by
        /// DisplayDialog. A null button text there becomes an empty string here, never null.
        /// </summary>
        private string mPopUpTitleText = string.Empty;

        public string PopUpTitleText
        {
            get { return this.mPopUpTitleText; }
            set { SetProperty(ref this.mPopUpTitleText, value, "PopUpTitleText"); }
        }

        private string mPopUpMessageText = string.Empty;

        public string PopUpMessageText
        {
            get { return this.mPopUpMessageText; }
            set { SetProperty(ref mPopUpMessageText, value, "PopUpMessageText"); }
        }

        private string mPopUpOkButtonText = string.Empty;

        public string PopUpOkButtonText
        {
            get { return this.mPopUpOkButtonText; }
            set { SetProperty(ref this.mPopUpOkButtonText, value, "PopUpOkButtonText"); }
        }

        private string mPopUpCancelButtonText = string.Empty;

        public string PopUpCancelButtonText
        {
            get { return this.mPopUpCancelButtonText; }
            set { SetProperty(ref this.mPopUpCancelButtonText, value, "PopUpCancelButtonText"); }
        }

        /// <summary>
        /// Holds "title.message" from the last DisplayDialog call. CheckPopUp appends it to the
        /// page announcement while the dialog is open.
        /// </summary>
        private string mPopUpDialogAccess = string.Empty;

        public string PopUpDialogAccess
        {
            get { return this.mPopUpDialogAccess; }
            set { SetProperty(ref this.mPopUpDialogAccess, value, "PopUpDialogAccess"); }
        }

        /// <summary>
        /// Default cancel padding. DisplayDialog switches it to (5,0,20,0) for a cancel text under
        /// six characters and nothing here switches it back, so later dialogs on the same view
        /// model keep the wider padding.
        /// </summary>
        private Thickness mPopUpCancelPadding = new Thickness(5, 0, 0, 0);

        public Thickness PopUpCancelPadding
        {
            get { return this.mPopUpCancelPadding; }
            set { SetProperty(ref this.mPopUpCancelPadding, value, "PopUpCancelPadding"); }
        }

        /// <summary>
        /// Default OK padding. DisplayDialog switches it to (40,0,5,0) for an OK text under six
        /// characters and nothing here switches it back.
        /// </summary>
        private Thickness mPopUpOKPadding = new Thickness(0, 0, 5, 0);

        public Thickness PopUpOKPadding
        {
            get { return this.mPopUpOKPadding; }
            set { SetProperty(ref this.mPopUpOKPadding, value, "PopUpOKPadding"); }
        }

        /// <summary>
        /// Texts of the entry dialog. DisplayEntryDialog sets all of them on the main thread before
        /// it opens the view.
        /// </summary>
        private string mPopUpEntryTitleText = string.Empty;

        public string PopUpEntryTitleText
        {
            get { return this.mPopUpEntryTitleText; }
            set { SetProperty(ref this.mPopUpEntryTitleText, value, "PopUpEntryTitleText"); }
        }

        private string mPopUpEntryMessageText = string.Empty;

        public string PopUpEntryMessageText
        {
            get { return this.mPopUpEntryMessageText; }
            set { SetProperty(ref this.mPopUpEntryMessageText, value, "PopUpEntryMessageText"); }
        }

        /// <summary>
        /// Holds "title.message" from the last DisplayEntryDialog call. CheckPopUp reads it while
        /// the entry view is open.
        /// </summary>
        private string mPopUpEntryAccess = string.Empty;

        public string PopUpEntryAccess
        {
            get { return this.mPopUpEntryAccess; }
            set { SetProperty(ref this.mPopUpEntryAccess, value, "PopUpEntryAccess"); }
        }

        /// <summary>
        /// Seeded from the entry argument of DisplayEntryDialog each time the entry dialog is
        /// shown.
        /// </summary>
        private string mPopUpEntryInput = string.Empty;

        public string PopUpEntryInput
        {
            get { return this.mPopUpEntryInput; }
            set { SetProperty(ref this.mPopUpEntryInput, value, "PopUpEntryInput"); }
        }

        /// <summary>
        /// Read from the current application resources when the view model is built. The
        /// "ActiveColor" key must exist and hold a Color at that moment, or construction fails on
        /// the lookup or the cast.
        /// </summary>
        private Color mPopUpEntryColor = (Color)Application.Current.Resources["ActiveColor"];

        public Color PopUpEntryColor
        {
            get { return this.mPopUpEntryColor; }
            set { SetProperty(ref this.mPopUpEntryColor, value, "PopUpEntryColor"); }
        }

        /// <summary>
        /// Same rule as above for the "PopupTextColor" resource: it must be present and be a Color
        /// when the view model is created.
        /// </summary>
        private Color mPopUpEntryLabelColor = (Color)Application.Current.Resources["PopupTextColor"];

        public Color PopUpEntryLabelColor
        {
            get { return this.mPopUpEntryLabelColor; }
            set { SetProperty(ref this.mPopUpEntryLabelColor, value, "PopUpEntryLabelColor"); }
        }

        /// <summary>
        /// Starts false. Each run of PopUpHideShowPwdCommand flips it, and DisplayEntryDialog does
        /// not reset it, so a later entry dialog opens in whatever state the last toggle left.
        /// </summary>
        private bool mPopUpEntryIsPassword;

        public bool PopUpEntryIsPassword
        {
            get { return this.mPopUpEntryIsPassword; }
            set { SetProperty(ref this.mPopUpEntryIsPassword, value, "PopUpEntryIsPassword"); }
        }

        /// <summary>
        /// The setter compares by reference and raises the change only for a different instance.
        /// The toggle command depends on this reference identity when it tests against the static
        /// EyeDisabled image.
        /// </summary>
        public ImageSource PopUpEye
        {
            get { return this.popupeyeimg_m; }
            set { if (this.popupeyeimg_m != value) { this.popupeyeimg_m = value; this.OnPropertyChanged("PopUpEye"); } }
        }

        /// <summary>
        /// Spoken hint for the eye button. It switches between the "taptoshowpwd" and
        /// "taptohidepwd" translations in step with the icon.
        /// </summary>
        private string mPwdEyeAcces = string.Empty;

        public string PwdEyeAcces
        {
            get { return this.mPwdEyeAcces; }
            set { SetProperty(ref this.mPwdEyeAcces, value, "PwdEyeAcces"); }
        }

        private string mPopUpListTitleText = string.Empty;

        public string PopUpListTitleText
        {
            get { return this.mPopUpListTitleText; }
            set { SetProperty(ref this.mPopUpListTitleText, value, "PopUpListTitleText"); }
        }

        /// <summary>
        /// Items shown by the list dialog, stored in itemsSource_m (declared further down).
        /// DisplayListDialog replaces the whole collection, not its contents.
        /// </summary>
        public ObservableCollection<ProfilModelItem> PopUpListItemsSource
        {
            get { return this.itemsSource_m; }
            set { SetProperty(ref this.itemsSource_m, value, "PopUpListItemsSource"); }
        }

        /// <summary>
        /// Read from ServerTraduction on each get. No change is ever raised for it, so a binding
        /// only picks up the value present when it first reads.
        /// </summary>
        public string ItemAccess
        {
            get { return ServerTraduction.GetValue("doubletaptoselect"); }
        }

        /// <summary>
        /// Text of the last item picked in the list dialog. It stays an empty string until the
        /// first pick and is returned by GetSelectedItemText.
        /// </summary>
        private string selection_m = "";
        /// <summary>
        /// The backing field is only ever assigned null, so the getter yields null. The setter
        /// passes the tapped value to SelectedItemTapped and then raises the change, so a bound
        /// list reads null back and its selection is cleared.
        /// </summary>
        public ProfilModelItem PopUpListSelectedItem
        {
            get { return this.selecteditem_m; }
            set
            {
                this.selecteditem_m = null; // force to clean VM property to avoid messing with PropertyChanges and launching OnSelect at class init

                this.SelectedItemTapped(value);

                this.OnPropertyChanged("PopUpListSelectedItem");
            }
        }

        /// <summary>
        /// Handles a pick from the list dialog: stores the item text, runs the callback saved by
        /// DisplayListDialog, restores the standard back image, hides the list view and turns page
        /// accessibility back on. A null item, such as the one the list sends when its selection is
        /// cleared, is ignored. A non-null item requires that DisplayListDialog ran before, since
        /// that call sets both the callback and the shown list view.
        /// </summary>
        public void SelectedItemTapped(ProfilModelItem item)
        {
            if (item != null)
            {
                this.selection_m = item.ItemText;

                // Runs before the popup hides and after selection_m is updated, so the callback
                // can already read the new choice through GetSelectedItemText.
                this.PopListOnSelect_m();

                // SHOW BACK BUTTON
                this.NavBackImgSrc = BaseViewModel.BackImgSrc;

                this.mPopupListView.HideDialog();
                this.PageAccessibility = true;
            }
        }

        public string GetSelectedItemText()
        {
            return this.selection_m;
        }

        /// <summary>
        /// Each Display method replaces the command properties below with new instances that
        /// capture that call's callbacks. Bound buttons switch to the new command when
        /// PropertyChanged is raised.
        /// </summary>
        private Command mPopUpOkButtonCommand;

        public Command PopUpOkButtonCommand
        {
            get { return this.mPopUpOkButtonCommand; }
            set { SetProperty(ref this.mPopUpOkButtonCommand, value, "PopUpOkButtonCommand"); }
        }

        private Command mPopUpCancelButtonCommand;

        public Command PopUpCancelButtonCommand
        {
            get { return this.mPopUpCancelButtonCommand; }
            set { SetProperty(ref this.mPopUpCancelButtonCommand, value, "PopUpCancelButtonCommand"); }
        }

        private Command mPopUpEntryCancelCommand;

        public Command PopUpEntryCancelCommand
        {
            get { return this.mPopUpEntryCancelCommand; }
            set { SetProperty(ref this.mPopUpEntryCancelCommand, value, "PopUpEntryCancelCommand"); }
        }

        private Command mPopUpEntryValidCommand;

        public Command PopUpEntryValidCommand
        {
            get { return this.mPopUpEntryValidCommand; }
            set { SetProperty(ref this.mPopUpEntryValidCommand, value, "PopUpEntryValidCommand"); }
        }

        private Command mPopUpHideShowPwdCommand;

        public Command PopUpHideShowPwdCommand
        {
            get { return this.mPopUpHideShowPwdCommand; }
            set { SetProperty(ref this.mPopUpHideShowPwdCommand, value, "PopUpHideShowPwdCommand"); }
        }

        private Command mPopUpSAVOkButtonCommand;

        public Command PopUpSAVOkButtonCommand
        {
            get { return this.mPopUpSAVOkButtonCommand; }
            set { SetProperty(ref this.mPopUpSAVOkButtonCommand, value, "PopUpSAVOkButtonCommand"); }
        }

        /// <summary>
        /// Whether the cancel button is exposed. It raises a change only when the value really
        /// changes, and both button handlers of DisplayDialog clear it.
        /// </summary>
        private bool mPopUpCancelAccess;

        public bool PopUpCancelAccess
        {
            get { return mPopUpCancelAccess; }
            set
            {
                if (value != this.mPopUpCancelAccess)
                {
                    this.mPopUpCancelAccess = value;
                    this.OnPropertyChanged("PopUpCancelAccess");
                }
            }
        }

        /// <summary>
        /// Whether the OK button is exposed. DisplayDialog sets it from whether okButtonText is
        /// null, and the OK command clears it when it hides the dialog.
        /// </summary>
        private bool mPopUpOkAccess;

        public bool PopUpOkAccess
        {
            get { return mPopUpOkAccess; }
            set
            {
                if (value != this.mPopUpOkAccess)
                {
                    this.mPopUpOkAccess = value;
                    this.OnPropertyChanged("PopUpOkAccess");

                }
            }
        }


        /// <summary>
        /// Shows the modal message dialog. A null button text hides that button. cmd1 runs on OK
        /// and cmd2 on cancel, and both may be null. When isfollowed is true, OK leaves the dialog
        /// open, so a cmd1 that calls DisplayDialog again finds IsOpen true: only the texts change
        /// and the new message is announced. Nothing happens when mPopupDialogView is unassigned.
        /// </summary>
        public void DisplayDialog(string title, string message, string okButtonText, string cancelButtonText = null, Action cmd1 = null, Action cmd2 = null, bool isfollowed = false)
        {
            if (this.mPopupDialogView != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisplayDialog: IsPopUpOpen:" + this.mPopupDialogView.IsOpen.ToString()
                    + " msg: " + message);
                this.mPopupDialogView.IsModal = true;
                // SetAccess runs on the calling thread, before the queued main-thread block has
                // changed any bound text.
                this.mPopupDialogView.SetAccess(title + "." + message);

                // The back image is captured before the block below clears it. Only the cancel
                // command puts this captured value back.
                ImageSource tempImgSrc = this.NavBackImgSrc;

                Device.BeginInvokeOnMainThread(() =>
                {

                    // get rid of navbutton
                    this.NavBackImgSrc = null;
                    this.PageAccessibility = false;

                    this.PopUpTitleText = title;
                    this.PopUpMessageText = message;

                    if (okButtonText != null)
                    {
                        this.PopUpOkButtonText = okButtonText;
                        this.PopUpOkAccess = true;
                        // Example: "OK" has 2 characters, so its padding becomes (40,0,5,0).
                        // "Confirm" has 7 characters and keeps the default (0,0,5,0).
                        if (okButtonText.Length < 6)
                        {
                            this.PopUpOKPadding = new Thickness(40, 0, 5, 0);
                        }
                    }
                    else
                    {
                        this.PopUpOkButtonText = "";
                        this.PopUpOkAccess = false;
                    }
                    if (cancelButtonText != null)
                    {
                        this.PopUpCancelButtonText = cancelButtonText;
                        this.PopUpCancelAccess = true;
                        if (cancelButtonText.Length < 6)
                        {
                            this.PopUpCancelPadding = new Thickness(5, 0, 20, 0);
                        }
                    }
                    else
                    {
                        this.PopUpCancelButtonText = "";
                        this.PopUpCancelAccess = false;
                    }

                    this.PopUpDialogAccess = title + "." + message;

                    // Margins are only computed when the dialog opens. An open dialog keeps its
                    // size and just gets new texts.
                    if (!this.mPopupDialogView.IsOpen)
                    {
                        // These values become the horizontal margins and the bottom margin; the
                        // top margin is always 100.
                        int yoffset = 30;

                        int horizontalofsset = 30;
                        var display = DeviceDisplay.MainDisplayInfo;
                        double width = display.Width; ;
                        double height = display.Height;

                        // Longer messages get a smaller bottom margin, which leaves a taller
                        // dialog. Example: an 80-character message with RefDevice.Scaling 0.9
                        // gives Math.Round(153) = 153, and Math.Min(170, 153) = 153. Any scaling
                        // above 1 is capped at 170.
                        if (message.Length < 75)
                        {
                            yoffset = Math.Min(210, (int)Math.Round(210 * RefDevice.Scaling));
                        }
                        else if (message.Length < 100)
                        {
                            yoffset = Math.Min(170, (int)Math.Round(170 * RefDevice.Scaling));
                        }
                        else if (message.Length < 125)
                        {
                            yoffset = Math.Min(140, (int)Math.Round(140 * RefDevice.Scaling));
                        }
                        else
                        {
                            yoffset = Math.Min(100, (int)Math.Round(100 * RefDevice.Scaling));
                        }
                        // Screens whose height/width ratio is under 1.75 get wider side margins
                        // and a pixel-based extra bottom margin. Example: 1920x1200 gives a ratio
                        // of 1.6, so the side margins become 60 and the bottom becomes
                        // Math.Round(1920/8) = 240, plus 153, for 393. A 2340x1080 screen has a
                        // ratio of 2.17 and keeps 30.
                        if(height/width < 1.75)
                        {
                            horizontalofsset = 60;
                            yoffset = (int)Math.Round(height / 8) + yoffset;
                        }

                        // When both the title and the message are empty, the bottom margin becomes
                        // a fixed 100, whatever was computed above.
                        if (message == "" && title == "")
                        {
                            yoffset = 100;
                        }

                        this.mPopupDialogView.DialogMargin = new Thickness(horizontalofsset, 100, horizontalofsset, yoffset);
                        this.mPopupDialogView.ShowDialog();

                        

                    }
                    else
                    {
                        // The dialog is already open, so the new message is spoken through the
                        // platform accessibility service instead of reopening the view.
                        DependencyService.Get<IAccessibility>().AnnounceAccessibility(message);
                    }

                    

                });


                // The commands are assigned right after the UI work is queued, on the calling
                // thread. They may therefore be in place before the texts change, and they capture
                // this call's arguments.
                this.PopUpOkButtonCommand = new Command(
                    () =>
                    {
                        // The hide is queued on the main thread, so cmd1 below runs before the
                        // dialog actually disappears. The OK path leaves the back image cleared.
                        if (!isfollowed)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "HideDialog");

                                // Both button flags are cleared so the hidden buttons are no
                                // longer exposed before the next DisplayDialog sets them again.
                                this.PopUpCancelAccess = false;
                                this.PopUpOkAccess = false;
                                this.mPopupDialogView.HideDialog();
                                this.PageAccessibility = true;


                            });
                        }
                        if (cmd1 != null)
                        {
                            cmd1.Invoke();
                        }
                    });

                this.PopUpCancelButtonCommand = new Command(
                    () =>
                    {
                        // Cancel always hides the dialog, whatever isfollowed is. The hide is
                        // queued, so cmd2 runs first, and the queued block puts back the back
                        // image captured when the dialog was shown.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "HideDialog");

                            this.mPopupDialogView.HideDialog();
                            this.PageAccessibility = true;

                            this.NavBackImgSrc = tempImgSrc;
                        });

                        if (cmd2 != null)
                        {
                            cmd2.Invoke();
                        }
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "  DisplayDialog StartTapCommand On main thread end ");
                    });
            }
        }


        /// <summary>
        /// Shows the modal entry dialog prefilled with entry. Neither the validate command nor the
        /// cancel command hides the view or restores the back image; they only run cmd1 or cmd2 and
        /// turn page accessibility back on, so hiding is up to the callbacks. Nothing happens when
        /// mPopupEntryView is unassigned.
        /// </summary>
        public void DisplayEntryDialog(string title, string message, string entry, Action cmd1, Action cmd2)
        {
            if (this.mPopupEntryView != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisplayEntryDialog: IsPopUpOpen:" + this.mPopupEntryView.IsOpen.ToString());
                // The eye images are loaded from embedded resources named after the current theme
                // file, replacing the shared static fields on each call. The icon is then reset to
                // the "shown" image.
                EyeActivated = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".pwdshown.png");
                EyeDisabled = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".pwdhidden.png");
                this.PopUpEye = EyeActivated;
                this.PwdEyeAcces = ServerTraduction.GetValue("taptoshowpwd");

                this.mPopupEntryView.IsModal = true;
                this.mPopupEntryView.SetAccess(title + "." + message);


                Device.BeginInvokeOnMainThread(() =>
                {
                    // get rid of navbutton
                    this.NavBackImgSrc = null;

                    this.PageAccessibility = false;

                    this.PopUpEntryTitleText = title;

                    this.PopUpEntryMessageText = message;

                    this.PopUpEntryInput = entry;

                    this.PopUpEntryAccess = title + "." + message;

                    // An entry dialog that is already open just takes the new texts and is not
                    // reopened.
                    if (!this.mPopupEntryView.IsOpen)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "ShowDialog");

                        this.mPopupEntryView.ShowDialog();
                    }
                });


                // The view is not hidden here: only cmd1 and the accessibility flag run.
                this.PopUpEntryValidCommand = new Command(
                    () =>
                    {
                        if (cmd1 != null)
                        {
                            cmd1.Invoke();
                             
                        }
                        this.PageAccessibility = true;
                    });

                this.PopUpEntryCancelCommand = new Command(
                    () =>
                    {
                        if (cmd2 != null)
                        {
                            cmd2.Invoke();
                            
                        }
                        this.PageAccessibility = true;
                    });

                // Compares the current icon with EyeDisabled by reference. Both were loaded by
                // this same call, so the test works against this call's instances. Each tap flips
                // the icon, its spoken hint and PopUpEntryIsPassword together.
                this.PopUpHideShowPwdCommand = new Command(
                    () =>
                    {
                        if (this.PopUpEye == EyeDisabled)
                        {
                            this.PopUpEye = EyeActivated;
                            this.PwdEyeAcces = ServerTraduction.GetValue("taptoshowpwd");
                        }
                        else
                        {
                            this.PopUpEye = EyeDisabled;
                            this.PwdEyeAcces = ServerTraduction.GetValue("taptohidepwd");
                        }
                        this.PopUpEntryIsPassword = !this.PopUpEntryIsPassword;
                    });
            }
        }

        /// <summary>
        /// Shows the list picker as non-modal. The selection callback is saved for
        /// SelectedItemTapped, which is the only place the list closes, so no commands are built
        /// here. Besides mPopupListView, this needs mPopupListContentView to be assigned.
        /// </summary>
        public void DisplayListDialog(string title, ObservableCollection<ProfilModelItem> itemsource, Action actiononselect)
        {
            if (this.mPopupListView != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisplayListDialog: IsPopUpOpen:" + this.mPopupListView.IsOpen.ToString());

                this.mPopupListView.IsModal = false;
                // The accessibility label joins the translated prefix, the title and the suffix
                // with no separators between them.
                this.mPopupListView.SetAccess(ServerTraduction.GetValue("popupchoice") + title + ServerTraduction.GetValue("doubletapto exit"));

                this.PopListOnSelect_m = actiononselect;

                Device.BeginInvokeOnMainThread(() =>
                {
                    this.PageAccessibility = false;

                    // get rid of navbutton
                    this.NavBackImgSrc = null;

                    this.PopUpListTitleText = title;

                    this.PopUpListItemsSource = itemsource;

                    // The content view is made visible before ShowDialog, every time, including
                    // when the list is already open.
                    this.mPopupListContentView.IsVisible = true;

                    if (!this.mPopupListView.IsOpen)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG+"ShowDialog");

                        this.mPopupListView.ShowDialog();
                    }
                });

                
            }
        }

        ObservableCollection<ProfilModelItem> itemsSource_m;
        ProfilModelItem selecteditem_m;
        /// <summary>
        /// Callback saved by DisplayListDialog and run by SelectedItemTapped. It is kept after use
        /// and replaced only by the next DisplayListDialog call.
        /// </summary>
        private Action PopListOnSelect_m;

        #endregion

        #region common methods

        /// <summary>
        /// Joins the translated contact label, the phone number from App.appParam and the MAC text.
        /// Reading it requires App.appParam and App.selectedDevice to be set.
        /// </summary>
        public string SAVAccess
        {
            get { return ServerTraduction.GetValue("contactsav") + TelSAV + MacSAV; }
        }

        public string TelSAV
        {
            get { return App.appParam.SAVPhone; }
        }

        public string MacSAV
        {
            // The MAC address of App.selectedDevice goes on its own line after the translated
            // "savmac" text.
            get { return ServerTraduction.GetValue("savmac") + "\nMAC : " + App.selectedDevice.MacAddress; }
        }

        /// <summary>
        /// Shows the SAV dialog with fixed margins. Unlike the other dialogs, it sets its
        /// accessibility label inside the main-thread block after showing the view. Its OK command
        /// restores the standard BaseViewModel.BackImgSrc, not the image that was shown before.
        /// </summary>
        public void DisplaySAVDialog()
        {
            if (this.mPopupSAVDialogView != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisplayDialog: IsPopUpOpen:" + this.mPopupSAVDialogView.IsOpen.ToString());

                this.mPopupSAVDialogView.IsModal = true;

                Device.BeginInvokeOnMainThread(() =>
                {
                    // get rid of navbutton
                    this.NavBackImgSrc = null;

                    this.PageAccessibility = false;

                    this.NavBackImgSrc = null;

                    if (!this.mPopupSAVDialogView.IsOpen)
                    {
                        int yoffset = 30;

                        int horizontalofsset = 30;

                        var display = DeviceDisplay.MainDisplayInfo;
                        double width = display.Width; ;
                        double height = display.Height;

                        // Fixed bottom margin: the screen size read above does not change the SAV
                        // dialog's margins.
                        yoffset = 100;

                        this.mPopupSAVDialogView.DialogMargin = new Thickness(horizontalofsset, 100, horizontalofsset, yoffset);
                        this.mPopupSAVDialogView.ShowDialog();
                    }

                    this.mPopupSAVDialogView.SetAccess(ServerTraduction.GetValue("savpopuptitle") + this.SAVAccess);
                });


                this.PopUpSAVOkButtonCommand = new Command(
                    () =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "HideDialog");

                            this.mPopupSAVDialogView.HideDialog();
                            this.PageAccessibility = true;

                            // SHOW BACK BUTTON
                            this.NavBackImgSrc = BaseViewModel.BackImgSrc;
                        });
                    });
            }
        }

        /// <summary>
        /// Backing flag for IsWaiting. CheckNetwork sets IsWaiting to true when it starts polling.
        /// </summary>
        protected bool iswaitingfromserver_m;
        public bool IsWaiting
        {
            get { return this.iswaitingfromserver_m; }
            set { if (value != this.iswaitingfromserver_m) { this.iswaitingfromserver_m = value; this.OnPropertyChanged("IsWaiting"); } }
        }

        /// <summary>
        /// Runs cmdOK at once when Internet access is reported. Otherwise, when App.isSimplyAsia is
        /// set, it runs cmdKO (if not null) and stops. If not, it switches Wi-Fi on when it is off
        /// and polls with a repeating timer, every 250 ms, or every 1000 ms after switching Wi-Fi
        /// on. Example: Wi-Fi off and still no Internet gives a failed poll at 1000 ms (nbtry 1,
        /// keep going), then one at 2000 ms (nbtry 2 reaches MAX_INTERNET_NBTRY), which runs cmdKO.
        /// cmdOK must not be null on any path that reaches it.
        /// </summary>
        public void CheckNetwork(Action cmdOK, Action cmdKO)
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                if (App.isSimplyAsia)
                {
                    if (cmdKO != null){ cmdKO();}
                }
                else
                {
                    this.IsWaiting = true;
                    nbtry = 0;
                    int delay = 250;

                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "CheckNetwork : no network");

                    if (!App.myWifiService.IsWifiOn())
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "CheckNetwork : wifi off");

                        App.myWifiService.SetWifiOn();
                        delay = 1000;
                    }

                    Device.StartTimer(TimeSpan.FromMilliseconds(delay), () =>
                    {
                        if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "CheckNetwork : after wifi enabled => network");

                            cmdOK.Invoke();
                            return false;
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "CheckNetwork : after wifi enabled => no network");

                            nbtry++;
                            // App.isSimplyAsia is read again at each poll, so if it became true
                            // after polling started, the first failed poll ends the check.
                            if (App.isSimplyAsia)
                            {
                                if (cmdKO != null) { cmdKO(); }
                                return false;
                            }else if (nbtry >= MAX_INTERNET_NBTRY)
                            {
                                if (cmdKO != null) { cmdKO(); }
                                return false;
                            }
                            
                        }

                        // Returning true makes Device.StartTimer run the callback again after the
                        // same interval; each branch that decides the outcome returns false
                        // instead.
                        return true;
                    });
                }
            }
            else
            {
                // execute command
                cmdOK();
            }
        }

        /// <summary>
        /// Static, so all view models share these images. Each DisplayEntryDialog call reloads them
        /// for the current theme.
        /// </summary>
        protected static ImageSource EyeActivated = null;
        protected static ImageSource EyeDisabled = null;

        private ImageSource popupeyeimg_m;

        /// <summary>
        /// async void, so the caller carries on before either callback runs and cannot await the
        /// result. When the user enables GPS through the request, cmdOK runs once through a
        /// one-shot 500 ms timer. A refusal runs cmdKO directly. Both callbacks must not be null on
        /// their paths.
        /// </summary>
        public async void CheckGPS(Action cmdOK, Action cmdKO)
        {
            if (!App.myLocationService.GetGPSStatus())
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "noGPS");

                // display popup to enable gps
                // if user presses cancel button, nothing happens otherwise, open gps settings
                if (await App.myLocationService.RequestGPS())
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "GSP enabled");

                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        cmdOK.Invoke();
                        return false;
                    });
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "GSP not enabled");

                    cmdKO.Invoke();
                }
            }
            else
            {
                cmdOK.Invoke();
            }
        }

        /// <summary>
        /// Both outcomes end on SessionPage. With usage at or under 3564000 seconds it navigates at
        /// once; above that, for either spare type, it first shows a warning dialog whose OK
        /// performs the same navigation. The "mask" test is case-sensitive, and SpareType must not
        /// be null.
        /// </summary>
        private void CheckUsage()
        {
            string sparetype = App.selectedDevice.Model.SpareType;
            bool enoughusage = true;
            if (sparetype.Contains("mask"))
            {
                if (App.selectedDevice.RealTimeUsageInSeconds > 3564000)
                {
                    // not enough usage token for mask
                    enoughusage = false;
                }
            }
            else
            {
                if (App.selectedDevice.RealTimeUsageInSeconds > 3564000)
                {
                    enoughusage = false;
                }
            }
            if (enoughusage)
            {
                this.mPage.Navigate(new SessionPage());
            }
            else
            {
                // stay on the same page and display a popup to warn the user
                this.DisplayDialog(ServerTraduction.GetValue("information"),
                    ServerTraduction.GetValue("nosuittoken"),
                    ServerTraduction.GetValue("ok"),
                    null, () =>
                    {
                        this.mPage.Navigate(new SessionPage());
                    }, null, false);
            }
        }

        /// <summary>
        /// Returns false only when the credits cannot cover the chosen duration. The "unlimited"
        /// and "pay_per_use" plans always count as possible. Other plans need StayCredits of at
        /// least Times[currentTimeindex].NbCredit, so currentTimeindex must be a valid index.
        /// Example: 5 credits left and a cost of 3 is possible; outside the cares page this shows a
        /// dialog with the cost and remaining credits, where OK runs CheckUsage and cancel runs
        /// cmd. A cost of 7 shows "nosessiontoken", its OK runs cmd, and the method returns false.
        /// </summary>
        public bool CheckCredits(int currentTimeindex, Action cmd)
        {
            if (App.selectedDevice.Contract.BusinessPlan == "unlimited")
            {
                // The current page is recognised by whether its ToString text contains
                // "CaresPage". Renaming that page type changes which branch is taken.
                if (CustomViewExtensions.GetCurrentPage().ToString().Contains("CaresPage"))
                {
                    this.mPage.Navigate(new DurationPage());
                }
                else
                {
                    CheckUsage();
                }

                return true;
            }

            bool choiceispossible = false;
            if (App.selectedDevice.Contract.BusinessPlan == "pay_per_use")
            {
                choiceispossible = true;
            }
            else if (App.selectedDevice.Contract != null && App.selectedDevice.StayCredits >= App.currentCare.Times[currentTimeindex].NbCredit)
            {
                choiceispossible = true;
            }
            if (choiceispossible)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, CustomViewExtensions.GetCurrentPage().ToString());

                if (CustomViewExtensions.GetCurrentPage().ToString().Contains("CaresPage"))
                {
                    this.mPage.Navigate(new DurationPage());
                }
                else if(App.selectedDevice.Contract.BusinessPlan!= "pay_per_use")
                {
                    string msg = ServerTraduction.GetValue("cost") + " : " + App.currentCare.Times[currentTimeindex].NbCredit.ToString() + " " + ServerTraduction.GetValue("credits") + " \n";
                    msg += ServerTraduction.GetValue("remainingcredit") + " : " + App.selectedDevice.StayCredits.ToString() + " " + ServerTraduction.GetValue("credits");

                    this.DisplayDialog(ServerTraduction.GetValue("information"),
                                    msg,
                                    ServerTraduction.GetValue("ok"),
                                    ServerTraduction.GetValue("cancel"),
                                    () =>
                                    {
                                        CheckUsage();
                                    },
                                    () =>
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "User cancel duration choice");

                                        if (cmd != null) { cmd(); }
                                    }, false);
                }
                else
                {
                    CheckUsage();
                }


                return true;
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Not enough credit for selected duration");

                this.DisplayDialog(ServerTraduction.GetValue("information"),
                                    ServerTraduction.GetValue("nosessiontoken"),
                                    ServerTraduction.GetValue("ok"), null, cmd, null, false);
                return false;
            }
        }

        /// <summary>
        /// The page, layout and popup view references below are assigned outside this class. The
        /// Display methods and HandleFocus tolerate unassigned popup views, but CheckPopUp's
        /// no-popup branch uses mMainAbsoluteLayout directly, and DisplayListDialog uses
        /// mPopupListContentView directly.
        /// </summary>
        protected bool firstAppearing_m = true;
        protected Page mPage;
        protected AbsoluteLayout mMainAbsoluteLayout;
        protected PopupDialogView mPopupDialogView;
        protected ContentView mPopupContentView;
        protected PopupEntryView mPopupEntryView;
        protected ContentView mPopupEntryContentView;
        protected PopupListView mPopupListView;
        protected ContentView mPopupListContentView;
        protected PopupSAVDialogView mPopupSAVDialogView;
        protected ContentView mPopupSAVContentView;

        /// <summary>
        /// Builds the announcement from pageaccess_m plus the text of the first open popup, checked
        /// in the order dialog, entry, list. On first appearance, speech starts at 800 ms and focus
        /// at 1000 ms; later appearances add 500 ms to each. When no popup is open, the popup views
        /// are lowered behind the page content and, with accessibility on, the focus action is
        /// scheduled. Example: first appearance with accessibility on gives speech at 800 ms,
        /// cmdafterspeech about 2500 ms later at 3300 ms, and focus at 1000 + 2500 = 3500 ms.
        /// </summary>
        protected void CheckPopUp(bool isfirstappear)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPopUp : firstappear :" + isfirstappear.ToString());

            string speech = pageaccess_m;
            int delayfocus = 1000; ;
            int delay = 800;
            if (!isfirstappear)
            {
                delay += 500;
                delayfocus += 500;
            }

            if (this.mPopupDialogView != null && this.mPopupDialogView.IsOpen)
            {
                speech += "." + PopUpDialogAccess;
            }
            else if (this.mPopupEntryView != null && this.mPopupEntryView.IsOpen)
            {
                speech += "." + PopUpEntryAccess;
            }
            else if (this.mPopupListView != null && this.mPopupListView.IsOpen)
            {
                speech += "." + this.mPopUpTitleText;
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPopUp : else");

                Device.BeginInvokeOnMainThread(() =>
                {
                    // LowerChild moves each view to the start of the layout's children, so it is
                    // drawn behind the page content.
                    this.mMainAbsoluteLayout.LowerChild(this.mPopupContentView);
                    this.mMainAbsoluteLayout.LowerChild(this.mPopupEntryView);
                    this.mMainAbsoluteLayout.LowerChild(this.mPopupListView);
                    if (DependencyService.Get<IAccessibility>().IsActivated())
                    {
                        HandleFocus(delayfocus);
                    }
                });
            }

            if (DependencyService.Get<IAccessibility>().IsActivated())
            {
                int delayspeech= 2500;
                if(speech.Length > 25)
                {
                    delayfocus = 3000;
                }
                
                // Both timers are one-shot because their callbacks return false. The inner one
                // waits a fixed 2500 ms after the announcement starts.
                Device.StartTimer(TimeSpan.FromMilliseconds(delay), () =>
                {
                    DependencyService.Get<IAccessibility>().AnnounceAccessibility(speech);

                    Device.StartTimer(TimeSpan.FromMilliseconds(delayspeech), () =>
                    {
                        if (isfirstappear)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "before cmdafterspeech2");
                            if (this.cmdafterspeech!=null) { this.cmdafterspeech.Invoke(); }
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "not first appearing");
                        }
                        return false;
                    });

                    return false;
                });
            }
            else
            {
                // Without accessibility there is no delay: on first appearance cmdafterspeech runs
                // at once, and on later appearances only App.isInBackground is cleared.
                if (isfirstappear)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "before cmdafterspeech2");
                    if (this.cmdafterspeech != null) { this.cmdafterspeech.Invoke(); }
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "not first appearing");
                    App.isInBackground = false;
                }
            }
        }

        /// <summary>
        /// Stores the actions used by HandleFocus and CheckPopUp. It must be called before
        /// CheckPopUp for them to run, and calling it with no arguments clears both.
        /// </summary>
        protected void SetFocusOnAppearing(Action action=null, Action afterspeech=null)
        {
            this.cmdfocus = action;
            this.cmdafterspeech = afterspeech;
        }

        /// <summary>
        /// The only caller, CheckPopUp, already checked that accessibility is on, so 2500 ms is
        /// added to the delay. After that delay, cmdfocus runs on the main thread only if the
        /// dialog, entry and list popups are all closed; an unassigned view counts as closed.
        /// </summary>
        private void HandleFocus(int delayfocus)
        {
            if (DependencyService.Get<IAccessibility>().IsActivated())
            {
                delayfocus += 2500;
            }

            Device.StartTimer(TimeSpan.FromMilliseconds(delayfocus), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (this.mPopupDialogView == null || (this.mPopupDialogView != null && !this.mPopupDialogView.IsOpen))
                    {
                        if (this.mPopupEntryView == null || (this.mPopupEntryView != null && !this.mPopupEntryView.IsOpen))
                        {
                            if (this.mPopupListView == null || (this.mPopupListView != null && !this.mPopupListView.IsOpen))
                            {
                                if (this.cmdfocus != null)
                                {
                                    this.cmdfocus();
                                }
                            }	
                        }	
                    }

                });

                return false;
            });
        }

		/// <summary>
		/// Set through SetFocusOnAppearing: cmdfocus is run by HandleFocus and cmdafterspeech by
		/// CheckPopUp on first appearance.
		/// </summary>
		public Action cmdfocus;
        public Action cmdafterspeech;

        #endregion
    }


}
