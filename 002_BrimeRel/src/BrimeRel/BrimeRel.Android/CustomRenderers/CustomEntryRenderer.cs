/*
 * Renders the shared CustomEntry on Android with a transparent background in place of the default
 * EditText one, no text suggestions, and a theme-dependent hint colour. It tracks the enabled and
 * password-visibility states in two fields, seeded from the native control when the element is
 * attached. A change to IsEnabled goes through SetEnabled, and a change to IsPassword goes through
 * ShowHidePwd. The enabled state is applied again when the view attaches to a window.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Widget;
using BrimeRel.Themes;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(BrimeRel.DependencyServices.CustomEntry), typeof(BrimeRel.Droid.DependencyServices.CustomEntryRenderer))]
namespace BrimeRel.Droid.DependencyServices
{
    public class CustomEntryRenderer : EntryRenderer
    {
        /// <summary>
        /// Mirrors the native enabled flag. It is seeded in OnElementChanged and rewritten by every
        /// SetEnabled call.
        /// </summary>
        bool mEnabled;
        /// <summary>
        /// True while a transformation method such as password masking is set. ShowHidePwd flips
        /// it.
        /// </summary>
        bool mPwdShown;
        public CustomEntryRenderer(Context ctx) : base(ctx) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                GradientDrawable gd = new GradientDrawable();
                gd.SetColor((int)Color.Transparent);
                Control.Background = gd;

                // Sets only the no-suggestions flag as the raw input type, leaving the key
                // listener in place.
                Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);

                if (ThemeManager.CurrentTheme() == ThemeManager.Themes.BeldarioV1)
                    Control.SetHintTextColor(Android.Content.Res.ColorStateList.ValueOf(Color.Argb(255, 0, 1, 1)));
                else Control.SetHintTextColor(Android.Content.Res.ColorStateList.ValueOf(Color.Argb(255, 226, 183, 166)));

                // Disabled entries get a text colour picked by the stored LastTheme preference,
                // which reads as 0 when unset.
                if (!Control.Enabled)
                {
                    if (Preferences.Get("LastTheme", 0) == 0)
                        Control.SetTextColor(Color.Argb(255, 0, 157, 223));
                    else Control.SetTextColor(Color.Argb(255, 255, 255, 255));
                }

                mEnabled = Control.Enabled;

                if(Control.TransformationMethod == null)
                    mPwdShown = false;
                else
                    mPwdShown = true;
            }
        }


        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // put cursor at the end of the text
            Control.SetSelection(Control.Text.Length);

            // Flips the stored flag instead of reading Element.IsEnabled, so each IsEnabled
            // notification inverts mEnabled.
            if (e.PropertyName == "IsEnabled")
            {
                SetEnabled(!mEnabled);
            }

            if (e.PropertyName == "IsPassword")
            {
                ShowHidePwd();
            }
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            try
            {
                // Disabled entries are left untouched here. Enabled ones have their native focus
                // and click flags reapplied, and any exception is only logged.
                if (!mEnabled)
                    return;
                SetEnabled(mEnabled);
                SetEnabled(true);
            }
            catch (Exception ex)
            {
                Android.Util.Log.Debug("Beldario>>> Entry :", ex.ToString());
            }
        }

        /// <summary>
        /// Keeps the renderer view, the native enabled flag and the clickable and focusable flags
        /// in step, so a disabled entry can neither take taps nor gain focus.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            mEnabled = enabled;

            Enabled = enabled;
            if (Control != null)
            {
                Control.Enabled = enabled;
                Control.Clickable = enabled;
                Control.Focusable = enabled;
                Control.FocusableInTouchMode = enabled;
            }
        }

        public void ShowHidePwd()
        {
            mPwdShown = !mPwdShown; // on doit d'abord changer l'etat

            // Chooses from the control's actual transformation method, not from mPwdShown. Null,
            // meaning the text is shown, becomes password masking; anything else is cleared to
            // plain text.
            if (Control.TransformationMethod == null)
            {
                Control.TransformationMethod = PasswordTransformationMethod.Instance;
            }
            else
            {
                Control.TransformationMethod = null;
            }
        }
    }
}
