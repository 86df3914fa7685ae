/*
 * Code-behind for the settings page: the constructor creates a ParameterViewModel as binding
 * context and hands it page appearance, app resume and the back button. It also sends two popup
 * content views to the back of the layout. Three lookup methods find a named ContentView and
 * return its first child of a given popup type.
 */
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using BrimeRel.Views.PopupDialogs;
using BrimeRel.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

// page des paramètres du Beldario

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParametersPage : ContentPage
    {
        public ParametersPage()
        {
            // The navigation bar is hidden before InitializeComponent builds the XAML tree.
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            BindingContext = new ParameterViewModel();
            // LowerChild moves each popup container to the back of mainAbsoluteLayout, so the
            // layout's other children are drawn over it.
            mainAbsoluteLayout.LowerChild(popupSAVContentView);
            mainAbsoluteLayout.LowerChild(popupEntryContentView);
            Appearing += ((ParameterViewModel)BindingContext).OnAppearing; // va être appelé automatiquement à chaque apparition de page
        }

        protected override bool OnBackButtonPressed()
        {
            // Whatever the view model returns becomes the platform's answer: true marks the press
            // as handled and stops the default back navigation.
            return ((ParameterViewModel)BindingContext).OnBackButtonPressed();
        }

        public PopupSAVDialogView FindSAVDialogView(string name)
        {
            // Stays null when no ContentView has that name or none of its children has the wanted
            // type, so callers must check for null.
            PopupSAVDialogView dialog = default;

            var layout = Content as Layout<View>;

            var contentView = this.FindByName<ContentView>(name);

            if (contentView != null)
            {
                foreach (Element child in contentView.Children)
                {
                    if (child is PopupSAVDialogView)
                    {
                        dialog = (PopupSAVDialogView)child;
                        break;
                    }
                }
            }

            return dialog;
        }

        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView dialog = default;

            var contentView = this.FindByName<ContentView>(name);

            if (contentView != null)
            {
                foreach (Element child in contentView.Children)
                {
                    if (child is PopupDialogView)
                    {
                        dialog = (PopupDialogView)child;
                        break;
                    }
                }
            }
            return dialog;
        }

        public PopupEntryView FindEntryView(string name)
        {
            PopupEntryView entry = default;

            var layout = Content as Layout<View>;

            var contentView = this.FindByName<ContentView>(name);

            if (contentView != null)
            {
                foreach (Element child in contentView.Children)
                {
                    if (child is PopupEntryView)
                    {
                        entry = (PopupEntryView)child;
                        break;
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// The resume handler is added here and removed in OnDisappearing, so it is registered only
        /// while the page is shown and is not added twice when the page reappears.
        /// </summary>
        protected override void OnAppearing()
        {
            (App.Current as App).OnResumeHandler += ((ParameterViewModel)BindingContext).OnAppearing;
            base.OnAppearing();
        }

        /// <summary>
        /// Removing the same delegate pairs with the subscription in OnAppearing.
        /// </summary>
        protected override void OnDisappearing()
        {
            (App.Current as App).OnResumeHandler -= ((ParameterViewModel)BindingContext).OnAppearing;
            base.OnDisappearing();
        }

    }
}
