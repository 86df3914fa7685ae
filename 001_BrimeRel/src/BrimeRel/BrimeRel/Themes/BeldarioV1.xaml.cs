/*
 * Resource dictionary filled from its paired XAML, which is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BeldarioV1 : ResourceDictionary
    {
        public BeldarioV1()
        {
            // Without this call, the resources declared in the XAML never load.
            InitializeComponent();
        }
    }
}
