/*
 * View model for the store page that exposes the shop address from the app parameters and sends
 * the back request to the home page at most once.
 */
using Xamarin.Forms;
using BrimeRel.Views;

namespace BrimeRel.ViewModels
{
    public class StoreViewModel : BaseViewModel
    {
        /// <summary>
        /// Set on the first back request and never cleared here, so later back requests become
        /// no-ops.
        /// </summary>
        private bool IsNavigating_m = false;

        public string ShopUrl
        {
            get
            {
                return App.appParam.ShopUrl;
            }

            // Assigned values are discarded, so reads always come from App.appParam.
            set
            {
            }
        }

        public StoreViewModel()
        {
            ProfileSrc = ProfileImgSrc;
            NavBackImgSrc = BackImgSrc;

        }



        protected override void OnBack()
        {
            
            if (this.IsNavigating_m == true)
            {
                return;
            }
               
            this.IsNavigating_m = true;
           
            Views.CustomViewExtensions.GetCurrentPage().Navigate(new Views.RealHomePage());
        }

        public bool OnBackButtonPressed()
        {
            // Navigates only when a back image is set, and returns true in every case.
            if (this.NavBackImgSrc != null)
            {
                this.OnBack();
            }
            
            return true;
        }

    }
}
