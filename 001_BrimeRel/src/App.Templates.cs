/*
 * Builds App's popup and header control templates as objects, in code rather than markup. The
 * list, SAV and default loaders hand off to builders that live elsewhere. The list item template
 * and the entry popup are built here from Xamarin.Forms views. Their texts, commands and colours
 * come from bindings to the item, or from TemplateBindings to "Parent.BindingContext", so one
 * template serves whichever view model hosts it. Each built tree gets its own NameScope, so its
 * named parts can be found by name within that tree.
 */
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

using BrimeRel.DependencyServices;
using BrimeRel.Views.PopupDialogs;

namespace BrimeRel
{
    // The loaders of App's control templates (App.InitializeComponent, BrimeRel/BrimeRel/App.xaml.cs): the popup dialog
    // (its body in App.PopUpDefaultDialog.cs), the page header (BrimeRel/BrimeRel/App.NavigationTitle.cs), the after-sales popup
    // (BrimeRel/App.xaml.cs), the list popup (App.PopUpListDialog.cs, with the item template of MitatraMobileApp/App.xaml.cs)
    // and the entry popup, built here.
    public partial class App : Application
    {
        /// <summary>
        /// These loaders only delegate and return the built content as object, the form App's
        /// template loading takes.
        /// </summary>
        private object LoadPopUpControlTemplate()
        {
            return LoadPopUpDefaultDialog();
        }

        private object LoadCustomNavigationTitle()
        {
            return LoadDataTemplate();
        }

        private object LoadPopUpSAVControlTemplate()
        {
            return CreatePopUpSAVDialogTemplate().CreateContent();
        }

        private object LoadPopUpListControlTemplate()
        {
            // The list template gets root = this so its loader can reach the App that created it.
            return new PopUpListTemplate { root = this }.LoadDataTemplate();
        }

        // The list popup's loader (App.PopUpListDialog.cs) reads the objects above it and the App it belongs to.
        private sealed partial class PopUpListTemplate
        {
            /// <summary>
            /// Starts as an empty array rather than null, so reading it before any parents are set
            /// finds nothing instead of throwing.
            /// </summary>
            internal object[] parentValues = new object[0];
            internal App root;
        }

        // The list popup's item template.
        private sealed class PopUpListItemTemplate
        {
            internal object[] parentValues;
            internal App root;

            internal object LoadDataTemplate()
            {
                // parentValues must be set first and must hold a PopupListView: OfType on null
                // throws ArgumentNullException, and First throws InvalidOperationException when no
                // PopupListView is present.
                return CreatePopUpListItemTemplate(parentValues.OfType<PopupListView>().First()).CreateContent();
            }
        }

        /// <summary>
        /// The returned DataTemplate runs its factory once per list row, so each row gets fresh
        /// views bound to that item's ImageState and ItemText. popUpListDialog is only the source
        /// of the rows' accessibility flag.
        /// </summary>
        internal static DataTemplate CreatePopUpListItemTemplate(BindableObject popUpListDialog)
        {
            return new DataTemplate(() =>
            {
                var radioButtonImage = new Image { StyleId = "radioButtonImage" };
                radioButtonImage.SetBinding(Image.SourceProperty, "ImageState");
                // The image and the label are kept out of the accessibility tree so a screen
                // reader announces the row once, by the name bound to ItemText on the row's
                // layout.
                AutomationProperties.SetIsInAccessibleTree(radioButtonImage, false);

                // The cast needs "size55Pts" in the app resources as a boxed double; a missing key
                // or another type throws.
                var itemLabel = new Label
                {
                    FontSize = (double)Current.Resources["size55Pts"],
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                itemLabel.SetBinding(Label.TextProperty, "ItemText");
                itemLabel.SetDynamicResource(Label.TextColorProperty, "PassiveColor");
                AutomationProperties.SetIsInAccessibleTree(itemLabel, false);

                var itemLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                // A row is in the accessibility tree only while the list dialog is visible, so
                // rows of a hidden popup are not announced.
                itemLayout.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpListDialog));
                itemLayout.SetBinding(AutomationProperties.NameProperty, "ItemText");
                // The help text comes from the hosting view model's ItemAccess, the same for every
                // row.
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

                // Each cell gets its own scope, so "radioButtonImage" can be registered once per
                // row without a duplicate-name clash.
                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(cell, nameScope);
                nameScope.RegisterName("radioButtonImage", radioButtonImage);

                return cell;
            });
        }

        /// <summary>
        /// Builds the entry popup (PopUpViewModel.DisplayEntryDialog): a title, a message, the entry (hidden as a password
        /// while PopUpEntryIsPassword) with its eye, and the cancel / ok buttons bound to the templated parent's context
        /// </summary>
        private object LoadPopUpEntryControlTemplate()
        {
            // Margin is left, top, right, bottom: 30, 100, 30, 190. The dialog starts hidden, and
            // PopUpEntryDefaultDialog_DialogShow runs on its DialogShow event.
            var popUpEntryDialog = new PopupEntryView
            {
                DialogMargin = new Thickness(30, 100, 30, 190),
                IsVisible = false
            };
            popUpEntryDialog.DialogShow += PopUpEntryDefaultDialog_DialogShow;

            // The scope is set on the dialog, so the names registered at the end of this method
            // resolve from the dialog's tree.
            INameScope nameScope = new NameScope();
            NameScope.SetNameScope(popUpEntryDialog, nameScope);

            var dialogStack = new StackLayout
            {
                Margin = new Thickness(20, 20, 20, 10),
                Spacing = 10
            };
            dialogStack.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
            // The dialog's content is in the accessibility tree only while the dialog is visible,
            // as with the list rows.
            dialogStack.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpEntryDialog));
            dialogStack.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryAccess"));

            var popUpEntryTitleLabel = new Label
            {
                FontSize = (double)Resources["size55Pts"],
                HorizontalTextAlignment = TextAlignment.Start
            };
            popUpEntryTitleLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryTitleText"));
            popUpEntryTitleLabel.SetDynamicResource(Label.TextColorProperty, "SecondColor");
            dialogStack.Children.Add(popUpEntryTitleLabel);

            var separator = new BoxView { HeightRequest = 2 };
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
            dialogStack.Children.Add(separator);

            var popUpEntryMessageLabel = new Label
            {
                FontSize = (double)Resources["size55Pts"],
                HorizontalTextAlignment = TextAlignment.Center
            };
            popUpEntryMessageLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryMessageText"));
            popUpEntryMessageLabel.SetBinding(Label.TextColorProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryLabelColor"));
            dialogStack.Children.Add(popUpEntryMessageLabel);

            var popUpEntry = new CustomEntry
            {
                FontSize = (double)Resources["size55Pts"],
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // TwoWay, so what the user types is written back to the view model's PopUpEntryInput,
            // and a value set there shows in the entry.
            popUpEntry.SetBinding(Entry.TextProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryInput", BindingMode.TwoWay));
            // Masking follows PopUpEntryIsPassword. The eye button beside the entry shows PopUpEye
            // and runs PopUpHideShowPwdCommand.
            popUpEntry.SetBinding(Entry.IsPasswordProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryIsPassword"));
            popUpEntry.SetBinding(Entry.TextColorProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryColor"));

            var popUpEyeButton = new SoundImageButton();
            popUpEyeButton.SetBinding(ImageButton.SourceProperty, new TemplateBinding("Parent.BindingContext.PopUpEye"));
            popUpEyeButton.SetBinding(ImageButton.CommandProperty, new TemplateBinding("Parent.BindingContext.PopUpHideShowPwdCommand"));
            popUpEyeButton.SetBinding(AutomationProperties.HelpTextProperty, new TemplateBinding("Parent.BindingContext.PwdEyeAcces"));

            dialogStack.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { popUpEntry, popUpEyeButton }
            });

            // Two star columns split the width equally. Cancel sits at the start of column 0 and
            // ok at the end of column 1, so the buttons sit at opposite edges.
            var buttonsGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            // Button texts are translated once, when the template is built, not bound.
            var cancelButton = new SoundButton
            {
                Text = Translate("cancel"),
                HorizontalOptions = LayoutOptions.Start,
                FontSize = (double)Resources["size55Pts"]
            };
            cancelButton.SetDynamicResource(Button.TextColorProperty, "PopupTextColor");
            cancelButton.SetValue(SoundButton.MyTextAlignProperty, 1);
            cancelButton.SetBinding(Button.CommandProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryCancelCommand"));
            Grid.SetColumn(cancelButton, 0);
            buttonsGrid.Children.Add(cancelButton);

            var okButton = new SoundButton
            {
                Text = Translate("ok"),
                HorizontalOptions = LayoutOptions.End,
                FontSize = (double)Resources["size55Pts"]
            };
            okButton.SetDynamicResource(Button.TextColorProperty, "PopupTextColor");
            okButton.SetValue(SoundButton.MyTextAlignProperty, 2);
            okButton.SetBinding(Button.CommandProperty, new TemplateBinding("Parent.BindingContext.PopUpEntryValidCommand"));
            Grid.SetColumn(okButton, 1);
            buttonsGrid.Children.Add(okButton);

            dialogStack.Children.Add(buttonsGrid);

            // Each part is registered under the same name as its StyleId, so lookup by name or by
            // StyleId finds the same view.
            nameScope.RegisterName("PopUpEntryDefaultDialog", popUpEntryDialog);
            popUpEntryDialog.StyleId = "PopUpEntryDefaultDialog";
            nameScope.RegisterName("popUpEntry", popUpEntry);
            popUpEntry.StyleId = "popUpEntry";

            // Rectangle(0, 0, 1, 1) with AbsoluteLayoutFlags.All is read proportionally: position
            // 0,0 and size 100% by 100%, so the stack fills the dialog's content area.
            popUpEntryDialog.DialogContent = new AbsoluteLayout { Children = { { dialogStack, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All } } };
            return popUpEntryDialog;
        }
    }
}
