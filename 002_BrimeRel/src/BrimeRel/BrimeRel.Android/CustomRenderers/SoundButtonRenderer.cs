/*
 * Android renderer for the shared SoundButton control. It sets text gravity from MyTextAlign when
 * the native button is created and again whenever that property changes. It tints the button while
 * pressed, choosing the colour from the stored theme. When the accessibility service reports it is
 * active, it makes the button focusable and moves focus on request. Touch and focus handlers are
 * attached in OnElementChanged and detached in Dispose.
 */
using Android.Content;
using Android.Graphics;
using BrimeRel.DependencyServices;
using System;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AButton = Android.Widget.Button;
using Android.Widget;
using Android.Media;
using Xamarin.Essentials;
using Java.Util;
using System.Windows.Input;
using Android.Views;
using System.ComponentModel;
using BrimeRel.Themes;
using Application = Android.App.Application;

[assembly: ExportRenderer(typeof(SoundButton), typeof(BrimeRel.Droid.DependencyServices.SoundButtonRenderer))]
namespace BrimeRel.Droid.DependencyServices
{
    class SoundButtonRenderer : ButtonRenderer
    {
        /// <summary>
        /// Native button kept so the touch and focus handlers can still reach it after
        /// OnElementChanged returns.
        /// </summary>
        private AButton thisButton;

        public SoundButtonRenderer(Context ctx) : base(ctx)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                thisButton = Control;
                // Attached on each OnElementChanged call that finds a Control; Dispose removes it.
                thisButton.Touch += ThisButton_Touch;

                if ((SoundButton)Element is SoundButton view)
                {
                    // text alignment script

                    if (view.MyTextAlign == 0) // center
                        Control.Gravity = GravityFlags.Center;
                    else if (view.MyTextAlign == 1) // left
                    {
                        Control.Gravity = GravityFlags.CenterVertical | GravityFlags.Left;
                    }
                    else // right
                    {
                        Control.Gravity = GravityFlags.CenterVertical | GravityFlags.Right;
                    }

                    // Focusable in touch mode lets RequestFocus succeed while the user is touching
                    // the screen, not only during keyboard or accessibility navigation.
                    if (DependencyService.Get<BrimeRel.DependencyServices.IAccessibility>().IsActivated())
                    {
                        Control.SetFocusable(ViewFocusability.Focusable);
                        Control.FocusableInTouchMode = true;

                        view.MyFocusRequested += (object sender, EventArgs evt) => {
                            OnElementMyFocusRequested(sender, evt);
                        };
                    }
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Re-applies gravity through Paint so an alignment set after creation still takes
            // effect.
            if (e.PropertyName == SoundButton.MyTextAlignProperty.PropertyName)
            {
                if (Element is SoundButton view)
                    Paint(view);
            }

            // Only the value 1 moves focus; any other value leaves focus where it is.
            if (e.PropertyName == SoundButton.MyTextFocusProperty.PropertyName)
            {
                if (Element is SoundButton view)
                    if (view.MyTextFocus == 1)
                        Control.RequestFocus();
            }
        }

        /// <summary>
        /// Uses the same mapping as OnElementChanged: 0 centres, 1 aligns left, and any other value
        /// aligns right, each vertically centred. Invalidate then queues a redraw with the new
        /// gravity.
        /// </summary>
        private void Paint(SoundButton view)
        {
            if (view.MyTextAlign == 0) // center
                Control.Gravity = GravityFlags.Center;
            else if (view.MyTextAlign == 1) // left
            {
                Control.Gravity = GravityFlags.CenterVertical | GravityFlags.Left;
            }
            else // right
            {
                Control.Gravity = GravityFlags.CenterVertical | GravityFlags.Right;
            }

            Control.Invalidate();
        }

        private void ThisButton_Touch(object sender, TouchEventArgs e)
        {
            // Left false so the button's own click handling still receives the touch.
            e.Handled = false;
            // Only the action names Down and Up are handled; moves and every other action leave
            // the colour as it is.
            if (e.Event.Action.ToString() == "Down")
            {
                // "LastTheme" is written by ThemeUtils.ChangeToTheme, where 0 is BELDARIO_V1. That
                // theme changes the background; any other theme changes the highlight colour. An
                // alpha of 175 out of 255 makes the pressed shade partly see-through.
                if (Preferences.Get("LastTheme", 0) == 0)
                    thisButton.SetBackgroundColor(Android.Graphics.Color.Argb(175, 48, 48, 48));
                else
                    thisButton.SetHighlightColor(Android.Graphics.Color.Argb(175, 200, 163, 147));
            }

            else if (e.Event.Action.ToString() == "Up")
            {
                // Restores the opaque colours, which match the bar colours ThemeUtils.SetBarTheme
                // uses for theme 0 and for other themes.
                if (Preferences.Get("LastTheme", 0) == 0)
                    thisButton.SetBackgroundColor(Android.Graphics.Color.Argb(255, 0, 1, 1));
                else
                    thisButton.SetHighlightColor(Android.Graphics.Color.Argb(255, 226, 183, 166));
            }
        }

        /// <summary>
        /// Detaches the handlers attached in OnElementChanged before the base class releases the
        /// control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(thisButton != null)
            {
                thisButton.Touch -= ThisButton_Touch;
            }

            if ((SoundButton)Element is SoundButton el)
            {
                el.MyFocusRequested -= OnElementMyFocusRequested;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Handler for MyFocusRequested. The null-conditional call skips the request when no native
        /// button was ever stored, and any exception from RequestFocus is discarded.
        /// </summary>
        private void OnElementMyFocusRequested(object sender, EventArgs e)
        {
            try
            {
                thisButton?.RequestFocus();
            }
            catch (Exception ex)
            {

            }
        }
    }
}
