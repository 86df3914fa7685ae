/*
 * Moves the keyboard focus from an Entry to another element when the Entry raises Completed, as
 * the return key does. It does so only while NextEnabled holds and NextFocus is set.
 */
using Xamarin.Forms;

namespace BrimeRel.Behaviors
{
    /// <summary>On the keyboard's return key, moves the focus to NextFocus, while NextEnabled.</summary>
    public class EntryFocusOnReturnBehavior : BindableBehavior<Entry>
    {
        public static readonly BindableProperty NextFocusProperty = BindableProperty.Create(nameof(NextFocus), typeof(VisualElement), typeof(EntryFocusOnReturnBehavior), null);
        /// <summary>
        /// Defaults to true, so a behavior with only NextFocus set already moves the focus.
        /// </summary>
        public static readonly BindableProperty NextEnabledProperty = BindableProperty.Create(nameof(NextEnabled), typeof(bool), typeof(EntryFocusOnReturnBehavior), true);

        public VisualElement NextFocus
        {
            get { return (VisualElement)GetValue(NextFocusProperty); }
            set { SetValue(NextFocusProperty, value); }
        }

        public bool NextEnabled
        {
            get { return (bool)GetValue(NextEnabledProperty); }
            set { SetValue(NextEnabledProperty, value); }
        }

        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);
            // Completed is the Entry's return-key event, and the only one this behavior listens
            // to.
            entry.Completed += OnCompleted;
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            // Unhooked before the base detaches, so a removed behavior stops moving the focus from
            // this entry.
            entry.Completed -= OnCompleted;
            base.OnDetachingFrom(entry);
        }

        void OnCompleted(object sender, System.EventArgs e)
        {
            // With no NextFocus, the return key does nothing here.
            if (NextEnabled && NextFocus != null)
                NextFocus.Focus();
        }
    }
}
