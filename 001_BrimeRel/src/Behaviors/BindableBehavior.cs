/*
 * Gives a behavior the binding context of the element it is attached to, and follows that
 * element's context changes until detach, so bindings set on a subclass's bindable properties
 * resolve against the same view model as the element.
 */
using System;
using Xamarin.Forms;

namespace BrimeRel.Behaviors
{
    /// <summary>A behavior whose bindings ({Binding X}) read the binding context of the element it is attached to.</summary>
    public class BindableBehavior<T> : Behavior<T> where T : BindableObject
    {
        protected T AssociatedObject { get; private set; }

        protected override void OnAttachedTo(T bindable)
        {
            base.OnAttachedTo(bindable);
            AssociatedObject = bindable;
            // Copied at attach because the element may already hold its context, and
            // BindingContextChanged only fires on later changes.
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnAssociatedBindingContextChanged;
        }

        protected override void OnDetachingFrom(T bindable)
        {
            // Unhooked before AssociatedObject is cleared, so the handler never runs against a
            // null element.
            bindable.BindingContextChanged -= OnAssociatedBindingContextChanged;
            AssociatedObject = null;
            base.OnDetachingFrom(bindable);
        }

        void OnAssociatedBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = AssociatedObject.BindingContext;
        }
    }
}
