/*
 * Builds a category page for a given page number, binds it to a CategoryViewModel and forwards
 * lifecycle and back-button events to that view model. On iOS the constructor pulls the content up
 * under the top safe area. The view model's OnAppearing runs through the page's Appearing event
 * and also through the App's OnResumeHandler. That second subscription is added in OnAppearing and
 * removed in OnDisappearing, so it holds only while the page is visible. Helpers look up popup
 * dialogs and set a delayed focus on a SoundButton.
 */
using System;
using BrimeRel.DependencyServices;
using BrimeRel.Models;
using BrimeRel.Views.PopupDialogs;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategoryPage
    {
        /// <summary>
        /// Page number handed to the view model; it is only read in the constructor.
        /// </summary>
        private int pagenb;

        public CategoryPage(int page)
        {
            pagenb = page;
            this.InitializeComponent();
            if (Device.RuntimePlatform == Device.iOS)
            {
                var safeInsets = On<iOS>().SafeAreaInsets();
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, nameof(CategoryPage), "safeInsets.Top: " + safeInsets.Top.ToString());
                // A negative top padding shifts the content up by the inset, e.g. an inset of 44
                // gives a top padding of -44.
                this.Padding = new Thickness(0, -safeInsets.Top, 0, 0);
                // Insets below 1 (such as 0) fall back to a fixed -20.
                if (safeInsets.Top < 1)
                {
                    this.Padding = new Thickness(0, -20, 0, 0);
                }
            }

            // Must precede the next line, which casts BindingContext to subscribe the view model.
            this.BindingContext = new ViewModels.CategoryViewModel(pagenb);
            Appearing += ((ViewModels.CategoryViewModel)this.BindingContext).OnAppearing;
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override bool OnBackButtonPressed()
        {
            var ctx = BindingContext as ViewModels.CategoryViewModel;
            // Returning true tells Xamarin.Forms the press was handled, so whether the page is
            // popped is decided by the view model.
            return ctx.OnBackButtonPressed();
        }

        /// <summary>
        /// Returns the first PopupDialogView among the children of the ContentView with the given
        /// x:Name, or null if it has none.
        /// </summary>
        public PopupDialogView FindDialogView(string name)
        {
            PopupDialogView dialogView = null;
            Layout mainLayout = (Layout)this.Content;
            Layout innerLayout = this.FindByName<ContentView>(name);
            foreach (var child in innerLayout.Children)
            {
                if (child is PopupDialogView)
                {
                    dialogView = (PopupDialogView)child;
                    break;
                }
            }
            return dialogView;
        }

        public void FocusOnAppearing()
        {
            var mainLayout = (Layout)this.Content;

            // Expects a Grid whose first child is a Grid whose second child is a SoundButton.
            foreach (var child in mainLayout.Children)
            {
                if (child is Grid)
                {
                    var globalGrid = (Grid)child;
                    if (globalGrid.Children[0] is Grid)
                    {
                        Grid CategoryGrid = (Grid)globalGrid.Children[0];
                        if (CategoryGrid != null)
                        {
                            // Returning false below makes the timer fire once, 3.5 seconds after
                            // this call.
                            Device.StartTimer(TimeSpan.FromMilliseconds(3500), () => 
                            {
                                if(CategoryGrid.Children[1] is SoundButton)
                                {
                                    ((SoundButton)CategoryGrid.Children[1]).MySetFocus();
                                }

                                return false; 
                            });
                        }
                    }                    
                }                
            }
        }

        protected override void OnAppearing()
        {
            var mainPage = Application.Current as App;
            // Paired with the removal in OnDisappearing so repeated appearances don't stack
            // duplicate resume handlers.
            mainPage.OnResumeHandler += ((ViewModels.CategoryViewModel)this.BindingContext).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            var mainPage = Application.Current as App;
            mainPage.OnResumeHandler -= ((ViewModels.CategoryViewModel)this.BindingContext).OnAppearing;
            base.OnDisappearing();
        }
    }
}
