/*
 * Builds a customer screen bound to a CustomerViewModel of the requested type, hides the
 * navigation bar, and hands page appearance and the hardware back button to that view model. Two
 * lookup helpers resolve a named ContentView from the XAML and return its first child of a given
 * popup type, or null when the name or such a child is missing.
 */
using BrimeRel.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomerPage : ContentPage
    {
        public CustomerPage(CustomerViewModel.CustomerType type)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();

            BindingContext = new CustomerViewModel(type);

            // Moves both popup overlays to the back of the layout's z-order so the main content
            // draws over them.
            mainAbsoluteLayout.LowerChild(popupContentView);
            mainAbsoluteLayout.LowerChild(popupEntryContentView);

            Appearing += (BindingContext as CustomerViewModel).OnAppearing;
        }

        protected override bool OnBackButtonPressed()
        {
            // A true result from the view model marks the press handled and stops the default back
            // navigation.
            return (BindingContext as CustomerViewModel).OnBackButtonPressed();
        }


        public Views.PopupDialogs.PopupDialogView FindDialogView(string name)
        {
            Views.PopupDialogs.PopupDialogView popupView = null;

            ContentView backgroundView = this.FindByName<ContentView>(name);
            if (backgroundView != null)
            {
                // Stops at the first matching child, so any later popup in the same container is
                // ignored.
                foreach (Element element in backgroundView.Children)
                {
                    if (element as Views.PopupDialogs.PopupDialogView != null)
                    {
                        popupView = (Views.PopupDialogs.PopupDialogView)element;
                        break;
                    }
                }
            }

            return popupView;
        }


        public Views.PopupDialogs.PopupEntryView FindEntryView(string name)
        {
            Views.PopupDialogs.PopupEntryView popupView = null;

            ContentView backgroundView = this.FindByName<ContentView>(name);
            if (backgroundView != null)
            {
                foreach (Element element in backgroundView.Children)
                {
                    if (element as Views.PopupDialogs.PopupEntryView != null)
                    {
                        popupView = (Views.PopupDialogs.PopupEntryView)element;
                        break;
                    }
                }
            }

            return popupView;
        }
    }
}
