/*
 * Runs the end-of-session popup where the user gives the session one to five stars, records that
 * rating once and reports it to the server. A star tap goes through OnRatingCommand to OnRating.
 * OnRating lights the stars, stores the rating on App.currentActivity and App.lastHistoric, then
 * calls TreatRating. TreatRating sends the rating with SendRating, shows a retry dialog, or builds
 * a failed result for EndActivityEvaluate. Results that pass EndActivityEvaluate's timer checks
 * navigate to RealHomePage, and failed sends are appended as comma-separated lines to server.txt.
 * OnAppearing sets mPage on first appearance, and every navigation here goes through it.
 */
namespace BrimeRel.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Windows.Input;
    using BrimeRel.DependencyServices;
    using BrimeRel.Models;
    using BrimeRel.Themes;
    using BrimeRel.Views;
    using ObviFen;
    using Xamarin.Forms;
    using Device = Xamarin.Forms.Device;

///*****************************************************************************
///*** \~english class RatingViewModel -- Maintains in view for user rating.
///***
///*** \~french  classe RatingViewModel -- Gestion de la vue de notation
///***         d'une session
///***         
///*****************************************************************************/
    public class RatingViewModel : PopUpViewModel
    {
        /// <summary>
        /// Upper bound for a rating; OnRating clamps larger values to it.
        /// </summary>
        private readonly int maxStar = 5;


        /// <summary>
        /// Filled by the constructor with one starOff image per star, maxStar entries in all.
        /// </summary>
        private List<ImageSource> starArray;
        /// <summary>
        /// Stays 0 until a rating is accepted; once it is positive, OnRating ignores every further
        /// tap, so a session is rated only once.
        /// </summary>
        private int oldrating;

        /// <summary>
        /// Set by OnBack and by SendRating, so a back press during a send or after leaving does not
        /// start a second navigation.
        /// </summary>
        private bool IsNavigating_m;

        public string Title
        {
            get
            {
                // Translated title, shown in upper case.
                return ServerTraduction.GetValue("endSession").ToUpper();
            }
        }

        public string Star1Help
        {
            get
            {
                // Accessibility help text: the translated label followed by the star number, e.g.
                // ":1." for the first star; the other four properties differ only in that number.
                return ServerTraduction.GetValue("ratingstar")+":1.";
            }
        }

        public string Star2Help
        {
            get
            {
                return ServerTraduction.GetValue("ratingstar") + ":2.";
            }
        }
        public string Star3Help
        {
            get
            {
                return ServerTraduction.GetValue("ratingstar") + ":3.";
            }
        }
        public string Star4Help
        {
            get
            {
                return ServerTraduction.GetValue("ratingstar") + ":4.";
            }
        }
        public string Star5Help
        {
            get
            {
                return ServerTraduction.GetValue("ratingstar") + ":5.";
            }
        }

        /// <summary>
        /// Each star starts as the current theme's starOff image, loaded from the assembly that
        /// contains ImageResourceExtension.
        /// </summary>
        private ImageSource Star1_m = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        private ImageSource Star2_m = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        private ImageSource Star3_m = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        private ImageSource Star4_m = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        private ImageSource Star5_m = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        public ImageSource Star1
        {
            get
            {
                return Star1_m;
            }
            set
            {
                // Change notification is raised only when the reference differs; OnRating creates
                // a new ImageSource for each star it lights, so every lit star notifies the view.
                if (Star1_m != value)
                {
                    Star1_m = value;
                    this.OnPropertyChanged("Star1");
                }
            }
        }

        public ImageSource Star2
        {
            get
            {
                return Star2_m;
            }
            set
            {
                if (Star2_m != value)
                {
                    Star2_m = value;
                    this.OnPropertyChanged("Star2");
                }
            }
        }

        public ImageSource Star3
        {
            get
            {
                return Star3_m;
            }
            set
            {
                if (Star3_m != value)
                {
                    Star3_m = value;
                    this.OnPropertyChanged("Star3");
                }
            }
        }

        public ImageSource Star4
        {
            get
            {
                return Star4_m;
            }
            set
            {
                if (Star4_m != value)
                {
                    Star4_m = value;
                    this.OnPropertyChanged("Star4");
                }
            }
        }

        public ImageSource Star5
        {
            get
            {
                return Star5_m;
            }
            set
            {
                if (Star5_m != value)
                {
                    Star5_m = value;
                    this.OnPropertyChanged("Star5");
                }
            }
        }

        /// <summary>
        /// Bound to the star controls, which pass the star number as a string parameter.
        /// </summary>
        public ICommand OnRatingCommand { get; protected set; }

        public RatingViewModel()
        {
            // LTAG is the tag for the log lines below; pageaccess_m joins two translated strings
            // with a dot.
            LTAG = "RatingPage";
            pageaccess_m = ServerTraduction.GetValue("endSession") + "." + ServerTraduction.GetValue("rateSession");

            starArray = new List<ImageSource>();
            for (int i = 0; i < maxStar; ++i)
            {
                starArray.Add(ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOff.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly));
            }

            // The parameter is parsed with int.Parse, so "3" becomes OnRating(3), and a
            // non-numeric parameter throws FormatException before OnRating runs.
            OnRatingCommand = new Command<string>((string number) =>
            {
                OnRating(int.Parse(number));
            });
        }

        void OnRating(int rating)
        {
            // A zero rating is ignored, and so is any tap after a rating was already accepted.
            if (rating == 0 || oldrating > 0)
            {
                return;
            }

            // A value above the maximum is clamped, so 7 becomes 5.
            if (rating > maxStar)
            {
                rating = maxStar;
            }

            // oldrating is always 0 here, so any positive rating lights stars from the first up to
            // the rating. For example, 3 lights stars 1 to 3 and leaves 4 and 5 off.
            if (rating > oldrating)
            {
                if (rating >= 1)
                {
                    Star1 = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOn.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                }
                if (rating >= 2)
                {
                    Star2 = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOn.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                }
                if (rating >= 3)
                {
                    Star3 = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOn.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                }
                if (rating >= 4)
                {
                    Star4 = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOn.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                }
                if (rating >= 5)
                {
                    Star5 = ImageSource.FromResource("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".starOn.png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                }
            }

            // Locks further ratings, then copies the value to the current activity and to the last
            // historic entry. SendRating and the server.txt lines read the rating back from
            // App.currentActivity.
            oldrating = rating;
            App.currentActivity.Rating = rating;
            App.lastHistoric.Rating = rating;
            // voice check
            if (DependencyService.Get<IAccessibility>().IsActivated())
            {
                // The thank-you is announced first, and TreatRating runs once after 2500 ms so
                // that the announcement is not cut off; returning false stops the timer after one
                // call.
                DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("thanks2"));
                Device.StartTimer(
                    TimeSpan.FromMilliseconds(2500),
                    () =>
                    {
                        TreatRating();
                        return false;
                    });
            }
            else
            {
                // Without accessibility, the rating is processed at once.
                TreatRating();
            }
        }

        void TreatRating()
        {
            // When the user is not logged in and isVelbeNix is false, neither branch runs, so
            // nothing is sent and no navigation happens.
            if (App.isUserLogged)
            {
                // The first callback sends the rating; the second handles the case where the
                // network check does not pass.
                CheckNetwork(() =>
                {
                    SendRating();
                }, () =>
                {
                    // Outside isVelbeNix, the user is asked to retry or cancel.
                    if (!App.isVelbeNix)
                    {
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"),
                            ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                            () =>
                            { // OK
                                // Retry waits 500 ms and then calls SendRating once.
                                Device.StartTimer(
                                    TimeSpan.FromMilliseconds(500),
                                    () =>
                                    {
                                        SendRating();
                                        return false;
                                    });
                            },
                            () =>
                            { //NOK
                                // Cancel appends "account,activity,rating;" plus CRLF to
                                // server.txt, e.g. "12,340,4;" for account 12, activity 340 and
                                // rating 4, and goes home without calling EndActivityEvaluate.
                                string path = System.IO.Path.Combine(App.myFileService.GetPath(), "server.txt");
                                string contents = App.currentAccount.ID.ToString() + "," + App.currentActivity.ID.ToString() + "," + App.currentActivity.Rating.ToString() + ";\r\n";
                                System.IO.File.AppendAllText(path, contents);
                                this.mPage.Navigate(new RealHomePage());
                            }, false);
                        return;
                    }
                    // EndActivityEvaluate returns early while App.servertimer is null, so a timer
                    // is installed before the failed result is passed to it.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndActivityEvaluate);
                    App.servertimer.Start();
                    // A failed result with the timeout message sends EndActivityEvaluate down its
                    // path that saves the rating locally.
                    ActivityJsonResult res = new ActivityJsonResult();
                    res.Ok = false;
                    res.Msg = ServerTraduction.GetValue("servertimeout");
                    EndActivityEvaluate(res);
                });
            }
            else
            {
                if (App.isVelbeNix)
                {
                    // Same steps as the logged-in isVelbeNix path, but the failed result is
                    // delivered 1000 ms later by a one-shot timer.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndActivityEvaluate);
                    App.servertimer.Start();
                    Device.StartTimer(
                        TimeSpan.FromMilliseconds(1000),
                        () =>
                        {
                            ActivityJsonResult res = new ActivityJsonResult();
                            res.Ok = false;
                            res.Msg = ServerTraduction.GetValue("servertimeout");
                            EndActivityEvaluate(res);
                            return false;
                        });

                }
            }

        }

        public bool OnBackButtonPressed()
        {
            // The back action runs only while a back image is set; the method returns true in
            // every case.
            if (NavBackImgSrc != null)
            {
                OnBack();
            }

            return true;
        }

        protected override void OnBack()
        {
            // Guards against a second navigation once one has started.
            if (IsNavigating_m)
            {
                return;
            }

            IsNavigating_m = true;
            this.mPage.Navigate(new RealHomePage());
        }

        // Webservice
        void EndActivityEvaluate(ActivityJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndActivityEvaluate result" + result.Ok.ToString());
            // The waiting state is cleared before the checks, so it ends even for a result that is
            // then ignored.
            IsWaiting = false;
            if (App.servertimer == null)
            {
                return;
            }

            // A result is handled only when the pending timer's request text contains both
            // "EndActivityEvaluate" and this object's ToString(); otherwise the method returns and
            // the timer is left running.
            if (!App.servertimer.GetRequest().Contains("EndActivityEvaluate") || !App.servertimer.GetRequest().Contains(this.ToString()))
            {
                return;
            }
            // The timer is stopped and cleared, so a second arrival for the same request, from the
            // timer or the server callback, stops at the null check.
            App.servertimer?.Stop();
            App.servertimer = null;

            if (!result.Ok)
            {
                string newline = "";
                // For isVelbeNix with an activity ID of 0, the line holds account, user, session,
                // device, duration, duration times 60 (20 gives 1200), the start time and the
                // rating. The start time is the ticks of RunningDate plus DateRef plus
                // RunningTime, formatted yyyy/MM/dd HH:mm:ss:fff.
                if (App.isVelbeNix && App.currentActivity.ID == 0)
                {
                    newline = App.currentAccount.ID.ToString() + "," + App.currentUser.ID.ToString() + "," + App.currentCare.SessionID.ToString() + "," + App.selectedDevice.Id.Value.ToString() + "," + App.currentActivity.Duration.ToString() + "," + (App.currentActivity.Duration * 60).ToString() + "," + string.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", new DateTime(App.currentActivity.RunningDate + App.DateRef.Ticks + App.currentActivity.RunningTime)) + "," +
                                     App.currentActivity.Rating.ToString() + ";\r\n";
                }
                else
                {
                    // Otherwise the short "account,activity,rating;" form is written, as on the
                    // cancel path.
                    newline = App.currentAccount.ID.ToString() + "," + App.currentActivity.ID.ToString() + "," + App.currentActivity.Rating.ToString() + ";\r\n";
                }

                string path = System.IO.Path.Combine(App.myFileService.GetPath(), "server.txt");
                System.IO.File.AppendAllText(path, newline);
            }

            if (App.isVelbeNix && App.currentActivity != null)
            {
                // In isVelbeNix mode the activity takes the last historic entry's ID before it is
                // saved to the local database.
                App.currentActivity.ID = App.lastHistoric.ID;
                App.localdb.SaveHistoricItem(App.currentActivity);
            }

            this.mPage.Navigate(new RealHomePage());
        }

        public void OnAppearing(Object sender, EventArgs e)
        {
            // Only the first appearance looks up the page and its popup views; the casts throw if
            // the current page is not an EndSessionPage.
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FirstAppearing");
                mPage = (EndSessionPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((EndSessionPage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((EndSessionPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((EndSessionPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                firstAppearing_m = false;
                SetFocusOnAppearing(((EndSessionPage)mPage).FocusOnAppearing);
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "WakeUp");
            }

            // firstAppearing_m is already false in both branches, so CheckPopUp always receives
            // false here.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        public void SendRating()
        {
            try
            {
                // Marks navigation as started, so back presses are ignored while the request is
                // pending.
                IsNavigating_m = true;
                IsWaiting = true;
                // The request's result goes to EndActivityEvaluate. The timer also reports to
                // EndActivityEvaluate and holds a lambda that issues the same request again, and
                // it is created after the request is issued.
                ObviFen.BeldarioServerCom.Callback<ActivityJsonResult>(App.com.ActivityEvaluate(App.currentActivity.ID, App.currentActivity.Rating), EndActivityEvaluate);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndActivityEvaluate, () =>
                 {
                     ObviFen.BeldarioServerCom.Callback<ActivityJsonResult>(App.com.ActivityEvaluate(App.currentActivity.ID, App.currentActivity.Rating), EndActivityEvaluate);
                 });
                App.servertimer.Start();
            }
            catch (Exception e)
            {
                // On an exception the timer is cleared and waiting ends. Outside isVelbeNix, the
                // error dialog shows the exception text and its OK button goes home, and nothing
                // is written to server.txt on that path.
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                if (!App.isVelbeNix)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + e.ToString(),
                        ServerTraduction.GetValue("ok"), null,
                        () =>
                        { // OK
                            this.mPage.Navigate(new RealHomePage());
                        }, null, false);
                }
                else
                {
                    ActivityJsonResult res = new ActivityJsonResult();
                    res.Ok = false;
                    res.Msg = ServerTraduction.GetValue("servertimeout");
                    EndActivityEvaluate(res);
                }
            }
        }
    }
}
