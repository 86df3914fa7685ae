/*
 * Builds a swipeable carousel of category pages from App.CategoryList, placing six categories per
 * page in a grid of three rows and two columns. Each cell is an image button above a text button.
 * Each carousel child is a CategoryPage whose mainAbsoluteLayout receives a separator line, the
 * cell grid and, when there is more than one page, a row of dot images marking the page's
 * position. Tapping either part of a cell passes the cell's text button to OnCategorySelected.
 * That method finds the category by its upper-cased name, sets App's current category and session
 * list, and navigates to the next page. Every page change raises a spoken accessibility
 * announcement.
 */
using System;
using System.Reflection;
using Xamarin.Forms;
using BrimeRel.DependencyServices;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using BrimeRel.Models;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using static Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;
using SkiaSharp;
using BrimeRel.Themes;

namespace BrimeRel.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CarouselCategoryPage : CarouselPage
    {
        /// <summary>
        /// Holds the grid of the most recently built carousel page; the constructor reassigns it
        /// each time a new page starts.
        /// </summary>
        Grid focusedGrid = null;

        public CarouselCategoryPage()
        {
            InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the top padding is set to minus the safe-area top inset, which pulls the
                // content up into the area the inset would otherwise reserve.
                var safeInsets = On<iOS>().SafeAreaInsets();
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, "CategoryPage", "safeInsets.Top: " + safeInsets.Top.ToString());
                Padding = new Thickness(0, -safeInsets.Top, 0, 0);
            }

            NavigationPage.SetHasNavigationBar(this, false);

            // Page count rounds up, e.g. 13 categories gives 13 / 6.0 = 2.17, so 3 pages. An empty
            // list gives 0 and the loop below never runs, so the carousel gets no children.
            int nbPages = (int)Math.Ceiling(App.CategoryList.Count / 6.0);

            CategoryPage categoryPage = null;
            StackLayout pages = null;
            Grid gridCat = null;

            for (int i = 0; i < App.CategoryList.Count; i++)
            {
                ImageSource imgSource = null;
                Grid Grid2 = null;

                // Only non-empty Base64 text is decoded. Invalid text is caught and logged,
                // leaving imgSource null so the button shows no image.
                if (App.CategoryList[i].ImgBase64 != null && App.CategoryList[i].ImgBase64 != "")
                {
                    try
                    {
                        byte[] stream = Convert.FromBase64String(App.CategoryList[i].ImgBase64);
                        // The factory builds a new MemoryStream over the same decoded bytes on
                        // each call, so the image can be loaded more than once.
                        imgSource = ImageSource.FromStream(() => { return new System.IO.MemoryStream(stream); });
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "BelvivexTreatment", "failed to convert img1 to ImageSource : " + ex.ToString());
                    }
                }

                // Each cell has two rows weighted 5:1, so the image takes five sixths of the cell
                // height and the name takes the rest.
                Grid2 = new Grid
                {
                    RowDefinitions = {
                        new RowDefinition { Height = new GridLength( 5, GridUnitType.Star ) },
                        new RowDefinition { Height = new GridLength( 1, GridUnitType.Star) }
                    },
                    ColumnDefinitions = {
                        new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star)}                       
                    }
                };

                ImageButton imgBt = new ImageButton
                {
                    Source = imgSource,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor= (Color)(Application.Current.Resources["BackgroundColor"])                   

                }; 

                // Both click handlers pass Grid2.Children[1], which is the SoundButton only
                // because it is added second. OnCategorySelected casts its argument to
                // SoundButton, so changing the add order would break that cast.
                imgBt.Clicked += (s,e) =>
                {
                    OnCategorySelected(Grid2.Children[1]);          
                    
                };

                Grid2.Children.Add(imgBt, 0, 0);

                SoundButton label = new SoundButton
                {
                    Text = App.CategoryList[i].Name.ToUpper(),                    
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    FontSize = (double)(Application.Current.Resources["size50Pts"]),
                    TextColor = (Color)(Application.Current.Resources["PassiveColor"])
                };

                label.Clicked += (s,e) =>
                {
                    OnCategorySelected(Grid2.Children[1]);

                };

                Grid2.Children.Add(label, 0, 1);

                // The image is hidden from screen readers and only the text button is exposed,
                // carrying the category name as help text, so each cell reads as one element.
                Grid2.Children[0].SetValue(
                                AutomationProperties.IsInAccessibleTreeProperty,
                                false);
                Grid2.Children[1].SetValue(
                                AutomationProperties.IsInAccessibleTreeProperty,
                                true);

                Grid2.Children[1].SetValue(
                                AutomationProperties.HelpTextProperty,
                                App.CategoryList[i].Name);

                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, "CarouselPage", "CategoryName :" + App.CategoryList[i].Name);

                // Every sixth category (i = 0, 6, 12, …) starts a new carousel page.
                if (i % 6 == 0)
                {
                    if (nbPages > 1)
                    {
                        pages = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.Center,
                        };

                        for (int j = 0; j < nbPages; j++)
                        {
                            Image im = new Image()
                            {
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                            };

                            // The dot whose index equals the page number is drawn "on", e.g. for i
                            // = 6 the page index is 1, so the second dot is lit.
                            if ((i / 6) == j)
                            {
                                // The resource name is built from the current theme file, so each
                                // theme supplies its own dot images.
                                string resource = String.Format("{0}.{1}", "BrimeRel.Images." + ThemeManager.CurrentThemeFile(), "circleon.png");
                                im.Source = ImageSource.FromResource(resource, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                            }
                            else
                            {
                                string resource = String.Format("{0}.{1}", "BrimeRel.Images." + ThemeManager.CurrentThemeFile(), "circleoff.png");
                                im.Source = ImageSource.FromResource(resource, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                            }

                            im.SetValue(
                                    AutomationProperties.IsInAccessibleTreeProperty,
                                    false);

                            pages.Children.Add(im);

                            // The name is reassigned on every pass, so the value kept is the one
                            // built for j = nbPages - 1. With 3 pages that is the translated
                            // "page" text followed by 3'/'3.
                            pages.SetValue(AutomationProperties.NameProperty, ServerTraduction.GetValue("page") + (j + 1) + "'/'" + nbPages);
                        }

                        pages.SetValue(
                            AutomationProperties.IsInAccessibleTreeProperty,
                            true);
                    }


                    // Three equal rows by two equal columns hold up to six category cells.
                    gridCat = new Grid()
                    {
                        Padding = new Thickness() { Bottom = 0, Top = 5, Left = 0, Right = 0 },
                        Margin = 0,
                        RowSpacing = 5,
                        ColumnSpacing = 5,

                        RowDefinitions = {
                        new RowDefinition { Height = new GridLength( 1, GridUnitType.Star ) },
                        new RowDefinition { Height = new GridLength( 1, GridUnitType.Star ) },
                        new RowDefinition { Height = new GridLength( 1, GridUnitType.Star ) }
                        },
                        ColumnDefinitions = {
                        new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) },
                        new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) }
                        }
                    };

                    if (i == 0)
                    {
                        // Both branches create the page with number i / 6 + 1, e.g. i = 12 gives
                        // page 3.
                        categoryPage = new CategoryPage(i / 6 + 1);
                    }
                    else
                    {
                        categoryPage = new CategoryPage(i / 6 + 1);
                    }

                    LoggerHelper.Log(LoggerHelper.eLogLevel.Trace, "CatPage",
                        "Bound.Top:" + categoryPage.Bounds.Top.ToString() + "  Y:" + categoryPage.Y.ToString() + " height :"
                        + categoryPage.Height.ToString() + " Padding:" + categoryPage.Padding.ToString()
                        + " this.height :" + this.Height.ToString() + " this.padding:" + this.Padding.ToString()
                        + " this.Y:" + this.Y.ToString() + " this.bound.top:" + this.Bounds.Top.ToString());

                    // These lookups depend on CategoryPage's XAML naming its elements
                    // "mainAbsoluteLayout" and "popupContentView".
                    AbsoluteLayout mainAbsoluteLayout = categoryPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                    ContentView popupContentView = categoryPage.FindByName <ContentView> ("popupContentView");

                    // With only the width proportional, the separator spans the full width at
                    // position 0,0 and is 1 unit tall.
                    mainAbsoluteLayout.Children.Add(new BoxView
                    {
                        BackgroundColor = (Color)(Application.Current.Resources["SeparatorColor"]),                        
                    }, new Rectangle(0, 0, 1.0, 1.0), AbsoluteLayoutFlags.WidthProportional);

                    
                    // The grid is centered horizontally at the top, 90% wide and 85% tall; the dot
                    // row below fills the bottom 15%.
                    mainAbsoluteLayout.Children.Add(gridCat, new Rectangle(0.5, 0,0.9,0.85), AbsoluteLayoutFlags.All);

                    if (nbPages > 1)
                    {
                        mainAbsoluteLayout.Children.Add(pages, new Rectangle(0.5, 1,0.9,0.15), AbsoluteLayoutFlags.All);
                    }

                    // The popup view is moved to the back of the layout's z-order, behind the
                    // separator, grid and dots just added.
                    mainAbsoluteLayout.LowerChild(popupContentView);

                    focusedGrid = gridCat;
                }

                // A cell goes to column i % 2 and row (i % 6) / 2, e.g. i = 9 gives column 1 and
                // row 1. The first cell of a page always lands at 0,0.
                if (i % 6 == 0)
                    gridCat.Children.Add(Grid2, 0, 0);
                else
                    gridCat.Children.Add(Grid2, i % 2, (i % 6) / 2);


                // A page is added to the carousel once its sixth cell is placed or the last
                // category is reached. For example, 8 categories add page 1 at i = 5 and page 2,
                // holding two cells, at i = 7.
                if ((i % 6 == 5) || (i == (App.CategoryList.Count - 1)))
                {
                    Children.Add(categoryPage);
                }                
            }
        }

        /// <summary>
        /// Maps a tapped text button back to its category. The button text is already upper-cased,
        /// so each category name is upper-cased before comparing. With duplicate names, Find
        /// returns the first match.
        /// </summary>
        void OnCategorySelected(object obj)
        {
            string name = "";

            SoundButton btn = (SoundButton)obj;
            if (btn != null)
                name = btn.Text;

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, "CarouselCategory", "Select category :" + name);

            // Categories that are not found or that have a CategoryID of 0 are ignored, and no
            // navigation happens.
            Category category = App.CategoryList.Find(x => x.Name.ToUpper() == name);

            if (category != null && category.CategoryID != 0)
            {
                App.currentCategory = category;

                App.InitSessionList(App.currentCategory.ListCare);

                // With more than one session the user picks one on CaresPage. Otherwise the first
                // session becomes the current care, and its SessionID is copied to the current
                // activity before moving to DurationPage.
                if (App.SessionList.Count > 1)
                    this.Navigate(new CaresPage());
                else
                {
                    App.currentActivity.SessionID = App.SessionList[0].SessionID;
                    App.currentCare = App.SessionList[0];
                    this.Navigate(new DurationPage());
                }
            }
        }

        /// <summary>
        /// Runs on every swipe to another page and speaks the translated "connectok" text through
        /// the platform's IAccessibility service.
        /// </summary>
        protected override void OnCurrentPageChanged()
        {
            DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("connectok"));
        }
    }
}
