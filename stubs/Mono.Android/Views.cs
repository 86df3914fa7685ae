// Stand-in for Mono.Android: views and widgets (Android.Views, Android.Widget), with graphics and text types they take.
// Views keep their state and raise their events; nothing is laid out or drawn (Width is 0, Invalidate draws nothing).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        bool focusable;
        bool focusableInTouchMode;

        /// <summary>
        /// The context is not kept here, unlike Android, whose View keeps it and hands it back as
        /// its Context.
        /// </summary>
        public View(Context context)
        {
        }

        public Drawable Background { get; set; }
        public bool Clickable { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool SoundEffectsEnabled { get; set; } = true;
        public int Width => 0;

        public bool Focusable
        {
            get => focusable;
            set
            {
                focusable = value;
                if (!value)
                    focusableInTouchMode = false;
            }
        }

        public bool FocusableInTouchMode
        {
            get => focusableInTouchMode;
            set
            {
                focusableInTouchMode = value;
                if (value)
                    focusable = true;
            }
        }

        public event EventHandler<TouchEventArgs> Touch;

        // The view's own click (what a touch that no Touch handler consumed ends in).
        internal event EventHandler Click;

        // A phone is in touch mode: a view takes the focus if it may in touch mode; from touch, if it is focusable.
        public bool RequestFocus()
        {
            return Enabled && FocusableInTouchMode;
        }

        public bool RequestFocusFromTouch()
        {
            return Enabled && Focusable;
        }

        public virtual void SetFocusable(ViewFocusability focusable)
        {
            Focusable = focusable == ViewFocusability.Focusable;
        }

        public virtual void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        public virtual void Invalidate()
        {
        }

        public void PostInvalidate()
        {
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        internal void DispatchAttachedToWindow()
        {
            OnAttachedToWindow();
        }

        // A finger goes down or up on the view: the Touch handlers see it first (a handler consumes it unless it
        // clears Handled); an up that nobody consumed clicks a clickable, enabled view.
        internal void DispatchTouch(MotionEventActions action)
        {
            EventHandler<TouchEventArgs> touch = Touch;
            if (touch != null)
            {
                var args = new TouchEventArgs(new MotionEvent(action));
                touch(this, args);
                if (args.Handled)
                    return;
            }
            if (action == MotionEventActions.Up && Clickable && Enabled)
                Click?.Invoke(this, EventArgs.Empty);
        }

        public class TouchEventArgs : EventArgs
        {
            internal TouchEventArgs(MotionEvent motionEvent)
            {
                Event = motionEvent;
            }

            public MotionEvent Event { get; }

            public bool Handled { get; set; } = true;
        }
    }

    public abstract class ViewGroup : View
    {
        protected ViewGroup(Context context) : base(context)
        {
        }
    }

    public sealed class Window : Java.Lang.Object
    {
        internal Window()
        {
        }

        internal WindowManagerFlags Flags { get; private set; }
        internal Color NavigationBarColor { get; private set; }
        internal Color StatusBarColor { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }

        public void SetNavigationBarColor(Color color)
        {
            NavigationBarColor = color;
        }

        public void SetStatusBarColor(Color color)
        {
            StatusBarColor = color;
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }

    [Flags]
    public enum GravityFlags
    {
        Left = 0x03,
        Right = 0x05,
        CenterVertical = 0x10,
        Center = 0x11
    }

    public enum ViewFocusability
    {
        Focusable = 1
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        // A finger on the view moved (Android also reports a held finger so): a long press is Down, Moves, Up.
        Move = 2
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action)
        {
            Action = action;
        }

        public MotionEventActions Action { get; }
    }
}

namespace Android.Views.Accessibility
{
    [Flags]
    public enum EventTypes
    {
        ViewFocused = 0x08,
        Announcement = 0x4000
    }

    public class AccessibilityRecord : Java.Lang.Object
    {
        public IList<Java.Lang.ICharSequence> Text { get; } = new List<Java.Lang.ICharSequence>();
    }

    public sealed class AccessibilityEvent : AccessibilityRecord
    {
        AccessibilityEvent()
        {
        }

        public EventTypes EventType { get; set; }

        public static AccessibilityEvent Obtain()
        {
            return new AccessibilityEvent();
        }
    }

    // TalkBack: on or off as AndroidHost.AccessibilityOn says; what it is asked to announce goes to
    // AndroidHost.Announcements (the stand-in speaks nothing, so there is no speech to interrupt).
    public sealed class AccessibilityManager : Java.Lang.Object
    {
        internal static readonly AccessibilityManager Instance = new AccessibilityManager();

        AccessibilityManager()
        {
        }

        public bool IsEnabled => Android.App.AndroidHost.AccessibilityOn;

        public bool IsTouchExplorationEnabled => Android.App.AndroidHost.AccessibilityOn;

        public void SendAccessibilityEvent(AccessibilityEvent e)
        {
            if (!IsEnabled)
                throw new InvalidOperationException("Accessibility off. Did you forget to check that?");
            if (e.EventType == EventTypes.Announcement)
                Android.App.AndroidHost.RecordAnnouncement(string.Concat(e.Text));
        }

        public void Interrupt()
        {
        }
    }
}

namespace Android.Views.Animations
{
    // The renderers import this namespace; nothing in it is called.
    public abstract class Animation : Java.Lang.Object
    {
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; internal set; } = "";
        public GravityFlags Gravity { get; set; }
        public ITransformationMethod TransformationMethod { get; set; }
        internal InputTypes RawInputType { get; private set; }
        internal Color TextColor { get; private set; }
        internal Color HighlightColor { get; private set; }
        internal ColorStateList HintTextColor { get; private set; }

        public virtual void SetRawInputType(InputTypes type)
        {
            RawInputType = type;
        }

        public virtual void SetTextColor(Color color)
        {
            TextColor = color;
        }

        public virtual void SetHighlightColor(Color color)
        {
            HighlightColor = color;
        }

        public void SetHintTextColor(ColorStateList colors)
        {
            HintTextColor = colors;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        internal int Selection { get; private set; }

        /// <summary>
        /// An index below 0 or past Text.Length throws ArgumentOutOfRangeException in this stub,
        /// where Android throws Java's IndexOutOfBoundsException with the same wording.
        /// </summary>
        public void SetSelection(int index)
        {
            if (index < 0 || index > Text.Length)
                throw new ArgumentOutOfRangeException(nameof(index), "setSelection " + index + " out of bounds for length " + Text.Length);
            Selection = index;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Clickable = true;
        }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        // A click toggles it.
        public CompoundButton(Context context) : base(context)
        {
            Click += (sender, e) => Checked = !Checked;
        }

        // CheckedChange follows each change, by a click or by the renderer.
        public bool Checked
        {
            get => isChecked;
            internal set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs());
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            internal CheckedChangeEventArgs()
            {
            }
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Drawable ThumbDrawable { get; } = new Drawable();
        public Drawable TrackDrawable { get; } = new Drawable();
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public Drawable Drawable { get; internal set; }
        internal Color ColorFilter { get; private set; }

        public void SetColorFilter(Color color)
        {
            ColorFilter = color;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
            Clickable = true;
        }
    }

    public class GridView : ViewGroup
    {
        public GridView(Context context) : base(context)
        {
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        Color(int argb)
        {
            this.argb = argb;
        }

        public Color(int r, int g, int b) : this(Argb(255, r, g, b).argb)
        {
        }

        public static Color Transparent => new Color(0);

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color((alpha & 0xFF) << 24 | (red & 0xFF) << 16 | (green & 0xFF) << 8 | blue & 0xFF);
        }

        public static explicit operator int(Color color)
        {
            return color.argb;
        }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            SrcAtop = 9
        }
    }

    public sealed class Canvas : Java.Lang.Object
    {
        int saveCount = 1;
        float translateX;
        float translateY;

        public int Save()
        {
            return saveCount++;
        }

        public void Translate(float dx, float dy)
        {
            translateX += dx;
            translateY += dy;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal Drawable()
        {
        }

        internal Color? ColorFilter { get; private set; }
        internal PorterDuff.Mode ColorFilterMode { get; private set; }

        // A drawable with no size of its own (a colour, a shape) answers -1.
        public virtual int IntrinsicWidth => -1;

        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
            ColorFilterMode = mode;
        }
    }

    public class GradientDrawable : Drawable
    {
        public GradientDrawable()
        {
        }

        internal int Color { get; private set; }

        public virtual void SetColor(int argb)
        {
            Color = argb;
        }
    }

    internal sealed class ColorDrawable : Drawable
    {
        internal ColorDrawable(Color color)
        {
            Color = color;
        }

        internal Color Color { get; }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        TextFlagNoSuggestions = 0x80000
    }
}

namespace Android.Text.Method
{
    public interface ITransformationMethod
    {
    }

    // Shows each character of the text as a dot.
    public sealed class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
    {
        PasswordTransformationMethod()
        {
        }

        public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
    }
}
