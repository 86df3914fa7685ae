/*
 * Backs the preferences page. Its binding properties read the selected device (App.selectedDevice)
 * and Preferences at each get, and the lights' slider sends each new whole value to the console
 * once the BLE link is ready. On first appearance the page's popup parts are looked up and the
 * connection is started or skipped. OnAllReady or ContinueWithoutConnection then show the back
 * arrow, without which the back key does nothing. Leaving with a changed light value stores it in
 * the device's params and Preferences, then saves it locally offline or sends it to the server,
 * where EndDeviceSetParams completes the return to ParametersPage.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using BrimeRel.Models;
using BrimeRel.Views;
using ObviFen;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// The device and app preferences (Parameters2Page): the lights' intensity (sent to the console while it moves,
    /// saved in the device's params on leaving: on the server, or in the local database offline), the push
    /// notifications and the password gating of the settings (Preferences "notifstate" and "secureaccess"), the
    /// device's credit and the suit's usage, and the user guide (while the internet is there).
    /// </summary>
    public class Parameters2ViewModel : BLEConnectedViewModel
    {
        // The suit's usage limit, past which no session starts (PopUpViewModel.CheckUsage).
        private const long MaxUsageInSeconds = 3564000;

        /// <summary>
        /// The light value the page opened with; OnBack compares against it to decide whether
        /// anything must be saved.
        /// </summary>
        private int initledstate_m = 100;
        private int ledsstate_m = 100;
        private bool isledenabled_m;
        private float userguideopacity_m = 1.0f;
        /// <summary>
        /// The latest paint arguments, kept so DrawUsageAsync can reach the canvas.
        /// </summary>
        private SKPaintSurfaceEventArgs args_m;

        public ICommand OnUserGuideCommand { get; protected set; }
        public ICommand PaintCommand { get; protected set; }

        public double LedsState
        {
            get { return ledsstate_m; }
            set
            {
                // The slider gives a double, rounded to a whole percentage: 42.6 gives 43, and
                // 42.5 gives 42 since Math.Round takes halves to even; moves that land on the same
                // whole value send nothing.
                int led = (int)Math.Round(value);
                if (led != ledsstate_m)
                {
                    ledsstate_m = led;
                    OnPropertyChanged("LedsState");
                    // LedAccess embeds the percentage, so it changes too.
                    OnPropertyChanged("LedAccess");
                    // Only a ready link gets the command; earlier changes just update the value,
                    // which is still saved on leaving.
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        // The value goes as the single-byte payload of SetLed.
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, new byte[] { (byte)led });
                    }
                }
            }
        }

        /// <summary>The slider moves the lights once the console is ready.</summary>
        public bool IsLedEnabled
        {
            get { return isledenabled_m; }
            set { if (value != isledenabled_m) { isledenabled_m = value; OnPropertyChanged("IsLedEnabled"); } }
        }

        public string LedAccess
        {
            // Screen-reader text: the translated "ledslider" then, for example, "43%".
            get { return ServerTraduction.GetValue("ledslider") + " " + ledsstate_m.ToString() + "%"; }
        }

        public bool NotifState
        {
            // Read from Preferences at each get; on when never set.
            get { return Preferences.Get("notifstate", true); }
            set { Preferences.Set("notifstate", value); OnPropertyChanged("NotifState"); }
        }

        public bool SecureAccess
        {
            get { return Preferences.Get("secureaccess", false); }
            set { Preferences.Set("secureaccess", value); OnPropertyChanged("SecureAccess"); }
        }

        /// <summary>The password is checked by the server: the gating is offered online only.</summary>
        public bool SecureAccessVisibility
        {
            get { return !App.isVelbeNix; }
        }

        public string CreditLabel
        {
            get
            {
                // A missing contract gives a null plan, which falls to the default label.
                switch (App.selectedDevice.Contract?.BusinessPlan)
                {
                    case "unlimited":
                        return ServerTraduction.GetValue("creditillimited");
                    case "pay_per_use":
                        return ServerTraduction.GetValue("creditpayperview");
                    default:
                        return ServerTraduction.GetValue("currentcredit");
                }
            }
        }

        public string Credit
        {
            get
            {
                string plan = App.selectedDevice.Contract?.BusinessPlan;
                // Unlimited and per-use plans show no count, so CreditAccess then ends with the
                // label and a trailing space.
                if (plan == "unlimited" || plan == "pay_per_use")
                    return "";
                // For example, 12 stay credits give "12" followed by the translated "credits".
                return App.selectedDevice.StayCredits.ToString() + " " + ServerTraduction.GetValue("credits");
            }
        }

        public string CreditAccess
        {
            get { return CreditLabel + " " + Credit; }
        }

        /// <summary>The suit's usage, in hours, against its limit.</summary>
        public string Usage
        {
            // The limit reads as 3564000 / 3600 = 990 h.
            get { return (App.selectedDevice.RealTimeUsageInSeconds / 3600).ToString() + " / " + (MaxUsageInSeconds / 3600).ToString() + " h"; }
        }

        public Color UsageColor
        {
            // Only usage strictly above the limit takes ErrorColor; exactly at the limit stays
            // PassiveColor. Both keys are looked up in the application's resources.
            get { return (Color)Application.Current.Resources[App.selectedDevice.RealTimeUsageInSeconds > MaxUsageInSeconds ? "ErrorColor" : "PassiveColor"]; }
        }

        public string UsageAccess
        {
            get { return ServerTraduction.GetValue("pantsState") + " " + Usage; }
        }

        public string UserGuideAccess
        {
            get { return ServerTraduction.GetValue("userguidedisplay"); }
        }

        public float UserGuideOpacity
        {
            get { return userguideopacity_m; }
            set { if (value != userguideopacity_m) { userguideopacity_m = value; OnPropertyChanged("UserGuideOpacity"); } }
        }

        public Parameters2ViewModel()
        {
            LTAG = "Parameters2Page";
            pageaccess_m = ServerTraduction.GetValue("paramscreen2");

            // Params may be null or lack the key; the default of 100 then stays.
            if (App.selectedDevice.Params != null && App.selectedDevice.Params.ContainsKey("ledstate"))
            {
                // int.TryParse writes 0 when it fails, so an unreadable "ledstate" starts the
                // slider at 0, not 100.
                int.TryParse(App.selectedDevice.Params["ledstate"], out initledstate_m);
            }
            // Slider and saved value start equal, so leaving untouched saves nothing.
            ledsstate_m = initledstate_m;

            OnUserGuideCommand = new Command(() => { OnUserGuide(); });
            PaintCommand = new Command<SKPaintSurfaceEventArgs>(OnPainting);
            // Set now, and again at each appearance, since the internet state may have changed in
            // between.
            ChangeUserGuideOpacity();
        }

        public void ChangeUserGuideOpacity()
        {
            // Dimmed to 0.3 offline; the tap is still taken and answered by a dialog in
            // OnUserGuide.
            UserGuideOpacity = App.isInternetOk ? 1.0f : 0.3f;
        }

        private void OnUserGuide()
        {
            if (!App.isInternetOk)
            {
                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("nointernet"), ServerTraduction.GetValue("ok"));
                return;
            }
            // Stops a second tap from starting another navigation; OnBack uses the same flag.
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            mPage.Navigate(new UserGuidePage());
        }

        private async void OnPainting(SKPaintSurfaceEventArgs args)
        {
            args_m = args;
            await DrawUsageAsync();
        }

        // The usage gauge: a line filled up to the usage, in the colour of the usage label.
        private Task DrawUsageAsync()
        {
            SKImageInfo info = args_m.Info;
            SKCanvas canvas = args_m.Surface.Canvas;
            // Side margin of 15 units scaled to the screen (30 px at scaling 2); the bar spans the
            // width minus both margins, at mid-height.
            int x0 = (int)Math.Round(15 * RefDevice.Scaling);
            int width = info.Width - 2 * x0;
            int y0 = info.Height / 2;
            float stroke = (float)Utils.ScaleStroke(7);
            // Usage over the limit is clamped to a full bar. Example: 1782000 s gives 0.5, so on a
            // 300 px canvas with x0 30 the fill ends at 30 + 0.5 × 240 = 150.
            double ratio = Math.Min(1.0, (double)App.selectedDevice.RealTimeUsageInSeconds / MaxUsageInSeconds);

            // Cleared first, then the empty track is drawn, then the fill over it.
            canvas.Clear();
            using (var unfill = new SKPaint { Style = SKPaintStyle.Fill, Color = ((Color)Application.Current.Resources["EmptyProgressBarColor"]).ToSKColor(), StrokeWidth = stroke, StrokeCap = SKStrokeCap.Round })
            using (var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = UsageColor.ToSKColor(), StrokeWidth = stroke, StrokeCap = SKStrokeCap.Round })
            {
                canvas.DrawLine(x0, y0, x0 + width, y0, unfill);
                // At zero usage no fill is drawn, so the round cap leaves no dot at the start.
                if (ratio > 0)
                {
                    canvas.DrawLine(x0, y0, x0 + (float)(ratio * width), y0, fill);
                }
            }
            // Already complete, so the await in OnPainting continues at once.
            return Task.FromResult<object>(null);
        }

        public void OnAppearing(object sender, EventArgs e)
        {
            // Page parts are looked up and the connection set up only on the first appearance;
            // later ones only refresh the opacity and the popup.
            if (firstAppearing_m)
            {
                mPage = (Parameters2Page)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((Parameters2Page)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                // StartConnection is handed as the path to take and ContinueWithoutConnection as
                // the other, with the translated texts for going on without lights and for missing
                // location or BLE permission.
                SetPermissionAction(() => StartConnection(), () => ContinueWithoutConnection(), ServerTraduction.GetValue("withoutled"),
                    ServerTraduction.GetValue("errorlocationparam"), ServerTraduction.GetValue("errorblepermparam"));
                SetFocusOnAppearing(null, () => CheckDevice());
            }
            ChangeUserGuideOpacity();
            // CheckPopUp is told whether this is the first appearance; the flag is cleared only
            // after it.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        public override void OnAllReady()
        {
            // The slider opens, the back arrow appears (which also lets the back key act) and the
            // popup view goes beneath the page content, all posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsLedEnabled = true;
                NavBackImgSrc = BackImgSrc;
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
            });
        }

        public override void OnBleError(Exception e)
        {
            base.OnBleError(e);
            // The slider is disabled until the console is ready again.
            IsLedEnabled = false;
            // A null exception leaves nothing after the colon.
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : " + e?.ToString(), ServerTraduction.GetValue("ok"));
        }

        private void ContinueWithoutConnection()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // As OnAllReady, but with the slider off, so the page is usable without the
                // console.
                IsLedEnabled = false;
                NavBackImgSrc = BackImgSrc;
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
            });
        }

        public bool OnBackButtonPressed()
        {
            // The back arrow is set only once the connection is settled; before that the key is
            // swallowed.
            if (NavBackImgSrc != null)
            {
                OnBack();
            }
            // Always true, so the system never pops the page itself; leaving goes through OnBack.
            return true;
        }

        protected override void OnBack()
        {
            if (IsNavigating_m)
                return;
            // Taken before any saving, so a second back press during the server request is
            // ignored.
            IsNavigating_m = true;

            // Value unchanged, or no params to write into: straight back without saving.
            if (ledsstate_m == initledstate_m || App.selectedDevice.Params == null)
            {
                mPage.Navigate(new ParametersPage());
                return;
            }

            App.selectedDevice.Params["ledstate"] = ledsstate_m.ToString();
            // Also kept in the phone's preferences under the same key.
            Preferences.Set("ledstate", ledsstate_m);
            // Offline the change is saved only in the local database, as a device record converted
            // from the server one.
            if (App.isVelbeNix)
            {
                App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice));
                mPage.Navigate(new ParametersPage());
                return;
            }
            // Online, CheckNetwork runs SendingParams when the server can be reached, else offers
            // to retry or cancel.
            CheckNetwork(() => { SendingParams(); },
                         () =>
                         {
                             // Retry waits 500 ms and sends once, since the timer callback returns
                             // false; cancel frees navigation and shows the back arrow again,
                             // leaving the new value in the device's params.
                             DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                 () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { SendingParams(); return false; }); },
                                 () => { IsNavigating_m = false; NavBackImgSrc = BackImgSrc; });
                         });
        }

        public void SendingParams()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam");
            try
            {
                // The wait state lasts until EndDeviceSetParams or the failure path below clears
                // it.
                IsWaiting = true;
                BeldarioServerCom.Callback(App.com.DeviceSetParams((int)App.selectedDevice.Id, App.selectedDevice.Params), EndDeviceSetParams);
                // A short timeout timer is kept in App.servertimer with EndDeviceSetParams and an
                // action that sends the same request again; EndDeviceSetParams checks this timer
                // before acting.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndDeviceSetParams,
                    () => { BeldarioServerCom.Callback(App.com.DeviceSetParams((int)App.selectedDevice.Id, App.selectedDevice.Params), EndDeviceSetParams); });
                App.servertimer.Start();
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam Failed: " + ex.ToString());
                // After a throw no request is pending: the timer is dropped and the page is left
                // anyway, with nothing saved on the server.
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                mPage.Navigate(new ParametersPage());
            }
        }

        public void EndDeviceSetParams(DeviceJsonResult result)
        {
            // The wait state ends on any answer, even one that is then ignored.
            IsWaiting = false;
            if (App.servertimer == null)
                return;
            // The pending request must name this method and this view model (its ToString()), so
            // an answer meant for another request is dropped.
            if (!App.servertimer.GetRequest().Contains("EndDeviceSetParams") || !App.servertimer.GetRequest().Contains(ToString()))
                return;
            App.servertimer?.Stop();
            App.servertimer = null;

            // A failed save is only logged; the page is left in both cases, with the new value
            // kept in the device's params.
            if (!result.Ok)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam Failed: " + result.Msg);
            }
            mPage.Navigate(new ParametersPage());
        }
    }
}
