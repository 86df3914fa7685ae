/*
 * Forwards back-button presses and appearing and disappearing events to a view model that is
 * created with this page.
 */
using BrimeRel.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyPage : ContentPage
    {
        public PrivacyPolicyPage()
        {
            InitializeComponent();
            // The casts below assume BindingContext still holds this view-model type, or they
            // throw InvalidCastException.
            BindingContext = new PrivacyPolicyViewModel(this);
        }

        protected override bool OnBackButtonPressed()
        {
            PrivacyPolicyViewModel model = (PrivacyPolicyViewModel)BindingContext;
            // A true result tells Xamarin.Forms the press was handled, so the view model decides
            // whether navigation goes back.
            return model.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
            PrivacyPolicyViewModel model = (PrivacyPolicyViewModel)BindingContext;
            model.OnAppearing();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            PrivacyPolicyViewModel model = (PrivacyPolicyViewModel)BindingContext;
            model.OnDisappearing();
            base.OnDisappearing();
        }
    }
}
