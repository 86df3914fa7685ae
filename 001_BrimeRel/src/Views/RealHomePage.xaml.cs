/*
 * Runs the home screen: it hides the navigation bar, sends two popup containers to the back of the
 * layout, and passes page appearance, the back button and store opacity to a HomeViewModel set as
 * the binding context. Two helpers return the first popup dialog or entry view held by a named
 * container.
 */
using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RealHomePage : ContentPage
    {
        public RealHomePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            // This must come after InitializeComponent, which sets these named fields; lowering
            // keeps each popup behind the page content.
            mainAbsoluteLayout.LowerChild(popupEntryContentView);
            mainAbsoluteLayout.LowerChild(popupContentView);

            BindingContext = new HomeViewModel();
            // The handler belongs to this view model instance, so a later BindingContext
            // replacement would still call the old one.
            Appearing += ((HomeViewModel)BindingContext).OnAppearing;
        }

        protected override bool OnBackButtonPressed()
        {
            // A true result stops the default back navigation.
            return ((HomeViewModel)BindingContext).OnBackButtonPressed();
        }

        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView popupDialog = null;
            Layout layout = (Layout)this.Content;
            ContentView contentView = this.FindByName<ContentView>(name);
            // Only direct children are searched; the first match wins, otherwise null is returned.
            foreach (Element child in ((Layout)contentView).Children)
            {
                if (child is PopupDialogView)
                {
                    popupDialog = (PopupDialogView)child;
                    break;
                }
            }
            return popupDialog;
        }

        public PopupEntryView FindEntryView(string name)
        {
            PopupEntryView popupDialog = null;
            Layout layout = (Layout)this.Content;
            ContentView contentView = this.FindByName<ContentView>(name);
            // An unknown name gives null here.
            if (contentView != null)
            {
                foreach (Element child in ((Layout)contentView).Children)
                {
                    if (child is PopupEntryView)
                    {
                        popupDialog = (PopupEntryView)child;
                        break;
                    }
                }
            }
            return popupDialog;
        }

        public void ChangeStoreOpacity()
        {
            ((HomeViewModel)BindingContext).ChangeStoreOpacity();
        }
    }
}
