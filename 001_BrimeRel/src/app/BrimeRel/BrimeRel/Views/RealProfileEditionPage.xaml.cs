/*
 * Backs a Xamarin.Forms page for editing a profile of the given type. The constructor builds the
 * XAML layout, sizes the profile picture on iOS and creates a ProfileViewModel as the binding
 * context. It then hands the page's Appearing event and back-button handling to that view model.
 * The two lookup methods let callers reach the popup dialog or list view held inside a named
 * ContentView.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using BrimeRel.Models;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RealProfileEditionPage : ContentPage
    {

        public RealProfileEditionPage(ProfileViewModel.ProfileType type)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();
            App.Log.Info("RealProfileEdition", "heightref:" + RefDevice.Height.ToString() + " scaling:"+RefDevice.Scaling.ToString());

            // Only iOS gets an explicit height: 8% of the reference height times scaling, so a
            // height of 800 at scaling 2 gives 128.
            if (Device.RuntimePlatform == "iOS")
            {
                this.profilpict.HeightRequest = 0.08 * RefDevice.Height * RefDevice.Scaling;
                App.Log.Info("RealProfileEdition", "heightrequest:" + this.profilpict.HeightRequest.ToString());
            }
            
            BindingContext = new ProfileViewModel(type);
                                
            // Lowering each view sends it behind its siblings, so both popups start beneath the
            // main content, and popupContentView, lowered last, sits lowest.
            mainAbsoluteLayout.LowerChild(popupListContentView);
            mainAbsoluteLayout.LowerChild(popupContentView);

            Appearing += ((ProfileViewModel)BindingContext).OnAppearing;
            
        }

        protected override bool OnBackButtonPressed()
        {
            // The view model's result decides whether the back press is consumed.
            return ((ProfileViewModel)BindingContext).OnBackButtonPressed();
        }

        /// <summary>
        /// Returns the first PopupDialogView child of the named ContentView, or null when the name
        /// is not found or has no such child.
        /// </summary>
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView view = null;
            Layout mylayout = (Layout)this.Content;
            ContentView contentView = this.FindByName<ContentView>(name);
            if (contentView != null)
            {
                foreach (Xamarin.Forms.Element el in ((ContentView)contentView).Children)
                {
                    if (el is BrimeRel.Views.PopupDialogs.PopupDialogView)
                    {
                        view = (BrimeRel.Views.PopupDialogs.PopupDialogView)el;
                        break;
                    }
                }
            }
            return view;
        }

        /// <summary>
        /// Same lookup as FindDialogView, but for a PopupListView child.
        /// </summary>
        public PopupListView FindListView(string name)
        {
            PopupListView view = null;
            Layout mylayout = (Layout)this.Content;
            ContentView contentView = this.FindByName<ContentView>(name);
            if (contentView != null)
            {
                foreach (Xamarin.Forms.Element el in ((ContentView)contentView).Children)
                {
                    if (el is BrimeRel.Views.PopupDialogs.PopupListView)
                    {
                        view = (BrimeRel.Views.PopupDialogs.PopupListView)el;
                        break;
                    }
                }
            }
            return view;
        }
    }
}
