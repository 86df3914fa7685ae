/*
 * Hosts a screen whose logic lives in a PIDViewModel set as binding context, forwarding page
 * appearing, app resume and back-button events to it and letting callers find popup dialogs inside
 * named layouts.
 */
using BrimeRel.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PIDPage : ContentPage
    {
        public PIDPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            BindingContext = new PIDViewModel();

            Appearing += (((PIDViewModel)BindingContext).OnAppearing);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true here cancels the default back navigation, so the view model decides.
            return ((PIDViewModel)BindingContext).OnBackButtonPressed();
        }

        public PopupDialogs.PopupDialogView FindDialogView(string name)
        {
            PopupDialogs.PopupDialogView rez = null;

            var contentviews = this.FindByName<ContentView>(name) as Layout;

            // Only the first popup dialog child is returned; null means none was found.
            foreach (var child in contentviews.Children)
            {
                if (child is PopupDialogs.PopupDialogView)
                {
                    rez = (PopupDialogs.PopupDialogView)child;
                    break;
                }
            }
            return rez;
        }

        protected override void OnAppearing()
        {
            // This event is fire when resuming the app.
            (Xamarin.Forms.Application.Current as App).OnResumeHandler += (((PIDViewModel)BindingContext).OnAppearing);

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // This event is fire when resuming the app.
            (Xamarin.Forms.Application.Current as App).OnResumeHandler -= (((PIDViewModel)BindingContext).OnAppearing);

            // Removing the handler balances the one added on appearing, so resume calls stop while
            // the page is hidden.
            base.OnDisappearing();
        }

    }
}
