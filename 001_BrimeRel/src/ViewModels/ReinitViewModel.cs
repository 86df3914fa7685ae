/*
 * Drives a reset screen that, once the user confirms, deletes each profile's activity history and
 * then the profile itself on the server, restores local settings and the device LED, pushes device
 * parameters, and finally logs out to the login screen. The steps form a callback chain indexed by
 * curIndex_m: DeleteHistoric, SendingDeleteActivity, EndActivitiesDeletion,
 * SendingProfileDeletion, EndProfileDeletion, which loops until every profile is handled, then
 * AfterLed, SendingResetParams, EndDeviceSetParams, logout and EndLogout. Every request shares
 * App.servertimer, whose request text each End handler checks before acting. Progress is drawn as
 * a horizontal bar on the SkiaSharp canvas passed to the constructor.
 */
using BrimeRel.Models;
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using ObviFen;
using BrimeRel.Views;
using System.Threading.Tasks;

using Xamarin.Essentials;
using BrimeRel.DependencyServices;
using SkiaSharp.Views.Forms;
using SkiaSharp;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// View model for the reset page; BLE readiness, popups, dialogs, network checks and navigation
    /// state come from the BLEConnectedViewModel base.
    /// </summary>
    public class ReinitViewModel : BLEConnectedViewModel
    {
        //--------------------------------------------------------------------------------------
        // Attributes
        //--------------------------------------------------------------------------------------
        string questionresult_m = ServerTraduction.GetValue("reinitquestion");
        /// <summary>
        /// Text shown as the page's message; it is replaced with the in-progress text by OnReinit
        /// and with the done text by EndDeviceSetParams.
        /// </summary>
        public string QuestionResult { get { return questionresult_m; } set { if (value != questionresult_m) { questionresult_m = value; OnPropertyChanged("QuestionResult"); } } }

        bool ischoicevisible_m;
        /// <summary>
        /// Shows the confirm/cancel choice; it is hidden while the reset runs, and set back to true
        /// when the page first appears, when BLE is ready, or when continuing without a connection.
        /// </summary>
        public bool IsChoiceVisible { get { return ischoicevisible_m; } set { if (value != ischoicevisible_m) { ischoicevisible_m = value; OnPropertyChanged("IsChoiceVisible"); } } }

        int progress_m;
        /// <summary>
        /// Exposes the integer progress as a string for binding; the setter parses with int.Parse,
        /// so a non-numeric value throws, and it raises a change only when the text differs.
        /// </summary>
        public string ReinitProgress { get { return progress_m.ToString(); } set { if (value != progress_m.ToString()) { progress_m = int.Parse(value); OnPropertyChanged("ReinitProgress"); } } }
        /// <summary>
        /// Last paint event arguments, stored by OnPainting so DrawPlotASync can reach the surface
        /// and its size.
        /// </summary>
        SKPaintSurfaceEventArgs args;
        /// <summary>
        /// Paint for the filled part of the bar; both paints read their colours from application
        /// resources, so those keys must exist when the view model is built.
        /// </summary>
        readonly SKPaint FillPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(), StrokeWidth = (float)Utils.ScaleStroke(7), StrokeCap = SKStrokeCap.Round };
        readonly SKPaint UnfillPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = ((Color)Application.Current.Resources["EmptyProgressBarColor"]).ToSKColor(), StrokeWidth = (float)Utils.ScaleStroke(7), StrokeCap = SKStrokeCap.Round };
        /// <summary>
        /// Device scale factor, used to size the bar's side margin.
        /// </summary>
        private static readonly double skiascaling = RefDevice.Scaling;
        SKCanvasView canvasView_m;

        // commands
        public ICommand PaintCommand { private set; get; }
        public ICommand OnReinitCommand { private set; get; }
        public ICommand OnCancelCommand { private set; get; }

        /// <summary>
        /// Number of profiles deleted so far; used only to compute the per-profile progress share.
        /// </summary>
        int deletedprofile_m;
        /// <summary>
        /// Index into App.currentAccount.ProfileList of the profile being handled; it starts at 0
        /// and advances only in EndProfileDeletion, once per profile.
        /// </summary>
        int curIndex_m;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="canvas"></param>
        public ReinitViewModel(SKCanvasView canvas)
        {
            // Log tag used by every LoggerHelper call in this class.
            LTAG = "ReinitPage";
            pageaccess_m = ServerTraduction.GetValue("reinitscreen");

            canvasView_m = canvas;

            OnReinitCommand = new Command(() => { OnReinit(); });
            OnCancelCommand = new Command(() => { OnCancel(); });
            // Bound to the canvas paint event, so every InvalidateSurface call ends in OnPainting.
            PaintCommand = new Command<SKPaintSurfaceEventArgs>(OnPainting);
        }


        /// <summary>
        /// Starts the reset chain when the user confirms.
        /// </summary>
        private void OnReinit()
        {
            // Clearing the back image disables back navigation: OnBackButtonPressed only calls
            // OnBack while NavBackImgSrc is set. Error paths restore it from BackImgSrc.
            NavBackImgSrc = null;
            IsChoiceVisible = false;
            // progress_m is already 0 here, so the setter raises no change; InvalidateSurface is
            // what forces the empty bar to be redrawn.
            Device.BeginInvokeOnMainThread(() => {
                progress_m = 0;
                ReinitProgress = progress_m.ToString();
                canvasView_m.InvalidateSurface();
            });
            QuestionResult = ServerTraduction.GetValue("reinitdoing");
            DependencyService.Get<IAccessibility>()?.AnnounceAccessibility(ServerTraduction.GetValue("reinitdoing"));
            DeleteHistoric();
        }
        private void OnCancel()
        {
            OnBack();
        }

        /// <summary>
        /// Stores the event arguments before drawing, because DrawPlotASync reads them from the
        /// field instead of taking a parameter.
        /// </summary>
        async private void OnPainting(SKPaintSurfaceEventArgs args1)
        {
            args = args1;
            await DrawPlotASync();
        }

        /// <summary>
        /// Draws synchronously and returns a completed task. The grey track runs across the width
        /// minus a margin on each side, and the fill covers progress_m percent of it. Example:
        /// width 400, scaling 2 gives X0 30 and plotwidth 340, so at progress 25 the fill ends at
        /// 30 + 25*340/100 = 115.
        /// </summary>
        public Task DrawPlotASync()
        {
            try
            {
                SKImageInfo info = args.Info;
                SKCanvas canvas = args.Surface.Canvas;
                int height = info.Height;
                int width_local = info.Width;
                int X0 = (int)System.Math.Round(15 * skiascaling);
                int plotwidth = width_local - 2 * X0;
                // Both lines are drawn at half the surface height.
                int Y0 = (int)height / 2;
                canvas.Clear();
                canvas.DrawLine(X0, Y0, X0 + plotwidth, Y0, UnfillPaint);
                // At 0 only the track is drawn.
                if (progress_m > 0)
                {
                    canvas.DrawLine(X0, Y0, X0 + progress_m * plotwidth / 100, Y0, FillPaint);
                }

                return Task.FromResult<object>(null);
            }
            catch (Exception ex)
            {
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DrawPlotASync: Error" + ex.ToString());
                }
                catch (Exception) { }
                return Task.FromResult<object>(null);
            }
        }

        /// <summary>
        /// Handles the hardware back button. It always returns true, so the system never handles
        /// back itself, and it navigates only while the back image is set, which is not the case
        /// during a reset.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            if (NavBackImgSrc != null)
            {
                OnBack();
            }
            return true;

        }

        /// <summary>
        /// IsNavigating_m prevents a second navigation while one is in progress; error paths reset
        /// it to false.
        /// </summary>
        protected override void OnBack()
        {
            if (IsNavigating_m) return;
            IsNavigating_m = true;
            mPage.Navigate(new ParametersPage());
        }

        /// <summary>
        /// The first appearance looks up the page and its popup views, registers StartConnection
        /// and ContinueWithoutConnection as the two outcomes of the permission flow, and queues
        /// CheckDevice with the focus handling. The popup check runs on every appearance, before
        /// the flag is cleared.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                // The cast throws if the current page is not a ReinitPage.
                mPage = (ReinitPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((ReinitPage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((ReinitPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((ReinitPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                SetPermissionAction(() => StartConnection( ), () => ContinueWithoutConnection( ), ServerTraduction.GetValue("withoutled") , ServerTraduction.GetValue("errorlocationreinit") , ServerTraduction.GetValue("errorblepermreinit") );

                SetFocusOnAppearing(null, () => CheckDevice());
                IsChoiceVisible = true;
            }
            this.CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        /// <summary>
        /// Called when the BLE link is ready. It closes the popup by lowering it behind the main
        /// layout and shows the choice again.
        /// </summary>
        public override void OnAllReady()
        {
            Device.BeginInvokeOnMainThread(() => /*Closing popup*/
            {
                IsChoiceVisible = true;
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
            });
            // Equality means every profile has already been processed, so the LED can be reset
            // now. With an empty profile list, 0 equals 0 and this branch runs at once.
            if (curIndex_m == App.currentAccount.ProfileList.Count)
            {
                // A one-byte SetLed payload of 100, which matches the ledstate value of 100 stored
                // in preferences and device params.
                Byte[] data = new byte[1];
                data[0] = 100;
                // A failed first send is retried once, but only while the BLE status is still
                // ComReady; either way AfterLed follows.
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, data))
                {
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, data);
                    }
                }
                AfterLed();
            }
        }

        /// <summary>
        /// Shows the exception text in a single-button dialog after the base handling.
        /// </summary>
        public override void OnBleError(Exception e)
        {
            base.OnBleError(e);
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : " + e.ToString(), ServerTraduction.GetValue("ok"), null, null, null, false);
        }

        /// <summary>
        /// Incoming BLE data is ignored on this screen.
        /// </summary>
        public override void OnDataReceived(byte[] data)
        {
        }


        /// <summary>
        /// Used when the user chooses to go on without the device. It re-enables back navigation,
        /// closes the popup and, if the profile loop has already finished, goes on to AfterLed
        /// without sending the LED command.
        /// </summary>
        private void ContinueWithoutConnection()
        {
            IsChoiceVisible = true;
            Device.BeginInvokeOnMainThread(() => /*Closing popup*/
            {
                NavBackImgSrc = BackImgSrc;
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
            });
            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ContinueWithoutConnection");
            }
            catch (Exception) { }
            if (curIndex_m == App.currentAccount.ProfileList.Count)
            {
                AfterLed();
            }
        }

        /// <summary>
        /// Handles the reply to one profile deletion and advances the loop. A failed reply is only
        /// logged, so the loop always moves on to the next profile.
        /// </summary>
        void EndProfileDeletion(BaseJsonResult result)
        {
            // Stale-reply guard: act only if the pending request belongs to this handler and to
            // this view model instance, as recorded in the shared timer.
            if (App.servertimer == null) return;
            if ((!App.servertimer.GetRequest().Contains("EndProfileDeletion")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                // protection in case result is not arrived after timeout and goto other request...
                return;
            }
            App.servertimer?.Stop();
            App.servertimer = null;
            // Both counters move together; curIndex_m selects the next profile and
            // deletedprofile_m feeds the progress formula.
            curIndex_m++;
            deletedprofile_m++;


            if (!result.Ok)
            {
                // just log but display Historic is removed
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "EndProfileDeletion: " + result.Msg);
            }
            // Last profile done: progress is set to 75, the local settings are restored, progress
            // is set to 85, and then the LED step runs.
            if (curIndex_m >= App.currentAccount.ProfileList.Count)
            {
                Device.BeginInvokeOnMainThread(() => {
                    ReinitProgress = (75).ToString();
                    canvasView_m.InvalidateSurface();
                    DependencyService.Get<IAccessibility>()?.AnnounceAccessibility(ServerTraduction.GetValue("progression") + (75).ToString() + "%");
                });
                Preferences.Set("notifstate", true);
                Preferences.Set("secureaccess", true);
                Preferences.Set("ledstate", 100);
                Device.BeginInvokeOnMainThread(() => {
                    ReinitProgress = (85).ToString();
                    canvasView_m.InvalidateSurface();
                    DependencyService.Get<IAccessibility>()?.AnnounceAccessibility(ServerTraduction.GetValue("progression") + (85).ToString() + "%");
                });

                // Without a ready BLE link the LED command is skipped and AfterLed runs directly.
                if (bleComStatus_m == eComBleState.ComReady)
                {
                    Byte[] data = new byte[1];
                    data[0] = 100;
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        if (! BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, data))
                        {
                            if (bleComStatus_m == eComBleState.ComReady)
                            {
                                BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, data);
                            }
                        }
                    }
                    else
                    {
                        // The retry button re-runs CheckDevice, and the other button goes through
                        // ContinueWithoutConnection, which calls AfterLed because the loop is
                        // complete.
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("connectionlost"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("withoutled"), () => CheckDevice(), () => ContinueWithoutConnection(), false);
                        return;
                    }
                }
                AfterLed();
                return;
            }
            else
            {
                
                // Deleted profiles share 0 to 75 percent. Example: with 4 profiles, the replies
                // give floor(75*1/3) = 25, then 50, then 75, and the fourth takes the branch
                // above. This branch needs curIndex_m >= 1 and below Count, so Count is at least 2
                // and the divisor is never 0.
                int progress = (int)Math.Floor((decimal)75 * (decimal)deletedprofile_m / (decimal)(App.currentAccount.ProfileList.Count - 1));
                Device.BeginInvokeOnMainThread(() => {
                    ReinitProgress = progress.ToString();
                    canvasView_m.InvalidateSurface();
                    DependencyService.Get<IAccessibility>()?.AnnounceAccessibility(ServerTraduction.GetValue("progression") + progress.ToString() + "%");
                });
            }
            
            // Starts the next profile with the deletion of its history.
            DeleteHistoric();
           
        }

        /// <summary>
        /// Handles the reply to the history deletion of the current profile. It does not advance
        /// curIndex_m; a failure is only logged and the profile deletion follows.
        /// </summary>
        void EndActivitiesDeletion(BaseJsonResult result)
        {
            if (App.servertimer == null) return;
            if ((!App.servertimer.GetRequest().Contains("EndActivitiesDeletion")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                // protection in case result is not arrived after timeout and goto other request...
                return;
            }
            App.servertimer?.Stop();
            App.servertimer = null;

            
            if (!result.Ok)
            {
                // Info but historic is already removed, so not a problem
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "EndActivitiesDeletion: " + result.Msg);
            }

            if (curIndex_m < App.currentAccount.ProfileList.Count)
            {
                // The network check precedes each request. On failure, Retry waits 500 ms and
                // resends once (returning false stops the timer), and Cancel re-enables back
                // navigation, leaving the reset stopped at this profile.
                CheckNetwork(() => { SendingProfileDeletion(); },
                                    () => {
                                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                            () => {
                                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                                                    SendingProfileDeletion();
                                                    return false;
                                                });

                                            },
                                            () =>  {
                                                IsNavigating_m = false;
                                                NavBackImgSrc = BackImgSrc;
                                            },
                                            false);
                                        }
                               );
                return;
            }

        }

        /// <summary>
        /// Final step: after the logout reply, it clears login state, the profile list and the
        /// selected device, resets the BLE device and opens the login screen.
        /// </summary>
        void EndLogout(BaseJsonResult result)
        {
            if (App.servertimer == null) return;
            if ((!App.servertimer.GetRequest().Contains("EndLogout")) || (!App.servertimer.GetRequest().Contains(ToString())))
            {
                // protection in case result is not arrived after timeout and goto other request...
                return;
            }
            App.servertimer?.Stop();
            App.servertimer = null;

            App.isUserLogged = false;
            App.currentAccount.ProfileList.Clear();
            App.appParam.IsAppChecked = false;
            App.selectedDevice.Id = 0;
            App.selectedDevice.MacAddress = "";
            BLEService.Instance.ResetDevice();

            // page transition
            mPage.Navigate(new LoginScreen());
        }


        /// <summary>
        /// Sends the history deletion for the profile at curIndex_m after a network check, with the
        /// same retry or cancel dialog on network failure.
        /// </summary>
        void DeleteHistoric()
        {
            CheckNetwork(() => { SendingDeleteActivity(); },
                                    () => {
                                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                            () => {
                                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                                                    SendingDeleteActivity();
                                                    return false;
                                                });

                                            },
                                            () => {
                                                IsNavigating_m = false;
                                                NavBackImgSrc = BackImgSrc;
                                            },
                                            false);
                                        }
                               );
        }


        /// <summary>
        /// Marks the LED parameter as 100 in the device params before they are sent, then starts
        /// SendingResetParams behind a network check.
        /// </summary>
        void AfterLed()
        {
            App.selectedDevice.Params["ledstate"] = "100";

            CheckNetwork(() => { SendingResetParams(); },
                                    () => {
                                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                            () => {
                                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                                                    SendingResetParams();
                                                    return false;
                                                });

                                            },
                                            () => {
                                                IsNavigating_m = false;
                                                NavBackImgSrc = BackImgSrc;
                                            },
                                            false);
                                        }
                               );
        }


        /// <summary>
        /// Handles the reply to the parameter upload. IsWaiting is cleared on every path. A failed
        /// reply is only logged, and the reset still completes.
        /// </summary>
        public void EndDeviceSetParams(DeviceJsonResult result)
        {
            IsWaiting = false;
            if (App.servertimer == null)
            {
                IsWaiting = false;
                return;
            }
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "App.servertimer.GetRequest(): " + App.servertimer.GetRequest());
            if ((!App.servertimer.GetRequest().Contains("EndDeviceSetParams")) || (!App.servertimer.GetRequest().Contains(this.ToString())))
            {
                // protection in case result is not arrived after timeout and goto other request...
                IsWaiting = false;
                return;
            }

            App.servertimer?.Stop();
            App.servertimer = null;

            if (!result.Ok)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam Failed: " + result.Msg);
            }

            // The bar reaches 100 and the done message is shown and announced.
            Device.BeginInvokeOnMainThread(() => {
                ReinitProgress = (100).ToString();
                canvasView_m.InvalidateSurface();
                QuestionResult = ServerTraduction.GetValue("reinitdone");
                DependencyService.Get<IAccessibility>()?.AnnounceAccessibility(ServerTraduction.GetValue("reinitdone"));
            });

            // Replaces the current user and activity with blank objects and drops the last
            // history.
            App.currentUser = new User { FirstName = "", LastName = "", Height = "", Pathology = 0, ID = 0, Sexe = 0, Weight = "" , AcceptationCLUF = true };
            App.isUserLogged = false;
            App.currentActivity = new HistoricItem { SessionID = 0, Duration = 0, RunningDate = 0, RunningTime = 0, Rating = 0, UserID = 0 };
            App.lastHistoric = null;

            // Disables BLE communication and removes the listener only if the link was ready, then
            // marks the status None so later checks see no connection.
            if (bleComStatus_m == eComBleState.ComReady)
            {
                BLEService.Instance.DisableCom();
                BLEService.Instance.OnRemovingListener();
                bleComStatus_m = eComBleState.None;
            }


            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Reset done");
                // The logout request uses the same timer pattern as the other requests.
                ObviFen.BeldarioServerCom.Callback(App.com.Logout(), EndLogout);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout),
                                             EndLogout,
                                             () =>
                                             {
                                                 ObviFen.BeldarioServerCom.Callback(App.com.Logout(), EndLogout);
                                             });
                App.servertimer.Start();
            }
            catch (Exception)
            {
                // If the logout request cannot be sent, the same cleanup as EndLogout is done here
                // and the login screen opens directly.
                App.servertimer?.Stop();
                App.servertimer = null;
                App.isUserLogged = false;
                App.currentAccount.ProfileList.Clear();
                App.appParam.IsAppChecked = false;
                App.selectedDevice.Id = 0;
                App.selectedDevice.MacAddress = "";
                BLEService.Instance.ResetDevice();
                mPage.Navigate(new LoginScreen());
            }
        }


        //---------------------------------------------------------------------
        // Server connection and request
        //---------------------------------------------------------------------

        public void SendingProfileDeletion()
        {
            try
            {
                ObviFen.BeldarioServerCom.Callback(App.com.ProfilDeletion(App.currentAccount.ProfileList[curIndex_m].ID), EndProfileDeletion);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout),
                                                 EndProfileDeletion,
                                                 () =>
                                                 {
                                                     ObviFen.BeldarioServerCom.Callback(App.com.ProfilDeletion(App.currentAccount.ProfileList[curIndex_m].ID), EndProfileDeletion);
                                                 });
                App.servertimer.Start();
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "exception request DeleteProfil with profileid:" + App.currentAccount.ProfileList[curIndex_m].ID.ToString() + " " + ex.ToString());
                // The timer is cleared before the failed result is built, so EndProfileDeletion
                // returns at its first check and curIndex_m does not advance.
                App.servertimer?.Stop();
                App.servertimer = null;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + ex.ToString(), ServerTraduction.GetValue("ok"), null, null, null, false);
                IsNavigating_m = false;
                NavBackImgSrc = BackImgSrc;
                BaseJsonResult emptyjsonresult = new BaseJsonResult();
                emptyjsonresult.IsLogged = true;
                emptyjsonresult.ConnectionError = true;
                emptyjsonresult.Msg = "";
                emptyjsonresult.Ok = false;
                EndProfileDeletion(emptyjsonresult);
            }
        }

        /// <summary>
        /// Sends the deletion of all activities for the profile at curIndex_m. The log line runs
        /// before the try, so an out-of-range index throws from here rather than being caught.
        /// </summary>
        public void SendingDeleteActivity()
        {

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "SendingDeleteActivity: curProfileID_m" + App.currentAccount.ProfileList[curIndex_m].ID.ToString());
            try
            {
                ObviFen.BeldarioServerCom.Callback(App.com.ActivitiesDeleteAll(App.currentAccount.ProfileList[curIndex_m].ID), EndActivitiesDeletion);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout),
                                                 EndActivitiesDeletion,
                                                 () =>
                                                 {
                                                     ObviFen.BeldarioServerCom.Callback(App.com.ActivitiesDeleteAll(App.currentAccount.ProfileList[curIndex_m].ID), EndActivitiesDeletion);
                                                 });
                App.servertimer.Start();
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "exception request ActivitiesDeleteAll with profileid:" + App.currentAccount.ProfileList[curIndex_m].ID.ToString() + " " + ex.ToString());
                // On a send error the chain stops here: the timer is cleared, back navigation is
                // re-enabled and the error is shown.
                App.servertimer?.Stop();
                App.servertimer = null;
                IsNavigating_m = false;
                NavBackImgSrc = BackImgSrc;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + ex.ToString(), ServerTraduction.GetValue("ok"), null, null, null, false);
            }
        }

        /// <summary>
        /// Uploads the selected device's id and params, which now include ledstate 100, with
        /// EndDeviceSetParams as both reply handler and timer handler.
        /// </summary>
        public void SendingResetParams()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam");
            try
            {
                ObviFen.BeldarioServerCom.Callback(App.com.DeviceSetParams((int)App.selectedDevice.Id, App.selectedDevice.Params), EndDeviceSetParams);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout),
                                                 EndDeviceSetParams,
                                                 () =>
                                                 {
                                                     ObviFen.BeldarioServerCom.Callback(App.com.DeviceSetParams((int)App.selectedDevice.Id, App.selectedDevice.Params), EndDeviceSetParams);
                                                 });
                App.servertimer.Start();
            }
            catch (Exception ex)
            {
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + ex.ToString(), ServerTraduction.GetValue("ok"), null, null, null, false);
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam Failed: " + ex.ToString());
                IsNavigating_m = false;
                NavBackImgSrc = BackImgSrc;
                // The timer was set to null just before, so EndDeviceSetParams only clears
                // IsWaiting and returns; the reset does not reach the logout step from here.
                DeviceJsonResult emptyjsonresult = new DeviceJsonResult();
                emptyjsonresult.IsLogged = true;
                emptyjsonresult.ConnectionError = true;
                emptyjsonresult.Msg = "";
                emptyjsonresult.Ok = false;
                EndDeviceSetParams(emptyjsonresult);
            }
        }
    }
}
