// Stand-in for Xamarin.Forms.Platform.Android: the renderer bases. A renderer is a native view made for an element:
// it gets the element (OnElementChanged), hears its property changes (OnElementPropertyChanged) and keeps its native
// control in step with it; a native click or check goes back to the element. Nothing is drawn.
using System;
using System.ComponentModel;
using Android.Content;
using AndroidX.AppCompat.Widget;
using AButton = Android.Widget.Button;
using AEditText = Android.Widget.EditText;
using ASwitch = Android.Widget.Switch;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public interface IVisualElementRenderer
    {
    }

    // What the platform needs of a renderer: the element to render, and the views an effect attaches to.
    internal interface IPlatformRenderer
    {
        void SetElement(VisualElement element);
        AViewGroup Container { get; }
        AView Control { get; }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        internal ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        /// <summary>
        /// Both are internal here, unlike Xamarin.Forms, where OldElement and NewElement are
        /// public.
        /// </summary>
        internal TElement OldElement { get; }
        internal TElement NewElement { get; }
    }

    public abstract class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer, IPlatformRenderer where TElement : VisualElement
    {
        private protected readonly Context _context;

        protected VisualElementRenderer(Context context) : base(context)
        {
            _context = context;
        }

        public TElement Element { get; private set; }

        AViewGroup IPlatformRenderer.Container => this;

        AView IPlatformRenderer.Control => NativeControl;

        private protected virtual AView NativeControl => null;

        void IPlatformRenderer.SetElement(VisualElement element)
        {
            TElement oldElement = Element;
            if (oldElement != null)
                oldElement.PropertyChanged -= OnPropertyChanged;
            Element = (TElement)element;
            Element.PropertyChanged += OnPropertyChanged;
            Enabled = Element.IsEnabled;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, Element));
        }

        /// <summary>
        /// Empty here, unlike Xamarin.Forms, where it raises the renderer's ElementChanged event.
        /// </summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
                Enabled = Element.IsEnabled;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= OnPropertyChanged;
            base.Dispose(disposing);
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnElementPropertyChanged(sender, e);
        }
    }

    // The renderer of the elements no renderer is registered for (XF's own label, layout and page renderers).
    internal sealed class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        internal DefaultRenderer(Context context) : base(context)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        private protected override AView NativeControl => Control;

        /// <summary>
        /// Only stores the control and copies IsEnabled; Xamarin.Forms also adds the control to the
        /// renderer as a child view and applies more of the element's state.
        /// </summary>
        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            Control.Enabled = Element.IsEnabled;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName && Control != null)
                Control.Enabled = Element.IsEnabled;
        }
    }

    public class ViewRenderer : ViewRenderer<View, AView>
    {
        public ViewRenderer(Context context) : base(context)
        {
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, AButton>
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (Control == null)
            {
                var button = new AButton(_context);
                // A native click only raises the element's Clicked here; Xamarin.Forms also sends
                // Pressed and Released from the native touches.
                button.Click += (sender, args) => Element.SendClicked();
                SetNativeControl(button);
            }
            Control.Text = Element.Text ?? "";
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Button.TextProperty.PropertyName)
                Control.Text = Element.Text ?? "";
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, AEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            // Text typed into the native control is not sent back to Entry.Text here, unlike
            // Xamarin.Forms, which sets the element's Text from each native text change.
            if (Control == null)
                SetNativeControl(new AEditText(_context));
            Control.Text = Element.Text ?? "";
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Entry.TextProperty.PropertyName)
                Control.Text = Element.Text ?? "";
        }
    }

    public class SwitchRenderer : ViewRenderer<Switch, ASwitch>
    {
        public SwitchRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
            if (Control == null)
            {
                var nativeSwitch = new ASwitch(_context);
                nativeSwitch.CheckedChange += (sender, args) =>
                    ((IElementController)Element).SetValueFromRenderer(Switch.IsToggledProperty, Control.Checked);
                SetNativeControl(nativeSwitch);
            }
            Control.Checked = Element.IsToggled;
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Switch.IsToggledProperty.PropertyName)
                Control.Checked = Element.IsToggled;
        }
    }

    // An image button is its own native view (no container, no separate control).
    public class ImageButtonRenderer : AppCompatImageButton, IVisualElementRenderer, IPlatformRenderer
    {
        public ImageButtonRenderer(Context context) : base(context)
        {
            Click += (sender, args) => Element?.SendClicked();
        }

        public ImageButton Element { get; private set; }

        AViewGroup IPlatformRenderer.Container => null;

        AView IPlatformRenderer.Control => this;

        void IPlatformRenderer.SetElement(VisualElement element)
        {
            ImageButton oldElement = Element;
            if (oldElement != null)
                oldElement.PropertyChanged -= OnPropertyChanged;
            Element = (ImageButton)element;
            Element.PropertyChanged += OnPropertyChanged;
            Enabled = Element.IsEnabled;
            OnElementChanged(new ElementChangedEventArgs<ImageButton>(oldElement, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<ImageButton> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
                Enabled = Element.IsEnabled;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= OnPropertyChanged;
            base.Dispose(disposing);
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnElementPropertyChanged(sender, e);
        }
    }
}
