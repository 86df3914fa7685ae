/*
 * Shows a full-screen page drawn on a SkiaSharp canvas and hands its behaviour to a
 * ReinitViewModel built around that canvas. The view model's OnAppearing runs when the page
 * appears and when the app resumes while the page is showing. Back-button presses are also passed
 * to the view model.
 */
using BrimeRel.Models;
using BrimeRel.ViewModels;
using BrimeRel.Views.PopupDialogs;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReinitPage : ContentPage
    {
        #region Constructors
        public ReinitPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // Must run before canvasView is read, since that XAML field is unset until then.
            InitializeComponent();

            SKCanvasView tmpCanvasView = canvasView;
            BindingContext = new ReinitViewModel(tmpCanvasView);

            this.Appearing += ((ReinitViewModel)this.BindingContext).OnAppearing;
        }
        #endregion

        #region Overwride methods
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press; false lets the default navigation happen.
            return ((ReinitViewModel)this.BindingContext).OnBackButtonPressed();
        }

        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView popupDialogView = null;
            Layout<View> mainLayout = (AbsoluteLayout)Content;
            // Returns the first PopupDialogView directly inside the named container, or null if
            // none is found.
            foreach (var child in ((Layout)this.FindByName<ContentView>(name)).Children)
            {
                if (child is PopupDialogView)
                {
                    popupDialogView = (PopupDialogView)child;
                    break;
                }
            }
            return popupDialogView;
        }

        /// <summary>
        /// Paired with the removal in OnDisappearing so that repeated appearances never stack
        /// duplicate resume handlers.
        /// </summary>
        protected override void OnAppearing()
        {
            ((App)Application.Current).OnResumeHandler += ((ReinitViewModel)this.BindingContext).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ((App)Application.Current).OnResumeHandler -= ((ReinitViewModel)this.BindingContext).OnAppearing;
            base.OnDisappearing();
        }
        #endregion
    }
}
