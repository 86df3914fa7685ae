using System;
using Xamarin.Forms;
using BrimeRel.Models;

namespace BrimeRel.Views.PopupDialogs
{
    // The dialog's content and its showing, for its subclasses and the view models: the dialog shows its content
    // (DialogContent, set by the App's popup templates) at DialogMargin over a dimmed background, in the ContentView that
    // hosts it (raised in the page's mainAbsoluteLayout while open).
    public partial class PopupDialogView
    {
        public static readonly BindableProperty IsModalProperty = BindableProperty.Create(nameof(IsModal), typeof(bool), typeof(PopupDialogView), true);

        protected string LTAG = "PopupDialogView";

        /// <summary>A modal dialog closes only through its buttons; another one also on a tap outside it.</summary>
        public bool IsModal
        {
            get { return (bool)GetValue(IsModalProperty); }
            set { SetValue(IsModalProperty, value); }
        }

        public bool IsOpen { get; set; }

        /// <summary>Where the focus goes when the dialog closes.</summary>
        public VisualElement NextFocus { get; set; }

        /// <summary>A second place for the focus after a list dialog, that the page may give.</summary>
        public VisualElement NextFocus1 { get; set; }

        /// <summary>What takes the focus when the dialog opens.</summary>
        protected VisualElement focuson;

        /// <summary>The dimmed background, under the dialog.</summary>
        protected Layout _popUpBgLayout;

        /// <summary>The layout that holds DialogContent, at DialogMargin.</summary>
        protected Layout _dialogContent;

        protected View PopUpDialogLayout
        {
            get { return _dialogContent; }
        }

        View dialogcontent_m;

        public View DialogContent
        {
            get { return dialogcontent_m; }
            set
            {
                dialogcontent_m = value;
                var background = new StackLayout { BackgroundColor = Color.Black, Opacity = App.BackgroundMaskOpacity };
                var content = new Grid { Children = { value } };
                content.SetBinding(View.MarginProperty, new Binding(nameof(DialogMargin), source: this));
                Children.Clear();
                Children.Add(background);
                Children.Add(content);
                _popUpBgLayout = background;
                _dialogContent = content;
            }
        }

        /// <summary>What a screen reader says of the dialog.</summary>
        public void SetAccess(string text)
        {
            SetValue(AutomationProperties.HelpTextProperty, text);
        }

        public virtual void ShowDialog()
        {
            if (!IsModal && _popUpBgLayout.GestureRecognizers.Count == 0)
            {
                _popUpBgLayout.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(HideDialog) });
            }

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ShowDialog Set IsOpen to true");
            IsOpen = true;
            var host = Parent as View;
            Device.BeginInvokeOnMainThread(() =>
            {
                (host?.Parent as Layout)?.RaiseChild(host);
                ShowDialogAnimation(PopUpDialogLayout, _popUpBgLayout);
            });
        }

        public virtual void HideDialog()
        {
            var host = Parent as View;
            Device.BeginInvokeOnMainThread(() =>
            {
                HideDialogAnimation(PopUpDialogLayout, _popUpBgLayout);
                (host?.Parent as Layout)?.LowerChild(host);
                NextFocus?.Focus();
                IsOpen = false;
                IsVisible = false;
            });
        }

        protected void ShowDialogAnimation(View dialog, View background)
        {
            IsVisible = true;
            background.IsVisible = true;
            dialog.IsVisible = true;
            focuson?.Focus();
        }

        protected void HideDialogAnimation(View dialog, View background)
        {
            dialog.IsVisible = false;
            background.IsVisible = false;
        }
    }
}
