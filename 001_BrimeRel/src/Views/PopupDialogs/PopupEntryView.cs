using System;

namespace BrimeRel.Views.PopupDialogs
{
    /// <summary>The dialog that asks for a text (a password, a code): the App's PopUpEntryControlTemplate fills it.
    /// DialogShow is raised when it opens.</summary>
    public class PopupEntryView : PopupDialogView
    {
        public event EventHandler DialogShow;

        public PopupEntryView()
        {
            LTAG = "PopupEntryView";
        }

        public override void ShowDialog()
        {
            base.ShowDialog();
            DialogShow?.Invoke(this, EventArgs.Empty);
        }
    }
}
