/*
 * Code-behind for a Xamarin.Forms page whose behaviour lives in a DurationViewModel created as its
 * binding context. Appearing events, app resumes and the back button are all forwarded to that
 * view model. The resume subscription is added when the page appears and removed when it
 * disappears.
 */
using System;
using System.Linq;
using BrimeRel.Models;
using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DurationPage : ContentPage
    {              
        public DurationPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            var sessions = App.SessionList.ToList();
            BindingContext = new DurationViewModel();        
            // The view model's OnAppearing runs on every appearance; while the page is visible it
            // also runs on each app resume.
            this.Appearing += ((DurationViewModel)(this.BindingContext)).OnAppearing;
        }

        protected override bool OnBackButtonPressed()
        {
            return ((DurationViewModel)(this.BindingContext)).OnBackButtonPressed();
        }

        public void SetRowListHeight()
        {
            int rowHeight = _children.RowHeight;
            // The first grid row fits every entry in App.currentCare.Times, e.g. RowHeight 40 with
            // 3 times gives 41 × 3 = 123.
            _pageGrid.RowDefinitions[0].Height = (rowHeight + 1) * App.currentCare.Times.Count;
        }


        public PopupDialogView FindDialogView(String name)
        {
            PopupDialogView dialogView = null;
            Layout layout = (Layout)Content;
            Xamarin.Forms.ContentView view = this.FindByName<Xamarin.Forms.ContentView>(name);
            // Only direct children of the named view are searched; the first PopupDialogView wins,
            // else null is returned.
            foreach (Element e in ((Layout)view).Children)
            {
                if (e is PopupDialogView)
                {
                    dialogView = (PopupDialogView)e;
                    break;
                }
            }
            return dialogView;
        }

        protected override void OnAppearing()
        {
            (global::Xamarin.Forms.Application.Current as App).OnResumeHandler += ((DurationViewModel)(this.BindingContext)).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (global::Xamarin.Forms.Application.Current as App).OnResumeHandler -= ((DurationViewModel)(this.BindingContext)).OnAppearing;
            base.OnDisappearing();
        }
    

    }
}
