/*
 * Backs the user guide screen: it exposes the guide address from the shared app parameters and, on
 * back navigation, opens the parameters page, with a flag letting only the first back request
 * navigate.
 */
using Xamarin.Forms;
using BrimeRel.Views;
using BrimeRel.Themes;

using BrimeRel.Models;
using Xamarin.Essentials;

namespace BrimeRel.ViewModels
{
    public class UserGuideViewModel : BaseViewModel
    {
        // Prevents back-navigation by pressing back button twice
        private bool IsNavigating_m = false;

        /// <summary>
        /// The setter discards its value, so the address always comes from App.appParam.
        /// </summary>
        public string UserGuideUrl { get => App.appParam.UserGuideUrl; set => _ = value; }
        // =============================================================
        //                      Constructor
        // =============================================================
        public UserGuideViewModel()
        {
                ProfileSrc = BaseViewModel.ProfileImgSrc;
                NavBackImgSrc = BaseViewModel.BackImgSrc;
        }
        protected override void OnBack()
        {
            if(IsNavigating_m)
                return;
            // Set before navigating and never cleared here, so later back presses on this instance
            // are ignored.
            IsNavigating_m = true;
            Views.CustomViewExtensions.GetCurrentPage().Navigate(new Views.Parameters2Page());
        }

        // Called when user presses back
        public bool OnBackButtonPressed()
        {
            if (NavBackImgSrc != null)
                OnBack();
            // Returns true whether or not it navigated.
            return true;
        }
    }
}
