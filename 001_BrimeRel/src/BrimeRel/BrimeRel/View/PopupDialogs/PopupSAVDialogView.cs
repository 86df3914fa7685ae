/*
 * Shows and hides a popup dialog that lives in a content view named "popupSAVContentView" on the
 * current page's "mainAbsoluteLayout". ShowDialog marks the dialog open, raises that view to the
 * top of the layout and plays the show animation. HideDialog plays the hide animation, lowers the
 * view, moves focus to NextFocus and clears IsOpen and IsVisible. Both methods look up the layouts
 * by name on every call, so nothing is animated when the current page has no "mainAbsoluteLayout".
 */
namespace BrimeRel.Views.PopupDialogs
{
    using BrimeRel.DependencyServices;
    using BrimeRel.Models;
    using Xamarin.Forms;

    public class PopupSAVDialogView : PopupDialogView
    {
        public PopupSAVDialogView() {
            this.LTAG = "PopupSAVDialogView";
        }

        public override void ShowDialog()
        {
            // The tap-to-close recognizer is added only for non-modal dialogs, and only while the
            // background has no recognizers yet, so repeated calls don't stack handlers.
            if (!this.IsModal && this._popUpBgLayout.GestureRecognizers.Count == 0)
            {
                this._popUpBgLayout.GestureRecognizers.Add(new TapGestureRecognizer()
                {
                    Command = new Command(this.HideDialog)
                });
            }

            // set the current active mainsabsolutelayout
            var mainAbsoluteLayout = (CustomViewExtensions.GetCurrentPage()).FindByName<AbsoluteLayout>("mainAbsoluteLayout");

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "ShowDialog Set IsOpen to true");
            // IsOpen is set before the layout check, so it becomes true even when the layout is
            // not found.
            this.IsOpen = true;
            if (mainAbsoluteLayout != null)
            {
                // get the popupSAVContentView and raise its child to swipe it into the absolutelayout
                var mPopupSAVContentView = (CustomViewExtensions.GetCurrentPage()).FindByName<ContentView>("popupSAVContentView");

                if (mPopupSAVContentView == null)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "ShowDialog : mPopupSAVContentView == null");
                }

                // The raise and the animation are queued to the main thread, so they run after
                // ShowDialog has returned.
                Device.BeginInvokeOnMainThread(() =>
                {
                    mainAbsoluteLayout.RaiseChild(mPopupSAVContentView);
                    this.ShowDialogAnimation(this.PopUpDialogLayout, this._popUpBgLayout);
                });
            }

            // Searches three levels deep, from AbsoluteLayout to StackLayout to its children, and
            // keeps the last SoundButton found as focuson. With two SoundButtons in one
            // StackLayout, the second wins. If none is found, focuson keeps its earlier value.
            foreach (var e in this._dialogContent.Children)
            {
                App.Log.Debug(this.LTAG, "child: " + e.GetType()?.ToString());
                if (e is AbsoluteLayout)
                {
                    foreach (var i in (e as AbsoluteLayout).Children)
                    {
                        App.Log.Debug(this.LTAG, "child1: " + i.GetType()?.ToString());
                        if (i is StackLayout)
                        {
                            foreach (var p in (i as StackLayout).Children)
                            {
                                App.Log.Debug(this.LTAG, "child2: " + p.GetType()?.ToString());
                                if (p is SoundButton)
                                {
                                    this.focuson = (p as VisualElement);
                                }
                            }

                        }
                    }
                }
            }
        }

        public override void HideDialog()
        {
            var mainAbsoluteLayout = (CustomViewExtensions.GetCurrentPage()).FindByName<AbsoluteLayout>("mainAbsoluteLayout");
            if (mainAbsoluteLayout != null)
            {
                // IsOpen and IsVisible are reset inside this queued action, so a check right after
                // HideDialog still sees true. Without the layout they are never reset.
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.HideDialogAnimation(this.PopUpDialogLayout, this._popUpBgLayout);
                    var mPopupSAVContentView = (CustomViewExtensions.GetCurrentPage()).FindByName<ContentView>("popupSAVContentView");
                    mainAbsoluteLayout.LowerChild(mPopupSAVContentView);

                    if (this.NextFocus != null)
                    {
                        this.NextFocus.Focus();
                    }

                    this.IsOpen = false;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "HideDialog: IsOpen after setting :" + this.IsOpen.ToString());
                    this.IsVisible = false;
                });
            }
        }
    }
}
