/*
 * Shows a profile list page without a navigation bar, with a ProfileListViewModel as its binding
 * context that receives the page's lifecycle and back-button events. The view model's OnAppearing
 * runs on each Appearing event and, only while the page is shown, also when the app raises
 * OnResumeHandler. Helpers give callers the list view and the popup views looked up by name.
 */
namespace BrimeRel.Views {
    using BrimeRel.Converters;
    using BrimeRel.DependencyServices;
    using System;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using System.Runtime.CompilerServices;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class ProfileListPage : global::Xamarin.Forms.ContentPage {
        
        public ProfileListPage() {
            global::Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            this.InitializeComponent();
            this.BindingContext = new BrimeRel.ViewModels.ProfileListViewModel();
            // Moving both popup containers to the front of the layout's children draws them first,
            // behind the other content.
            this.mainAbsoluteLayout.LowerChild(this.popupContentView);
            this.mainAbsoluteLayout.LowerChild(this.popupEntryContentView);
            // This subscription is made once per page and never removed, so each appearance calls
            // OnAppearing through it.
            this.Appearing += ((BrimeRel.ViewModels.ProfileListViewModel)(this.BindingContext)).OnAppearing;
        }
        
        /// <summary>
        /// Returning true from the view model cancels the default back navigation; false lets it go
        /// ahead.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            return ((BrimeRel.ViewModels.ProfileListViewModel)(this.BindingContext)).OnBackButtonPressed();
        }
        
        /// <summary>
        /// Returns the first PopupDialogView directly inside the named ContentView, or null if it
        /// has none.
        /// </summary>
        public BrimeRel.Views.PopupDialogs.PopupDialogView FindDialogView(string name) {
            BrimeRel.Views.PopupDialogs.PopupDialogView view = null;
            global::Xamarin.Forms.ContentView contentView = this.FindByName<ContentView>(name);
            foreach (Element item in contentView.Children) {
                if ((item is BrimeRel.Views.PopupDialogs.PopupDialogView)) {
                    view = ((BrimeRel.Views.PopupDialogs.PopupDialogView)(item));
                    break;
                }
            }
            return view;
        }
        
        public global::Xamarin.Forms.ListView GetListView() {
            return this.MyListView;
        }
        
        public BrimeRel.Views.PopupDialogs.PopupEntryView FindEntryView(string name) {
            BrimeRel.Views.PopupDialogs.PopupEntryView view = null;
            global::Xamarin.Forms.ContentView contentView = this.FindByName<ContentView>(name);
            // Yields null when no element has the given name or none of its children is a
            // PopupEntryView.
            if ((contentView != null)) {
                foreach (Element item in contentView.Children) {
                    if ((item is BrimeRel.Views.PopupDialogs.PopupEntryView)) {
                        view = ((BrimeRel.Views.PopupDialogs.PopupEntryView)(item));
                        break;
                    }
                }
            }
            return view;
        }
        
        private void TapGestureRecognizer_Tapped(object sender, System.EventArgs e) {
        }
        
        protected override void OnAppearing() {
            (Xamarin.Forms.Application.Current as App).OnResumeHandler += ((BrimeRel.ViewModels.ProfileListViewModel)(this.BindingContext)).OnAppearing;
            base.OnAppearing();
        }
        
        protected override void OnDisappearing() {
            (Xamarin.Forms.Application.Current as App).OnResumeHandler -= ((BrimeRel.ViewModels.ProfileListViewModel)(this.BindingContext)).OnAppearing;
            base.OnDisappearing();
        }
        
        public void FocusOnAppearing() {
        }
    }
}
