/*
 * Hides the navigation bar, binds a new StoreViewModel and lets it decide what the back key does.
 */
using BrimeRel.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    /// <summary>The shop: the page of App.appParam.ShopUrl (StoreViewModel); back goes home.</summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StorePage : ContentPage
    {
        public StorePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            BindingContext = new StoreViewModel();
        }

        /// <summary>
        /// The view model's result decides whether the default back handling is skipped.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return ((StoreViewModel)BindingContext).OnBackButtonPressed();
        }
    }
}
