/*
 * Builds in code the visual tree for a shared page header: a thin separator line above a grid
 * whose top row holds a back button, a tappable profile image with a name label, and a logo, with
 * a ContentPresenter in the row below. Every dynamic value comes through a TemplateBinding on a
 * "BindingContext.*" path. Those paths resolve against the templated parent, so the tree only
 * works when used as the content of a control template. Each page's binding context then decides
 * the icons, commands, name text and accessibility settings. The root layout gets its own name
 * scope, in which the grid is registered as "navigGrid".
 */
namespace BrimeRel
{
    using System;
    using System.Collections.Generic;

    using Xamarin.Forms;
    using Xamarin.Forms.Internals;

    /// <summary>
    /// App.xaml
    /// </summary>
	public partial class App: Application
	{
        /// <summary>
        /// Content of the global header template.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var separator = new BoxView
            {
                HeightRequest = 1
            };
            // A dynamic resource is looked up at runtime and tracked, so swapping the "separator"
            // style in the resources restyles this line without rebuilding the header.
            separator.SetDynamicResource(VisualElement.StyleProperty, "separator");

            // Placed in row 0, column 0. The uneven padding of 15 left and 30 right adds space
            // around the image inside the button.
            var backButton = new BrimeRel.DependencyServices.SoundImageButton
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(15, 0, 30 ,0),
            };
            // Source, command and both accessibility properties come from the templated page's
            // binding context. A page can therefore change the back icon or action, or hide the
            // button from screen readers, without touching this template.
            backButton.SetBinding(ImageButton.SourceProperty, new TemplateBinding("BindingContext.NavBackImgSrc"));
            Grid.SetRow(backButton, 0);
            Grid.SetColumn(backButton, 0);
            backButton.SetBinding(ImageButton.CommandProperty, new TemplateBinding("BindingContext.OnBackCommand"));
            backButton.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new TemplateBinding("BindingContext.NavBackAccessibility"));
            backButton.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("BindingContext.NavBackAccessibilityText"));

            // The gesture is attached only to the image, so tapping the name label below it does
            // not run OnProfileTapCommand.
            var profileTap = new TapGestureRecognizer();
            profileTap.SetBinding(TapGestureRecognizer.CommandProperty, new TemplateBinding("BindingContext.OnProfileTapCommand"));

            var profileImage = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest=18,
                VerticalOptions = LayoutOptions.Start,
                GestureRecognizers=
                {
                    profileTap
                }
            };
            profileImage.SetBinding(Image.SourceProperty, new TemplateBinding("BindingContext.ProfileSrc"));
            // The image and the label are removed from the accessibility tree. The enclosing
            // profile stack exposes the AccessProfile help text instead.
            AutomationProperties.SetIsInAccessibleTree(profileImage, false);

            var logName = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize=(Double)Application.Current.Resources["size50Pts"],
            };
            logName.SetBinding(Label.TextProperty, new TemplateBinding("BindingContext.LogName"));
            logName.SetDynamicResource(Label.TextColorProperty, "UserColor");
            AutomationProperties.SetIsInAccessibleTree(logName, false);
            logName.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("BindingContext.AccessProfile"));

            // Spacing 0 puts the name directly under the image. The stack sits in the middle
            // column.
            var profile = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(0, 0, 0, 5),
                Children =
                {
                    profileImage,
                    logName
                }
            };
            Grid.SetRow(profile, 0);
            Grid.SetColumn(profile, 1);
            profile.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new TemplateBinding("BindingContext.PageAccessibility"));
            profile.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("BindingContext.AccessProfile"));

            var logo = new Image
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0, 0, 15, 0),
            };
            logo.SetDynamicResource(VisualElement.StyleProperty, "smallLogo");
            Grid.SetRow(logo, 0);
            Grid.SetColumn(logo, 2);
            AutomationProperties.SetIsInAccessibleTree(logo, false);

            // The ContentPresenter shows the templated page's own content in row 1, spanning all
            // three columns under the header row.
            var contentPresenter = new ContentPresenter
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            Grid.SetColumn(contentPresenter, 0);
            Grid.SetRow(contentPresenter, 1);
            Grid.SetColumnSpan(contentPresenter, 3);
            contentPresenter.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

            // The StyleId is set to the same "navigGrid" string that is registered in the name
            // scope below.
            var navigGrid = new Grid
            {
                StyleId="navigGrid",
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                Padding = new Thickness(0, 5, 0, 5),
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        // Only the first row is declared. It is 40 units high on both Android and
                        // iOS.
                        Height = new OnPlatform<GridLength>
                        {
                            Platforms =
                            {
                                new On{ Platform = new List<string> { Device.Android }, Value = new GridLength(40) },
                                new On{ Platform = new List<string> { Device.iOS }, Value = new GridLength(40) }
                            }
                        }
                    }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition{ Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")},
                    new ColumnDefinition{ Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")},
                    new ColumnDefinition{ Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")},
                },
                Children =
                {
                    backButton,
                    profile,
                    logo,
                    contentPresenter,
                }
            };

            // iOS gets 30 units of top padding and Android none, on top of the 2-unit top margin.
            var header = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Margin = new Thickness(0, 2, 0, 0),
                Padding = new OnPlatform<Thickness>
                {
                    Platforms =
                    {
                        new On{ Platform = new List<string> { Device.iOS }, Value = new Thickness(0, 30, 0, 0) },
                        new On{ Platform = new List<string> { Device.Android }, Value = new Thickness(0, 0, 0, 0) }
                    }
                },
                Children =
                {
                    separator,
                    navigGrid,
                }
            };

            // The new scope is attached to the root, so a lookup by name in this header finds the
            // grid registered under "navigGrid".
            var nameScope = new NameScope();
            NameScope.SetNameScope(header, nameScope);
            ((INameScope)nameScope).RegisterName("navigGrid", navigGrid);

            // Each call creates a fresh set of elements, so every page that uses the template gets
            // its own header instance.
            return header;
        }
    }
}
