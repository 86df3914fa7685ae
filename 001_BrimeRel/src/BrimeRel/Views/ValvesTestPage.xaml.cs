/*
 * Hosts the valves test screen by building the XAML and handing its canvas view to a new view
 * model, which becomes the binding context. Back presses go to that view model, and its
 * OnAppearing runs when the page appears and, while the page is shown, when the app resumes.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrimeRel.ViewModels;
using SkiaSharp.Views.Forms;
using SkiaSharp;
using BrimeRel.Views.PopupDialogs;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ValvesTestPage : ContentPage
    { 
        public ValvesTestPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            SKCanvasView skCanvasView = canvasView;
            // The view model is created after InitializeComponent because canvasView exists only
            // once the XAML is loaded.
            BindingContext = new ValvesTestViewModel(skCanvasView);
            Appearing += ((ValvesTestViewModel)BindingContext).OnAppearing;
        }

        protected override bool OnBackButtonPressed()
        {
            return ((ValvesTestViewModel) BindingContext).OnBackButtonPressed();
        }

        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView PopupDialog = null;

            // Returns the first PopupDialogView among the named container's children, or null when
            // there is none.
            foreach (var view in ((Layout)this.FindByName<ContentView>(name)).Children)
            {
                if (view is PopupDialogView)
                {
                    PopupDialog = (PopupDialogView) view;
                    break;
                }
            }
            return PopupDialog;
        }

        protected override void OnAppearing()
        {
            ((App)Application.Current).OnResumeHandler += ((ValvesTestViewModel)BindingContext).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ((App)Application.Current).OnResumeHandler -= ((ValvesTestViewModel)BindingContext).OnAppearing;
            base.OnDisappearing();
        }
       
    }
}
