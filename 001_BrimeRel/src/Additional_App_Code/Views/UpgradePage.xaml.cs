/*
 * Full-screen page that gives its SkiaSharp canvas to an UpgradeViewModel and passes back-button
 * and appearing handling to it. The view model's OnAppearing runs on the page's Appearing event,
 * and also on app resume while the page is shown.
 */
using BrimeRel.ViewModels;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrimeRel.Views.PopupDialogs;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpgradePage : ContentPage
    {
        public UpgradePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            // The canvasView field is set by InitializeComponent, so the view model must be
            // created after it.
            SKCanvasView canvas = this.canvasView;

            BindingContext = new UpgradeViewModel(canvas);
            Appearing += ((UpgradeViewModel)BindingContext).OnAppearing;
        }
        protected override bool OnBackButtonPressed()
        {
            return ((UpgradeViewModel)this.BindingContext).OnBackButtonPressed();
        }

        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView dialogView = null;
            Layout page = (Layout)this.Content;

            // Content must be a Layout and name must match a ContentView. Only direct children are
            // searched, and the result is null when none is a PopupDialogView.
            Layout dlgLayout = (Layout)page.FindByName<ContentView>(name);
            foreach (Element element in dlgLayout.Children)
            {
                if (element is PopupDialogView)
                {
                    dialogView = (PopupDialogView)element;
                    break;
                }
            }
            return dialogView;
        }

        /// <summary>
        /// The resume subscription here is removed in OnDisappearing.
        /// </summary>
        protected override void OnAppearing()
        {
            ((App)Application.Current).OnResumeHandler += ((UpgradeViewModel)BindingContext).OnAppearing;

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ((App)Application.Current).OnResumeHandler -= ((UpgradeViewModel)BindingContext).OnAppearing;

            base.OnDisappearing();
        }
    }
}
