/*
 * Xamarin.Forms application class: the constructor loads its XAML, runs GlobalSetting.Init, shows
 * BussinessTypePage as the first page and turns on experimental feature flags.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BrimeRel.Views;
using BrimeRel.Services;
using BeldarioServerCom.Services;
using Xamarin.Essentials;

namespace BrimeRel
{
    public partial class App : Application
    {
        /// <summary>
        /// Static, so one Boutique is shared app-wide; nothing here assigns it, so it stays null
        /// until other code sets it.
        /// </summary>
        public static Boutique CurrentBoutique;

        public App()
        {
            InitializeComponent();
                        
            // Runs before MainPage is built.
            GlobalSetting.Init();
            MainPage = new BussinessTypePage();

            Device.SetFlags(new string[] { "RadioButton_Experimental", "MediaElement_Experimental", "Shell_UWP_Experimental", "AppTheme_Experimental", "CollectionView_Experimental", "Map_Experimental", "Expander_Experimental", "AppTheme_Experimental" });
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
