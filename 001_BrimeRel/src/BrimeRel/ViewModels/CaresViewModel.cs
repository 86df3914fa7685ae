/*
 * Drives the treatment-selection screen for the current category. It exposes the category's
 * translated title, name and decoded image, plus the session list, for binding, and turns a list
 * tap into the app's current care. A single canselect_m flag lets only one selection or back
 * navigation run at a time. On first display, OnAppearing resolves mPage and the popup views that
 * navigation and dialogs use.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using BrimeRel.Models;
using BrimeRel.Views;
using System.Collections.ObjectModel;

namespace BrimeRel.ViewModels
{
    public class CaresViewModel : PopUpViewModel
    {

        public ICommand OnListViewItemSelected { get; protected set; }

        public string Title
        {
            get
            {
                // Uppercases the translated text and strips carriage returns, leaving any line
                // feeds, so CRLF text shows no stray characters.
                return ServerTraduction.GetValue("selectTreatment").ToUpper().Replace("\r", "");
            }
        }

        public string CategoryName
        {
            get
            {
                return App.currentCategory.Name.ToUpper();
            }
        }

        public ImageSource CategoryImage
        {
            get
            {
                // A null or empty string yields no image instead of attempting to decode nothing.
                if (App.currentCategory.ImgBase64 != null && App.currentCategory.ImgBase64 != "")
                {
                    var stream = Convert.FromBase64String(App.currentCategory.ImgBase64);
                    // The bytes are decoded once per getter call, and the factory wraps them in a
                    // new MemoryStream each time it is invoked, so every load reads from the
                    // start.
                    return ImageSource.FromStream(() => new System.IO.MemoryStream(stream));
                }
                return null;
            }
        }

        /// <summary>
        /// Starts as the same collection instance as App.SessionList, taken when the view model is
        /// created; the setter can replace it and raises the ItemsSource change notification.
        /// </summary>
        ObservableCollection<BelvivexTreatment> itemsSource_m = App.SessionList;

        /// <summary>
        /// Set false while a selection or back navigation is under way; taps and back presses are
        /// ignored until it is true again.
        /// </summary>
        private bool canselect_m = true;

        public CaresViewModel()
        {
            LTAG = "CaresPage";
            // Builds the page description by placing the current category's name between two
            // translated fragments.
            pageaccess_m = ServerTraduction.GetValue("caresscreen") + App.currentCategory.Name + "." + ServerTraduction.GetValue("caresscreen2");
            OnListViewItemSelected = new Command<object>(OnCareSelected);
        }

        public ObservableCollection<BelvivexTreatment> ItemsSource
        {
            get
            {
                return itemsSource_m;
            }
            set
            {
                itemsSource_m = value;
                OnPropertyChanged("ItemsSource");
            }
        }

        /// <summary>
        /// On Care selected
        /// </summary>
        /// <param name="care"></param>
        private void OnCareSelected(object care)
        {
            if (!canselect_m)
                return;

            if (care != null)
            {
                // The lock is taken before any work, so a second tap arriving during the dialog or
                // credit check is dropped.
                canselect_m = false;
                var o = (BelvivexTreatment)care;
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "User selected Care :" + o.SessionID.ToString());
                App.currentActivity.SessionID = o.SessionID;
                // Stores a new object with the tapped item's fields copied, not the list item
                // itself.
                App.currentCare = new BelvivexTreatment()
                {
                    SessionID = o.SessionID,
                    StayCredits = o.StayCredits,
                    Name = o.Name,
                    RefPressure = o.RefPressure,
                    ListPoints = o.ListPoints,
                    Times = o.Times,
                    Number = o.Number,
                    Image = o.Image
                };
                // A care needs at least two points. With a count of 1 or 0, the user sees an error
                // dialog and selection is unlocked again.
                if (App.currentCare.ListPoints.Count < 2)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Error selected care have less than 2 CarePoint");
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("serverobjetnull"), ServerTraduction.GetValue("ok"), null, null, null, false);
                    canselect_m = true;
                    return;
                }
                // On this path, the callback passed to CheckCredits is what sets the flag back to
                // true.
                CheckCredits(0, () => { canselect_m = true; });
                return;
            }
            // A null item only logs and unlocks; the current care stays as it was.
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Error Care is null");
            canselect_m = true;
        }

        public bool OnBackButtonPressed()
        {
            OnBack();
            return true;
        }

        protected override void OnBack()
        {
            if (!canselect_m)
                return;
            // Locks before navigating, so repeated back presses start only one navigation to the
            // category carousel.
            canselect_m = false;
            mPage.Navigate(new CarouselCategoryPage());
        }

        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                mPage = (CaresPage)CustomViewExtensions.GetCurrentPage();

                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((CaresPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                SetFocusOnAppearing(((CaresPage)mPage).FocusOnAppearing);
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
            }
            // The flag is read before it is cleared, so the first call passes true and later
            // wake-ups pass false.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }
    }
}
