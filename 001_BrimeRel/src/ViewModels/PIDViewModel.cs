/*
 * Backs a page that reads and edits two PID gains (P and I), an audio flag and a pressure value
 * for the selected BLE device. On first appearance it finds the page's views, sets up permission
 * handling and checks the device. Once BLE is ready, OnAllReady requests P, and OnDataReceived
 * stores each reply in the bound properties and App.selectedDevice.Params before requesting I.
 * Send commands pass values to BLEService, with timers spacing the steps. On back, current values
 * are compared with those captured at construction; when they differ they are saved to the server
 * or to the local database, and then audio is applied before the page navigates away.
 */
using System;
using BrimeRel.Models;
using BrimeRel.Views;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using Xamarin.Essentials;


using System.Windows.Input;
using ObviFen;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// Members used here but not declared here, such as mPage, DisplayDialog, CheckNetwork,
    /// IsNavigating_m, NavBackImgSrc and bleComStatus_m, come from BLEConnectedViewModel or its
    /// bases.
    /// </summary>
    public class PIDViewModel : BLEConnectedViewModel
    {
        #region Binding

        public ICommand OnSendPIDCommand { get; protected set; }

        public ICommand OnSendPressureCommand { get; protected set; }

        public ICommand OnCloseAllCommand { get; protected set; }

        private string p_m = "0";
        public string P
        {
            get
            {
                return p_m;
            }
            set
            {
                if(value != p_m)
                {
                    p_m = value;
                    OnPropertyChanged("P");
                }
            }
        }

        private string i_m = "0";
        public string I
        {
            get
            {
                return i_m;
            }
            set
            {
                if(value != i_m)
                {
                    i_m = value;
                    OnPropertyChanged("I");
                }
            }
        }

        /// <summary>
        /// audio_m is the live toggle and initaudio_m is the value read at construction; OnBack and
        /// EndDeviceSetAudio compare the two to decide whether HandleAudio must run.
        /// </summary>
        private bool audio_m = true;
        private bool initaudio_m = true;
        private int initledstate_m = 100;
        public bool Audio
        {
            get
            {
                return audio_m;
            }
            set
            {
                if(value != audio_m)
                {
                    audio_m = value;
                    OnPropertyChanged("Audio");
                }
            }
        }
        
        /// <summary>
        /// Parsed with Int32.Parse in OnSendPressure, so text such as "65.5" throws there, is only
        /// logged, and nothing is sent.
        /// </summary>
        private string pressure_m = "65";
        public string Pressure
        {
            get
            {
                return pressure_m;
            }
            set
            {
                if(value != pressure_m)
                {
                    pressure_m = value;
                    OnPropertyChanged("Pressure");
                }
            }
        }

        /// <summary>
        /// The "ActiveColor" resource is read during field initialization, so it must exist in the
        /// application resources before this view model is built.
        /// </summary>
        private Color linecolor_m = (Color)Xamarin.Forms.Application.Current.Resources["ActiveColor"];
        public Color LineColor {
            get
            {
                return linecolor_m;
            }
            set
            {
                if(value != linecolor_m)
                {
                    linecolor_m = value;
                    OnPropertyChanged("LineColor");
                }
            }
        }

        private bool isinputtransparent_m;
        public bool IsInputTransparent
        {
            get
            {
                return isinputtransparent_m;
            }
            set
            {
                if(isinputtransparent_m != value)
                {
                    isinputtransparent_m = value;
                    OnPropertyChanged("IsInputTransparent");
                }
            }
        }

        /// <summary>
        /// True only for firmware 1.5 or later, judged by the first two dot-separated parts. For
        /// example, "1.5.2" splits to ["1","5","2"], giving major 1 and minor 5, so the result is
        /// true. "2.0" is true and "1.4" is false. An empty string, "1" (one part) or "1.x" (the
        /// parse throws) all give false.
        /// </summary>
        public bool AudioVisibility
        {
            get
            {
                if (App.appParam.Firmware != "")
                {
                    String[] tmp = App.appParam.Firmware.Split('.');
                    if (tmp.Length < 2)
                    {
                        return false;
                    }
                    try
                    {
                        int major = Int32.Parse(tmp[0]);
                        int minor = Int32.Parse(tmp[1]);
                        if (major > 1 || (major == 1 && minor >= 5))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
        #endregion

        public PIDViewModel()
        {
            LTAG = "PIDPage";
            OnSendPIDCommand = new Command(()=>
            {
                OnSendPID();
            });
            OnSendPressureCommand = new Command(() =>
            {
                OnSendPressure();
            });

            OnCloseAllCommand = new Command(() =>
            {
                OnCloseAll();
            });
            Boolean tmpaudio = true;
            Double tmpdouble = 0;
            if (App.selectedDevice.Params != null)
            {
                try
                {
                    // A missing "audio" key throws from the indexer, as does text that is not
                    // "True" or "False". The catch then falls back to the stored "audio"
                    // preference, which defaults to false.
                    tmpaudio = Boolean.Parse(App.selectedDevice.Params["audio"]);
                }
                catch (Exception)
                {
                    if (App.selectedDevice.Params.ContainsKey("audio") == false)
                    {
                        App.selectedDevice.Params.Add("audio", "False");
                    }
                    if (AudioVisibility == true)
                    {
                        tmpaudio = Preferences.Get("audio", false);
                    }
                    else
                    {
                        tmpaudio = Preferences.Get("audio", false);
                    }
                }
                try
                {
                    // oldP and oldI keep the values read here; OnBack compares their ToString()
                    // with the current text to detect edits. OnDataReceived does not update them.
                    tmpdouble = Double.Parse(App.selectedDevice.Params["PID_P"]);
                    oldP = tmpdouble;
                    P = tmpdouble.ToString();
                    tmpdouble = 0;
                    tmpdouble = Double.Parse(App.selectedDevice.Params["PID_I"]);
                    oldI = tmpdouble;
                    I = tmpdouble.ToString();
                }
                catch (Exception)
                {
                    // Any failure in either parse resets both gains. For example, PID_P "2.5" with
                    // PID_I missing shows P as "0", adds "PID_I" as "0", and sets oldP to 0.
                    if (App.selectedDevice.Params.ContainsKey("PID_P") == false)
                    {
                        App.selectedDevice.Params.Add("PID_P", "0");
                    }
                    if (App.selectedDevice.Params.ContainsKey("PID_I") == false)
                    {
                        App.selectedDevice.Params.Add("PID_I", "0");
                    }
                    oldP = 0;
                    oldI = 0;
                    P = "0";
                    I = "0";
                }
            }
            // The backing fields are written directly, so no change notification fires.
            // initaudio_m becomes the baseline that later decides whether audio was changed.
            audio_m = tmpaudio;
            initaudio_m = tmpaudio;
        }

        private void OnSendPID()
        {
            Double tmp;
            // If P does not parse, neither value is sent.
            if (Double.TryParse(p_m, out tmp) == false)
            {
                return;
            }
            byte[] data = new byte[9];
            data[0] = (byte)0; //0 = P
            Array.ConstrainedCopy(BitConverter.GetBytes(tmp), 0, data, 1, 8);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "pdata : " + tmp.ToString() + " data:" + BitConverter.ToString(data).Replace("-", " "));
            BLEService.Instance.SendMainAppCommand(eCommandOpCode.ParamType, data);
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
            {
                data[0] = (byte)1; //1 = I
                if (Double.TryParse(i_m, out tmp) == false)
                {
                    return (false);
                }
                Array.ConstrainedCopy(BitConverter.GetBytes(tmp), 0, data, 1, 8);
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "offsetdata : " + tmp.ToString() + " data:" + BitConverter.ToString(data).Replace("-", " "));
                BLEService.Instance.SendMainAppCommand(eCommandOpCode.ParamType, data);
                return (false);
            });
        }

        /// <summary>
        /// The pressure is parsed before OpenAll, so invalid text triggers neither step. The motor
        /// is started 250 ms after OpenAll with the parsed value.
        /// </summary>
        private void OnSendPressure()
        {
            try
            {
                int pressuretmp = Int32.Parse(pressure_m);
                BLEService.Instance.OpenAll();
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                {
                    BLEService.Instance.StartMotorWithPressure(pressuretmp);
                    return (false);
                });
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "OnSendPressure: Error" + e.ToString());
            }
        }

        /// <summary>
        /// The reverse of OnSendPressure: stop the motor first, then call CloseAll 50 ms later.
        /// </summary>
        public void OnCloseAll()
        {
            BLEService.Instance.StopMotor();
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
            {
                BLEService.Instance.CloseAll();
                return (false);
            });
        }

        /// <summary>
        /// Views are looked up by name on the current PIDPage only on the first appearance.
        /// CheckDevice is deferred until the page gains focus. CheckPopUp runs on every appearance
        /// and receives the flag before it is cleared.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m == true)
            {
                mPage = ((PIDPage)CustomViewExtensions.GetCurrentPage());
                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((PIDPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((PIDPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                SetPermissionAction(new Action(StartConnection), new Action(OnBack), ServerTraduction.GetValue("stop"),
                    ServerTraduction.GetValue("errorlocationsav"), ServerTraduction.GetValue("errorblepermsav"));
                SetFocusOnAppearing(null, () =>
                {
                    CheckDevice();
                });
            }
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        public override void OnAllReady()
        {
            GetPID(0);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
            });
        }

        public override void OnBleError(Exception e)
        {
            base.OnBleError(e);
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : " + e.ToString(), ServerTraduction.GetValue("ok"));
        }

        public override void OnDataReceived(byte[] data)
        {
            Double tmp = 0;
            if (data[0] == (byte)eCommandOpCode.ParamType)
            {
                if (data.Length < 10)
                {
                    return;
                }
                tmp = BitConverter.ToDouble(data, 2);
                if (data[1] == 0) //P
                {
                    P = tmp.ToString();
                    App.selectedDevice.Params["PID_P"] = tmp.ToString();
                    GetPID(1);
                }
                else if (data[1] == 1) //I
                {
                    I = tmp.ToString();
                    App.selectedDevice.Params["PID_I"] = tmp.ToString();
                    if(NavBackImgSrc == null)
                    {
                        Device.BeginInvokeOnMainThread(()=>
                        {
                            NavBackImgSrc = BackImgSrc;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// IsNavigating_m makes repeated back presses do nothing until a cancel path clears it.
        /// </summary>
        protected override void OnBack()
        {
            if (IsNavigating_m == true)
            {
                return;
            }
            IsNavigating_m = true;
            // Edits are detected by comparing text. For example, oldP 2.5 gives "2.5", so a P
            // typed as "2.50" counts as a change even though the number is equal.
            if (initaudio_m != audio_m || oldP.ToString() != P || oldI.ToString() != I)
            {
                App.selectedDevice.Params["PID_P"] = P;
                App.selectedDevice.Params["PID_I"] = I;
                if (App.isUserLogged == true && App.isInternetOk == true)
                {
                    if (initaudio_m != audio_m)
                    {
                        App.selectedDevice.Params["audio"] = audio_m.ToString();
                    }
                    // The first callback sends Params to the server. The second shows the
                    // server/network error dialog, unless App.isVelbeNix is set, in which case it
                    // saves to the local database and continues.
                    CheckNetwork(()=> { SendingParam(); },() =>
                    {
                        if (App.isVelbeNix == false)
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () => { Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { SendingParam(); return false; }); },
                                () =>
                                {
                                    // Each cancel increments nbtry. After more than
                                    // MAX_INTERNET_NBTRY cancels the page is left anyway; before
                                    // that, back is re-enabled so the user can try again.
                                    nbtry++;
                                    if (nbtry > MAX_INTERNET_NBTRY)
                                    {
                                        mPage.Navigate(new AfterSalesServicePage());
                                        return;
                                    }
                                    NavBackImgSrc = BackImgSrc;
                                    IsWaiting = false;
                                    IsNavigating_m = false;
                                });
                            return;
                        }
                        App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice));
                        if (initaudio_m != audio_m)
                        {
                            HandleAudio();
                        }
                        else
                        {
                            mPage.Navigate(new AfterSalesServicePage());
                        }
                    });
                }
                else
                {
                    if (App.isVelbeNix == true)
                    {
                        App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice));
                        if (initaudio_m != audio_m)
                        {
                            HandleAudio();
                        }
                        else
                        {
                            mPage.Navigate(new AfterSalesServicePage());
                        }
                    }
                    else
                    {
                        mPage.Navigate(new AfterSalesServicePage());
                    }
                }
            }
            else
            {
                mPage.Navigate(new AfterSalesServicePage());
            }
        }

        /// <summary>
        /// Always returns true, so the system back press is consumed. Navigation happens only
        /// through OnBack, and only after NavBackImgSrc has been set.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            if (NavBackImgSrc != null)
            {
                OnBack();
            }
            return true;
        }

        private Double oldP = 0;
        private Double oldI = 0;

        /// <summary>
        /// Retries once, and only when the communication state is ComReady. The error dialog
        /// appears only if that second attempt also fails; otherwise a failure is silent.
        /// </summary>
        public void GetPID(Byte element)
        {
            if (BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetPID, new byte[] { element }) == false)
            {
                if (bleComStatus_m == eComBleState.ComReady && BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetPID, new byte[] { element }) == false)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : ",ServerTraduction.GetValue("ok"));
                }
            }
        }

        /// <summary>
        /// With a live connection, the flag is written to the device and mirrored in the "audio"
        /// preference, the same key the constructor falls back to. After OK, it waits 500 ms,
        /// disables communication and goes home.
        /// </summary>
        public void HandleAudio()
        {
            if (BLEService.Instance.getConnectionStatus() == BLEService.eCommState.ComOK)
            {
                BLEService.Instance.SetAudio(audio_m);
                if (audio_m == true)
                {
                    Preferences.Set("audio", true);
                }
                else
                {
                    Preferences.Set("audio", false);
                }
                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("audioset"),
                    ServerTraduction.GetValue("ok"), null, ()=> 
                    {
                        Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            BLEService.Instance.DisableCom();
                            mPage.Navigate(new RealHomePage());
                            return false;
                        });
                    });
            }
            else
            {
                // Only reached when audio_m differs from initaudio_m, so !audio_m equals the
                // initial value. This restores the toggle, so a later OnBack no longer sees an
                // audio change.
                Audio = !audio_m;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("connectionlost"), ServerTraduction.GetValue("retry"),
                ServerTraduction.GetValue("cancel"), ()=> { CheckDevice(); }, ()=> { PageAccessibility = true;IsNavigating_m = false;}, true);
            }
        }

        /// <summary>
        /// Sends the whole Params dictionary to the server with EndDeviceSetAudio as the callback.
        /// App.servertimer is set with the short timeout, EndDeviceSetAudio, and a lambda that
        /// repeats the same request. If an exception is thrown, the error is logged and the app
        /// navigates to ParametersPage.
        /// </summary>
        public void SendingParam()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SendingParam => Request SetParam");
            try
            {
                IsWaiting = true;
                App.com.DeviceSetParams(App.selectedDevice.Id.Value, App.selectedDevice.Params).Callback(EndDeviceSetAudio);
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndDeviceSetAudio, () => { App.com.DeviceSetParams(App.selectedDevice.Id.Value, App.selectedDevice.Params).Callback(EndDeviceSetAudio); });
                App.servertimer?.Start();
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetParam Failed: " + e.ToString());
                IsWaiting = false;
                mPage.Navigate(new ParametersPage());
            }
        }

        /// <summary>
        /// App.servertimer is shared, and its request text identifies the pending call. A null
        /// timer, or text that lacks either "EndDeviceSetAudio" or this instance's ToString(),
        /// means the response is not for this page, so only IsWaiting is cleared.
        /// </summary>
        public void EndDeviceSetAudio(ObviFen.DeviceJsonResult result)
        {
            if (App.servertimer == null)
            {
                IsWaiting = false;
                return;
            }
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "App.servertimer.GetRequest(): " + App.servertimer.GetRequest());
            if (App.servertimer.GetRequest().Contains("EndDeviceSetAudio") == false || App.servertimer.GetRequest().Contains(this.ToString()) == false)
            {
                IsWaiting = false;
                return;
            }
            // Clearing the timer makes later duplicate responses fall into the null check above.
            App.servertimer?.Stop();
            App.servertimer = null;
            // A failed result is only logged; the flow continues as on success.
            if (result.Ok == false)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request SetAudio Failed: " + result.Msg);
            }
            if (initaudio_m != audio_m)
            {
                HandleAudio();
            }
            else
            {
                mPage.Navigate(new AfterSalesServicePage());
            }
        }
    }
}
