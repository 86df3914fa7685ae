/*
 * Hosts the privacy question: hides the navigation bar, builds its view model from this page and
 * the login view model, and forwards the back key and the appearing and disappearing events to it.
 */
using BrimeRel.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    /// <summary>The first run's question (shown over the login page): read the privacy policy, accept it or refuse it
    /// (PrivacyPolicyDialogViewModel).</summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyDialogPage : ContentPage
    {
        public PrivacyPolicyDialogPage(ConnectionViewModel baseVM)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            BindingContext = new PrivacyPolicyDialogViewModel(this, baseVM);
        }

        /// <summary>
        /// A true result stops the system's default back handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return ((PrivacyPolicyDialogViewModel)BindingContext).OnBackButtonPressed();
        }

        /// <summary>
        /// The view model's hook runs before the base class's, here and in OnDisappearing.
        /// </summary>
        protected override void OnAppearing()
        {
            ((PrivacyPolicyDialogViewModel)BindingContext).OnAppearing();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ((PrivacyPolicyDialogViewModel)BindingContext).OnDisappearing();
            base.OnDisappearing();
        }
    }
}
