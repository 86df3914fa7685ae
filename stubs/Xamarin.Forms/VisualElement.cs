// Stand-in for Xamarin.Forms: VisualElement and View (common state, styles, behaviors, gestures).
// No drawing and no layout: sizes stay as requested (WidthRequest/HeightRequest), or as the host lays out a page.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class VisualElement : NavigableElement, IResourcesProvider
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true,
            coerceValue: (bindable, value) => ((VisualElement)bindable).CoerceIsEnabled((bool)value));
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d,
            coerceValue: (bindable, value) => Math.Min(1, Math.Max(0, (double)value)));
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d,
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).TakeRequestedSize());
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d,
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).TakeRequestedSize());
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null,
            propertyChanged: (bindable, oldValue, newValue) => ((VisualElement)bindable).UpdateStyle());
        public static readonly BindableProperty IsFocusedProperty = BindableProperty.Create(nameof(IsFocused), typeof(bool), typeof(VisualElement), false);

        bool _isEnabledExplicit = true;
        ResourceDictionary _resources;
        Style _appliedStyle;
        Rectangle _bounds = new Rectangle(0, 0, -1, -1);

        public VisualElement()
        {
            var behaviors = new ObservableCollection<Behavior>();
            behaviors.CollectionChanged += OnBehaviorsChanged;
            Behaviors = behaviors;
        }

        public Color BackgroundColor
        {
            get => (Color)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        public double Opacity
        {
            get => (double)GetValue(OpacityProperty);
            set => SetValue(OpacityProperty, value);
        }

        public bool InputTransparent
        {
            get => (bool)GetValue(InputTransparentProperty);
            set => SetValue(InputTransparentProperty, value);
        }

        public double WidthRequest
        {
            get => (double)GetValue(WidthRequestProperty);
            set => SetValue(WidthRequestProperty, value);
        }

        public double HeightRequest
        {
            get => (double)GetValue(HeightRequestProperty);
            set => SetValue(HeightRequestProperty, value);
        }

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        public Style Style
        {
            get => (Style)GetValue(StyleProperty);
            set => SetValue(StyleProperty, value);
        }

        public bool IsFocused => (bool)GetValue(IsFocusedProperty);

        public IList<Behavior> Behaviors { get; }

        public ResourceDictionary Resources
        {
            get
            {
                if (_resources == null)
                    SetResources(new ResourceDictionary());
                return _resources;
            }
            set => SetResources(value);
        }

        bool IResourcesProvider.IsResourcesCreated => _resources != null;

        public Rectangle Bounds => _bounds;
        public double X => _bounds.X;
        public double Y => _bounds.Y;
        public double Width => _bounds.Width;
        public double Height => _bounds.Height;

        public event EventHandler SizeChanged;

        // Host-facing (the platform's layout pass in Xamarin.Forms): gives the element its place on the screen.
        public void Layout(Rectangle bounds)
        {
            Rectangle old = _bounds;
            if (old == bounds)
                return;
            _bounds = bounds;
            // X and Y are announced on every change, even when only the size moved. Xamarin.Forms
            // raises each of X, Y, Width and Height only when that value changed.
            OnPropertyChanged(nameof(X));
            OnPropertyChanged(nameof(Y));
            if (old.Width != bounds.Width || old.Height != bounds.Height)
            {
                OnPropertyChanged(nameof(Width));
                OnPropertyChanged(nameof(Height));
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // Without a platform focus is granted at once; the element keeps it until another element takes it.
        public bool Focus()
        {
            if (IsFocused)
                return true;
            // The previous holder loses IsFocused here. In Xamarin.Forms the platform, not
            // Focus(), unfocuses it, and Focus() returns false when no platform answers the
            // request.
            if (s_focused != null && s_focused.TryGetTarget(out VisualElement previous))
                previous.SetValueCore(IsFocusedProperty, false, Origin.Renderer);
            s_focused = new WeakReference<VisualElement>(this);
            SetValueCore(IsFocusedProperty, true, Origin.Renderer);
            return true;
        }

        static WeakReference<VisualElement> s_focused;

        internal virtual bool IsEnabledCore => true;

        bool CoerceIsEnabled(bool value)
        {
            _isEnabledExplicit = value;
            return value && IsEnabledCore;
        }

        internal void RefreshIsEnabled()
        {
            SetValueCore(IsEnabledProperty, _isEnabledExplicit, Origin.Renderer);
        }

        void TakeRequestedSize()
        {
            Layout(new Rectangle(_bounds.X, _bounds.Y, WidthRequest, HeightRequest));
        }

        void SetResources(ResourceDictionary resources)
        {
            if (_resources == resources)
                return;
            if (_resources != null)
                _resources.ValuesChanged -= OnResourcesChanged;
            _resources = resources;
            if (_resources != null)
                _resources.ValuesChanged += OnResourcesChanged;
            OnAncestryChanged();
        }

        void OnResourcesChanged(object sender, EventArgs e)
        {
            OnAncestryChanged();
        }

        void OnBehaviorsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // ObservableCollection.Clear raises Reset with no OldItems, so behaviors removed by
            // Clear are never detached here. Xamarin.Forms detaches each one before clearing.
            if (e.OldItems != null)
                foreach (Behavior behavior in e.OldItems)
                    behavior.DetachFrom(this);
            if (e.NewItems != null)
                foreach (Behavior behavior in e.NewItems)
                    behavior.AttachTo(this);
        }

        internal override void OnResourcesOrAncestryChanged()
        {
            UpdateStyle();
        }

        // The explicit Style, else the implicit one (keyed by type name; base types only with ApplyToDerivedTypes).
        void UpdateStyle()
        {
            Style style = Style ?? FindImplicitStyle();
            if (style == _appliedStyle)
                return;
            _appliedStyle?.UnApply(this);
            _appliedStyle = style;
            style?.Apply(this);
        }

        Style FindImplicitStyle()
        {
            bool first = true;
            for (Type type = GetType(); type != null && !StopsImplicitStyles(type); type = type.BaseType)
            {
                if (TryFindResource(type.FullName, out object value) && value is Style style && (first || style.ApplyToDerivedTypes))
                    return style;
                first = false;
            }
            return null;
        }

        static bool StopsImplicitStyles(Type type)
        {
            return type == typeof(View) || type == typeof(VisualElement) || type == typeof(NavigableElement) || type == typeof(Element)
                || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Layout<>));
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        public View()
        {
            var gestureRecognizers = new ObservableCollection<IGestureRecognizer>();
            gestureRecognizers.CollectionChanged += OnGestureRecognizersChanged;
            GestureRecognizers = gestureRecognizers;
        }

        public LayoutOptions HorizontalOptions
        {
            get => (LayoutOptions)GetValue(HorizontalOptionsProperty);
            set => SetValue(HorizontalOptionsProperty, value);
        }

        public LayoutOptions VerticalOptions
        {
            get => (LayoutOptions)GetValue(VerticalOptionsProperty);
            set => SetValue(VerticalOptionsProperty, value);
        }

        public Thickness Margin
        {
            get => (Thickness)GetValue(MarginProperty);
            set => SetValue(MarginProperty, value);
        }

        public IList<IGestureRecognizer> GestureRecognizers { get; }

        internal override IEnumerable<Element> InheritingChildren => LogicalChildrenInternal.Concat(GestureRecognizers.OfType<Element>());

        void OnGestureRecognizersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (Element gesture in e.OldItems.OfType<Element>())
                    RemoveLogicalChild(gesture);
            if (e.NewItems != null)
                foreach (Element gesture in e.NewItems.OfType<Element>())
                    AddLogicalChild(gesture);
        }
    }

    public abstract class Behavior : BindableObject
    {
        internal Behavior(Type associatedType)
        {
            AssociatedType = associatedType;
        }

        protected Type AssociatedType { get; }

        internal void AttachTo(BindableObject bindable)
        {
            // A null bindable gets this InvalidOperationException here. Xamarin.Forms throws
            // ArgumentNullException for it first.
            if (!AssociatedType.IsInstanceOfType(bindable))
                throw new InvalidOperationException("bindable not an instance of AssociatedType");
            OnAttachedTo(bindable);
        }

        internal void DetachFrom(BindableObject bindable)
        {
            OnDetachingFrom(bindable);
        }

        protected virtual void OnAttachedTo(BindableObject bindable)
        {
        }

        protected virtual void OnDetachingFrom(BindableObject bindable)
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected override void OnAttachedTo(BindableObject bindable)
        {
            base.OnAttachedTo(bindable);
            OnAttachedTo((T)bindable);
        }

        protected virtual void OnAttachedTo(T bindable)
        {
        }

        protected override void OnDetachingFrom(BindableObject bindable)
        {
            OnDetachingFrom((T)bindable);
            base.OnDetachingFrom(bindable);
        }

        protected virtual void OnDetachingFrom(T bindable)
        {
        }
    }

    public interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public event EventHandler<TappedEventArgs> Tapped;

        // Host-facing: the user tapped the view this recognizer is on.
        public void SendTapped(View sender)
        {
            ICommand command = Command;
            if (command != null && command.CanExecute(CommandParameter))
                command.Execute(CommandParameter);
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }
}
