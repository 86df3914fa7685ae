/*
 * Hosts an activity screen: hides the navigation bar, binds an ActivityViewModel that gets the
 * canvas, and forwards back presses and appearance events to it. Its OnAppearing also runs on app
 * resume, but only while the page is shown.
 */
using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RealActivityPage : ContentPage
    {
        public RealActivityPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // canvasView exists only after InitializeComponent, so the view model must be built
            // here.
            BindingContext = new ActivityViewModel(canvasView);
            stackplot.GestureRecognizers.Add(
            new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    App.Log.Debug("ActivityPage", "clicked stack1");
                })
            });
            Appearing += (BindingContext as ActivityViewModel).OnAppearing;
        }

        protected override bool OnBackButtonPressed()
        {
            var p = BindingContext as ActivityViewModel;
            // Returning true stops the default back navigation, so the view model decides.
            return p.OnBackButtonPressed();
        }
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView ret = null;
            var con = this.FindByName<ContentView>(name);
            // Only direct children are searched; the first PopupDialogView wins, otherwise null.
            foreach (var v in ((Layout)con).Children)
            {
                if (v is PopupDialogView)
                {
                    ret = (PopupDialogView)v;
                    break;
                }
            }
            return ret;
        }

        protected override void OnAppearing()
        {
            (Application.Current as App).OnResumeHandler += ((ActivityViewModel)BindingContext).OnAppearing;
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            (Application.Current as App).OnResumeHandler -= ((ActivityViewModel)BindingContext).OnAppearing;
            base.OnDisappearing();
        }
    }
}
