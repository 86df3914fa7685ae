/*
 * Hosts a cares screen whose behaviour lives in a CaresViewModel created as its binding context.
 * Page events (appearing, back button) are forwarded to that view model, and app resume is
 * forwarded too, but only while the page is on screen.
 */
using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CaresPage : ContentPage
    {
        public CaresPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            BindingContext = new CaresViewModel();
            // Subscribed once in the constructor, so the view model's OnAppearing runs on every
            // appearance, apart from the resume subscription below.
            this.Appearing += (BindingContext as CaresViewModel).OnAppearing;
        }        

        protected override bool OnBackButtonPressed()
        {
            return (BindingContext as CaresViewModel).OnBackButtonPressed();
        }

        /// <summary>
        /// Looks only at direct children of the named view and returns the first PopupDialogView,
        /// or null when there is none.
        /// </summary>
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView result = null;

            ContentView cv = this.FindByName<ContentView>(name);

            foreach(Element e in (cv as Layout).Children)
            {
                if (e is PopupDialogView)
                {
                    result = e as PopupDialogView;
                    break;
                }
            }

            return result;
        }

        public void FocusOnAppearing()
        {
            MyListView.Focus();
        }

        protected override void OnAppearing()
        {
            ((App.Current) as App).OnResumeHandler += (BindingContext as CaresViewModel).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ((App.Current) as App).OnResumeHandler -= (BindingContext as CaresViewModel).OnAppearing;
            base.OnDisappearing();
        }
    }
}
