using System.Windows.Input;
using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>The long-touch twin of TouchEffect: runs Command (with CommandParameter) when the view is held.</summary>
    public class TouchEffect2 : RoutingEffect
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(TouchEffect2), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(TouchEffect2), null);

        public TouchEffect2() : base("BrimeRel.TouchEffect2")
        {
        }
    }
}
