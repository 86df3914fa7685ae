/*
 * Builds the visual tree of a pop-up list dialog in code. The root is a PopupListView that starts
 * hidden and non-modal and holds an AbsoluteLayout. That layout has a full-size SkiaSharp canvas
 * behind a stack of a title label, a separator line and a list. LoadDataTemplate first creates
 * every element, registers four of them by name in a new name scope, then sets layout, resources
 * and bindings, and finally nests the children from the inside out. The title and items come
 * through template bindings to the parent's binding context, while the selected item flows back
 * one way into that context.
 */
using BrimeRel.Models;
using BrimeRel.Views;
using BrimeRel.Behaviors;
using BrimeRel.Views.PopupDialogs;
using Plugin.Permissions;
using SkiaSharp.Views.Forms;
using System.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using BrimeRel.Ressources;
using static Xamarin.Essentials.Permissions;
using Xamarin.Forms.StyleSheets;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;
using System.Diagnostics.CodeAnalysis;
using BrimeRel.ViewModels;

namespace BrimeRel
{
    public partial class App : Application
    {
        /// <summary>
        /// Application-wide localization manager exposed as a static settable property; the
        /// template loader below never reads it.
        /// </summary>
        public static LocalizationResourceManager LocalizationResourceManager { get; set; }
        private sealed partial class PopUpListTemplate
        {
            /// <summary>
            /// Each call builds a fresh dialog with its own elements and name scope, so every use
            /// of the template gets independent instances.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var blurCanvasView = new SKCanvasView();
                var popUpListTitleLabel = new Label();
                var separator = new BoxView();
                var popupListListView = new ListView();
                var contentLayout = new StackLayout();
                var dialogLayout = new AbsoluteLayout();
                var popUpListDialog = new PopupListView();

                // The name scope is attached to the dialog root so lookups by name on the dialog
                // resolve the four registered elements; each of them also gets its name as StyleId
                // when none is set.
                var nameScope = new Xamarin.Forms.Internals.NameScope();
                Xamarin.Forms.Internals.NameScope.SetNameScope(popUpListDialog, nameScope);
                ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("PopUpListDialog", popUpListDialog);
                if (popUpListDialog.StyleId == null)
                    popUpListDialog.StyleId = "PopUpListDialog";
                ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("blurCanvasView", blurCanvasView);
                if (blurCanvasView.StyleId == null)
                    blurCanvasView.StyleId = "blurCanvasView";
                ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("popUpListTitleLabel", popUpListTitleLabel);
                if (popUpListTitleLabel.StyleId == null)
                    popUpListTitleLabel.StyleId = "popUpListTitleLabel";
                ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("popupListListView", popupListListView);
                if (popupListListView.StyleId == null)
                    popupListListView.StyleId = "popupListListView";

                // The dialog margin is 50 left and right, 150 top and 200 bottom. With the All
                // flags, bounds of 1,1,1,1 give full width and height, and X = (parentWidth -
                // width) * 1 = 0, so the dialog fills its parent.
                popUpListDialog.SetValue(PopupDialogView.DialogMarginProperty, new Thickness(50.0, 150.0, 50.0, 200.0));
                AbsoluteLayout.SetLayoutBounds(popUpListDialog, new Rectangle(1.0, 1.0, 1.0, 1.0));
                AbsoluteLayout.SetLayoutFlags(popUpListDialog, AbsoluteLayoutFlags.All);
                // Starts non-modal and hidden; the accessibility bindings below track this
                // IsVisible value.
                popUpListDialog.SetValue(PopupDialogView.IsModalProperty, false);
                popUpListDialog.IsVisible = false;

                // The canvas fills the dialog layout and is added before the content stack, so it
                // draws beneath it.
                AbsoluteLayout.SetLayoutBounds(blurCanvasView, new Rectangle(0.0, 0.0, 1.0, 1.0));
                AbsoluteLayout.SetLayoutFlags(blurCanvasView, AbsoluteLayoutFlags.All);
                blurCanvasView.HorizontalOptions = LayoutOptions.Fill;
                dialogLayout.Children.Add(blurCanvasView);

                // A dynamic resource keeps the colour in step with later changes to the
                // BackgroundColor resource.
                contentLayout.SetDynamicResource(VisualElement.BackgroundColorProperty, "BackgroundColor");
                AbsoluteLayout.SetLayoutBounds(contentLayout, new Rectangle(0.0, 0.0, 1.0, 1.0));
                AbsoluteLayout.SetLayoutFlags(contentLayout, AbsoluteLayoutFlags.All);
                contentLayout.Margin = new Thickness(20.0, 20.0, 20.0, 20.0);
                contentLayout.Spacing = 20.0;
                // The content is in the accessibility tree only while the dialog is visible, so
                // screen readers skip it while it is hidden.
                contentLayout.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpListDialog));

                // The help text comes from the ServerTraduction markup extension with the key
                // popupchoice. The service provider gives it the target property, the element
                // chain from contentLayout up through the parents, and the name scope.
                var popupChoiceText = new ServerTraduction();
                popupChoiceText.Text = "popupchoice";
                var helpTextProvider = new XamlServiceProvider();
                helpTextProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(new object[] { contentLayout, dialogLayout, popUpListDialog }.Concat(parentValues).ToArray(), AutomationProperties.HelpTextProperty, nameScope));
                contentLayout.SetValue(AutomationProperties.HelpTextProperty, ((IMarkupExtension)popupChoiceText).ProvideValue(helpTextProvider));

                // Throws if the size55Pts resource is missing or is not a double.
                popUpListTitleLabel.FontSize = (double)Application.Current.Resources["size55Pts"];
                popUpListTitleLabel.HorizontalTextAlignment = TextAlignment.Start;
                popUpListTitleLabel.VerticalTextAlignment = TextAlignment.Center;
                // Resolves through the templated parent's Parent to its BindingContext and reads
                // PopUpListTitleText from it.
                popUpListTitleLabel.SetBinding(Label.TextProperty, new TemplateBinding("Parent.BindingContext.PopUpListTitleText"));
                popUpListTitleLabel.SetDynamicResource(Label.TextColorProperty, "SecondColor");
                popUpListTitleLabel.SetBinding(AutomationProperties.IsInAccessibleTreeProperty, new Binding("IsVisible", source: popUpListDialog));
                contentLayout.Children.Add(popUpListTitleLabel);

                separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "SeparatorColor");
                separator.HeightRequest = 2.0;
                contentLayout.Children.Add(separator);

                popupListListView.Margin = new Thickness(0.0, 0.0, 0.0, 20.0);
                popupListListView.SetBinding(ListView.ItemsSourceProperty, new TemplateBinding("Parent.BindingContext.PopUpListItemsSource"));
                // OneWayToSource pushes the user's selection into PopUpListSelectedItem; the
                // context's value never selects a row.
                popupListListView.SetBinding(ListView.SelectedItemProperty, new TemplateBinding("Parent.BindingContext.PopUpListSelectedItem", BindingMode.OneWayToSource));
                popupListListView.Footer = "";
                // Read once at build time, so later changes to the BackgroundColor resource do not
                // recolour the list, unlike the dynamic resource on the stack.
                popupListListView.BackgroundColor = (Color)Application.Current.Resources["BackgroundColor"];

                var selectedItemBehavior = new ListViewSelectedItemBehavior();
                // A plain binding rather than a template binding, so OnListViewItemSelected is
                // resolved against the behavior's own binding context.
                selectedItemBehavior.SetBinding(ListViewSelectedItemBehavior.CommandProperty, new Binding("OnListViewItemSelected"));
                selectedItemBehavior.SetValue(ListViewSelectedItemBehavior.MyAutoScrollProperty, false);
                selectedItemBehavior.SetValue(ListViewSelectedItemBehavior.StayColoredOnSelectProperty, false);
                popupListListView.Behaviors.Add(selectedItemBehavior);

                // Row height is 40 on iOS and Android; the cast returns the entry for the running
                // platform.
                var rowHeight = new OnPlatform<int>();
                rowHeight.Platforms.Add(new On { Platform = new List<string> { "iOS", "Android" }, Value = "40" });
                popupListListView.RowHeight = (int)rowHeight;

                // Each row loader receives the list, stack, layout and dialog placed ahead of this
                // loader's parent chain, so markup extensions in a row can walk up the tree.
                // LoadTemplate runs per row, so rows are built on demand.
                var itemTemplate = new DataTemplate();
                var itemTemplateLoader = new PopUpListItemTemplate();
                itemTemplateLoader.parentValues = new object[] { itemTemplate, popupListListView, contentLayout, dialogLayout, popUpListDialog }.Concat(parentValues).ToArray();
                itemTemplateLoader.root = root;
                ((Xamarin.Forms.Internals.IDataTemplate)itemTemplate).LoadTemplate = itemTemplateLoader.LoadDataTemplate;
                popupListListView.ItemTemplate = itemTemplate;

                // The list goes in last, below the title and separator. The dialog gets its
                // content only after all children are in place.
                contentLayout.Children.Add(popupListListView);
                dialogLayout.Children.Add(contentLayout);
                popUpListDialog.DialogContent = dialogLayout;
                return popUpListDialog;
            }
        }
    }
}
