/*
 * Builds in code a DataTemplate for a popup dialog. Each time the template is instantiated, it
 * creates a fresh PopupSAVDialogView with its own name scope and places an AbsoluteLayout inside
 * it, holding a full-size blur canvas under a column of content. Text comes from Translate, and
 * sizes and colours come from the App's resource dictionary. Contact details and the OK command
 * come through bindings on the hosting element's binding context. The dialog starts hidden, and
 * each accessible part follows its IsVisible value.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using SkiaSharp.Views.Forms;
using BrimeRel.Models;
using BrimeRel.DependencyServices;
using BrimeRel.Views.PopupDialogs;
using DLToolkit.Forms.Controls;

namespace BrimeRel
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// Resolves a key through the ServerTraduction markup extension by calling ProvideValue
        /// with a null service provider and casting the result, so the extension must work without
        /// services and return a string, or the cast throws.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)((IMarkupExtension)new ServerTraduction { Text = key }).ProvideValue(null);
        }

        private DataTemplate CreatePopUpSAVDialogTemplate()
        {
            // The factory runs once per instantiation, so every dialog gets its own controls and
            // name scope instead of sharing instances.
            return new DataTemplate(() =>
            {
                PopupSAVDialogView dialog = new PopupSAVDialogView();
                SKCanvasView blurCanvasView = new SKCanvasView();
                Label popUpTitleLabel = new Label();

                // Registering the dialog, canvas and title label in a scope set on the dialog
                // makes them findable by those names from it; each StyleId repeats the registered
                // name.
                NameScope nameScope = new NameScope();
                NameScope.SetNameScope(dialog, nameScope);
                ((INameScope)nameScope).RegisterName("PopUpSAVDefaultDialog", dialog);
                dialog.StyleId = "PopUpSAVDefaultDialog";
                ((INameScope)nameScope).RegisterName("blurCanvasView", blurCanvasView);
                blurCanvasView.StyleId = "blurCanvasView";
                ((INameScope)nameScope).RegisterName("popUpTitleLabel", popUpTitleLabel);
                popUpTitleLabel.StyleId = "popUpTitleLabel";

                // DialogMarginProperty is declared on PopupDialogView; here it is left 30, top
                // 100, right 30 and bottom 190.
                dialog.SetValue(PopupDialogView.DialogMarginProperty, new Thickness(30, 100, 30, 190));
                dialog.IsVisible = false;

                AbsoluteLayout dialogLayout = new AbsoluteLayout();

                // Proportional bounds (0, 0, 1, 1) with AbsoluteLayoutFlags.All stretch the canvas
                // over the whole layout at any size; popupLayout uses the same bounds and is added
                // later, so it is drawn above the canvas.
                AbsoluteLayout.SetLayoutBounds(blurCanvasView, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(blurCanvasView, AbsoluteLayoutFlags.All);
                blurCanvasView.HorizontalOptions = LayoutOptions.Fill;
                dialogLayout.Children.Add(blurCanvasView);

                StackLayout popupLayout = new StackLayout();
                // The resource indexer throws if the key is absent, and the cast throws unless the
                // stored value is a Color; the same holds for every size lookup cast to double.
                popupLayout.BackgroundColor = (Color)Resources["BackgroundColor"];
                AbsoluteLayout.SetLayoutBounds(popupLayout, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(popupLayout, AbsoluteLayoutFlags.All);
                popupLayout.Margin = new Thickness(20, 20, 20, 20);
                popupLayout.Spacing = 15;
                // Binding IsInAccessibleTree to the dialog's IsVisible keeps the hidden dialog out
                // of screen-reader navigation and exposes it once shown.
                popupLayout.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: dialog));
                // The container carries the translated title as help text while the title label
                // itself leaves the accessibility tree, so the title is announced once.
                popupLayout.SetValue(AutomationProperties.HelpTextProperty, Translate("savpopuptitle"));

                popUpTitleLabel.FontSize = (double)Resources["size50Pts"];
                popUpTitleLabel.HorizontalTextAlignment = TextAlignment.Start;
                popUpTitleLabel.VerticalTextAlignment = TextAlignment.Center;
                popUpTitleLabel.Text = Translate("savpopuptitle");
                popUpTitleLabel.TextColor = Color.White;
                AutomationProperties.SetIsInAccessibleTree(popUpTitleLabel, false);
                popupLayout.Children.Add(popUpTitleLabel);

                BoxView separator = new BoxView();
                separator.BackgroundColor = (Color)Resources["PassiveColor"];
                separator.HeightRequest = 2;
                AutomationProperties.SetIsInAccessibleTree(separator, false);
                popupLayout.Children.Add(separator);

                ScrollView scrollView = new ScrollView();
                scrollView.VerticalScrollBarVisibility = ScrollBarVisibility.Default;

                StackLayout contactLayout = new StackLayout();
                contactLayout.BackgroundColor = (Color)Resources["BackgroundColor"];
                contactLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
                contactLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                contactLayout.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: dialog));
                // The help text and the labels below read SAVAccess, TelSAV and MacSAV from
                // Parent.BindingContext, so that context must expose those properties or the
                // values stay empty.
                contactLayout.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("Parent.BindingContext.SAVAccess"));

                Label contactLabel = new Label();
                contactLabel.Text = Translate("contactsav");
                contactLabel.FontSize = (double)Resources["size60Pts"];
                contactLabel.VerticalOptions = LayoutOptions.Center;
                contactLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                contactLabel.HorizontalTextAlignment = TextAlignment.Center;
                AutomationProperties.SetIsInAccessibleTree(contactLabel, false);
                contactLayout.Children.Add(contactLabel);

                Label telLabel = new Label();
                telLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.TelSAV"));
                telLabel.FontSize = (double)Resources["size65Pts"];
                telLabel.VerticalOptions = LayoutOptions.Center;
                telLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                telLabel.HorizontalTextAlignment = TextAlignment.Center;
                telLabel.TextColor = Color.White;
                AutomationProperties.SetIsInAccessibleTree(telLabel, false);
                contactLayout.Children.Add(telLabel);

                Label macLabel = new Label();
                macLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.MacSAV"));
                macLabel.FontSize = (double)Resources["size55Pts"];
                macLabel.VerticalOptions = LayoutOptions.Center;
                macLabel.HorizontalOptions = LayoutOptions.CenterAndExpand;
                macLabel.HorizontalTextAlignment = TextAlignment.Center;
                AutomationProperties.SetIsInAccessibleTree(macLabel, false);
                contactLayout.Children.Add(macLabel);

                scrollView.Content = contactLayout;
                popupLayout.Children.Add(scrollView);

                SoundButton okButton = new SoundButton();
                Grid.SetRow(okButton, 0);
                Grid.SetColumn(okButton, 1);
                okButton.Text = Translate("ok");
                okButton.SetDynamicResource(Button.TextColorProperty, "PopupTextColor");
                okButton.HorizontalOptions = LayoutOptions.EndAndExpand;
                okButton.VerticalOptions = LayoutOptions.EndAndExpand;
                okButton.Padding = new Thickness(30, 0, 0, 5);
                okButton.Margin = new Thickness(0);
                okButton.SetValue(SoundButton.MyTextAlignProperty, 2);
                okButton.FontSize = (double)Resources["size55Pts"];
                // Unlike the labels, the command path reads BindingContext itself rather than the
                // parent's, so PopUpSAVOkButtonCommand must live on that closer context.
                okButton.SetBinding(Button.CommandProperty, new TemplateBinding("BindingContext.PopUpSAVOkButtonCommand"));
                okButton.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: dialog));
                popupLayout.Children.Add(okButton);

                dialogLayout.Children.Add(popupLayout);
                // The content is assigned only after the whole tree is built, then the configured
                // dialog is returned as the template's root.
                dialog.DialogContent = dialogLayout;
                return dialog;
            });
        }
    }
}
