using BrimeRel.Models;
using BrimeRel.ViewModels;
using Xamarin.Forms;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// Content view model used when the privacy policy displayed
    /// </summary>
    public class PrivacyPolicyViewModel : BaseViewModel
    {
        ContentPage mPage;

        public PrivacyPolicyViewModel(ContentPage page)
        {
            LTAG = "PrivacyPolicyDialogPage";
            mPage = page;
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "construct view model");
        }

        protected override void OnBack()
        {
            mPage.Navigation.PopModalAsync();
        }

        public bool OnBackButtonPressed()
        {
            OnBack();
            return true;
        }

        #region Lifecycle Methods
        /// <summary>
        /// When the page appears
        /// </summary>
        public void OnAppearing()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAppearing");
        }

        /// <summary>
        /// When the page disappear
        /// </summary>
        public void OnDisappearing()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDisappearing");
        }
        #endregion
    }
}
