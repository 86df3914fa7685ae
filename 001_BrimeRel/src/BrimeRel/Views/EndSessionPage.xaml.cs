using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using BrimeRel.ViewModels;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using BrimeRel.Models;
using BrimeRel.Views.PopupDialogs;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EndSessionPage : ContentPage
    {
        public EndSessionPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();
            BindingContext = new RatingViewModel();
            mainAbsoluteLayout.LowerChild(popupContentView);

            Appearing += (BindingContext as RatingViewModel).OnAppearing;
        }

        //
        // Description: On gère le backbutton d'android
        //
        protected override bool OnBackButtonPressed()
        {
            bool retour;

            retour = (BindingContext as RatingViewModel).OnBackButtonPressed();

            return retour;
        }

        //
        // Description: On cherche une popup avec son nom
        //
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView ret = null;
            Layout<View> mainInterface = (Layout<View>)Content;

            ContentView popupContentView = this.FindByName<ContentView>(name);

            if (popupContentView != null)
            {
                foreach (Element view in popupContentView.Children)
                {
                    if (view is PopupDialogView)
                    {
                        ret = (PopupDialogView)view;
                        break;
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Description: Raffraichie les labels si on change de langue
        /// On abonne la méthode au OnResumeHandler appelé à la reprise de l'appli
        /// </summary>
        protected override void OnAppearing()
        {
            (Application.Current as App).OnResumeHandler += (BindingContext as RatingViewModel).OnAppearing; // tres important
            base.OnAppearing();
        }

        /// <summary>
        /// Description: au cacher d'un page on se désabonne
        /// </summary>
        protected override void OnDisappearing()
        {
            (Application.Current as App).OnResumeHandler -= (BindingContext as RatingViewModel).OnAppearing;
            base.OnDisappearing();
        }

        public void FocusOnAppearing()
        {
            fivestars.MySetFocus();
            
        }

        


    }
}
