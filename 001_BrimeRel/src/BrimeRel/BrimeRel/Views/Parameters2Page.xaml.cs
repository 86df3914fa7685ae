/*
 * Builds the parameters page's visual tree in code: a scrolling stack of sections (LED slider,
 * notification and secure-access switches, credit, usage with a Skia canvas, user guide), placed
 * in an AbsoluteLayout with a busy indicator and a popup host on top. Controls bind by path name
 * to the page's BindingContext. Helpers read colors, sizes and templates from
 * Application.Current.Resources, so those resources must be loaded before InitializeComponent
 * runs.
 */
using System.Resources;
using BrimeRel.Behaviors;
using BrimeRel.DependencyServices;
using BrimeRel.Models;
using BrimeRel.ViewModels;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace BrimeRel.Views
{
    /// <summary>
    /// Class providing the Parameters View
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]  
    public partial class Parameters2Page : ContentPage
    {
        private AbsoluteLayout mainAbsoluteLayout;
        private SKCanvasView canvasView;
        private ContentView popupContentView;

        /// <summary>
        /// The popup view is added last and covers the whole layout, so it draws above the scroll
        /// view and indicator. Both named views are registered in a fresh name scope for lookup by
        /// name.
        /// </summary>
        private void InitializeComponent()
        {
            ControlTemplate = GetResource<ControlTemplate>("CustomNavigationTitle");

            mainAbsoluteLayout = new AbsoluteLayout();

            var topSeparator = new BoxView();
            AbsoluteLayout.SetLayoutBounds(topSeparator, new Rectangle(0d, 0d, 1d, 1d));
            AbsoluteLayout.SetLayoutFlags(topSeparator, AbsoluteLayoutFlags.WidthProportional);
            topSeparator.SetDynamicResource(VisualElement.StyleProperty, "separator");
            mainAbsoluteLayout.Children.Add(topSeparator);

            var scrollView = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Default
            };
            AbsoluteLayout.SetLayoutBounds(scrollView, new Rectangle(0.5, 0.1, 0.9, 1d));
            AbsoluteLayout.SetLayoutFlags(scrollView, AbsoluteLayoutFlags.All);

            var mainStack = new StackLayout
            {
                Spacing = 15d,
                Padding = new Thickness(10d, 15d, 10d, 0d)
            };

            // Leds
            var ledsGrid = CreateSectionGrid();
            ledsGrid.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "PageAccessibility");
            ledsGrid.SetBinding(AutomationProperties.HelpTextProperty, "LedAccess");

            var ledsImage = CreateSectionImage("leds");
            ledsGrid.Children.Add(ledsImage);

            var ledsInnerGrid = new Grid();
            Grid.SetRow(ledsInnerGrid, 0);
            Grid.SetColumn(ledsInnerGrid, 1);
            ledsInnerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            ledsInnerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
            ledsInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2d, GridUnitType.Star) });
            ledsInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            ledsInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4d, GridUnitType.Star) });
            ledsInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });

            var ledsLabel = CreateTitleLabel(Translate("leds"));
            Grid.SetRow(ledsLabel, 0);
            Grid.SetColumn(ledsLabel, 0);
            Grid.SetRowSpan(ledsLabel, 2);
            ledsInnerGrid.Children.Add(ledsLabel);

            var ledOffImage = new Image
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            ledOffImage.SetDynamicResource(VisualElement.StyleProperty, "ledoff");
            AutomationProperties.SetIsInAccessibleTree(ledOffImage, false);
            Grid.SetRow(ledOffImage, 0);
            Grid.SetColumn(ledOffImage, 1);
            ledsInnerGrid.Children.Add(ledOffImage);

            var ledOnImage = new Image
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            ledOnImage.SetDynamicResource(VisualElement.StyleProperty, "ledon");
            AutomationProperties.SetIsInAccessibleTree(ledOnImage, false);
            Grid.SetRow(ledOnImage, 0);
            Grid.SetColumn(ledOnImage, 3);
            ledsInnerGrid.Children.Add(ledOnImage);

            var ledsSlider = new Slider
            {
                Maximum = 100d,
                Minimum = 1d,
                MaximumTrackColor = GetResource<Color>("PassiveColor"),
                MinimumTrackColor = GetResource<Color>("ActiveColor"),
                ThumbColor = GetResource<Color>("ActiveColor")
            };
            Grid.SetRow(ledsSlider, 1);
            Grid.SetColumn(ledsSlider, 1);
            Grid.SetColumnSpan(ledsSlider, 3);
            ledsSlider.SetBinding(VisualElement.IsEnabledProperty, "IsLedEnabled");
            ledsSlider.SetBinding(Slider.ValueProperty, "LedsState");
            AutomationProperties.SetIsInAccessibleTree(ledsSlider, true);
            ledsInnerGrid.Children.Add(ledsSlider);

            ledsGrid.Children.Add(ledsInnerGrid);
            mainStack.Children.Add(ledsGrid);

            mainStack.Children.Add(CreateSeparator());

            // Notifications
            var notifGrid = CreateSectionGrid();
            notifGrid.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "PageAccessibility");
            notifGrid.SetValue(AutomationProperties.HelpTextProperty, Translate("gestionnotif"));

            notifGrid.Children.Add(CreateSectionImage("pushnotif"));

            var notifStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(notifStack, 0);
            Grid.SetColumn(notifStack, 1);
            notifStack.Children.Add(CreateTitleLabel(Translate("pushnotif")));

            var notifSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            notifSwitch.SetBinding(Switch.IsToggledProperty, "NotifState");
            notifStack.Children.Add(notifSwitch);

            notifGrid.Children.Add(notifStack);
            mainStack.Children.Add(notifGrid);

            var secureSeparator = CreateSeparator();
            secureSeparator.SetBinding(VisualElement.IsVisibleProperty, "SecureAccessVisibility");
            mainStack.Children.Add(secureSeparator);

            // Secure access
            var secureGrid = CreateSectionGrid();
            secureGrid.SetBinding(VisualElement.IsVisibleProperty, "SecureAccessVisibility");
            secureGrid.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "SecureAccessVisibility");
            secureGrid.SetValue(AutomationProperties.HelpTextProperty, Translate("gestionsecure"));

            secureGrid.Children.Add(CreateSectionImage("secureaccess"));

            var secureStack = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetRow(secureStack, 0);
            Grid.SetColumn(secureStack, 1);
            secureStack.Children.Add(CreateTitleLabel(Translate("secureaccess")));

            var secureSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            secureSwitch.SetBinding(Switch.IsToggledProperty, "SecureAccess");
            secureSwitch.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "SecureAccessVisibility");
            secureStack.Children.Add(secureSwitch);

            secureGrid.Children.Add(secureStack);
            mainStack.Children.Add(secureGrid);

            mainStack.Children.Add(CreateSeparator());

            // Credit
            var creditGrid = CreateSectionGrid();
            creditGrid.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "PageAccessibility");
            creditGrid.SetBinding(AutomationProperties.HelpTextProperty, "CreditAccess");

            creditGrid.Children.Add(CreateSectionImage("credit"));

            var creditStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 0d
            };
            Grid.SetRow(creditStack, 0);
            Grid.SetColumn(creditStack, 1);

            var creditTitleLabel = CreateTitleLabel(null);
            creditTitleLabel.SetBinding(Label.TextProperty, "CreditLabel");
            creditTitleLabel.LineHeight = 0.7;
            creditStack.Children.Add(creditTitleLabel);

            var creditValueLabel = CreateTitleLabel(null);
            creditValueLabel.SetBinding(Label.TextProperty, "Credit");
            creditStack.Children.Add(creditValueLabel);

            creditGrid.Children.Add(creditStack);
            mainStack.Children.Add(creditGrid);

            mainStack.Children.Add(CreateSeparator());

            // Usage
            var usageGrid = CreateSectionGrid();
            usageGrid.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "PageAccessibility");
            usageGrid.SetBinding(AutomationProperties.HelpTextProperty, "UsageAccess");

            usageGrid.Children.Add(CreateSectionImage("pants"));

            var usageStack = new StackLayout
            {
                Padding = new Thickness(0d),
                Spacing = 0d,
                Margin = new Thickness(0d)
            };
            Grid.SetRow(usageStack, 0);
            Grid.SetColumn(usageStack, 1);

            var usageLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontSize = GetResource<double>("size50Pts")
            };
            usageLabel.SetBinding(Label.TextProperty, "Usage");
            usageLabel.SetBinding(Label.TextColorProperty, "UsageColor");
            AutomationProperties.SetIsInAccessibleTree(usageLabel, false);
            usageStack.Children.Add(usageLabel);

            canvasView = new SKCanvasView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                EnableTouchEvents = false
            };
            AutomationProperties.SetIsInAccessibleTree(canvasView, false);
            var paintBehavior = new ActivityCommandBehavior();
            paintBehavior.SetBinding(ActivityCommandBehavior.CommandProperty, "PaintCommand");
            canvasView.Behaviors.Add(paintBehavior);
            usageStack.Children.Add(canvasView);

            usageGrid.Children.Add(usageStack);
            mainStack.Children.Add(usageGrid);

            mainStack.Children.Add(CreateSeparator());

            // User guide
            var userGuideGrid = CreateSectionGrid();
            userGuideGrid.Padding = new Thickness(0d);
            userGuideGrid.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, "PageAccessibility");
            userGuideGrid.SetBinding(AutomationProperties.HelpTextProperty, "UserGuideAccess");

            var userGuideImageButton = new SoundImageButton
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            userGuideImageButton.SetDynamicResource(VisualElement.StyleProperty, "userguide");
            Grid.SetRow(userGuideImageButton, 0);
            Grid.SetColumn(userGuideImageButton, 0);
            userGuideImageButton.SetBinding(ImageButton.CommandProperty, "OnUserGuideCommand");
            userGuideImageButton.SetBinding(VisualElement.OpacityProperty, "UserGuideOpacity");
            AutomationProperties.SetIsInAccessibleTree(userGuideImageButton, false);
            userGuideGrid.Children.Add(userGuideImageButton);

            var userGuideButton = new SoundButton
            {
                Text = Translate("userguide"),
                TextColor = GetResource<Color>("PassiveColor"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = GetResource<double>("size60Pts")
            };
            Grid.SetRow(userGuideButton, 0);
            Grid.SetColumn(userGuideButton, 1);
            userGuideButton.SetBinding(Button.CommandProperty, "OnUserGuideCommand");
            userGuideButton.SetBinding(VisualElement.OpacityProperty, "UserGuideOpacity");
            AutomationProperties.SetIsInAccessibleTree(userGuideButton, false);
            userGuideGrid.Children.Add(userGuideButton);

            mainStack.Children.Add(userGuideGrid);

            var bottomSeparator = new BoxView
            {
                Color = GetResource<Color>("PassiveColor"),
                HeightRequest = 1d,
                HorizontalOptions = LayoutOptions.Fill
            };
            mainStack.Children.Add(bottomSeparator);

            scrollView.Content = mainStack;
            mainAbsoluteLayout.Children.Add(scrollView);

            var activityIndicator = new ActivityIndicator
            {
                Color = GetResource<Color>("ActiveColor")
            };
            activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsWaiting");
            AbsoluteLayout.SetLayoutBounds(activityIndicator, new Rectangle(0.5, 0.7, 50d, 50d));
            AbsoluteLayout.SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.PositionProportional);
            mainAbsoluteLayout.Children.Add(activityIndicator);

            popupContentView = new ContentView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ControlTemplate = GetResource<ControlTemplate>("PopUpControlTemplate")
            };
            AbsoluteLayout.SetLayoutBounds(popupContentView, new Rectangle(1d, 1d, 1d, 1d));
            AbsoluteLayout.SetLayoutFlags(popupContentView, AbsoluteLayoutFlags.All);
            mainAbsoluteLayout.Children.Add(popupContentView);

            Xamarin.Forms.Internals.INameScope nameScope = new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("mainAbsoluteLayout", mainAbsoluteLayout);
            nameScope.RegisterName("popupContentView", popupContentView);
            Content = mainAbsoluteLayout;
        }

        private static T GetResource<T>(string key)
        {
            // The dictionary indexer throws on a missing key, and the cast throws if the stored
            // value is another type.
            return (T)Application.Current.Resources[key];
        }

        private static string Translate(string key)
        {
            // Runs the markup extension by hand with a null service provider.
            return (string)((IMarkupExtension)new ServerTraduction { Text = key }).ProvideValue(null);
        }

        private static Grid CreateSectionGrid()
        {
            var grid = new Grid
            {
                ColumnSpacing = 10d,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Star widths 1:4 split the width left after ColumnSpacing; 510 wide leaves 500, so
            // 100 for the icon and 400 for content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4d, GridUnitType.Star) });
            return grid;
        }

        private static Image CreateSectionImage(string styleKey)
        {
            var image = new Image
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            image.SetDynamicResource(VisualElement.StyleProperty, styleKey);
            Grid.SetRow(image, 0);
            Grid.SetColumn(image, 0);
            AutomationProperties.SetIsInAccessibleTree(image, false);
            return image;
        }

        private static Label CreateTitleLabel(string text)
        {
            var label = new Label
            {
                TextColor = GetResource<Color>("PassiveColor"),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = GetResource<double>("size60Pts")
            };
            // Null leaves Text unset so a binding can supply it, as the credit labels do.
            if (text != null)
            {
                label.Text = text;
            }
            AutomationProperties.SetIsInAccessibleTree(label, false);
            return label;
        }

        private static BoxView CreateSeparator()
        {
            var separator = new BoxView
            {
                Color = GetResource<Color>("PassiveColor"),
                HeightRequest = 1d,
                HorizontalOptions = LayoutOptions.Fill
            };
            // Separators, icons and title labels are kept out of the accessibility tree; each
            // section grid carries the help text instead.
            AutomationProperties.SetIsInAccessibleTree(separator, false);
            return separator;
        }
    }
}
