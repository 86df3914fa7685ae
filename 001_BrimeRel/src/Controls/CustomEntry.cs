using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>The APP's entry: its Android renderer draws it in the theme's colours.</summary>
    public class CustomEntry : Entry
    {
    }
}
