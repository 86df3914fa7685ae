/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RealHomePage : ContentPage
    {
        public RealHomePage()
        {
            // Creates the XAML-declared controls, so it must run before any code uses them.
            this.InitializeComponent();
        }
    }
}
