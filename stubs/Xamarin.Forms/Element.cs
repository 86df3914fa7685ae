// Stand-in for Xamarin.Forms: Element (the tree: Parent, logical children, name scopes, dynamic resources),
// NavigableElement, IElementController (host-facing: LogicalChildren, SetValueFromRenderer) and effects.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    // Host-facing, as in Xamarin.Forms where the platform renderers use it: walk the tree and set values as a user would.
    public interface IElementController
    {
        IReadOnlyList<Element> LogicalChildren { get; }
        void SetValueFromRenderer(BindableProperty property, object value);
    }

    internal interface IResourcesProvider
    {
        bool IsResourcesCreated { get; }
        ResourceDictionary Resources { get; }
    }

    public abstract class Element : BindableObject, IElementController
    {
        internal static readonly IReadOnlyList<Element> NoChildren = Array.Empty<Element>();

        Element _realParent;
        Element _parentOverride;
        string _styleId;

        public string StyleId
        {
            get => _styleId;
            set
            {
                if (_styleId == value)
                    return;
                _styleId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// In this stub, adding or removing an effect only changes this list. A Xamarin.Forms
        /// Element watches the collection to attach and detach each effect and to set the effect's
        /// Element.
        /// </summary>
        public IList<Effect> Effects { get; } = new ObservableCollection<Effect>();

        // The logical parent; content shown through a ContentPresenter reports the templated element as its parent.
        public Element Parent
        {
            get => _parentOverride ?? _realParent;
            set
            {
                if (_realParent == value)
                    return;
                OnPropertyChanging();
                _realParent = value;
                SetInheritedBindingContext(this, value?.BindingContext);
                OnAncestryChanged();
                OnPropertyChanged();
            }
        }

        internal Element RealParent => _realParent;

        internal Element ParentOverride
        {
            get => _parentOverride;
            set
            {
                if (_parentOverride == value)
                    return;
                OnPropertyChanging(nameof(Parent));
                _parentOverride = value;
                OnAncestryChanged();
                OnPropertyChanged(nameof(Parent));
            }
        }

        // Set on the root of an applied ControlTemplate: the element that template belongs to.
        internal Element TemplatedParentOfRoot { get; set; }

        IReadOnlyList<Element> IElementController.LogicalChildren => LogicalChildrenInternal;

        internal virtual IReadOnlyList<Element> LogicalChildrenInternal => NoChildren;

        // Children that take this element's binding context and resources: logical children and a few extras.
        internal virtual IEnumerable<Element> InheritingChildren => LogicalChildrenInternal;

        public object FindByName(string name)
        {
            INameScope nameScope = GetNameScope();
            if (nameScope == null)
                throw new InvalidOperationException("this element is not in a namescope");
            return nameScope.FindByName(name);
        }

        internal INameScope GetNameScope()
        {
            for (Element element = this; element != null; element = element.Parent)
            {
                INameScope nameScope = NameScope.GetNameScope(element);
                if (nameScope != null)
                    return nameScope;
            }
            return null;
        }

        public void SetDynamicResource(BindableProperty property, string key)
        {
            Slot slot = GetSlot(property);
            slot.Binding?.Unapply();
            slot.Binding = null;
            slot.DynamicKey = key;
            slot.DynamicFromStyle = false;
            slot.FromStyle = false;
            ResolveDynamicResource(property, slot);
        }

        public void SetValueFromRenderer(BindableProperty property, object value)
        {
            SetValueCore(property, value, Origin.Renderer);
        }

        protected override void OnBindingContextChanged()
        {
            object context = BindingContext;
            foreach (Element child in InheritingChildren)
                SetInheritedBindingContext(child, context);
            base.OnBindingContextChanged();
        }

        // For the platform (Xamarin.Forms.Platform.Android): an element joined the tree.
        internal static Action<Element> ChildAdded;

        internal void AddLogicalChild(Element child)
        {
            child.Parent = this;
            ChildAdded?.Invoke(child);
        }

        internal void RemoveLogicalChild(Element child)
        {
            if (child.RealParent == this)
                child.Parent = null;
        }

        internal bool TryFindResource(string key, out object value)
        {
            for (Element element = this; element != null; element = element.Parent)
            {
                if (element is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out value))
                    return true;
            }
            value = null;
            return false;
        }

        internal void ResolveDynamicResource(BindableProperty property, Slot slot)
        {
            if (slot.DynamicKey != null && TryFindResource(slot.DynamicKey, out object value))
                SetValueCore(property, value, Origin.DynamicResource);
        }

        // The element moved, or resources above it changed: resolve again what depends on its place in the tree.
        internal void OnAncestryChanged()
        {
            foreach (KeyValuePair<BindableProperty, Slot> pair in DynamicSlots())
                ResolveDynamicResource(pair.Key, pair.Value);
            OnResourcesOrAncestryChanged();
            ReapplyTemplateBindings();
            foreach (Element child in new List<Element>(InheritingChildren))
                child.OnAncestryChanged();
        }

        internal virtual void OnResourcesOrAncestryChanged()
        {
        }
    }

    public abstract class NavigableElement : Element
    {
        NavigationProxy _navigation;

        public INavigation Navigation => _navigation ??= new NavigationProxy(this);
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            try
            {
                return (T)element.FindByName(name);
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
        }
    }

    public abstract class Effect
    {
        public Element Element { get; internal set; }

        protected abstract void OnAttached();
        protected abstract void OnDetached();
    }

    public abstract class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId)
        {
            EffectId = effectId;
        }

        internal string EffectId { get; }

        protected override void OnAttached()
        {
        }

        protected override void OnDetached()
        {
        }
    }

    public abstract class PlatformEffect<TContainer, TControl> : Effect
        where TContainer : class
        where TControl : class
    {
        protected TContainer Container { get; private protected set; }
        protected TControl Control { get; private protected set; }
    }
}
