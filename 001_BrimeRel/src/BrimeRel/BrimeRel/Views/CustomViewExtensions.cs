/*
 * Helpers for finding pages and switching the app's root page. Navigate installs the next page by
 * replacing Application.Current.MainPage with a new NavigationPage on the main thread. It also
 * records the string form of the page it leaves in a shared static field, which GetLastPageName
 * returns. GetCurrentPage reads the top of the navigation stack found by GetNavigationPage.
 */
namespace BrimeRel.Views
{ 
    using BrimeRel.Models;
    using System;
    using Xamarin.Forms;
    using static BrimeRel.Models.LoggerHelper;

    public static class CustomViewExtensions
    {
        /// <summary>
        /// Holds lastpage.ToString() from the latest accepted Navigate call. It stays null until
        /// the first such call and is shared by every caller.
        /// </summary>
        private static string previousPage_m = null;
        /// <summary>
        /// The walk starts at the element's parent, so an element that is itself a Page is not
        /// returned. The result is null when no ancestor is a Page.
        /// </summary>
        public static Page GetParentPage(this VisualElement element)
        {
            if (element == null)
                return null;

            for (Element parent = element.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is Page)
                {
                    return parent as Page;
                }
            }

            return null;
        }

        /// <summary>
        /// With a MasterDetailPage root, its Detail is taken as the navigation page; otherwise the
        /// root itself is cast. Either direct cast throws if the page is not a NavigationPage.
        /// </summary>
        private static NavigationPage GetNavigationPage()
        {
            if(Application.Current.MainPage is MasterDetailPage masterPage)
            {
                return (NavigationPage)masterPage.Detail;
            }

            return (NavigationPage)Application.Current.MainPage;
        }

        public static Page GetCurrentPage()
        {
            var navigationPage = GetNavigationPage();
            if (navigationPage != null)
            {
                return navigationPage.CurrentPage;
            }

            return null;
        }

        public static void Navigate(this Page lastpage, Page nextpage)
        {
            try
            {
                LoggerHelper.Log(eLogLevel.Info, "CustomViewExtension", "From: " + lastpage.ToString() + " To: " + nextpage.ToString());

                // Navigation proceeds on the first call, or whenever the two pages' string forms
                // differ. With equal forms, such as a CustomerPage going to a CustomerPage, the
                // branch below decides.
                if (previousPage_m == null || lastpage.ToString() != nextpage.ToString())
                {
                    if (lastpage != null)
                        previousPage_m = lastpage.ToString();
                    else
                        previousPage_m = "";

                    // The root swap is queued on the main thread, so MainPage may still be the old
                    // page when Navigate returns.
                    Device.BeginInvokeOnMainThread(() => {
                        Application.Current.MainPage = new NavigationPage(nextpage);
                    });
                }
                else if (lastpage.ToString().Contains("CustomerPage") || lastpage.ToString().Contains("ProfilePage"))
                {
                    // This branch is reached only for same-named pages whose name contains
                    // CustomerPage or ProfilePage, and these are reloaded anyway. Any other repeat
                    // is logged as refused.
                    LoggerHelper.Log(eLogLevel.Info, "CustomViewExtension", "From: " + lastpage.ToString() + " To: " + nextpage.ToString());

                    if (lastpage != null)
                        previousPage_m = lastpage.ToString();
                    else
                        previousPage_m = "";

                    Device.BeginInvokeOnMainThread(() => {
                        Application.Current.MainPage = new NavigationPage(nextpage);
                    });
                }
                else
                    LoggerHelper.Log(eLogLevel.Error, "CustomViewExtension", "Navigation refused From:" + lastpage.ToString() + " To:" + nextpage.ToString() + "  previousPage_m:" + previousPage_m.ToString());
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller gets no sign that navigation
                // did not happen.
                LoggerHelper.Log(eLogLevel.Error, "CustomViewExtension", "Failed to Navigate : " + ex.ToString());
            }
        }

        public static string GetLastPageName()
        {
            return previousPage_m;
        }
}

    }
