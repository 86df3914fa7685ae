/*
 * Hosts a parameters screen whose logic lives in a Parameters2ViewModel created with the page,
 * forwarding appearance, app resume and back-button events to it. The view model's OnAppearing
 * joins the app's resume handler only while the page is shown, so it also runs when the app
 * resumes.
 */
using Xamarin.Forms;
using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Essentials;

namespace BrimeRel.Views
{
    public partial class Parameters2Page : ContentPage
    {
        public Parameters2Page()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            BindingContext = new Parameters2ViewModel();
            this.Appearing += ((Parameters2ViewModel)BindingContext).OnAppearing;
        }


        protected override bool OnBackButtonPressed()
        {
            return ((Parameters2ViewModel)BindingContext).OnBackButtonPressed();
        }

        /// <summary>
        /// Returns the first PopupDialogView among the direct children of the ContentView named by
        /// name, or null if none; name must match an element in the page's XAML.
        /// </summary>
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView result = null;
            Layout layout = (Layout)this.Content;
            Layout content = (Layout)this.FindByName<ContentView>(name);

            foreach (Xamarin.Forms.Element element in content.Children)
            {
                if (element is PopupDialogView)
                {
                    result = (PopupDialogView)element;
                    break;
                }
            }
            return result;
        }

        public void ChangeUserGuideOpacity()
        {
            ((Parameters2ViewModel)BindingContext).ChangeUserGuideOpacity();
        }

        protected override void OnAppearing()
        {
            (Application.Current as App).OnResumeHandler += ((Parameters2ViewModel)BindingContext).OnAppearing;

            base.OnAppearing();
        }

        /// <summary>
        /// Detaching here keeps a hidden page from refreshing on resume.
        /// </summary>
        protected override void OnDisappearing()
        {
            (Application.Current as App).OnResumeHandler -= ((Parameters2ViewModel)BindingContext).OnAppearing;
            base.OnDisappearing();
        }
    }
}
