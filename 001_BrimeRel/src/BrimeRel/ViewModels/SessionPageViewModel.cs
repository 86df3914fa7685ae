/*
 * Runs one care session against a console reached over BLE. Once the link is ready (OnAllReady),
 * the class walks its own eConsoleState machine from CheckConsole through Initializing and
 * Initialized to Running or Paused, then Stopped and Exiting. OnDataReceived turns console
 * notifications into that state, into a private eUIState that picks the button layout and state
 * image, and into the countdown and gauge on the page. Bound commands send Start, Pause and Stop
 * through BLEService, and activity creation on the server must finish in EndActivityCreation
 * before permissions are checked and the connection starts. Progress, pauses, stops and errors go
 * to the server through UpdateServerRequest, or are appended to a local server.txt file when they
 * cannot be sent, and fields are shared between BLE, timer and main-thread callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BrimeRel.DependencyServices;
using BrimeRel.Models;
using BrimeRel.Themes;
using BrimeRel.Views;
using ObviFen;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace BrimeRel.ViewModels
{
    internal class SessionPageViewModel : BLEConnectedViewModel, IBeaconLister
    {
        /// <summary>
        /// Resource prefix for the state images, fixed from the theme file current when the view
        /// model is built; the UIState setter appends a dot and an imageDictionary file name to it
        /// to load an embedded image.
        /// </summary>
        private readonly string EmbbededImageLocation = "BrimeRel.Images." + ThemeManager.CurrentThemeFile();
        // timer de décompte

        private CancellationTokenSource mElapseTimerCancellation = new CancellationTokenSource();

        // state decoding
        private const byte TEST_PRESSURE_NBPOINT = 5;
        /// <summary>
        /// Number of one-second watchdog ticks EnableConsoleTimeOut grants before its first check.
        /// Each ElapsedSecond notification reloads the counter with 3, not with this value, so
        /// later gaps are measured against a shorter allowance.
        /// </summary>
        private const int TIMEOUT_CONSOLECOM = 5;
        private const string TAG = "SessionPageViewModel >>>>>>>>>>>> ";
        /// <summary>
        /// Placeholder shown in HeartRate whenever BeatRate is set to zero or a negative value.
        /// </summary>
        private readonly static string HeartRateUndef = "-- ";
        /// <summary>
        /// App-side session lifecycle. The order of members is relied on: the code compares states
        /// with &lt; and &gt;= (for example ConsoleState &gt;= CheckConsole in OnBleDisconnect, or
        /// &lt; Initialized when the device check arrives), so any new member must be placed in
        /// lifecycle order.
        /// </summary>
        public enum eConsoleState
        {
            Idle = 0,
            Connecting,
            ConnectFailed,
            CheckConsole,
            Initializing,
            Initialized,
            Running,
            Paused,
            Stopped,
            Exiting
        }
        /// <summary>
        /// Planned session length in seconds, read as TimeSpan.FromSeconds(Duration) for the
        /// countdown and used as the divisor in SecondToAngle. It is static, so it must be set
        /// before the page first appears. Elsewhere the planned length is also taken as
        /// App.currentActivity.Duration * 60.
        /// </summary>
        public static int Duration { get; set; } = 0;
        public static int SessionID { get; set; } = 0;
        private const string GoalTimeUndef = "--:--";

        /// <summary>
        /// True from construction and again whenever FirstCheckStateID arrives, until
        /// TreatmentStateID clears it. While it is set, the Running UI state shows one disabled
        /// button and PauseSessionCommand cannot execute, so the user cannot pause during
        /// inflation.
        /// </summary>
        private bool mIsInflating = true;

        private eConsoleState mConsoleState;
        private const int MINHR = 35;
        private const int MAXHR = 160;
        /// <summary>
        /// Full gauge sweep in degrees. SecondToAngle maps Duration seconds onto it, and callers
        /// clamp larger angles back to it.
        /// </summary>
        private const int MaxCircleArc = 360;
        private Grid mStateGrid;
        private SquareAbsoluteLayout mSquareAsoluteLayout;

        // variable pour gérer le timeout du Beldario en session
        private int mTimeOutConsoleCounter = 0;

        /// <summary>
        /// Seconds of treatment counted from ElapsedSecond notifications. Zero means the treatment
        /// never ran. Several branches rely on that: Play versus Resume reporting, starting the
        /// foreground service, the Idle UI after WaitForPlayCommandStateID, and restarting
        /// pre-inflation rather than reporting an error on a lost sync signal.
        /// </summary>
        private int mElapseTimeCounter = 0;
        /// <summary>
        /// Last state the console reported in a StateChanged frame. It is written only after that
        /// frame's switch has run, so each case still sees the previous console state here.
        /// Unknowned is also what the init retry timer and the back and stop paths look for.
        /// </summary>
        private eConsoleBelvivexState lastKnownConsoleState = eConsoleBelvivexState.Unknowned;
        /// <summary>
        /// Set by every call of OnDataReceived. The Initialized case uses it to decide whether one
        /// more notification subscription is worth sending.
        /// </summary>
        private bool mHasReceivedData = false;
        /// <summary>
        /// Index of the next care point SendSessionPoint will send. SendSessionData resets it to
        /// zero before scheduling one send per point.
        /// </summary>
        private int msessionPointIndex = 0;
        /// <summary>
        /// Full resource name of the last state image set by the UIState setter.
        /// WaitForPlayCommandStateID checks whether it contains the Running image name to decide
        /// that a second Start command must be sent.
        /// </summary>
        private string currentimgsource_m = "";
        private bool uibusy_m = false;
        /// <summary>
        /// Count of extra notification subscriptions sent after entering Initializing. It is capped
        /// at 3 and reset on each Initializing entry and in OnAllReady.
        /// </summary>
        private int notiftry = 0;
        /// <summary>
        /// When true, entering the Paused console state immediately re-executes
        /// StartSessionCommand. PauseSessionCommand and the second-start branch of
        /// WaitForPlayCommandStateID clear it.
        /// </summary>
        private bool mHaveToRestart = false;
        private bool mHasHRChanged = false;
        /// <summary>
        /// Set when the watchdog fires after treatment time has started and a GetState request is
        /// sent. While it stays set, the follow-up timer offers the stop dialog. TreatmentStateID
        /// or an end detected on IdleStateID clears it.
        /// </summary>
        private bool isdesync_m = false;
        /// <summary>
        /// Guards the end-of-session handling so that ElapsedSecond reaching zero, EndOfSession and
        /// IdleStateID do not each trigger Completed. It is also set by pause from the console, BLE
        /// errors and disconnects, and cleared when TreatmentStateID arrives.
        /// </summary>
        private bool isEndSessionHandled_m = false;
        /// <summary>
        /// Context text and action sent by UpdateServerRequest. Every caller assigns both right
        /// before the call, since the request reads them from these fields.
        /// </summary>
        private string currentActivityContext = "";
        private string currentActivityAction = "";
        /// <summary>
        /// Firmware version threshold used by SendSessionPoint: versions above 1.1 get a fifth,
        /// Systole byte in each session point.
        /// </summary>
        private const int MAJOR_NOSYS = 1;
        private const int MINOR_NOSYS = 1;
        /// <summary>
        /// True only after the server returned an activity id in EndActivityCreation. Every server
        /// report in this class is gated on it, so offline sessions report nothing beyond the local
        /// progress line.
        /// </summary>
        private bool isactivitycreated = false;

        private string mElapseTime = GoalTimeUndef;
        private string mImage1Access = "";
        private string mImage2Access = "";
        private string mRemainingTimeAccesss = "";
        private string mAccessRate = "";
        private string mHeartRate = HeartRateUndef;
        /// <summary>
        /// Starts true so the start commands stay disabled until a sync signal arrives.
        /// IsSyncSignalOk later drives it to the opposite of its own value.
        /// </summary>
        private bool mIsHeartRateWarning = true;
        private bool mOneButton = true;
        private bool mStartImageIsEnable = true;
        private bool mStartImageIsVisible;
        private bool mStartPauseStopImageIsEnable;
        private eUIState mUIState;
        private ImageSource mImageSource;
        private int mPressureValue;
        private bool mIsSyncSignalOk;
        private int mBeatRate;

        public ICommand StartPauseStopTapCommand { get; protected set; }
        public ICommand StartTapCommand { get; protected set; }
        public ICommand StartSessionCommand { get; protected set; }
        public ICommand PauseSessionCommand { get; protected set; }
        public ICommand StopSessionCommand { get; protected set; }
        public ICommand SetPressureMotorCommand { get; protected set; }
        public ICommand StopPressureMotorCommand { get; protected set; }
        public ICommand SetPressureValveCommand { get; protected set; }
        public ICommand StopPressureValveCommand { get; protected set; }
        public ICommand StartLedCommand { get; protected set; }
        public ICommand StopLedCommand { get; protected set; }
        public ICommand BackButtonImageTapCommand { get; protected set; }

        public string CategoryName
        {
            get { return App.currentCategory.Name.ToUpper(); }
        }

        public string AccessCatCare
        {
            get { return App.currentCategory.Name + ":" + App.currentCare.Name; }
        }

        /// <summary>
        /// Decodes the category's base64 picture on every read. A null or empty string yields no
        /// image, and the stream factory wraps the same decoded array each time the image source
        /// asks for a stream.
        /// </summary>
        public ImageSource CategoryImage
        {
            get
            {
                if (App.currentCategory.ImgBase64 != null && App.currentCategory.ImgBase64 != "")
                {
                    byte[] stream = Convert.FromBase64String(App.currentCategory.ImgBase64);
                    return ImageSource.FromStream(() => new MemoryStream(stream));
                }
                return null;
            }
        }

        public ImageSource Number
        {
            get { return App.currentCare.Number; }
        }

        public ImageSource Image
        {
            get { return App.currentCare.Image; }
        }

        public string Name
        {
            get { return App.currentCare.Name; }
        }

        public string ElapsedTime
        {
            get { return mElapseTime; }
            set { SetProperty(ref mElapseTime, value, "ElapsedTime"); }
        }

        public string Image1Access
        {
            get { return mImage1Access; }
            set { SetProperty(ref mImage1Access, value, "Image1Access"); }
        }

        public string Image2Access
        {
            get { return mImage2Access; }
            set { SetProperty(ref mImage2Access, value, "Image2Access"); }
        }

        public string RemainingTimeAccesss
        {
            get { return mRemainingTimeAccesss; }
            set { SetProperty(ref mRemainingTimeAccesss, value, "RemainingTimeAccesss"); }
        }

        public string AccessRate
        {
            get { return mAccessRate; }
            set { SetProperty(ref mAccessRate, value, "AccessRate"); }
        }

        public string HeartRate
        {
            get { return mHeartRate; }
            set { SetProperty(ref mHeartRate, value, "HeartRate"); }
        }

        /// <summary>
        /// Setting a new value moves UIState into or out of a warning variant. The setter logs but
        /// does not marshal when called off the main thread, and it does nothing when the value is
        /// unchanged.
        /// </summary>
        public bool IsHeartRateWarning
        {
            get { return mIsHeartRateWarning; }
            set
            {
                // Only logged: the UIState changes below are still requested from the calling
                // thread.
                if (!MainThread.IsMainThread)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Must be executed on main thread !");
                }
                if (mIsHeartRateWarning != value)
                {
                    uibusy_m = true;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsHeartRateWarning: " + value + " oldUIstate:" + UIState);
                    // the buttons are not changed during the inflation phases
                    if (lastKnownConsoleState < eConsoleBelvivexState.FirstCheckStateID || lastKnownConsoleState >= eConsoleBelvivexState.TreatmentStateID)
                    {
                        // Warning on: Idle becomes IdleWarn, Paused becomes PausedAndWarn, and a
                        // running session jumps straight to PausedAndWarn. Warning off: IdleWarn
                        // returns to Idle and PausedAndWarn to Paused. Initializing and Completed
                        // are left alone.
                        switch (UIState)
                        {
                            case eUIState.IdleWarn:
                                if (!value)
                                {
                                    UIState = eUIState.Idle;
                                }
                                break;
                            case eUIState.Idle:
                                if (value)
                                {
                                    UIState = eUIState.IdleWarn;
                                }
                                break;
                            // Only the UI state changes here; no Pause command is sent to the
                            // console from this setter.
                            case eUIState.Running:
                                UIState = value ? eUIState.PausedAndWarn : eUIState.Running;
                                break;
                            case eUIState.Paused:
                                if (value)
                                {
                                    UIState = eUIState.PausedAndWarn;
                                }
                                break;
                            case eUIState.PausedAndWarn:
                                if (!value)
                                {
                                    UIState = eUIState.Paused;
                                }
                                break;
                        }
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsHeartRateWarning: " + value + " newUIstate:" + UIState);
                    }
                    // The backing field is written after the UI transition was requested. The
                    // setter acts only on a change, so a repeated value never re-runs the
                    // transitions.
                    SetProperty(ref mIsHeartRateWarning, value, "IsHeartRateWarning");
                    uibusy_m = false;
                }
            }
        }

        public bool OneButton
        {
            get { return mOneButton; }
            set { SetProperty(ref mOneButton, value, "OneButton"); }
        }

        public bool StartImageIsEnable
        {
            get { return mStartImageIsEnable; }
            set { SetProperty(ref mStartImageIsEnable, value, "StartImageIsEnable"); }
        }

        public bool StartImageIsVisible
        {
            get { return mStartImageIsVisible; }
            set { SetProperty(ref mStartImageIsVisible, value, "StartImageIsVisible"); }
        }

        public bool StartPauseStopImageIsEnable
        {
            get { return mStartPauseStopImageIsEnable; }
            set { SetProperty(ref mStartPauseStopImageIsEnable, value, "StartPauseStopImageIsEnable"); }
        }

        /// <summary>
        /// Chinese layouts ("zh" and "tw") raise the beats-per-minute text with a negative bottom
        /// margin. Every other language gets a plain top margin of 35.
        /// </summary>
        public Thickness BPMMargin
        {
            get
            {
                if (App.appParam.Langue == "zh" || App.appParam.Langue == "tw")
                {
                    return new Thickness(0, 20, 0, -20);
                }
                return new Thickness(0, 35, 0, 0);
            }
        }

        /// <summary>
        /// Picks a smaller font resource for "zh" and "tw". The cast requires both resource keys to
        /// exist in application resources and hold doubles.
        /// </summary>
        public double BPMSize
        {
            get
            {
                if (App.appParam.Langue == "zh" || App.appParam.Langue == "tw")
                {
                    return (double)Application.Current.Resources["size55Pts"];
                }
                return (double)Application.Current.Resources["size60Pts"];
            }
        }

        /// <summary>
        /// Only a change is acted on, and the work is queued to the main thread. mUIState is
        /// written at the end of that queued block, so until it runs the getter still returns the
        /// old state. Code that sets UIState and reads it right away, such as the second log in
        /// IsHeartRateWarning, sees the previous value.
        /// </summary>
        private eUIState UIState
        {
            get { return mUIState; }
            set
            {
                if (value != mUIState)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "Entering,old UIState:" + mUIState + " new UIState:" + value);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        switch (value)
                        {
                            // One disabled button. The previous state is still in mUIState here,
                            // so the "put finger" announcement is skipped when coming from
                            // Running.
                            case eUIState.Initializing:
                            case eUIState.IdleWarn:
                                UpdateButtons(true, false, false);
                                if (UIState != eUIState.Running)
                                {
                                    DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("putfinger"));
                                }
                                break;

                            // Two enabled buttons (Stop on the left, Play on the right) with focus
                            // on the first Play control, and the current rate text is announced.
                            case eUIState.Idle:
                                UpdateButtons(true, true, true);
                                ((SessionPage)mPage).FocusOnFirstPlay();
                                DependencyService.Get<IAccessibility>().AnnounceAccessibility(AccessRate + "." + ServerTraduction.GetValue("playavailable"));
                                break;

                            // Single pause button, disabled while inflation is in progress and
                            // enabled once treatment has begun.
                            case eUIState.Running:
                                if (mIsInflating)
                                {
                                    UpdateButtons(true, false, false);
                                }
                                else
                                {
                                    UpdateButtons(true, true, false);
                                }
                                break;

                            // Two buttons, both enabled: Stop on the left and Play to continue on
                            // the right, with focus moved to the continue control.
                            case eUIState.Paused:
                                UpdateButtons(false, true, true);
                                ((SessionPage)mPage).FocusOnContinue();
                                DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("sessionpaused") + "." + ServerTraduction.GetValue("playandstopavailable"));
                                break;

                            // Paused with no pulse: Stop is still available but Play is disabled
                            // until the signal returns.
                            case eUIState.PausedAndWarn:
                                DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("sessionpaused") + "." + ServerTraduction.GetValue("nopulse") + "." + ServerTraduction.GetValue("stopavailable"));
                                UpdateButtons(false, true, false);
                                break;

                            // The gauge is filled and the label set to zero. RealDuration is
                            // recorded as the full planned minutes × 60 (a 20-minute care gives
                            // 1200), reported if the activity exists, and a GetTemp request is
                            // sent.
                            case eUIState.Completed:
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    ElapsedTime = "00:00";
                                    ((SessionPage)mPage).GaugeAngle = SecondToAngle(Duration);
                                    // This nested dispatch runs after the enclosing block has
                                    // stored Completed in mUIState, so ExitSession, reached
                                    // through Exiting, takes the end-of-session branch.
                                    ConsoleState = eConsoleState.Exiting;
                                });
                                currentActivityContext = "Session finished";
                                currentActivityAction = "STOP";
                                App.currentActivity.RealDuration = App.currentActivity.Duration * 60;
                                if (isactivitycreated)
                                {
                                    UpdateServerRequest();
                                }
                                BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp);
                                break;
                        }

                        // Completed has no image entry, so entering it clears ImageState.
                        string imageName = string.Empty;
                        if (imageDictionary.TryGetValue(value, out imageName))
                        {
                            string imgsrc = string.Format("{0}.{1}", EmbbededImageLocation, imageDictionary[value]);
                            currentimgsource_m = imgsrc;
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + " img src name:" + imgsrc);
                            ImageState = ImageSource.FromResource(imgsrc, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
                        }
                        else
                        {
                            ImageState = null;
                        }
                        mUIState = value;
                    });
                }
            }
        }

        /// <summary>
        /// onlyOne selects the single-button layout. There, leftEnable drives the one button, which
        /// is labelled pause while Running and play otherwise. In the two-button layout, left is
        /// Stop and right is Play. Disabled buttons get empty accessibility text. The property
        /// writes run later on the main thread.
        /// </summary>
        private void UpdateButtons(bool onlyOne, bool leftEnable, bool rightEnable)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "UpdateButtons : onlyone" + onlyOne + " leftenabled:" + leftEnable + " rightEnabled:" + rightEnable);
            uibusy_m = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                OneButton = onlyOne;
                StartPauseStopImageIsEnable = leftEnable;
                StartImageIsEnable = rightEnable;
                // UIState is read inside the queued block, so the label follows whatever state is
                // current when that block runs.
                if (onlyOne)
                {
                    if (!leftEnable)
                    {
                        Image1Access = "";
                    }
                    else if (UIState == eUIState.Running)
                    {
                        Image1Access = ServerTraduction.GetValue("pauseimg");
                    }
                    else
                    {
                        Image1Access = ServerTraduction.GetValue("playimg");
                    }
                }
                else
                {
                    if (!leftEnable)
                    {
                        Image1Access = "";
                    }
                    else
                    {
                        Image1Access = ServerTraduction.GetValue("stopimg");
                    }
                    if (!rightEnable)
                    {
                        Image2Access = "";
                    }
                    else
                    {
                        Image2Access = ServerTraduction.GetValue("playimg");
                    }
                }
                RaiseButtonsArea();
            });
            uibusy_m = false;
        }

        public ImageSource ImageState
        {
            get { return mImageSource; }
            set { SetProperty(ref mImageSource, value, "ImageState"); }
        }

        public int PressureValue
        {
            get { return mPressureValue; }
            set { SetProperty(ref mPressureValue, value, "PressureValue"); }
        }

        /// <summary>
        /// On a change, re-evaluates CanExecute for the three start-related commands. Then, on the
        /// main thread, raises the buttons and sets IsHeartRateWarning to the opposite value. For
        /// example, losing the signal while Running moves the UI to PausedAndWarn.
        /// </summary>
        public bool IsSyncSignalOk
        {
            get { return mIsSyncSignalOk; }
            set
            {
                if (mIsSyncSignalOk != value)
                {
                    mIsSyncSignalOk = value;
                    OnPropertyChanged("IsSyncSignalOk");
                    ((Command)StartSessionCommand).ChangeCanExecute();
                    ((Command)StartPauseStopTapCommand).ChangeCanExecute();
                    ((Command)StartTapCommand).ChangeCanExecute();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RaiseButtonsArea();
                        // This is the only place that drives the warning flag, so every
                        // sync-signal change is routed through the UI-state transitions above.
                        IsHeartRateWarning = !value;
                    });
                }
            }
        }

        /// <summary>
        /// A positive rate marks the sync signal as good and updates both the display and the
        /// accessibility text.
        /// </summary>
        public int BeatRate
        {
            get { return mBeatRate; }
            set
            {
                if (mBeatRate != value)
                {
                    mBeatRate = value;
                    OnPropertyChanged("BeatRate");
                    // Zero or a negative rate only resets the texts. It does not clear
                    // IsSyncSignalOk, so callers that mean "no signal" set that flag themselves.
                    if (mBeatRate > 0)
                    {
                        IsSyncSignalOk = true;
                        AccessRate = Convert.ToString(mBeatRate) + ServerTraduction.GetValue("bpm");
                        HeartRate = Convert.ToString(mBeatRate);
                        return;
                    }
                    HeartRate = HeartRateUndef;
                    AccessRate = ServerTraduction.GetValue("nopulse");
                }
            }
        }

        /// <summary>
        /// A change runs OnConsoleStateChanged synchronously on the caller's thread. Assigning the
        /// current value does nothing, so a state's side effects run again only after passing
        /// through another state.
        /// </summary>
        public eConsoleState ConsoleState
        {
            get { return mConsoleState; }
            set
            {
                if (mConsoleState != value)
                {
                    mConsoleState = value;
                    OnConsoleStateChanged();
                }
            }
        }

        /// <summary>
        /// Must run before ConsoleState or IsSyncSignalOk change, because both cast these commands
        /// to Command and call ChangeCanExecute. The constructor calls it for that reason.
        /// </summary>
        private void InitilizeCommands()
        {
            // The single main button cycles on UIState: Idle starts or resumes, Running pauses,
            // and either paused state asks for confirmation before stopping. It can execute when
            // there is no heart-rate warning, or in PausedAndWarn so a session without pulse can
            // still be stopped.
            StartPauseStopTapCommand = new Command(() =>
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartPauseStopTapCommand, UIState:" + UIState);
                switch (UIState)
                {
                    case eUIState.Idle:
                        if (StartSessionCommand?.CanExecute(null) ?? false)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartSessionCommand");
                            StartSessionCommand.Execute(null);
                            UIState = eUIState.Running;
                            // No counted seconds yet means this is the first start (PLAY).
                            // Otherwise the session is being resumed (RESUME).
                            if (mElapseTimeCounter == 0)
                            {
                                currentActivityContext = "";
                                currentActivityAction = "PLAY";
                            }
                            else
                            {
                                currentActivityContext = "";
                                currentActivityAction = "RESUME";
                            }
                            // Play and Pause are reported only for server activities when
                            // App.isVelbeNix is not set.
                            if (isactivitycreated && !App.isVelbeNix)
                            {
                                UpdateServerRequest();
                            }
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartSessionCommand cannot be execute inUIStateIdle");
                        }
                        break;

                    case eUIState.Running:
                        if (PauseSessionCommand?.CanExecute(null) ?? false)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartSessionCommand => Pause");
                            PauseSessionCommand.Execute(null);
                            UIState = eUIState.Paused;
                            currentActivityContext = "Pause From User";
                            currentActivityAction = "PAUSE";
                            if (isactivitycreated && !App.isVelbeNix)
                            {
                                UpdateServerRequest();
                            }
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartSessionCommand  cannot Pause when UIState = Running");
                        }
                        break;

                    case eUIState.Paused:
                    case eUIState.PausedAndWarn:
                        DisplayDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("stopsession"), ServerTraduction.GetValue("yes"), ServerTraduction.GetValue("no"), ActionPopUpConfirmYes, ActionPopUpConfirmNo, false);
                        break;
                }
            }, () => UIState == eUIState.PausedAndWarn || !IsHeartRateWarning);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "After StartStop");

            // Right-hand button of the two-button layout. In Paused it resumes; in Idle it only
            // re-raises the button area. It can execute only with no heart-rate warning and a care
            // of more than one point.
            StartTapCommand = new Command(() =>
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartTapCommand, UIState : " + UIState);
                switch (UIState)
                {
                    case eUIState.Idle:
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            RaiseButtonsArea();
                        });
                        break;

                    case eUIState.Paused:
                        if (StartSessionCommand?.CanExecute(null) ?? false)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartTapCommand, StartSessionCommand can execute");
                            StartSessionCommand.Execute(null);
                            UIState = eUIState.Running;
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartTapCommand, StartSessionCommand cannot execute");
                        }
                        break;
                }
            }, () => !IsHeartRateWarning && App.currentCare.ListPoints.Count > 1);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "After Start");

            // Sends Start. The app state moves to Running here only if the console is already
            // waiting for play; otherwise the PreInflateStateID notification sets Running later.
            // It can execute from Stopped, Paused or Initialized.
            StartSessionCommand = new Command(() =>
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartSessionCommand");
                // SendMainAppCommand returning false gets one more attempt, made only when the
                // link reports ComReady. The same pattern is used for every command sent by this
                // class.
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.Start))
                {
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.Start);
                    }
                }
                // Uses the last reported console state; no new state is awaited before deciding.
                if (lastKnownConsoleState == eConsoleBelvivexState.WaitForPlayCommandStateID)
                {
                    ConsoleState = eConsoleState.Running;
                }
            }, () => ConsoleState == eConsoleState.Stopped || ConsoleState == eConsoleState.Paused || ConsoleState == eConsoleState.Initialized);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "After StartSession");

            // Sends Pause and sets Paused without waiting for the console to confirm. It can
            // execute only while Running and after inflation.
            PauseSessionCommand = new Command(() =>
            {
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.Pause))
                {
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.Pause);
                    }
                }
                ConsoleState = eConsoleState.Paused;
                // Cleared so that the Paused handler, already run by the line above, and any later
                // one do not restart the session automatically.
                mHaveToRestart = false;
            }, () => ConsoleState == eConsoleState.Running && !mIsInflating);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "After PauseSession");

            // Sends Stop. Setting Stopped then runs the Stopped case, which sends Stop once more
            // and disables the watchdog. It can execute while Running or Paused.
            StopSessionCommand = new Command(() =>
            {
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop))
                {
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop);
                    }
                }
                ConsoleState = eConsoleState.Stopped;
            }, () => ConsoleState == eConsoleState.Running || ConsoleState == eConsoleState.Paused);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "After StopSession");
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Raises the property notifications and refreshes CanExecute on all five commands before
        /// the side effects of the new state run.
        /// </summary>
        private void OnConsoleStateChanged()
        {
            OnPropertyChanged("ConsoleState");
            OnPropertyChanged("StartPauseStopImageIsEnable");
            ((Command)StartSessionCommand).ChangeCanExecute();
            ((Command)PauseSessionCommand).ChangeCanExecute();
            ((Command)StopSessionCommand).ChangeCanExecute();
            ((Command)StartPauseStopTapCommand).ChangeCanExecute();
            ((Command)StartTapCommand).ChangeCanExecute();
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConsoleState new State = " + ConsoleState);

            switch (ConsoleState)
            {
                // Sends Stop to put the console in a known state. If the first send was accepted,
                // the app moves on to Initializing after one second unless an IdleStateID
                // notification already did. If the first send was refused, only that notification
                // can move it on.
                case eConsoleState.CheckConsole:
                    if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop))
                    {
                        if (bleComStatus_m == eComBleState.ComReady)
                        {
                            BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop);
                        }
                    }
                    else
                    {
                        // The state test inside the timer makes the one-second fallback harmless
                        // when IdleStateID has already advanced the state.
                        Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                        {
                            if (ConsoleState == eConsoleState.CheckConsole)
                            {
                                ConsoleState = eConsoleState.Initializing;
                            }
                            return false;
                        });
                    }
                    break;

                // Shows the waiting UI, subscribes to notifications and, 100 ms later, accepts
                // contraindications.
                case eConsoleState.Initializing:
                    UIState = eUIState.IdleWarn;
                    notiftry = 0;
                    BLEService.Instance.SubscribeToNotif();
                    // Every two seconds while no console state has arrived and the link is
                    // ComReady, it subscribes and accepts contraindications again, up to three
                    // times. With no answer, retries go out at 2, 4 and 6 s and the reboot dialog
                    // appears at 8 s. It stops silently once a state arrives or the link is not
                    // ready.
                    Device.StartTimer(TimeSpan.FromMilliseconds(2000), () =>
                    {
                        if (lastKnownConsoleState == eConsoleBelvivexState.Unknowned && bleComStatus_m == eComBleState.ComReady)
                        {
                            if (notiftry < 3)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "send again subscription notif");
                                BLEService.Instance.SubscribeToNotif();
                                notiftry++;
                                Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                                {
                                    SendContraindication();
                                    return false;
                                });
                                return true;
                            }
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("rebootconsole"), ServerTraduction.GetValue("ok"), null, ActionPopUpConsoleErrorOk, null, false);
                            return false;
                        }
                        return false;
                    });
                    // First contraindication acceptance, sent shortly after the subscription
                    // above.
                    Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                    {
                        SendContraindication();
                        return false;
                    });
                    break;

                // One more subscription is sent if no notification has arrived yet, still within
                // the three-try budget shared with Initializing.
                case eConsoleState.Initialized:
                    if (!mHasReceivedData && notiftry < 3)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "send again subscription notif");
                        BLEService.Instance.SubscribeToNotif();
                        notiftry++;
                    }
                    // Restores the back arrow and closes any dialog left open from the connection
                    // phase.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavBackImgSrc = BackImgSrc;
                        if (mPopupDialogView.IsOpen)
                        {
                            uibusy_m = true;
                            mPopupDialogView.HideDialog();
                            PageAccessibility = true;
                            RaiseButtonsArea();
                            uibusy_m = false;
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "eConsoleState.Initialized2 StartTapCommand On main thread end");
                        }
                    });
                    break;

                // Sends Stop and cancels the watchdog, whatever path led here.
                case eConsoleState.Stopped:
                    if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop))
                    {
                        if (bleComStatus_m == eComBleState.ComReady)
                        {
                            BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop);
                        }
                    }
                    DisableConsoleTimeOut();
                    break;

                // The back arrow is hidden while running, so OnBackButtonPressed ignores back
                // presses until the state changes.
                case eConsoleState.Running:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavBackImgSrc = null;
                    });
                    if (mIsInflating)
                    {
                        StartPauseStopImageIsEnable = false;
                    }
                    break;

                // Restores the back arrow and stops the watchdog, since no ElapsedSecond ticks are
                // expected while paused.
                case eConsoleState.Paused:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavBackImgSrc = BackImgSrc;
                    });
                    DisableConsoleTimeOut();
                    // Auto-restart path: with mHaveToRestart set, the start command is executed as
                    // if the user had pressed Play.
                    if (mHaveToRestart)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mHaveToRestart => StartTapCommand");
                        if (StartSessionCommand?.CanExecute(null) ?? false)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartTapCommand, StartSessionCommand can execute");
                            StartSessionCommand.Execute(null);
                            UIState = eUIState.Running;
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartTapCommand, StartSessionCommand cannot execute");
                        }
                    }
                    break;

                // Every exit route funnels through here into ExitSession.
                case eConsoleState.Exiting:
                    ExitSession();
                    break;
            }
        }

        /// <summary>
        /// Resets the shared current activity for a new run and builds the commands. RunningDate
        /// holds today's date in ticks relative to App.DateRef, and RunningTime holds the ticks
        /// since midnight; ExitSession adds both back to DateRef to rebuild the start time.
        /// </summary>
        public SessionPageViewModel() : base()
        {
            LTAG = "SessionPage";
            pageaccess_m = ServerTraduction.GetValue("sessionscreen");
            NavBackImgSrc = null;
            App.isInBackground = false;
            // DateTime.Now.Date.Ticks minus DateRef ticks stores the day offset; the time of day
            // is stored separately on the next line.
            App.currentActivity.RunningDate = DateTime.Now.Date.Ticks - App.DateRef.Ticks;
            App.currentActivity.RunningTime = DateTime.Now.Ticks - DateTime.Now.Date.Ticks;
            App.currentActivity.Rating = 0;
            App.currentActivity.ID = 0;
            App.currentActivity.UserID = App.currentUser.ID;
            App.currentActivity.RealDuration = 0;

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Before  InitilizeCommands");
            InitilizeCommands();
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "After  InitilizeCommands");
        }
        /// <summary>
        /// OK callback of the BLE error dialog; it leaves the session directly.
        /// </summary>
        private void ActionPopUpWarningTimeOutConnectionStop()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ActionPopUpWarningTimeOutConnectionStop");
            ExitSession();
        }
        /// <summary>
        /// OK callback of console error dialogs. It asks the console for its temperature, then
        /// exits 200 ms later, after which ExitSession removes the BLE listener.
        /// </summary>
        public void ActionPopUpConsoleErrorOk()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ActionPopUpConsoleErrorOk");
            BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp);
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                ExitSession();
                return false;
            });
        }
        /// <summary>
        /// Confirmed stop: sets Stopped (which sends Stop) and reports STOP for a created activity.
        /// </summary>
        private void ActionPopUpConfirmYes()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ActionPopUpConfirmYes");
            ConsoleState = eConsoleState.Stopped;
            if (isactivitycreated)
            {
                currentActivityContext = "Stop by User";
                currentActivityAction = "STOP";
                UpdateServerRequest();
            }

            nbtry = 0;
            // Every 250 ms it exits once the console state is Unknowned while the app is Stopped.
            // Otherwise it resends Stop until nbtry reaches PopUpViewModel.MAX_INTERNET_NBTRY,
            // then gives up without exiting.
            Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
            {
                if (ConsoleState == eConsoleState.Stopped && lastKnownConsoleState == eConsoleBelvivexState.Unknowned)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "eConsoleState.Exiting 5 : exit on popup");
                    BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp);
                    ConsoleState = eConsoleState.Exiting;
                    return false;
                }
                if (nbtry < PopUpViewModel.MAX_INTERNET_NBTRY)
                {
                    BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop);
                    nbtry++;
                    return true;
                }
                return false;

            });
        }
        /// <summary>
        /// Stop declined: the back arrow comes back only when the session reached Initialized, and
        /// the buttons are raised above the popup 250 ms later.
        /// </summary>
        private void ActionPopUpConfirmNo()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActionPopUpConfirmNo");
            if (ConsoleState >= eConsoleState.Initialized)
            {
                NavBackImgSrc = BackImgSrc;
            }
            Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    RaiseButtonsArea();
                });

                return false;
            });
        }
        /// <summary>
        /// Conditional on DEBUG, so calls to it, with their arguments, are removed from release
        /// builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void CheckIfRejected(bool canExecute, string name)
        {
            if (!canExecute)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, name + " rejected !!!");
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "UIState = " + UIState);
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConsoleState = " + ConsoleState);
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsHeartRateWarning = " + IsHeartRateWarning);
            }
        }

        /// <summary>
        /// Always returns true. It only acts when NavBackImgSrc is non-null, so back presses are
        /// ignored while the arrow is hidden, for example while Running.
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
        /// Chooses how to leave based on ConsoleState. IsNavigating_m blocks re-entry until
        /// something clears it.
        /// </summary>
        protected override void OnBack()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack from eConsoleState:" + ConsoleState);
            // A second back press while a navigation or exit is pending is ignored.
            if (IsNavigating_m)
            {
                return;
            }
            IsNavigating_m = true;
            switch (ConsoleState)
            {
                case eConsoleState.Idle:
                    if (NavBackImgSrc != null)
                    {
                        ExitSession();
                    }
                    break;
                // Stops the console. If it never reported a state, the app exits at once;
                // otherwise it waits 500 ms for an idle report and exits if still Stopped.
                case eConsoleState.Initialized:
                    ConsoleState = eConsoleState.Stopped;
                    if (lastKnownConsoleState == eConsoleBelvivexState.Unknowned)
                    {
                        ConsoleState = eConsoleState.Exiting;
                    }
                    else
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack: console changement state to idle not received");
                            if (ConsoleState == eConsoleState.Stopped)
                            {
                                ConsoleState = eConsoleState.Exiting;
                            }
                            return false;
                        });
                    }
                    break;

                // Paused asks for confirmation instead of leaving. The navigation guard is cleared
                // so that declining lets back work again.
                case eConsoleState.Paused:
                    uibusy_m = true;
                    DisplayDialog(ServerTraduction.GetValue("confirmation"), ServerTraduction.GetValue("stopsession"), ServerTraduction.GetValue("yes"), ServerTraduction.GetValue("no"), ActionPopUpConfirmYes, ActionPopUpConfirmNo, false);
                    uibusy_m = false;
                    IsNavigating_m = false;
                    break;

                // Still initializing: stop, then exit after 500 ms if nothing moved the state away
                // from Stopped.
                case eConsoleState.Initializing:
                    ConsoleState = eConsoleState.Stopped;
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack: console changement state to idle not received");
                            if (ConsoleState == eConsoleState.Stopped)
                            {
                                ConsoleState = eConsoleState.Exiting;
                            }
                            return false;
                        });
                    break;

                // Any other state, including Running when called directly, exits without asking.
                default:
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "unhandled ConsoleState:" + ConsoleState);
                    ConsoleState = eConsoleState.Exiting;
                    break;
            }
        }
        /// <summary>
        /// Removes the BLE listener, cancels the watchdog and locks navigation. It then stores the
        /// real duration locally when App.isVelbeNix is set and opens the end page or the home page
        /// depending on whether the session ran to its end.
        /// </summary>
        private void ExitSession()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ExitSession");
            BLEService.Instance.OnRemovingListener();
            DisableConsoleTimeOut();
            IsNavigating_m = true;
            // Local-only mode keeps history and device usage itself. The device's cumulative usage
            // grows by the seconds counted in this run.
            if (App.isVelbeNix)
            {
                App.currentActivity.RealDuration = mElapseTimeCounter;
                App.lastHistoric.RealDuration = mElapseTimeCounter;
                App.localdb.SaveHistoricItem(App.lastHistoric);
                App.selectedDevice.RealTimeUsageInSeconds += mElapseTimeCounter;
                App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice));
            }
            // Counts as finished when Completed or when the counted seconds reach the planned
            // minutes × 60; a 20-minute care needs 1200 ElapsedSecond ticks.
            if (UIState == eUIState.Completed || mElapseTimeCounter >= App.currentActivity.Duration * 60)
            {
                if (App.isInBackground == false)
                {
                    DependencyService.Get<IForegroundServiceManager>().StopService();
                    mPage.Navigate(new EndSessionPage());
                }
                else
                {
                    IsNavigating_m = false;
                }
            }
            else
            {
                // surement juste open / close sans terminer
                IsWaiting = true;
                if (App.isVelbeNix && !isactivitycreated)
                {
                    // Local-only runs without a server activity store a partial-progress line:
                    // account, user, care session, device, planned minutes, counted seconds and
                    // the start timestamp rebuilt from the stored day and time offsets.
                    SaveSessionProgress(App.currentAccount.ID + "," + App.currentUser.ID + "," + App.currentCare.SessionID + "," + App.selectedDevice.Id.Value + "," + App.currentActivity.Duration.ToString() + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", new DateTime(App.currentActivity.RunningDate + App.DateRef.Ticks + App.currentActivity.RunningTime)) + ";\r\n");
                }
                if (App.isInBackground == false)
                {
                    DependencyService.Get<IForegroundServiceManager>().StopService();
                    mPage.Navigate(new RealHomePage());
                }
                else
                {
                    IsNavigating_m = false;
                }
            }
        }
        /// <summary>
        /// The first appearance sets up the page and starts activity creation. Later appearances,
        /// after the app returns from the background, replay a saved notification and refresh the
        /// countdown and gauge from the counted seconds.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAppearing, firstAppearing_m:" + firstAppearing_m);
            if (firstAppearing_m == true)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Duration:" + Duration);

                // Under ten minutes the TimeSpan "mm:ss" format is used (300 s gives "05:00").
                // From ten minutes on, whole minutes are written out, so 3600 s gives "60:00"
                // instead of wrapping to "00:00".
                if (Duration / 60 < 10)
                {
                    ElapsedTime = TimeSpan.FromSeconds(Duration).ToString("mm\\:ss");
                }
                else
                {
                    ElapsedTime = ((Duration / 60)).ToString() + TimeSpan.FromSeconds(Duration).ToString("\\:ss");
                }

                // Both enums default to their first member, so on a fresh instance these
                // assignments are no-ops and run no state side effects.
                UIState = eUIState.Initializing;
                ConsoleState = eConsoleState.Idle;

                // layout & ui initialisation
                mPage = (SessionPage)CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((SessionPage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((SessionPage)mPage).FindDialogView("popupContentView");

                mMainAbsoluteLayout = ((SessionPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                mStateGrid = ((SessionPage)mPage).FindByName<Grid>("stateGrid");
                mSquareAsoluteLayout = ((SessionPage)mPage).FindByName<SquareAbsoluteLayout>("squareAsoluteLayout");

                // Must run after the page views are found, because its dialogs and the later
                // button raising use them.
                CheckActivityCreation();

                SetFocusOnAppearing(() =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        mMainAbsoluteLayout.LowerChild(mPopupContentView);
                        RaiseButtonsArea();
                    });
                }, null);
            }
            else
			{
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "isEndSessionHandled_m :" + isEndSessionHandled_m);
                // A notification saved while the app was away, as a hex string. It is decoded and
                // then cleared only when its length is even, and it is not replayed once the end
                // of session has been handled.
                string SessionInfo = Preferences.Get("SessionInfo", "");
                if (SessionInfo != "" )
				{
                    if (SessionInfo.Length % 2 == 0)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SessionInfo :" + SessionInfo);
                        if (isEndSessionHandled_m == false)
                        {
                            var data = StringToByteArray(SessionInfo);
                            // A first byte of 0xFF replays a disconnect and 0xFE replays a BLE
                            // error with a null exception. Anything else is handled as a console
                            // notification frame.
                            if (data[0] == 0xFF)
                            {
                                OnBleDisconnect();
                            }
                            else
                            if (data[0] == 0xFE)
                            {
                                OnBleError(null);
                            }
							else
							{
                                OnDataReceived(data);
                            }
                        }
                        Preferences.Set("SessionInfo", "");
                    }
				}
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "remaining at wakeup: ");
                // Recomputes the countdown and gauge from the counted seconds, then reconciles the
                // UI with what happened in the background: a paused console, a completed session
                // or a time-up.
                Device.BeginInvokeOnMainThread(() => 
                {
                    float remainingSec = Duration - mElapseTimeCounter;
                    var remainingTime = TimeSpan.FromSeconds(remainingSec);
                    if (remainingSec / 60 < 10)
                    {
                        ElapsedTime = remainingTime.ToString("mm\\:ss");
                    }
                    else
                    {
                        ElapsedTime = ((int)(remainingSec / 60)).ToString() + remainingTime.ToString("\\:ss");
                    }
                    float angle = SecondToAngle(mElapseTimeCounter);
                    if(angle > MaxCircleArc)
					{
                        angle = MaxCircleArc;
					}
                    ((SessionPage)mPage).GaugeAngle = angle;

                    // Console paused while away: the sync flag goes false, raising the warning
                    // state, and the app state becomes Paused.
                    if( lastKnownConsoleState == eConsoleBelvivexState.PausedStateID )
                    {
                        // session paused
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Paused when wakeup");
                        IsSyncSignalOk = false;
                        ConsoleState = eConsoleState.Paused;
                    }
                    else if (UIState == eUIState.Completed && mElapseTimeCounter >= App.currentActivity.Duration * 60 - 5)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Completed when wakeup");
                        // Completed within five seconds of the planned end (1195 s for 20
                        // minutes). The first pass only sets Exiting. If the app is already
                        // Exiting, the foreground service is stopped and the end page opens 250 ms
                        // later, once the service is down and the app is in front.
                        if (ConsoleState != eConsoleState.Exiting)
                        {
                            ConsoleState = eConsoleState.Exiting;
                            return;
                        }
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsServiceRunning :" + DependencyService.Get<IForegroundServiceManager>().IsServiceRunning());
                        if (DependencyService.Get<IForegroundServiceManager>().IsServiceRunning() == true)
                        {
                            DependencyService.Get<IForegroundServiceManager>().StopService();
                        }
                        Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                        {
                            if(DependencyService.Get<IForegroundServiceManager>().IsServiceRunning() == false
                                && App.isInBackground == false)
                            {
                                mPage.Navigate(new EndSessionPage());
                                return false;
                            }
                            return false;
                        });
                    }
                    else if (mElapseTimeCounter >= App.currentActivity.Duration * 60)
                    {
                        // Enough seconds counted but never marked complete: completing now runs
                        // the Completed UI path and, through it, the exit.
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeup when wakeup");
                        UIState = eUIState.Completed;
                    }
                });
            }
            // The flag is passed before being cleared, so CheckPopUp can tell the first appearance
            // from later ones.
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }
        /// <summary>
        /// With network access the server activity is created. Otherwise, without a local database,
        /// the user can retry every 500 ms or cancel and exit; with a local database the session
        /// goes on offline.
        /// </summary>
        public void CheckActivityCreation()
        {
            IsWaiting = true;

            CheckNetwork(() =>
            {
                // create session
                CreateSession();
            }, () =>
            {
                // No local database means the session cannot be recorded offline, so continuing
                // requires the server.
                if (!App.localdbOk)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"),
                        ServerTraduction.GetValue("servernetworkerror"),
                        ServerTraduction.GetValue("retry"),
                        ServerTraduction.GetValue("cancel"),
                        () =>
                        {
                            // retry
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                CheckActivityCreation();
                                return false;
                            });
                        },
                        () =>
                        {
                            // cancel
                            IsWaiting = false;
                            DisplayDialog(ServerTraduction.GetValue("error"),
                                ServerTraduction.GetValue("servernetworkerror") + " " + ServerTraduction.GetValue("errorcreation"),
                                ServerTraduction.GetValue("ok"),
                                null,
                                () =>
                                {
                                    ConsoleState = eConsoleState.Exiting;
                                }, null, false);
                        }, false);
                }
                else
                {
                    // The timer is created before the call because EndActivityCreation returns at
                    // once when App.servertimer is null. The failed result then takes the offline
                    // branch, giving activity id 0.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndActivityCreation);
                    App.servertimer.Start();

                    var res = new ActivityJsonResult
                    {
                        Ok = false,
                        Msg = ServerTraduction.GetValue("servertimeout")
                    };
                    EndActivityCreation(res);

                }
            });
        }

        /// <summary>
        /// Byte 0 is the notification opcode and later bytes are its payload. Opcodes not defined
        /// in eNotificationOpCode are only logged.
        /// </summary>
        public override void OnDataReceived(byte[] data)
        {
            mHasReceivedData = true;
            // An empty frame is only logged and dropped, though mHasReceivedData has already been
            // set.
            if (data.Length < 1)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDataReceived: invalid data length");
                return;
            }
            if (Enum.IsDefined(typeof(eNotificationOpCode), (int)data[0]))
            {
                var opC = (eNotificationOpCode)data[0];

                switch (opC)
                {
                    // These notifications are accepted and ignored on this page.
                    case eNotificationOpCode.ValveOpening:
                    case eNotificationOpCode.ValveClosing:
                    case eNotificationOpCode.Warning:
                    case eNotificationOpCode.EmergencyButton:
                    case eNotificationOpCode.Information:
                    case eNotificationOpCode.AppliedPressure:
                    case eNotificationOpCode.Oxymetry:
                        break;

                    // Byte 1 carries the console state. The switch acts on the new state while
                    // lastKnownConsoleState still holds the previous one.
                    case eNotificationOpCode.StateChanged:
                        int stateId = data[1];
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " Beldario console State changed: " + data[1]);
                        var flag = (eConsoleBelvivexState)stateId;
                        switch (flag)
                        {
                            // Answers the Stop sent in CheckConsole by moving to Initializing.
                            // While Running with counted seconds, the console going idle means a
                            // missed stop.
                            case eConsoleBelvivexState.IdleStateID:
                                if (ConsoleState == eConsoleState.CheckConsole)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        ConsoleState = eConsoleState.Initializing;
                                    });
                                }
                                // For example, Duration 1200 with 1190 counted leaves 10 s, which
                                // is treated as completion. With more than 15 s left, only the
                                // watchdog is cancelled, unless a desync is being handled.
                                if (UIState == eUIState.Running && mElapseTimeCounter != 0)
                                {
                                    float remainingSec = Duration - mElapseTimeCounter;
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Stop not detected, remainingSec:" + remainingSec);
                                    if (remainingSec <= 15 && isEndSessionHandled_m == false)
                                    {
                                        isEndSessionHandled_m = true;
                                        UIState = eUIState.Completed;
                                        isdesync_m = false;
                                    }
                                    else
                                    {
                                        if (isdesync_m == false)
                                        {
                                            DisableConsoleTimeOut();
                                        }

                                    }
                                }
                                break;

                            // The console is ready for the care program, so duration, pressure and
                            // points are sent. If seven seconds later it still reports
                            // InitStateID, the session fails with a BLE error carrying an empty
                            // exception.
                            case eConsoleBelvivexState.InitStateID:
                                // start timer for inflation checking
                                SendSessionData();
                                Device.StartTimer(TimeSpan.FromMilliseconds(7000), () =>
                                {
                                    if (lastKnownConsoleState == eConsoleBelvivexState.InitStateID)
                                    {
                                        OnBleError(new Exception());
                                    }
                                    return false;
                                });
                                break;
                            // Device check finished: the wait indicator is hidden, the state is
                            // raised to Initialized if it was earlier, and the back arrow is
                            // restored.
                            case eConsoleBelvivexState.MonitoringDeviceCheckStateID:
                                // end of Beldario com check
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    IsWaiting = false;
                                });

                                if (ConsoleState < eConsoleState.Initialized)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        ConsoleState = eConsoleState.Initialized;
                                    });
                                }

                                if (NavBackImgSrc == null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        NavBackImgSrc = BackImgSrc;
                                    });
                                }

                                //on demare le forerground service sur 1er message envoyé à la console
                                if (mElapseTimeCounter == 0)
                                {
                                    // The foreground service starts only before any treatment
                                    // second has been counted, so a repeated device check after a
                                    // resume does not start it again.
                                    DependencyService.Get<IForegroundServiceManager>().StartService();
                                }

                                // A sync signal already present enables the start buttons without
                                // waiting for a Communication notification.
                                if (BLEService.Instance.GetSyncSignal())
                                {
                                    IsSyncSignalOk = true;
                                }

                                break;

                            // Console waits for Play. With a pulse and no treatment yet, the UI
                            // becomes Idle so Play is offered.
                            case eConsoleBelvivexState.WaitForPlayCommandStateID:
                            {
                                if (IsHeartRateWarning == false && mElapseTimeCounter == 0)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + " OnDataReceived  eConsoleBelvivexState.WaitForPlayCommandStateID  On main thread start ");
                                        UIState = eUIState.Idle;
                                    });
                                }

                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " img src name:" + currentimgsource_m + " mHaveToRestart:" + mHaveToRestart + "mHasHRChanged:" + mHasHRChanged);

                                // Showing the Running image, or a pending restart, means the user
                                // already pressed Play, so a second Start is sent and the back
                                // arrow restored.
                                if (currentimgsource_m.Contains("session_halt.png") || mHaveToRestart == true)
                                {
                                    mHasHRChanged = false;
                                    mHaveToRestart = false;
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "A second start is needed");

                                    if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.Start))
                                    {
                                        // Send command failed, probably because of command queue
                                        // special case, we force start command marshalling, even if commands marshalling is not ready, because it is mandatory
                                        if (bleComStatus_m == eComBleState.ComReady)
                                        {
                                            BLEService.Instance.SendMainAppCommand(eCommandOpCode.Start);
                                        }

                                    }

                                    if (NavBackImgSrc == null)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            NavBackImgSrc = BackImgSrc;
                                        });
                                    }
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartCommand not send : ConsoleState" + ConsoleState + " currentimgsource_m:" + currentimgsource_m);
                                    // Fallback for a missed Idle transition: both buttons are
                                    // still disabled even though a pulse is present.
                                    if (IsHeartRateWarning == false && mElapseTimeCounter == 0 && StartPauseStopImageIsEnable == false && StartImageIsEnable == false && BeatRate != 0)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            UIState = eUIState.Idle;
                                        });
                                    }
                                }
                                break;
                            }

                            // The console checks again, so the session counts as inflating and the
                            // single button is disabled.
                            case eConsoleBelvivexState.FirstCheckStateID:
                                mIsInflating = true;
                                UpdateButtons(true, false, false);
                                break;

                            // Pre-inflation has begun: the watchdog is off, because no
                            // ElapsedSecond ticks are expected yet, and the app state becomes
                            // Running.
                            case eConsoleBelvivexState.PreInflateStateID:
                                DisableConsoleTimeOut();
                                if (ConsoleState != eConsoleState.Running)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        ConsoleState = eConsoleState.Running;
                                    });
                                }
                                break;

                            // Treatment proper has begun: inflation is over, the end guard is
                            // reset, and the watchdog is armed. After a normal start the pause
                            // button is enabled and announced. After a desync only the watchdog is
                            // re-armed.
                            case eConsoleBelvivexState.TreatmentStateID:
                                mIsInflating = false;
                                isEndSessionHandled_m = false;
                                if (isdesync_m == false)
                                {
                                    EnableConsoleTimeOut();
                                    UpdateButtons(true, true, false);
                                    DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("pauseavailable"));
                                }
                                else
                                {
                                    //if we are desynchronized 
                                    isdesync_m = false;
                                    EnableConsoleTimeOut();
                                }
                                break;

                            // The console paused itself. The rate is cleared and the app state set
                            // to Paused without sending a Pause command.
                            case eConsoleBelvivexState.PausedStateID:
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConsoleBeldario send paused state, app Consolestate = " + ConsoleState);
                                DisableConsoleTimeOut();
                                if (ConsoleState != eConsoleState.Paused)
                                {
                                    isEndSessionHandled_m = true;
                                    BeatRate = 0;
                                    ConsoleState = eConsoleState.Paused;

                                    // IsSyncSignalOk still holds its earlier value here, because
                                    // BeatRate = 0 does not change it. The no-sync dialog
                                    // therefore appears only when the signal had been good, and
                                    // its OK re-reads the signal from BLEService.
                                    if (App.isInBackground == false && IsSyncSignalOk == true)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            currentActivityContext = "Pause from Console : Error: noSynchronizationSignal";
                                            currentActivityAction = "PAUSE";
                                            String pausedsessionmsg = ServerTraduction.GetValue("noSynchronizationSignal");
                                            uibusy_m = true;
                                            UIState = eUIState.Paused;
                                            DisplayDialog(ServerTraduction.GetValue("error"), pausedsessionmsg, ServerTraduction.GetValue("ok"), null, () =>
                                            {
                                                if (BLEService.Instance.GetSyncSignal())
                                                {
                                                    IsSyncSignalOk = true;
                                                }
                                                else
                                                {
                                                    IsSyncSignalOk = false;
                                                }
                                            }, null, false);

                                            uibusy_m = false;
                                        });
                                    }
                                    // The pause from the console is reported to the server for
                                    // created, non-local activities.
                                    if (isactivitycreated && !App.isVelbeNix)
                                        UpdateServerRequest();
                                }
                                break;

                            default:
                                break;
                        }
                        // Recorded after handling, so the next frame's cases and the timers above
                        // compare against this state.
                        lastKnownConsoleState = flag;
                        break;

                    // Builds the rate from the payload bytes, lowest byte first, and notes a
                    // change while a restart is pending.
                    case eNotificationOpCode.HeartBeat:
                        {
                            int heartRate = data[1] | data[2] << 8 | data[3] << 16 | data[2] << 24;
                            if(mHaveToRestart)
							{
                                mHasHRChanged = true;
							}
                            // The rate is not pushed to the UI while the app is in the background,
                            // so BeatRate keeps its last foreground value.
                            if (!App.isInBackground)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    BeatRate = heartRate;
                                });
                            }
                            break;
                        }
                    // One tick per treatment second. The watchdog counter is reloaded with 3, so
                    // after a tick the watchdog fires on its fourth silent second.
                    case eNotificationOpCode.ElapsedSecond:
                        mElapseTimeCounter += 1;
                        mTimeOutConsoleCounter = 3;

                        // With Duration 1200 and one tick counted, 1199 s remain, which shows as
                        // "19:59", and the gauge moves to 1 × 360 / 1200 = 0.3 degrees.
                        float remainingTime = Duration - mElapseTimeCounter;
                        var remainingTimeSpan = TimeSpan.FromSeconds(remainingTime);
                        if (!App.isInBackground)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (remainingTime / 60 < 10)
                                {
                                    ElapsedTime = remainingTimeSpan.ToString("mm\\:ss");
                                }
                                else
                                {
                                    ElapsedTime = ((int)(remainingTime / 60)).ToString() + remainingTimeSpan.ToString("\\:ss");
                                }
                                float angle = SecondToAngle(mElapseTimeCounter);
                                if(angle > MaxCircleArc)
								{
                                    angle = MaxCircleArc;
								}
                                ((SessionPage)mPage).GaugeAngle = angle;
                            });
                        }
                        // Progress is saved on the first second and then every full minute (60,
                        // 120, …): reported to the server for server activities, written to local
                        // history otherwise.
                        if ((mElapseTimeCounter % 60 == 0 && mElapseTimeCounter > 0) || mElapseTimeCounter == 1)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "remainingTime:" + remainingTime);
                            App.currentActivity.RealDuration = mElapseTimeCounter;
                            if (isactivitycreated && !App.isVelbeNix)
                            {
                                currentActivityContext = "";
                                currentActivityAction = "PROGRESS";
                                UpdateServerRequest();
                            }
                            if (App.isVelbeNix)
                            {
                                App.lastHistoric.RealDuration = mElapseTimeCounter;
                                App.localdb.SaveHistoricItem(App.lastHistoric);
                            }
                        }
                        // At zero remaining the session completes 500 ms later unless already
                        // Completed. The guard keeps EndOfSession or IdleStateID from completing
                        // it a second time.
                        if (remainingTime == 0 && isEndSessionHandled_m == false)
                        {
                            isEndSessionHandled_m = true;
                            // minuterie écoulée
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                if (UIState != eUIState.Completed)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        UIState = eUIState.Completed;
                                    });
                                }
                                return false;
                            });
                        }
                        break;

                    // The console finished the program. A running, started session completes.
                    case eNotificationOpCode.EndOfSession:
                        // end of session programming
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Session complete, ConsoleState:" + ConsoleState);
                        // When no second was ever counted and the session is neither paused nor
                        // stopped, the end is taken as a request to accept contraindications
                        // again.
                        if (ConsoleState == eConsoleState.Running && mElapseTimeCounter > 0 && isEndSessionHandled_m == false)
                        {
                            isEndSessionHandled_m = true;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                UIState = eUIState.Completed;
                            });
                        }
                        else if (mElapseTimeCounter == 0 && ConsoleState != eConsoleState.Paused && ConsoleState != eConsoleState.Stopped)
                        {
                            SendContraindication();
                        }
                        break;

                    // Byte 1 holds the error code. Each handled code sets a translated message and
                    // an ERROR report. sessionEndPopupMsg is only tested for being non-empty
                    // before reporting.
                    case eNotificationOpCode.Error:
                        {
                            string sessionEndPopupMsg = "";
                            string msgerr = "";
                            var error = (eError)data[1];
                            switch (error)
                            {
                                case eError.NoSynchronizationSignal:
                                    // Sync lost before treatment started: the user is told to
                                    // check the sensor, and OK returns to Initializing to restart
                                    // pre-inflation. The method returns here, so no error is
                                    // reported to the server.
                                    if (mElapseTimeCounter == 0)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SPO2 was removed during preinflation");
                                        // pop up say to check SPO2 cable during preinflation
                                        msgerr = ServerTraduction.GetValue("preinfationspo2error");
                                        IsSyncSignalOk = false;
                                        currentActivityContext = "";
                                        currentActivityAction = "";
                                        sessionEndPopupMsg = "";
                                        DisableConsoleTimeOut();
                                        uibusy_m = true;

                                        DisplayDialog(ServerTraduction.GetValue("error"), msgerr, ServerTraduction.GetValue("ok"), null, () =>
                                        {
                                            ConsoleState = eConsoleState.Initializing;
                                            // restart preinflation
                                        }, null, false);
                                        uibusy_m = false;
                                        
                                        return;
                                    }
                                    else
                                    {
                                        // After treatment started, the error is shown only when
                                        // the console state is Unknowned or SecondCheckStateID. In
                                        // other states msgerr stays empty, so no dialog and no
                                        // report follow.
                                        if (lastKnownConsoleState == eConsoleBelvivexState.Unknowned || lastKnownConsoleState == eConsoleBelvivexState.SecondCheckStateID)
                                        {
                                            // wait pre inflation state
                                            msgerr = ServerTraduction.GetValue("preinfationspo2error");
                                            currentActivityContext = "Error: preinfationspo2error";
                                            currentActivityAction = "ERROR";
                                            IsSyncSignalOk = false;
                                            sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                        }
                                    }
                                    break;
                                // Each remaining code follows one pattern: a message key, a
                                // context for the server, and a non-empty end line that enables
                                // the report below.
                                case eError.PreInflateTimeExceeded:
                                    msgerr = ServerTraduction.GetValue("preInflateTimeExceeded");
                                    currentActivityContext = "Error: preInflateTimeExceeded";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                                case eError.MaxPressureExceeded:
                                    msgerr = ServerTraduction.GetValue("maxPressureExceeded");
                                    currentActivityContext = "Error: maxPressureExceeded";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                                case eError.OutOfBoundsHeartbeatFrequency:
                                    msgerr = ServerTraduction.GetValue("outOfBoundsHeartbeatFrequency");
                                    currentActivityContext = "Error: outOfBoundsHeartbeatFrequency";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                                case eError.Med_Comm_lost:
                                    msgerr = ServerTraduction.GetValue("medcomlost");
                                    currentActivityContext = "Error: communication with medical card lost";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                                case eError.Valves_Com_lost:
                                    msgerr = ServerTraduction.GetValue("valvecomlost");
                                    currentActivityContext = "Error: Communication with valves lost";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                                case eError.Sensor_Com_lost:
                                    msgerr = ServerTraduction.GetValue("sensorcomlost");
                                    currentActivityContext = "Error: Communication with device spo2 lost";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                                default:
                                    msgerr = ServerTraduction.GetValue("unknownError");
                                    currentActivityContext = "Error: unknownError";
                                    currentActivityAction = "ERROR";
                                    sessionEndPopupMsg = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                                    break;
                            }
                            // The error dialog's OK goes through ActionPopUpConsoleErrorOk, which
                            // exits the session.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (msgerr != "")
                                {
                                    
                                    uibusy_m = true;
                                    DisplayDialog(ServerTraduction.GetValue("error"), msgerr, ServerTraduction.GetValue("ok"), null, ActionPopUpConsoleErrorOk, null, false);
                                    uibusy_m = false;
                                }

                            });
                            // Reported only for server activities, and only when one of the cases
                            // above produced an end line.
                            if (isactivitycreated)
                            {
                                if (sessionEndPopupMsg != "")
                                {
                                    UpdateServerRequest();
                                }

                            }
                            break;
                        }
                    // Byte 1 names the peripheral device and byte 2 its link state. Unknown
                    // devices are only logged.
                    case eNotificationOpCode.Communication:
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Device: {0} State: {1}", data[1], data[2]));
                        if (Enum.IsDefined(typeof(eComNotificationDevice), (int)data[1]))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // NoSignal clears the rate and the sync flag, Ok sets the flag,
                                // and an undefined state is treated like NoSignal.
                                if (Enum.IsDefined(typeof(eComNotificationState), (int)data[2]))
                                {
                                    switch ((eComNotificationState)data[2])
                                    {
                                        case eComNotificationState.NoSignal:
                                            BeatRate = 0;
                                            IsSyncSignalOk = false;
                                            break;

                                        case eComNotificationState.Ok:
                                            IsSyncSignalOk = true;
                                            break;
                                    }
                                }
                                else
                                {
                                    IsSyncSignalOk = false;
                                    BeatRate = 0;
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Error unknown state: {0}", data[2]));
                                }
                            });
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Error unknown device: {0}", data[1]));
                        }
                        break;

                    case eNotificationOpCode.Fatal:
                        {
                            // The rest of the frame is UTF-8 text. It is appended to the
                            // translation key of the dialog text and logged as fatal.
                            String s = Encoding.UTF8.GetString(data, 1, data.Length - 1);
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Fatal, LTAG, "Fatal Error Console : " + s);
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("consolefatal" + s), ServerTraduction.GetValue("ok"), null, ActionPopUpConsoleErrorOk, null, false);
                            if (isactivitycreated)
                            {
                                currentActivityContext = "Error: Crash Console";
                                currentActivityAction = "ERROR";
                                UpdateServerRequest();
                            }
                            break;
                        }
                    default:
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Unmanaged notification: 0x{data[0]:X}");
                        break;
                }
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Notification unknown: 0x{data[0]:X}");
            }
        }
        /// <summary>
        /// Maps counted seconds onto the 360-degree gauge: 600 of 1200 seconds gives 180 degrees.
        /// Duration must be non-zero for a finite angle.
        /// </summary>
        private float SecondToAngle(int second)
        {
            return (float)(second * MaxCircleArc) / (float)Duration;
        }
        /// <summary>
        /// When no dialog is open and the views were found, the popup container goes below and the
        /// state grid above it. Otherwise it only logs.
        /// </summary>
        private void RaiseButtonsArea()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RaiseButtonsArea");
            if (mPopupDialogView.IsOpen == false && mPopupContentView != null && mSquareAsoluteLayout != null && mStateGrid != null)
            {
                if(MainThread.IsMainThread == false)
				{
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RaiseButtonsArea Must be executed on main thread !");
                }
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
                mMainAbsoluteLayout.RaiseChild(mStateGrid);
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "RaiseButtonsArea one param is null");
            }
        }
        /// <summary>
        /// Arms the per-second watchdog. The counter is tested before it is decremented, so
        /// starting from 5 it fires on the sixth silent tick, and after an ElapsedSecond reload of
        /// 3 on the fourth.
        /// </summary>
        private void EnableConsoleTimeOut()
        {
            mTimeOutConsoleCounter = TIMEOUT_CONSOLECOM;

            mElapseTimerCancellation = null;
            mElapseTimerCancellation = new CancellationTokenSource();
            // Each timer keeps the token it was started with. DisableConsoleTimeOut cancels the
            // token in the field, and the timer sees that on its next tick.
            CancellationTokenSource cts0 = mElapseTimerCancellation;

            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                if (cts0.IsCancellationRequested) return false;

                // After firing, the timer stops; it is re-armed only by EnableConsoleTimeOut,
                // which runs on TreatmentStateID.
                if (mTimeOutConsoleCounter-- == 0)
                {
                    // Before any treatment second has been counted, a silent console is not
                    // treated as a desync.
                    if (mElapseTimeCounter > 0)
                    {
                        //on ne peux pas faire Get beldario state que si on est sur page session
                        isdesync_m = true;
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetState);
                        float remainingSec = Duration - mElapseTimeCounter;

                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mTimeOutConsoleCounter timeout !!!!!! reamining Time =" + remainingSec);
                        // With more than 15 s left a desync notice is shown. If a second later no
                        // TreatmentStateID has cleared the flag, the user is asked to stop;
                        // otherwise the notice is hidden.
                        if (remainingSec > 15)
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("consoledesynchronization"), null, null, null, null, true);
                            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                            {
                                if (isdesync_m == true)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mTimeOutConsoleCounter consolestopcom !!!!!!");
                                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("consolestopcom"), ServerTraduction.GetValue("ok"), null, () =>
                                    {
                                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop);
                                        ActionPopUpConfirmYes();

                                    }, null, false);
                                }
                                else
                                {
                                    mPopupDialogView.HideDialog();
                                    PageAccessibility = true;
                                }
                                return false;
                            });
                        }
                    }
                    return false;
                }
                else
                {
                    return true;
                }
            });
        }
        /// <summary>
        /// Cancels the current watchdog token. Calling it when no watchdog runs only cancels an
        /// unused token.
        /// </summary>
        private void DisableConsoleTimeOut()
        {
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }
        }

        /// <summary>
        /// Required by IBeaconLister; beacon discovery needs no action on this page.
        /// </summary>
        public void OnBeaconFound()
        {

        }

        /// <summary>
        /// Marks the end as handled so that no later notification completes the session, cancels
        /// the watchdog, and shows an error dialog whose OK exits.
        /// </summary>
        public override void OnBleError(Exception e)
        {
            isEndSessionHandled_m = true;
            DisableConsoleTimeOut();
            base.OnBleError(e);
            uibusy_m = true;
            // e may be null, for example when a saved error is replayed in OnAppearing; the
            // message then ends after the colon.
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : " + e?.ToString(), ServerTraduction.GetValue("ok"), null, ActionPopUpWarningTimeOutConnectionStop, null, false);
            uibusy_m = false;
            currentActivityContext = "Error: Ble error";
            currentActivityAction = "ERROR";

            if (isactivitycreated)
            {
                UpdateServerRequest();
            }
        }
        /// <summary>
        /// Link ready: any open dialog is closed, navigation is unlocked and the notification retry
        /// count reset.
        /// </summary>
        public override void OnAllReady()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAllReady, ConsoleState:" + ConsoleState);
            // BLE connection OK

            uibusy_m = true;
            notiftry = 0;
            IsNavigating_m = false;
            if (mPopupDialogView.IsOpen == true)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " OnAllReady On main thread start ");
                RaiseButtonsArea();

                // Only the first ready event, before CheckConsole, starts the console handshake. A
                // ready event after a reconnect changes no state.
                if (ConsoleState < eConsoleState.CheckConsole) // assumed to be the first time
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Thread: " + Thread.CurrentThread.ManagedThreadId);
                    ConsoleState = eConsoleState.CheckConsole;
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "It is assumed to be disconnected:reconnected?");
                }


                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, " OnComReady On main thread end ");
            });

			uibusy_m = false;
        }

        /// <summary>
        /// Marks the end as handled and cancels the watchdog before the base class handles the
        /// disconnect.
        /// </summary>
        public override void OnBleDisconnect()
        {
            isEndSessionHandled_m = true;
            DisableConsoleTimeOut();
            base.OnBleDisconnect();

            LoggerHelper.Log(LoggerHelper.eLogLevel.Fatal, LTAG, "OnBleDisconnect: ConsoleState:" + ConsoleState);

            // Losing the link once the handshake began ends the session: the error is reported and
            // an OK dialog leads to Exiting. Before that point the connection is simply restarted
            // unless the page is exiting.
            if (ConsoleState >= eConsoleState.CheckConsole)
            {
                if (isactivitycreated)
                {
                    currentActivityContext = "Error: Ble disconnection";
                    currentActivityAction = "ERROR";
                    UpdateServerRequest();
                }

                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleDisconnect: before displaying popup");
                uibusy_m = true;
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("connectionlost") + " " + ServerTraduction.GetValue("lostduringsession"), ServerTraduction.GetValue("ok"), null, () =>
                {
                    ConsoleState = eConsoleState.Exiting;
                }, null, false);

				uibusy_m = false;
            }
            else
            {
                {
                    // Exiting is excluded so a disconnect caused by leaving does not reconnect.
                    if (ConsoleState != eConsoleState.Exiting)
                    {
                        StartConnection();
                    }
                }
            }
        }



        /// <summary>
        /// Passes StartConnection and ExitSession as the two outcomes of the BLE and location
        /// permission check, with the texts for its messages.
        /// </summary>
        private void SetAndCheckPermission()
        {
            SetPermissionAction(StartConnection,
                                ExitSession,
                                ServerTraduction.GetValue("stop"),
                                ServerTraduction.GetValue("errorlocation"),
                                ServerTraduction.GetValue("errorbleperm"));
        }
        // Connection to BELDARIO

        private void SendContraindication()
        {
            // Sends AcceptContraindications with the single retry. It runs 100 ms after entering
            // Initializing, on each init subscription retry, and when EndOfSession arrives before
            // the session started.
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SendContraindication");
            if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.AcceptContraindications))
			{
                if (bleComStatus_m == eComBleState.ComReady)
                {
                    BLEService.Instance.SendMainAppCommand(eCommandOpCode.AcceptContraindications);
                }

            }
        }

        /// <summary>
        /// Sends the session header and then schedules one SendSessionPoint per care point.
        /// </summary>
        private void SendSessionData()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SendSessionData");
            // Three bytes: planned minutes, reference pressure and point count, each truncated to
            // a byte, so a value of 300 would be sent as 44.
            byte[] sessionData = new byte[3];
            sessionData[0] = (byte)App.currentActivity.Duration;
            sessionData[1] = (byte)App.currentCare.RefPressure;
            sessionData[2] = (byte)App.currentCare.ListPoints.Count;

            if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetSessionData, sessionData))
            {
                if (bleComStatus_m == eComBleState.ComReady)
                {
                    // special case, we force start command marshalling, even if commands marshalling is not ready, because it is mandatory
                    BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetSessionData, sessionData);
                }
            }
            msessionPointIndex = 0;
            // Points go out 100 ms apart (100, 200, 300 ms for three points). Every call sends the
            // point at msessionPointIndex and advances it, so the sending order follows the timer
            // order.
            for (int i = 0; i < App.currentCare.ListPoints.Count; i++)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds((100 * (i + 1))), () =>
                {
                    SendSessionPoint();
                    return false;
                });
            }

            sessionData = null;
        }
        /// <summary>
        /// Sends the next care point as four bytes (position, time, pressure, zone), with a fifth
        /// Systole byte for firmware above 1.1.
        /// </summary>
        private void SendSessionPoint()
        {
            bool neednewSessionPoint = false;
            int Major = 0;
            int Minor = 0;
            if (App.currentCare != null && msessionPointIndex < (byte)App.currentCare.ListPoints.Count)
            {
                // The firmware string is read as "major.minor": "1.2" or "2.0" give five bytes,
                // "1.1" gives four. A major part that does not parse leaves both at zero, which
                // also gives four.
                if (App.appParam.Firmware != "")
                {
                    string[] lsttype = App.appParam.Firmware.Split(new char[] { '.' });
                    if (lsttype.Length >= 2)
                    {
                        try
                        {
                            Major = int.Parse(lsttype[0]);
                            Minor = int.Parse(lsttype[1]);
                        }
                        catch (Exception)
                        {

                        }
                        // Greater than 1.1 means a major above 1, or major 1 with a minor above 1.
                        if (Major > MAJOR_NOSYS || (Major == MAJOR_NOSYS && Minor > MINOR_NOSYS))
                        {
                            neednewSessionPoint = true;
                        }
                    }
                }
                // An index past the last point is only logged, so surplus timer calls send
                // nothing.
                byte[] sessionPointData;
                if (neednewSessionPoint == true)
                {
                    sessionPointData = new byte[5];
                }
                else
                {
                    sessionPointData = new byte[4];
                }
                sessionPointData[0] = (byte)App.currentCare.ListPoints[msessionPointIndex].Position;
                sessionPointData[1] = (byte)App.currentCare.ListPoints[msessionPointIndex].Time;
                sessionPointData[2] = (byte)App.currentCare.ListPoints[msessionPointIndex].Pressure;
                sessionPointData[3] = (byte)App.currentCare.ListPoints[msessionPointIndex].Zone;
                if (neednewSessionPoint == true)
                {
                    sessionPointData[4] = (byte)App.currentCare.ListPoints[msessionPointIndex].Systole;
                }

                msessionPointIndex++;
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SendSessionPoint :" + BitConverter.ToString(sessionPointData).Replace("-", " "));
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetSessionDataPoint, sessionPointData))
                {
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        // special case, we force start command marshalling, even if commands marshalling is not ready, because it is mandatory
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetSessionDataPoint, sessionPointData);
                    }
                }
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SendSessionPoint : Error in msessionPointIndex:" + msessionPointIndex);
            }

        }

        /// <summary>
        /// Handles the activity creation answer and, on success or when working offline, prepares
        /// the local history item before starting permissions and the device check.
        /// </summary>
        public void EndActivityCreation(ActivityJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndActivityCreation:" + result.Ok);
            bool ok = false;
            // Late or foreign answers are dropped: the call is accepted only while App.servertimer
            // exists and its request text names this callback and this instance.
            if (App.servertimer == null)
            {
                return;
            }
            // The timer is stopped and cleared before anything else, so a second answer to the
            // same request returns early.
            if (!App.servertimer.GetRequest().Contains("EndActivityCreation") || !App.servertimer.GetRequest().Contains(this.ToString()))
            {
                return;
            }
            App.servertimer?.Stop();
            App.servertimer = null;
            // With an id the activity is created and reported later. Without one, or on failure,
            // the session goes on offline with id 0 only when a local database exists; otherwise
            // an error dialog leads to exit.
            if (result.Ok)
            {
                if (result.Activity.Id.HasValue)
                {
                    App.currentActivity.ID = result.Activity.Id.Value;
                    isactivitycreated = true;
                    ok = true;
                }
                else if (!App.localdbOk)
                {
                    DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("serveractivityIdnull"), ServerTraduction.GetValue("ok"), null, ExitSession, null, false);
                }
                else
                {
                    App.currentActivity.ID = 0;
                    ok = true;
                }
            }
            else
            {
                if (!App.localdbOk)
                {
                    DisplayDialog(ServerTraduction.GetValue("servererror"), result.Msg, ServerTraduction.GetValue("ok"), null, ExitSession, null, false);
                }
                else
                {
                    App.currentActivity.ID = 0;
                    ok = true;
                }
            }
            // The history item is created or overwritten from the current activity with zero
            // rating and duration.
            if (ok)
            {
                if (App.lastHistoric == null)
                {
                    App.lastHistoric = new HistoricItem()
                    {
                        ID = App.currentActivity.ID,
                        SessionID = App.currentActivity.SessionID,
                        Duration = App.currentActivity.Duration,
                        RunningDate = App.currentActivity.RunningDate,
                        RunningTime = App.currentActivity.RunningTime,
                        UserID = App.currentUser.ID,
                        Rating = 0,
                        RealDuration = 0
                    };
                }
                else
                {
                    App.lastHistoric.ID = App.currentActivity.ID;
                    App.lastHistoric.SessionID = App.currentActivity.SessionID;
                    App.lastHistoric.Duration = App.currentActivity.Duration;
                    App.lastHistoric.RunningDate = App.currentActivity.RunningDate;
                    App.lastHistoric.RunningTime = App.currentActivity.RunningTime;
                    App.lastHistoric.UserID = App.currentUser.ID;
                    App.lastHistoric.Rating = 0;
                    App.lastHistoric.RealDuration = 0;
                }

                // Offline activities get the next local history id: the last stored id plus one.
                if (App.currentActivity.ID == 0)
                {
                    int lasthistoricid = App.localdb.GetLastHistoricID();
                    lasthistoricid++;
                    App.lastHistoric.ID = lasthistoricid;
                }

                // In local-only mode the item is saved and its id replaced with the one stored for
                // the user's newest history entry.
                if (App.isVelbeNix)
                {
                    App.localdb.SaveHistoricItem(App.lastHistoric);
                    HistoricItem hr = App.localdb.GetLastHistoric(App.currentUser.ID)[0];

                    if (hr != null)
                    {
                        App.lastHistoric.ID = hr.ID;
                    }
                }
                SetAndCheckPermission();
                CheckDevice();

            }
        }

        /// <summary>
        /// Same request check and timer release as EndActivityCreation. A failed start is written
        /// to the local server file as a PLAY line with the counted seconds.
        /// </summary>
        private void EndActivityStarted(ActivityJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndActivityStarted:" + result.Ok);

            if (App.servertimer == null)
            {
                return;
            }
            if (!App.servertimer.GetRequest().Contains("EndActivityStarted") || !App.servertimer.GetRequest().Contains(this.ToString()))
            {
                return;
            }
            App.servertimer?.Stop();
            App.servertimer = null;
            // Only failures are kept; a successful answer needs no further action.
            if (!result.Ok)
            {
                SaveSessionProgress(App.currentAccount.ID + "," + App.currentActivity.ID + ",PLAY,server error," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n");
            }
        }
        /// <summary>
        /// Appends one line to server.txt in the app's file folder. Callers format each line as
        /// comma-separated fields ending with ";\r\n".
        /// </summary>
        public static void SaveSessionProgress(string info)
		{

            string filename = Path.Combine(App.myFileService.GetPath(), "server.txt");
            File.AppendAllText(filename, info);

        }

        /// <summary>
        /// Online and not local-only: a timer whose action repeats the creation request is started,
        /// then the request is sent. On an exception, the timer and request are rebuilt once.
        /// Otherwise the offline path runs through EndActivityCreation.
        /// </summary>
        private void CreateSession()
        {
            if (App.isVelbeNix == false && App.isInternetOk == true)
            {
                try
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request createActivity");
                    // The timer is armed with the same callback the request uses, so
                    // EndActivityCreation's request check accepts both the real answer and a
                    // timeout.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndActivityCreation, () =>
                    {
                        BeldarioServerCom.Callback(
                        App.com.ActivityCreation(App.currentUser.ID, App.currentActivity.SessionID,
                            (int)App.selectedDevice.Id,
                            App.currentActivity.Duration, null,
                            0,
                            null,
                            null), EndActivityCreation);
                    });
                    App.servertimer.Start();

                    BeldarioServerCom.Callback(
                        App.com.ActivityCreation(App.currentUser.ID, App.currentActivity.SessionID,
                            (int)App.selectedDevice.Id,
                            App.currentActivity.Duration, null,
                            0,
                            null,
                            null), EndActivityCreation);
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "Activity creation request failed: " + e);
                    // One rebuild after the first failure; a second exception falls through to the
                    // dialog or the offline path.
                    try
                    {
                        App.servertimer?.Stop();
                        App.servertimer = null;
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndActivityCreation, () =>
                        {
                            BeldarioServerCom.Callback(
                            App.com.ActivityCreation(App.currentUser.ID, App.currentActivity.SessionID,
                                (int)App.selectedDevice.Id,
                                App.currentActivity.Duration, null,
                                0,
                                null,
                                null), EndActivityCreation);
                        });
                        App.servertimer.Start();

                        BeldarioServerCom.Callback(
                        App.com.ActivityCreation(App.currentUser.ID, App.currentActivity.SessionID,
                            (int)App.selectedDevice.Id,
                            App.currentActivity.Duration, null,
                            0,
                            null,
                            null), EndActivityCreation);

                    }
                    catch (Exception e2)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Fatal, LTAG, "Activity creation request failed: " + e2);
                        App.servertimer?.Stop();
                        App.servertimer = null;
                        // Without a local database the session cannot go on offline, so the user
                        // is told and the session exits.
                        if (!App.localdbOk)
                        {
                            IsWaiting = false;
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + " " + ServerTraduction.GetValue("errorcreation"), ServerTraduction.GetValue("ok"), null, () =>
                            {
                                ConsoleState = eConsoleState.Exiting;

                            }, null, false);

                        }
                        else
                        {
                            App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndActivityCreation);
                            App.servertimer.Start();

                            var res = new ActivityJsonResult
                            {
                                Ok = false,
                                Msg = ServerTraduction.GetValue("servertimeout")
                            };
                            EndActivityCreation(res);

                        }
                    }
                }
            }
            else
            {
                // Offline or local-only: the timer exists only so that EndActivityCreation accepts
                // the failed result passed to it at once.
                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndActivityCreation);
                App.servertimer.Start();

                var res = new ActivityJsonResult
                {
                    Ok = false,
                    Msg = ServerTraduction.GetValue("servertimeout")
                };
                EndActivityCreation(res);

            }


        }
        /// <summary>
        /// Turns each pair of hex digits into a byte: "0A1F" gives 0x0A and 0x1F. A trailing odd
        /// character is ignored, and a pair that is not hex throws FormatException.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length / 2)
                             .Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16))
                             .ToArray();
        }
        /// <summary>
        /// Reports the current action and context with the counted seconds. Without a logged user
        /// or network access, or when the call fails, the same data is appended to server.txt.
        /// </summary>
        private void UpdateServerRequest()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "UpdateServerRequest: " + currentActivityAction + "  " + currentActivityContext);
            // Clamps the counter itself to the planned minutes × 60, so later reports and
            // ExitSession never use more than the planned length.
            if (mElapseTimeCounter > App.currentActivity.Duration * 60)
            {
                mElapseTimeCounter = App.currentActivity.Duration * 60;
            }
            // The fallback line is built now, while the server call inside the task reads the
            // action, context and counter when the task runs.
            var info = App.currentAccount.ID + "," + App.lastHistoric.ID + "," + currentActivityAction + ",server error: " + currentActivityContext + "," + mElapseTimeCounter.ToString() + "," + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";

            // The request runs on a background task. A result that is not Ok and any exception
            // both end in the saved fallback line.
            if (App.isUserLogged == true && App.isInternetOk == true)
            {
				Task.Run(async () =>
				{
					string tosaved = info;
					try
					{
						var actstate = await App.com.ActivityState(App.lastHistoric.ID, currentActivityAction, currentActivityContext, mElapseTimeCounter);
						if (actstate.Ok == false)
						{
							SaveSessionProgress(tosaved);
						}
					}
					catch (Exception)
					{
						SaveSessionProgress(tosaved);
					}
				});
			}
            else
            {
                SaveSessionProgress(info);
            }
        }


        /// <summary>
        /// UI states behind the button layouts. Initializing is the default value, and only
        /// Completed has no image entry.
        /// </summary>
        private enum eUIState
        {
            Initializing = 0,
            IdleWarn,
            Idle,
            Running,
            Paused,
            PausedAndWarn,
            Completed
        }
        /// <summary>
        /// State image file per UI state, appended to EmbbededImageLocation. Running shows the halt
        /// image, which WaitForPlayCommandStateID looks for, and both paused states share one
        /// image.
        /// </summary>
        private static readonly Dictionary<eUIState, String> imageDictionary = new Dictionary<eUIState, String>
        {
            { eUIState.Initializing, "session_start.png" },
            { eUIState.IdleWarn, "session_start.png" },
            { eUIState.Idle, "session_start.png" },
            { eUIState.Running, "session_halt.png" },
            { eUIState.Paused, "session_stop.png" },
            { eUIState.PausedAndWarn, "session_stop.png" }
        };
    }
}
