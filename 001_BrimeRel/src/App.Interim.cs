using Xamarin.Forms;

using BrimeRel.Models;

namespace BrimeRel
{
    // Interim, until App.xaml.cs is in the build (S8): it declares App.localdb as App.xaml.cs l.31 does, for the models
    // that use it and compile before App.xaml.cs can. Remove this file when App.xaml.cs is added to BrimeRel.csproj.
    public partial class App : Application
    {
        public static BelvivexDataBaseSync localdb = null;
    }
}
