/*
 * Android renderer for CustomGrid. It backs the element with a focusable native GridView and
 * forwards the element's MyFocusRequested event into a native focus request.
 */
using System;
using System.Security.Principal;
using Android.Content;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using BrimeRel.DependencyServices;
using View = Xamarin.Forms.View;
using Android.Widget;

[assembly: ExportRenderer(typeof(CustomGrid), typeof(BrimeRel.Droid.DependencyServices.CustomGridRenderer))]
namespace BrimeRel.Droid.DependencyServices
{
    public class CustomGridRenderer : ViewRenderer
    {
        private GridView thisGrid;

        public CustomGridRenderer(Context ctx) : base(ctx)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<View> e)
        {
            base.OnElementChanged(e);

            // Reuses a native control set by an earlier call. Only when none exists is a GridView
            // created and registered through SetNativeControl.
            thisGrid = Control as GridView;

            if (thisGrid == null)
            {
                var nativeStuff = new GridView(Android.App.Application.Context);
                SetNativeControl(nativeStuff);
                thisGrid = Control as GridView;
            }
            if(thisGrid!=null)
            {
                thisGrid.Focusable = true;
                // Focusable in touch mode lets the grid take focus even while the user is
                // interacting by touch.
                thisGrid.FocusableInTouchMode = true;
            }

            var element = Element as CustomGrid;
            element.MyFocusRequested += (sender, evt) => {
                OnElementMyFocusRequested(sender, evt);
            };

        }

        
        private void OnElementMyFocusRequested(object sender, EventArgs e)
        {
            bool viewChanged = false;

            if (thisGrid != null)
                viewChanged = thisGrid.RequestFocus();

            // RequestFocus returns false when focus is not taken, so RequestFocusFromTouch is
            // tried as a second attempt.
            if (!viewChanged)
                viewChanged = thisGrid.RequestFocusFromTouch();
            
        }

    }
}
