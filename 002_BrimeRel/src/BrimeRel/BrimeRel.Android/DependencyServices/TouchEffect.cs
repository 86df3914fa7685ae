/*
 * Android half of the shared TouchEffect. It hooks the native touch event of the control, or of
 * the container when there is no control. On each touch it executes the command attached to the
 * element, passing the element's command parameter.
 */
using System.Windows.Input;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName("BrimeRel")]
[assembly: ExportEffect(typeof(BrimeRel.Droid.DependencyServices.TouchEffect), "TouchEffect")]
namespace BrimeRel.Droid.DependencyServices
{
    public class TouchEffect : PlatformEffect
    {
        /// <summary>
        /// Stops OnAttached and OnDetached from adding or removing the handler twice.
        /// </summary>
        bool _attached;

        public static new void Initialize() { }

        protected override void OnAttached()
        {
            if (!_attached)
            {
                if (Control != null)
                {
                    Control.Touch += Control_Touch;
                }
                else
                {
                    Container.Touch += Control_Touch;
                }
                _attached = true;
            }
        }

        /// <summary>
        /// Runs for every touch event the view reports, whatever its action (down, move or up). An
        /// element with no command is ignored.
        /// </summary>
        void Control_Touch(object sender, Android.Views.View.TouchEventArgs e)
        {
            var command = BrimeRel.DependencyServices.TouchEffect.GetCommand(Element);
            if (command == null)
                return;
            command.Execute(BrimeRel.DependencyServices.TouchEffect.GetCommandParameter(Element));
        }

        /// <summary>
        /// Removes the handler from the same view OnAttached chose, using the same Control null
        /// test.
        /// </summary>
        protected override void OnDetached()
        {
            if (_attached)
            {
                if (Control != null)
                {
                    Control.Touch -= Control_Touch;
                }
                else
                {
                    Container.Touch -= Control_Touch;
                }
                _attached = false;
            }
        }
    }
}
