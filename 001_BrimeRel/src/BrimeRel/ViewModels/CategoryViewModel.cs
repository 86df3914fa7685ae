/*
 * Backs one page of the category carousel. It keeps its page number for the page description and
 * hands back presses to the home page. On first display, it binds to the carousel's currently
 * shown page, not the carousel itself, and resolves that page's popup and layout views.
 */
using System;
using Xamarin.Forms;
using BrimeRel.Models;
using BrimeRel.Views;

namespace BrimeRel.ViewModels
{
    public class CategoryViewModel : PopUpViewModel
    {

        private int pagenb;

        public CategoryViewModel(int page)
        {
            LTAG = "CategoriesPage";
            pagenb = page;
            // Example: page 2 gives the translated screen text, the translated page word, "2" and
            // the swipe hint, joined with no added spaces.
            pageaccess_m = ServerTraduction.GetValue("categoryscreen") + ServerTraduction.GetValue("page") + pagenb.ToString() + ServerTraduction.GetValue("swipetochangepage");
        }

        public bool OnBackButtonPressed()
        {
            OnBack();
            return true;
        }

        protected override void OnBack()
        {
            mPage.Navigate(new RealHomePage());
        }
        

        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                CarouselCategoryPage currentMultipage = (CarouselCategoryPage)CustomViewExtensions.GetCurrentPage();
                // The carousel's visible page becomes mPage, so the named views below are looked
                // up on that category page.
                mPage = (CategoryPage)currentMultipage.CurrentPage;
                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((CategoryPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                SetFocusOnAppearing(((CategoryPage)mPage).FocusOnAppearing);
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
            }
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }
    }
}
