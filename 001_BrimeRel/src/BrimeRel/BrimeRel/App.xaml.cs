/*
 * Builds the app's resource dictionary in code, merging two theme XAML dictionaries and then
 * adding per-platform font sizes, implicit and keyed styles, popup templates and a converter.
 * Static getters read colors and the font back from the current application's resources.
 */
using SkiaSharp;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using BrimeRel.Converters;
using BrimeRel.DependencyServices;

namespace BrimeRel
{
    public partial class App : Application
    {
        //Here is the single point to define the time
        // after which a user will be disconnected.
        // time is in minutes.
        // Be carreful if you set a huge timeout , there is an
        // additionnal pause of a few tenth of seconds through the navigation.
        public const int SessionTimeout = 5;

        public static double BackgroundMaskOpacity = 0.8;
        private static bool _ifEverStarted = false;
        /// <summary>
        /// Themes are merged first because later styles read resources["NormalFont"] directly, so
        /// that key must come from a merged dictionary.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            Resources = resources;

            var themeDictionary = new ResourceDictionary();
            themeDictionary.SetAndLoadSource(new Uri("Themes/BeldarioV1.xaml;assembly=BrimeRel", UriKind.RelativeOrAbsolute),
                "Themes/BeldarioV1.xaml", typeof(App).GetTypeInfo().Assembly, null);
            resources.MergedDictionaries.Add(themeDictionary);

            var maskDictionary = new ResourceDictionary();
            maskDictionary.SetAndLoadSource(new Uri("Themes/Mask.xaml;assembly=BrimeRel", UriKind.RelativeOrAbsolute),
                "Themes/Mask.xaml", typeof(App).GetTypeInfo().Assembly, null);
            resources.MergedDictionaries.Add(maskDictionary);

            resources.Add("size40Pts", (double)new OnPlatform<double> { Android = 14d, iOS = 14d });
            resources.Add("size45Pts", (double)new OnPlatform<double> { Android = 16d, iOS = 16d });
            resources.Add("size50Pts", (double)new OnPlatform<double> { Android = 18d, iOS = 19d });
            resources.Add("size55Pts", (double)new OnPlatform<double> { Android = 20d, iOS = 20d });
            resources.Add("size60Pts", (double)new OnPlatform<double> { Android = 22d, iOS = 24d });
            resources.Add("size65Pts", (double)new OnPlatform<double> { Android = 25d, iOS = 26d });
            resources.Add("size70Pts", (double)new OnPlatform<double> { Android = 28d, iOS = 28d });

            var navigationPageStyle = new Style(typeof(NavigationPage)) { ApplyToDerivedTypes = true };
            navigationPageStyle.Setters.Add(new Setter { Property = NavigationPage.BarBackgroundColorProperty, Value = new DynamicResource("BackgroundColor") });
            navigationPageStyle.Setters.Add(new Setter { Property = NavigationPage.BarTextColorProperty, Value = new DynamicResource("SecondColor") });
            resources.Add(navigationPageStyle);

            var absoluteLayoutStyle = new Style(typeof(AbsoluteLayout)) { ApplyToDerivedTypes = true };
            absoluteLayoutStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("BackgroundColor") });
            resources.Add(absoluteLayoutStyle);

            var contentPageStyle = new Style(typeof(ContentPage)) { ApplyToDerivedTypes = true };
            contentPageStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("BackgroundColor") });
            resources.Add(contentPageStyle);

            var soundImageButtonStyle = new Style(typeof(SoundImageButton));
            soundImageButtonStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
            soundImageButtonStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            soundImageButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            soundImageButtonStyle.Setters.Add(new Setter { Property = ImageButton.BorderColorProperty, Value = Color.Transparent });
            resources.Add(soundImageButtonStyle);

            var soundButtonStyle = new Style(typeof(SoundButton));
            soundButtonStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
            soundButtonStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            soundButtonStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("BackgroundColor") });
            soundButtonStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = new DynamicResource("BackgroundColor") });
            soundButtonStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("ActiveColor") });
            soundButtonStyle.Setters.Add(new Setter { Property = Button.FontFamilyProperty, Value = resources["NormalFont"] });
            resources.Add(soundButtonStyle);

            var labelStyle = new Style(typeof(Label));
            labelStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            labelStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d) });
            labelStyle.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = resources["NormalFont"] });
            labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("ActiveColor") });
            resources.Add(labelStyle);

            var activeLabelStyle = new Style(typeof(Label));
            activeLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("ActiveColor") });
            resources.Add("activeLabel", activeLabelStyle);

            var passiveLabelStyle = new Style(typeof(Label));
            passiveLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("PassiveColor") });
            resources.Add("passiveLabel", passiveLabelStyle);

            var errorLabelStyle = new Style(typeof(Label));
            errorLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("ErrorColor") });
            resources.Add("errorLabel", errorLabelStyle);

            var customEntryStyle = new Style(typeof(CustomEntry));
            customEntryStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent });
            customEntryStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d) });
            customEntryStyle.Setters.Add(new Setter { Property = Entry.FontFamilyProperty, Value = resources["NormalFont"] });
            customEntryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = new DynamicResource("ActiveColor") });
            resources.Add(customEntryStyle);

            var activeEntryStyle = new Style(typeof(Entry));
            activeEntryStyle.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = new DynamicResource("ActiveColor") });
            resources.Add("activeEntry", activeEntryStyle);

            var separatorStyle = new Style(typeof(BoxView));
            separatorStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("SeparatorColor") });
            resources.Add("separator", separatorStyle);

            resources.Add("PopUpControlTemplate", new ControlTemplate(LoadPopUpControlTemplate));
            resources.Add("PopUpEntryControlTemplate", new ControlTemplate(LoadPopUpEntryControlTemplate));
            resources.Add("PopUpListControlTemplate", new ControlTemplate(LoadPopUpListControlTemplate));
            resources.Add("SelectedItemConverter", new SelectedItemEventArgsToSelectedItemConverter());
            resources.Add("CustomNavigationTitle", new ControlTemplate(LoadCustomNavigationTitle));
            resources.Add("PopUpSAVControlTemplate", new ControlTemplate(LoadPopUpSAVControlTemplate));
        }

        #region Resources
        /// <summary>
        /// Parsed once from hex strings, so these do not follow theme changes.
        /// </summary>
        public static SKColor
            ColorBackground = SKColor.Parse("#1E1E1E"),
            ColorControlPoints = SKColor.Parse("#7B7B7B");

        /// <summary>
        /// Each getter looks the key up on every call, and the cast requires the stored value to be
        /// a string.
        /// </summary>
        public static string PrincipalColor { get => (string)App.Current.Resources["BackgroundColor"]; }
        public static string SecondaryColor { get => (string)App.Current.Resources["SecondColor"]; }

        public static string ActiveColor { get => (string)App.Current.Resources["ActiveColor"]; }
        public static string PassiveColor { get => (string)App.Current.Resources["PassiveColor"]; }

        public static string ErrorColor { get => (string)App.Current.Resources["ErrorColor"]; }

        public static Font NormalFont { get => (Font)App.Current.Resources["NormalFont"]; }

        #endregion
    }
}
