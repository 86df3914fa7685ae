/*
 * Xamarin.Forms page that hides its navigation bar, binds to a new UserGuideViewModel, and lets
 * that view model handle back-button presses.
 */
using BrimeRel.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserGuidePage : ContentPage
    {
        public UserGuidePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            

            BindingContext = new UserGuideViewModel();
        }

        protected override bool OnBackButtonPressed()
        {
            // The cast requires BindingContext to still be a UserGuideViewModel; returning true
            // stops the default back navigation.
            return ((UserGuideViewModel)BindingContext).OnBackButtonPressed();
        }
    }
}
