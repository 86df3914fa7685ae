/*
 * Builds the app's default popup dialog in code rather than XAML, as a DataTemplate that creates a
 * hidden PopupDialogView each time it is used. Each view layers a SkiaSharp canvas under a stack
 * that holds a title, a separator, a scrollable message and a cancel/ok button row. Texts,
 * padding, visibility and commands come from TemplateBindings to the templated parent's binding
 * context. Colors come from dynamic resources, so they follow resource changes. Font sizes are
 * cast from Resources["size55Pts"], so that entry must exist as a double before the template is
 * instantiated.
 */
using Xamarin.Forms;

using BrimeRel.Views;
using Xamarin.Essentials;
using BrimeRel.DependencyServices;
using Plugin.Permissions;
using BrimeRel.Models;
using BrimeRel.Views.PopupDialogs;
using BrimeRel.ViewModels;
using System.Linq;
using Plugin.Permissions.Abstractions;
using SkiaSharp.Views.Forms;
using Xamarin.Forms.Internals;

using Xamarin.Forms.Xaml;

namespace BrimeRel
{
    public partial class App : Application
    {
        private static Page _PageRoot;
        private const int midleCount = 2;
        private const int navBarCount = 2;
        #region On Xamarin start


        #endregion On Xamarin start

        #region Pop up default dialog

        /// <summary>
        /// Each read of this property returns a new DataTemplate, and each instantiation of that
        /// template calls LoadPopUpDefaultDialog to build a separate visual tree.
        /// </summary>
        private DataTemplate PopUpDefaultDialogTemplate => new DataTemplate(LoadPopUpDefaultDialog);

        /// <summary>
        /// Builds the default pop up dialog: a blurred backdrop, a title, a scrollable
        /// message and the cancel / ok buttons bound to the templated parent's context
        /// </summary>
        private object LoadPopUpDefaultDialog()
        {
            // PopupDialogView's validateValue rejects any negative side of DialogMargin, so these
            // values must stay at 0 or above. The dialog starts hidden and is shown by setting
            // IsVisible elsewhere.
            var popUpDefaultDialog = new PopupDialogView
            {
                DialogMargin = new Thickness(30, 100, 30, 190),
                IsVisible = false
            };

            // Each built dialog gets its own name scope, so the names registered below can be
            // looked up per instance without clashing with other instances.
            INameScope nameScope = new NameScope();
            NameScope.SetNameScope(popUpDefaultDialog, nameScope);

            var blurCanvasView = new SKCanvasView
            {
                HorizontalOptions = LayoutOptions.Fill
            };
            // Bounds (0,0,1,1) with AbsoluteLayoutFlags.All are proportional, so the canvas covers
            // the whole AbsoluteLayout whatever its size.
            AbsoluteLayout.SetLayoutBounds(blurCanvasView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(blurCanvasView, AbsoluteLayoutFlags.All);

            var dialogStack = new StackLayout
            {
                Margin = new Thickness(20, 20, 20, 10),
                Spacing = 10
            };
            dialogStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
            AbsoluteLayout.SetLayoutBounds(dialogStack, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(dialogStack, AbsoluteLayoutFlags.All);
            // Accessibility follows the dialog's IsVisible, so screen readers skip the stack while
            // the dialog is hidden.
            dialogStack.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpDefaultDialog));
            // The markup extension is evaluated once here with a null service provider, and its
            // result is stored as a fixed help text.
            IMarkupExtension popUpInfoText = new ServerTraduction { Text = "popupinfo" };
            dialogStack.SetValue(AutomationProperties.HelpTextProperty, popUpInfoText.ProvideValue(null));

            var popUpTitleLabel = new Label
            {
                FontSize = (double)Resources["size55Pts"],
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(0)
            };
            // The title and message bind through Parent.BindingContext, while the buttons bind
            // through BindingContext directly, so the two use different paths from the templated
            // parent.
            popUpTitleLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.PopUpTitleText"));
            popUpTitleLabel.SetDynamicResource(Label.TextColorProperty, "SecondColor");
            // The title stays out of the accessibility tree. The message label below carries the
            // spoken help text instead.
            AutomationProperties.SetIsInAccessibleTree(popUpTitleLabel, false);
            dialogStack.Children.Add(popUpTitleLabel);

            var separator = new BoxView
            {
                HeightRequest = 2,
                Margin = new Thickness(0, 10, 0, 10)
            };
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
            dialogStack.Children.Add(separator);

            // The message scrolls inside the stack, so long text does not push the button row out
            // of the dialog.
            var messageScrollView = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Default
            };

            var popUpMessageLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineHeight = 0.8,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = (double)Resources["size55Pts"]
            };
            popUpMessageLabel.SetDynamicResource(Label.TextColorProperty, "PopupTextColor");
            popUpMessageLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.PopUpMessageText"));
            popUpMessageLabel.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpDefaultDialog));
            popUpMessageLabel.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("Parent.BindingContext.PopUpDialogAccess"));
            messageScrollView.Content = popUpMessageLabel;
            dialogStack.Children.Add(messageScrollView);

            // The two star columns split the width equally. The cancel button sits at the start of
            // column 0 and the ok button at the end of column 1.
            var buttonsGrid = new Grid
            {
                Padding = new Thickness(0),
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                HeightRequest = 50,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            buttonsGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");

            var cancelButton = new SoundButton
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0),
                FontSize = (double)Resources["size55Pts"]
            };
            Grid.SetRow(cancelButton, 0);
            Grid.SetColumn(cancelButton, 0);
            cancelButton.SetBinding(Button.TextProperty, new TemplateBinding("BindingContext.PopUpCancelButtonText"));
            cancelButton.SetDynamicResource(Button.TextColorProperty, "PopupTextColor");
            cancelButton.SetBinding(Button.PaddingProperty, new TemplateBinding("BindingContext.PopUpCancelPadding"));
            cancelButton.SetValue(SoundButton.MyTextAlignProperty, 1);
            // Visibility and accessibility share the PopUpCancelAccess value, so a hidden cancel
            // button is also removed from the accessibility tree.
            cancelButton.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("BindingContext.PopUpCancelAccess"));
            cancelButton.SetBinding(Button.CommandProperty, new TemplateBinding("BindingContext.PopUpCancelButtonCommand"));
            cancelButton.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new TemplateBinding("BindingContext.PopUpCancelAccess"));
            buttonsGrid.Children.Add(cancelButton);

            var okButton = new SoundButton
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0),
                FontSize = (double)Resources["size55Pts"]
            };
            Grid.SetRow(okButton, 0);
            Grid.SetColumn(okButton, 1);
            okButton.SetBinding(Button.TextProperty, new TemplateBinding("BindingContext.PopUpOkButtonText"));
            okButton.SetDynamicResource(Button.TextColorProperty, "PopupTextColor");
            okButton.SetBinding(Button.PaddingProperty, new TemplateBinding("BindingContext.PopUpCancelPadding"));
            okButton.SetValue(SoundButton.MyTextAlignProperty, 2);
            okButton.SetBinding(Button.CommandProperty, new TemplateBinding("BindingContext.PopUpOkButtonCommand"));
            // The ok button is handled the same way through PopUpOkAccess.
            okButton.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("BindingContext.PopUpOkAccess"));
            okButton.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new TemplateBinding("BindingContext.PopUpOkAccess"));
            buttonsGrid.Children.Add(okButton);

            dialogStack.Children.Add(buttonsGrid);

            // Children are drawn in the order they are added, so the canvas must be added before
            // the stack to stay behind it.
            var dialogContent = new AbsoluteLayout();
            dialogContent.Children.Add(blurCanvasView);
            dialogContent.Children.Add(dialogStack);

            // Each registered name is also copied into StyleId on the same element.
            nameScope.RegisterName("PopUpDefaultDialog", popUpDefaultDialog);
            popUpDefaultDialog.StyleId = "PopUpDefaultDialog";
            nameScope.RegisterName("blurCanvasView", blurCanvasView);
            blurCanvasView.StyleId = "blurCanvasView";
            nameScope.RegisterName("popUpTitleLabel", popUpTitleLabel);
            popUpTitleLabel.StyleId = "popUpTitleLabel";
            nameScope.RegisterName("popUpMessageLabel", popUpMessageLabel);
            popUpMessageLabel.StyleId = "popUpMessageLabel";

            // DialogContent is assigned only after the whole tree and its name scope are complete.
            popUpDefaultDialog.DialogContent = dialogContent;
            return popUpDefaultDialog;
        }

        #endregion

        #region Page Root
        #endregion

        }
}
