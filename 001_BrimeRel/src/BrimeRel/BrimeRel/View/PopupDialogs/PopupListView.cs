/*
 * Shows and hides a popup list dialog inside the current page's "mainAbsoluteLayout". ShowDialog
 * adds a single tap-to-dismiss handler to the background when the dialog is not modal, sets
 * IsOpen, then raises the "popupListContentView" child and animates it in on the main thread. It
 * then searches the dialog content for a ListView to use as the focus target. HideDialog queues
 * the reverse on the main thread: it animates out, lowers the view, moves focus to NextFocus, and
 * clears IsOpen and IsVisible.
 */
namespace BrimeRel.Views.PopupDialogs
{
    using BrimeRel.Models;
    using Xamarin.Forms;

    public class PopupListView : PopupDialogView
    {
        public PopupListView() {
            this.LTAG = "PopListView";
        }

        public override void ShowDialog()
        {
            // The Count check keeps repeated ShowDialog calls from stacking extra tap recognizers
            // on the same background.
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
            this.IsOpen = true;
            if (mainAbsoluteLayout != null)
            {
                // get the popupListContentView and raise its child to swipe it into the absolutelayout
                var mPopupListView = (CustomViewExtensions.GetCurrentPage()).FindByName<ContentView>("popupListContentView");

                if (mPopupListView == null)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, "ShowDialog : mPopupListView == null");
                }

                // Raising and animating are queued to the main thread, so the focus search below
                // can finish before the dialog actually appears.
                Device.BeginInvokeOnMainThread(() =>
                {
                    mainAbsoluteLayout.RaiseChild(mPopupListView);
                    this.ShowDialogAnimation(this.PopUpDialogLayout, this._popUpBgLayout);
                });
            }

            // Only this exact nesting is searched: AbsoluteLayout, then StackLayout, then
            // ListView. A ListView placed deeper is not found, and when several match, the last
            // one visited wins.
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
                                if (p is ListView)
                                {
                                    ListView listView = p as ListView;
                                    if (listView.SelectedItem != null)
                                    {
                                        // SelectedItem is only used when it is itself a
                                        // VisualElement. For example, a selected plain data item
                                        // fails the cast, so focus falls back to the list view.
                                        this.focuson = (listView.SelectedItem as VisualElement) ?? listView;
                                    }
                                    else
                                    {
                                        this.focuson = listView;
                                    }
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
            // Without "mainAbsoluteLayout" nothing happens, so IsOpen stays true and the view
            // stays visible.
            if (mainAbsoluteLayout != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.HideDialogAnimation(this.PopUpDialogLayout, this._popUpBgLayout);
                    var mPopupListView = (CustomViewExtensions.GetCurrentPage()).FindByName<ContentView>("popupListContentView");
                    mainAbsoluteLayout.LowerChild(mPopupListView);

                    if (this.NextFocus != null)
                    {
                        this.NextFocus.Focus();
                    }

                    // IsOpen changes only when the queued action runs, so reading it right after
                    // HideDialog returns can still give true.
                    this.IsOpen = false;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, this.LTAG, this.LTAG + "HideDialog: IsOpen after setting :" + this.IsOpen.ToString());
                    this.IsVisible = false;
                });
            }
        }
    }
}
