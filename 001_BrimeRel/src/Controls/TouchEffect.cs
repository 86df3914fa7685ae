using System.Windows.Input;
using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>Runs Command (with CommandParameter) when the view is touched; the Android side is
    /// BrimeRel.Droid.DependencyServices.TouchEffect, which reads both through GetCommand / GetCommandParameter.</summary>
    public class TouchEffect : RoutingEffect
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(TouchEffect), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(TouchEffect), null);

        public TouchEffect() : base("BrimeRel.TouchEffect")
        {
        }

        public static ICommand GetCommand(BindableObject view)
        {
            return (ICommand)view.GetValue(CommandProperty);
        }

        public static object GetCommandParameter(BindableObject view)
        {
            return view.GetValue(CommandParameterProperty);
        }
    }
}
