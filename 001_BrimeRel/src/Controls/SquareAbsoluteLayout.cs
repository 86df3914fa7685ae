using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>The session page's square area (the gauge and its labels), sized by the platform.</summary>
    public class SquareAbsoluteLayout : AbsoluteLayout
    {
    }
}
