/*
 * Code-behind for a page whose list and lifecycle are driven by an AfterSalesServiceViewModel set
 * as the binding context. The view model's OnAppearing runs each time the page appears and, while
 * the page is shown, each time the app raises OnResumeHandler. Pull-to-refresh and RefreshList
 * both end up in OnListRefresh.
 */
using BrimeRel.Behaviors;
using BrimeRel.Models;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AfterSalesServicePage : ContentPage
    {

        public AfterSalesServicePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            this.BindingContext = new ViewModels.AfterSalesServiceViewModel();
            Appearing += ((ViewModels.AfterSalesServiceViewModel)BindingContext).OnAppearing;

            // IsRefreshing is cleared only after OnListRefresh returns, which stops the spinner.
            MyListView.RefreshCommand = new Command(() =>
            {
                ((ViewModels.AfterSalesServiceViewModel)BindingContext).OnListRefresh();
                MyListView.IsRefreshing = false;
            });
        }

        public void RefreshList()
        {            
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, "SAVPage.xaml.cs", "RefreshList");            
            // BeginRefresh puts the list into refreshing state and runs RefreshCommand, so this
            // takes the same path as a pull gesture.
            MyListView.BeginRefresh();
        }

        /// <summary>
        /// Returning true keeps the default back navigation from happening, so the view model
        /// decides.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return ((ViewModels.AfterSalesServiceViewModel)BindingContext).OnBackButtonPressed();
        }

        /// <summary>
        /// Requires Content to be a Layout and the named ContentView to be a Layout; returns the
        /// first direct PopupDialogView child, or null if there is none.
        /// </summary>
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView found = null;
            Layout mainLayout = Content as Layout;

            var children = (mainLayout.FindByName<ContentView>(name) as Layout).Children;
            foreach (Element child in children)
            {
                if (child is PopupDialogView)
                {
                    found = child as PopupDialogView;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Subscribing only while visible, and removing the handler on disappearing, keeps handlers
        /// from piling up over repeated appearances.
        /// </summary>
        protected override void OnAppearing()
        {
            (Application.Current as App).OnResumeHandler += ((ViewModels.AfterSalesServiceViewModel)BindingContext).OnAppearing;

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (Application.Current as App).OnResumeHandler -= ((ViewModels.AfterSalesServiceViewModel)BindingContext).OnAppearing;

            base.OnDisappearing();
        }
    }
}
