/*
 * Drives the duration-selection screen for the care held in App.currentCare, exposing the current
 * category and care as bindable properties and listing the care's times as the choices. The
 * constructor colours each time's line and copies the times into DurationSource. A tap reaches
 * OnDuration through OnDurationSelected, which writes the chosen time into App.currentActivity and
 * passes its index to CheckCredits. OnDuration and OnBack share the canselect_m flag, so only one
 * selection or back navigation starts at a time. OnAppearing caches the page and its views on its
 * first call.
 */
using BrimeRel.Models;
using BrimeRel.Views;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrimeRel.ViewModels
{
    public class DurationViewModel : PopUpViewModel
    {
        public ICommand OnDurationSelected { get; protected set; }
        public ICommand OnListViewItemSelected { get; protected set; }
        public String CategoryName
        {
            get
            {
                return App.currentCategory.Name.ToUpper();
            }
        }
        public String AccessCatCare
        {
            get
            {
                return App.currentCategory.Name + ":" + App.currentCare.Name;
            }
        }

        public ImageSource CategoryImage
        {
            get
            {
                // Decodes the stored base64 on every read; a null or empty string yields no image.
                if (App.currentCategory.ImgBase64 != null && App.currentCategory.ImgBase64 != "")
                {
                    byte[] stream = System.Convert.FromBase64String(App.currentCategory.ImgBase64);
                    // The lambda builds a new MemoryStream over the same bytes each time the image
                    // source asks for a stream.
                    return ImageSource.FromStream(() => { return new MemoryStream(stream); });
                }
                return null;
            }
        }
        public ImageSource Number
        {
            get
            {
                return App.currentCare.Number;
            }
        }
        public ImageSource Image
        {
            get
            {
                return App.currentCare.Image;
            }
        }
        public String Name
        {
            get
            {
                return App.currentCare.Name;
            }
        }

        public String Title
        {
            get
            {
                return ServerTraduction.GetValue("duration").ToUpper();
            }
        }
        ObservableCollection<MyCareTime> durationSource_m;
        public ObservableCollection<MyCareTime> DurationSource
        {
            get { return durationSource_m; }
            set
            {
                durationSource_m = value;
                OnPropertyChanged("DurationSource");
            }
        }
        BelvivexTreatment selecteditem_m;
        public BelvivexTreatment SelectedItem
        {
            get
            {
                return selecteditem_m;
            }

            // Any assigned value is discarded and the field is reset to null, so the getter never
            // returns a stored selection.
            set
            {
                selecteditem_m = null;
            }
        }

        bool canselect_m = true;
        public DurationViewModel()
        {
            LTAG = "DurationPage";
            pageaccess_m = ServerTraduction.GetValue("durationscreen");

            OnDurationSelected = new Command<object>(OnDuration);
            OnListViewItemSelected = null;
            // Times must hold at least one entry. With three times, entries 0 and 1 get DEGRADE
            // and entry 2, the last row, gets DEGRADE_WHITE.
            for (int i = 0; i < App.currentCare.Times.Count - 1; i++)
                App.currentCare.Times[i].LineColor = ELineColor.DEGRADE;
            App.currentCare.Times[App.currentCare.Times.Count - 1].LineColor = ELineColor.DEGRADE_WHITE;
            // The collection is a new list of the same MyCareTime objects, so later additions to
            // or removals from App.currentCare.Times do not show in it.
            this.durationSource_m =
                        new ObservableCollection<MyCareTime>
                            (App.currentCare.Times);
        }

        void OnDuration(object duration)
        {
            if (!canselect_m)
                return;

            if (duration == null)
                return;
            MyCareTime dur = (MyCareTime)duration;

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "User selected Duration :" + dur.Time.ToString());

            // Selection stays blocked until CheckCredits runs the callback; if the time is not
            // found, it stays blocked.
            canselect_m = false;
            App.currentActivity.Duration = dur.Time;

            // With duplicate times, FindIndex returns the first match.
            var position = App.currentCare.Times.FindIndex(x => x.Time == App.currentActivity.Duration);
            if (position > -1)
                CheckCredits(position, () =>
                {
                    canselect_m = true;
                });
        }

        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");

                mPage = (DurationPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((DurationPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                ((DurationPage)mPage).SetRowListHeight();
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
            }
            // Receives true only on the first call, since the flag is cleared right after.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }


        protected override void OnBack()
        {
            if (!canselect_m)
                return;
            // The flag is not reset here, so later taps and back presses are ignored once
            // navigation starts.
            canselect_m = false;

            if (App.currentCategory.ListCare.Count > 1)
                mPage.Navigate(new CaresPage());
            else
                mPage.Navigate(new CarouselCategoryPage());
        }

        public Boolean OnBackButtonPressed()
        {

            OnBack();
            return true;
        }
    }
}
