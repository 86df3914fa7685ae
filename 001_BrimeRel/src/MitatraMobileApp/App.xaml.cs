/*
 * Sets up the app's main page and theme, provides a row template for pop-up list dialogs, and
 * syncs user info through ServerScript whenever the app starts or resumes. The constructor builds
 * the main page and applies a light theme, and SetTheme both publishes the theme's resources and
 * swaps in a fresh page. OnStart and OnResume run the same exchange: they fetch user info, zero
 * the two manual point fields, and send the record back under the same name.
 */
using BrimeRel.Services.ConfigurationServices;
using BrimeRel.Services.DataAccessServices;
using BrimeRel.Views;
using BrimeRel.Views.MainPage;
using ObviFen.Scripts;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;

namespace BrimeRel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
		public App ()
		{
			InitializeComponent();            
            // MainPage must be set first, because SetTheme only replaces the page when MainPage is
            // non-null; the queued swap then installs a second MainMasterDetailPage in place of
            // this one.
            MainPage = new MainMasterDetailPage();

            SetTheme<MainMasterDetailPage>(new LightTheme());
		}
       
        public void SetTheme<T>(BaseAppTheme theme) where T : Xamarin.Forms.Page, new()
        {
            // Each theme entry overwrites any application resource with the same key, so
            // dynamic-resource consumers pick up the new values.
            foreach (var r in theme.ToResourceDictionary())
            {
                App.Current.Resources[r.Key] = r.Value;
            }

            if (App.Current.MainPage != null)
            {
                // If constructing T throws, the exception is swallowed, the resources stay updated
                // and the current page remains.
                try
                {
                    var page = new T();
                    Device.BeginInvokeOnMainThread(() => { App.Current.MainPage = page; });
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds one ViewCell per list item, with a radio image bound to ImageState and a label
        /// bound to ItemText from the item's binding context.
        /// </summary>
        internal static DataTemplate CreatePopUpListItemTemplate(BindableObject popUpListDialog)
        {
            return new DataTemplate(() =>
            {
                var radioButtonImage = new Image { StyleId = "radioButtonImage" };
                radioButtonImage.SetBinding(Image.SourceProperty, "ImageState");
                // The image and label are hidden from accessibility, so a screen reader announces
                // the whole row once, named by ItemText.
                AutomationProperties.SetIsInAccessibleTree(radioButtonImage, false);

                var itemLabel = new Label
                {
                    FontSize = (double)Current.Resources["size55Pts"],
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                itemLabel.SetBinding(Label.TextProperty, "ItemText");
                itemLabel.SetDynamicResource(Label.TextColorProperty, "PassiveColor");
                AutomationProperties.SetIsInAccessibleTree(itemLabel, false);

                var itemLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                // The row stays in the accessibility tree only while the dialog passed in is
                // visible.
                itemLayout.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpListDialog));
                itemLayout.SetBinding(AutomationProperties.NameProperty, "ItemText");
                itemLayout.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("Parent.BindingContext.ItemAccess"));
                itemLayout.Children.Add(radioButtonImage);
                itemLayout.Children.Add(itemLabel);

                var outerLayout = new StackLayout { Spacing = 10 };
                outerLayout.Children.Add(itemLayout);

                var cell = new ViewCell
                {
                    View = new ContentView
                    {
                        Padding = new Thickness(5),
                        Content = outerLayout
                    }
                };

                // Each cell gets its own name scope, so "radioButtonImage" can be found by name
                // inside that cell.
                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(cell, nameScope);
                nameScope.RegisterName("radioButtonImage", radioButtonImage);

                return cell;
            });
        }


        protected override void OnStart ()
		{

            byte[] data = ObviFen.Scripts.ServerScript.PutApiCall(null, ObviFen.Scripts.ServerScript.ConvertTimestampToSeconds(ObviFen.Scripts.ServerScript.GetActiveDate()) + "_UserInfo_" + DependencyService.Get<ILocalSettingsService>().DefEmail + ".JSON", DependencyService.Get<ILocalSettingsService>(), DependencyService.Get<ILocalizationService>(), "getUserTask");

            // A null result skips the update, so nothing is sent back.
            if (data != null)
            {
                ApiResult usrsettings = ObviFen.Scripts.ServerScript.FactoryJSON(data);

                usrsettings.PointManualRem = 0;
                usrsettings.PointManualAdd = 0;
                data = ObviFen.Scripts.ServerScript.PutApiCall(ObviFen.Scripts.ServerScript.FactorySendTasks(usrsettings), ObviFen.Scripts.ServerScript.ConvertTimestampToSeconds(ObviFen.Scripts.ServerScript.GetActiveDate()) + "_UserInfo_" + DependencyService.Get<ILocalSettingsService>().DefEmail + ".JSON", DependencyService.Get<ILocalSettingsService>(), DependencyService.Get<ILocalizationService>(), "setUserInfoTask");

            }
        }


		protected override void OnSleep ()
		{
		}

		protected override void OnResume ()
		{
            // Unlike OnStart, this exchange runs only when the stored login state is Logined.
            if (DependencyService.Get<ILocalSettingsService>().IsLogin == SuccessLoginState.Logined)
            {
                byte[] data = ObviFen.Scripts.ServerScript.PutApiCall(null, ObviFen.Scripts.ServerScript.ConvertTimestampToSeconds(ObviFen.Scripts.ServerScript.GetActiveDate()) + "_UserInfo_" + DependencyService.Get<ILocalSettingsService>().DefEmail + ".JSON", DependencyService.Get<ILocalSettingsService>(), DependencyService.Get<ILocalizationService>(), "getUserTask");

                if (data != null)
                {
                    ApiResult usrsettings = ObviFen.Scripts.ServerScript.FactoryJSON(data);

                    usrsettings.PointManualRem = 0;
                    usrsettings.PointManualAdd = 0;
                    data = ObviFen.Scripts.ServerScript.PutApiCall(ObviFen.Scripts.ServerScript.FactorySendTasks(usrsettings), ObviFen.Scripts.ServerScript.ConvertTimestampToSeconds(ObviFen.Scripts.ServerScript.GetActiveDate()) + "_UserInfo_" + DependencyService.Get<ILocalSettingsService>().DefEmail + ".JSON", DependencyService.Get<ILocalSettingsService>(), DependencyService.Get<ILocalizationService>(), "setUserInfoTask");

                }

            }
        }
    }
}
