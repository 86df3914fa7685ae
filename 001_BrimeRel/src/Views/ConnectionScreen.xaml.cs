/*
 * Code-behind for the login page: it hides the navigation bar, pushes two popup containers behind
 * the other content, and hands the logic to a ConnectionViewModel it creates as binding context.
 * The view model's OnAppearing runs on the page's Appearing event and also on the app's resume
 * handler while the page is shown. Helpers find popup views by container name, and
 * FocusOnAppearing chooses which control gets focus.
 */
using BrimeRel.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoginScreen : ContentPage
	{
		public LoginScreen()
		{
			InitializeComponent();

			NavigationPage.SetHasNavigationBar(this, false);

			// LowerChild moves each popup container to the bottom of the drawing order, so it
			// stays hidden beneath the main content until raised.
			mainAbsoluteLayout.LowerChild(popupContentView);
			mainAbsoluteLayout.LowerChild(popupEntryContentView);

			BindingContext = new ConnectionViewModel();

			this.Appearing += (BindingContext as ConnectionViewModel).OnAppearing;
		}

		public PopupDialogs.PopupDialogView FindDialogView(string name)
		{
			PopupDialogs.PopupDialogView v = null;

			var content = Content as Layout<View>;
			var nameI = this.FindByName<ContentView>(name);

			// Returns null if no element has that name or none of its children is a
			// PopupDialogView; otherwise the first match wins.
			if (nameI != null)
			{
				foreach (var cl in nameI.Children)
				{
					if (cl is PopupDialogs.PopupDialogView)
					{
						v = cl as PopupDialogs.PopupDialogView;
						break;
					}
				}
			}

			return v;
		}

        public PopupDialogs.PopupEntryView FindEntryView(string name)
        {
            PopupDialogs.PopupEntryView v = null;

            var content = Content as Layout<View>;
            var nameI = this.FindByName<ContentView>(name);

            if (nameI != null)
            {
                foreach (var cl in nameI.Children)
                {
                    if (cl is PopupDialogs.PopupEntryView)
                    {
                        v = cl as PopupDialogs.PopupEntryView;
                        break;
                    }
                }
            }

            return v;
        }

        protected override bool OnBackButtonPressed()
        {
            // The view model's result decides the back press: true consumes it, false lets the
            // default navigation happen.
            return (this.BindingContext as ConnectionViewModel).OnBackButtonPressed();
        }

        public void FocusOnAppearing()
        {
            // iOS uses a separate set of controls. Focus goes to the first step still missing:
            // email, then the stored password, then the connect button, but the button only when
            // accessibility reports active.
            if(Device.RuntimePlatform == "iOS")
            {
                if (App.currentAccount.Email == "")
                {
                    email2.Focus();
                }
                else if (Preferences.Get("lastUserPwd", "") == "")
                {
                    password2.Focus();
                }
                else if (DependencyService.Get<DependencyServices.IAccessibility>().IsActivated())
                {
                    connectbtn2.MySetFocus();
                }
            }
            else
            {
                if (App.currentAccount.Email == "")
                {
                    email.Focus();
                }
                else if (Preferences.Get("lastUserPwd", "") == "")
                {
                    password.Focus();
                }
                else if (DependencyService.Get<DependencyServices.IAccessibility>().IsActivated())
                {
                    connectbtn.Focus();
                }
            }
            
        }

        protected override void OnAppearing()
        {
            (Application.Current as App).OnResumeHandler += (this.BindingContext as ConnectionViewModel).OnAppearing;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            (Application.Current as App).OnResumeHandler -= (this.BindingContext as ConnectionViewModel).OnAppearing;
            base.OnDisappearing();
        }
    }
}
