/*
 * Renders SoundImageButton on Android as an image button that is shaded while pressed and can
 * shift its image left or right. OnLayout records the drawable's intrinsic width. OnDraw uses that
 * width with MyImgAlign to translate the canvas before the base drawing. A change to IntImg
 * invalidates the view so it redraws. When the accessibility service reports activated, the button
 * becomes focusable and takes focus whenever the element raises MyFocusRequested.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using BrimeRel.DependencyServices;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using Android.Widget;
using Android.Media;
using Xamarin.Essentials;
using Android.Views.Animations;
using System.ComponentModel;
using BrimeRel.Themes;
using Xamarin.Forms.Internals;
using Android.Util;

[assembly: ExportRenderer(typeof(SoundImageButton), typeof(BrimeRel.Droid.DependencyServices.SoundImageButtonRenderer))]
namespace BrimeRel.Droid.DependencyServices
{

    class SoundImageButtonRenderer : ImageButtonRenderer
    {
        private Android.Widget.ImageButton thisImageButton;
        /// <summary>
        /// Hides the base Control and returns the renderer itself, so thisImageButton and the
        /// renderer are the same view.
        /// </summary>
        new AppCompatImageButton Control
        {
            get { return this; }
        }

        float translation = 0;
        /// <summary>
        /// Drawable intrinsic width, set in OnLayout. It is 0 before the first layout or when there
        /// is no drawable.
        /// </summary>
        int imgwidth = 0;

        public SoundImageButtonRenderer(Context ctx) : base(ctx)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ImageButton> e)
        {
            base.OnElementChanged(e);

            thisImageButton = Control;
            // Removed again in Dispose so the handler does not outlive the renderer.
            thisImageButton.Touch += thisImageButton_Touch;
            SoundEffectsEnabled = true;

            // enable accessibility

            if (DependencyService.Get<BrimeRel.DependencyServices.IAccessibility>().IsActivated())
            {
                thisImageButton.SetFocusable(ViewFocusability.Focusable);
                thisImageButton.FocusableInTouchMode = true;
                SoundImageButton view = (Element as SoundImageButton);
                // Forwards the element's custom focus request to RequestFocus on the native
                // button.
                view.MyFocusRequested += (object sender, EventArgs evt) => {
                    OnElementMyFocusRequested(sender, evt);
                };
            }
        }

        protected override void OnDraw(Canvas canvas)
        {
            canvas.Save();
            SoundImageButton view = (Element as SoundImageButton);
            if (view != null)
            {
                // MyImgAlign 0 leaves the image centred, 1 moves it left, and any other value
                // moves it right.
                if (view.MyImgAlign == 0) // center
                {
                    if (translation != 0)
                    {
                        canvas.Translate(-translation, 0);
                        translation = 0;
                    }
                }
                else if (view.MyImgAlign == 1) // left
                {
                    // The shift is half the free width, computed in integer division before the
                    // cast. With Width 201 and imgwidth 80 it is (201-80)/2 = 60, so the image
                    // moves 60 pixels left; the right branch moves it +60.
                    canvas.Translate((float)(-(thisImageButton.Width - imgwidth) / 2), 0);
                }
                else // right
                {
                    canvas.Translate((float)((thisImageButton.Width - imgwidth) / 2), 0);
                }
            }

            base.OnDraw(canvas);
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            // Read after base layout so OnDraw sees the current drawable's width.
            imgwidth = thisImageButton.Drawable?.IntrinsicWidth ?? 0; // create before onDraw called - but on first call 0
            SoundImageButton view = (Element as SoundImageButton);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == SoundImageButton.IntImgProperty.PropertyName)
            {
                thisImageButton.Invalidate();
            }
        }

        private void thisImageButton_Touch(object sender, TouchEventArgs e)
        {
            // Left unhandled so normal click processing still runs after the shading.
            e.Handled = false;
            // Compares the action's name as a string. Down applies a semi-transparent filter whose
            // colour depends on LastTheme, and Up clears it.
            if (e.Event.Action.ToString() == "Down")
            {
                if (Preferences.Get("LastTheme", 0) == 0)
                    thisImageButton.SetColorFilter(Android.Graphics.Color.Argb(207, 48, 48, 48));
                else
                    thisImageButton.SetColorFilter(Android.Graphics.Color.Argb(207, 200,163,147));
                //Touch begins with a DOWN, then MOVE.  It always ends with an UP or a CANCEL
            }
            else if (e.Event.Action.ToString() == "Up")
            {
                thisImageButton.SetColorFilter(Android.Graphics.Color.Transparent);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (thisImageButton != null)
            {
                thisImageButton.Touch -= thisImageButton_Touch;
            }
            base.Dispose(disposing);
        }

        private void OnElementMyFocusRequested(object sender, EventArgs e)
        {
            try
            {
                // Any failure to take focus is swallowed, so the request has no effect on error.
                thisImageButton?.RequestFocus();
            }
            catch (Exception ex)
            {

            }
        }
    }
}
