using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Diagnostics;

namespace BrimeRel
{
    public partial class App : Application
    {
    }
}
