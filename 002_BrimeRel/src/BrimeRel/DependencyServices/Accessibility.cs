/*
 * Android implementation of the shared accessibility service, built on the system
 * AccessibilityManager that each instance fetches once when it is created. The announce and stop
 * methods act only when accessibility or touch exploration is turned on.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Views.Accessibility;
using Android.Speech.Tts;
using View = Android.Views.View;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.Accessibility))]
namespace BrimeRel.Droid.DependencyServices
{
    public class Accessibility : BrimeRel.DependencyServices.IAccessibility
    {

        /// <summary>
        /// The manager comes from the application context, so the service does not depend on any
        /// particular activity.
        /// </summary>
        AccessibilityManager manager = (AccessibilityManager)global::Android.App.Application.Context.GetSystemService(Context.AccessibilityService);

        public void AnnounceAccessibility(string text)
        {
            if (!manager.IsEnabled && !manager.IsTouchExplorationEnabled) return;

            AccessibilityEvent e = AccessibilityEvent.Obtain();
            e.EventType = global::Android.Views.Accessibility.EventTypes.ViewFocused;
            manager.SendAccessibilityEvent(e);

            // The announcement is sent 250 ms after the focus event. The timer callback returns
            // false, so it fires only once, and the closure captures the text.
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
            {
                AccessibilityEvent et = AccessibilityEvent.Obtain();
                et.EventType = global::Android.Views.Accessibility.EventTypes.Announcement;
                et.Text.Add(new Java.Lang.String(text));
                manager.SendAccessibilityEvent(et);
                return false;
            });

        }
        public bool IsActivated()
        {
            if (!manager.IsEnabled && !manager.IsTouchExplorationEnabled) return false; else return true;
        }
        public void SetFocus(Xamarin.Forms.Element element)
        {

        }
        public void StopSpeech()
        {
            if (!manager.IsEnabled && !manager.IsTouchExplorationEnabled) return;
            // Interrupt stops the feedback that accessibility services such as a screen reader are
            // currently giving.
            manager.Interrupt();
        }

    }
}
