using BrimeRel.Models;
using BrimeRel.ViewModels;
using BrimeRel.Views;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace BrimeRel.ViewModels
{
    public class PrivacyPolicyDialogViewModel : BaseViewModel
    {
        ContentPage mPage;
        ConnectionViewModel _baseVM; //Used to relauch home page and does the onAppearning when the pricacy policy is accepted

        /// <summary>
        /// Triggers when PP button is pressed
        /// </summary>
        public ICommand OnPricacyPolicyCommand { get; protected set; }
        /// <summary>
        /// Triggers when PP Accept button is pressed
        /// </summary>
        public ICommand OnPricacyPolicyAcceptCommand { get; protected set; }
        /// <summary>
        /// Triggers when PP Refuse button is pressed
        /// </summary>
        public ICommand OnPricacyPolicyRefuseCommand { get; protected set; }

        public PrivacyPolicyDialogViewModel(ContentPage page, ConnectionViewModel baseVM)
        {
            LTAG = "PrivacyPolicyDialogPage";
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "construct view model");
            _baseVM = baseVM;
            NavBackImgSrc = null; //Always displayed
            mPage = page;

            OnPricacyPolicyCommand = new Command(() => { ShowPrivacyPolicy(); });
            OnPricacyPolicyAcceptCommand = new Command(() => { AcceptPP(); });
            OnPricacyPolicyRefuseCommand = new Command(() => { RefusePP(); });
        }

        /// <summary>
        /// When the user wants to accept the privacy policy
        /// </summary>
        public async void AcceptPP()
        {
            Models.LoggerHelper.Log(Models.LoggerHelper.eLogLevel.Info, LTAG, "Pricacy policy acceptation right now");
            App.AcceptPP();
            await mPage.Navigation.PopModalAsync();
            _baseVM.OnAppearing(null, null);
        }

        /// <summary>
        /// When the user doesnt want to accept the privacy policy
        /// </summary>
        public void RefusePP()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Pricacy policy refused => Ask CLose");
            App.Kill();
        }

        public bool OnBackButtonPressed()
        {
            OnBack();
            return true;
        }

        protected override void OnBack()
        {
            App.Kill();
        }

        public void ShowPrivacyPolicy()
        {
            mPage.Navigation.PushModalAsync(new PrivacyPolicyPage());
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
