/*
 * Runs an after-sales test screen that checks the motors, SpO2 sensor, valves and LEDs of a
 * connected BLE device and shows the readings in popup dialogs. Tapping a list item calls
 * OnTestSelected, which stores the test in ItemSelected_m and starts its sequence. BLE
 * notifications come back through OnDataReceived, which formats readings and redisplays them.
 * PopupYes, PopupNo and the timeouts end a test through ActionPopUpTestClose, which frees the page
 * for the next test. Motor and valve tests share StartInflation and StopInflation, which hold off
 * while iswaitingfortemp is set so motor commands do not interleave with temperature polling. The
 * motor timeout, SpO2 timeout and LED blink timers all share one CancellationTokenSource and one
 * tick counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Input;
using Xamarin.Forms;
using BrimeRel;
using BrimeRel.Models;
using BrimeRel.Themes;
using BrimeRel.Views;
using Xamarin.Essentials;

namespace BrimeRel.ViewModels
{
    public class AfterSalesServiceViewModel : BLEConnectedViewModel, IBeaconLister
    {
        private const int TimeOutSPO2 = 20;
        /// <summary>
        /// Holds the value shown on the heart beat line in bpm. It is filled by HeartBeat
        /// notifications, and zero means no reading, which is displayed as "__".
        /// </summary>
        private int Spo2value_m = 0;
        /// <summary>
        /// Holds the value shown on the oximetry line in percent. Zero means no reading and is
        /// displayed as "__ %".
        /// </summary>
        private int Oxymetry_m = 0;
        /// <summary>
        /// Set to 1 by an Ok Communication notification and to 0 by NoSignal or an unknown state.
        /// Any positive value stops the SpO2 timeout timer.
        /// </summary>
        private int Com_m = 0;
        /// <summary>
        /// The test in progress. While it is non-null, OnTestSelected ignores new taps. It is
        /// cleared only by ActionPopUpTestClose and OnBleDisconnect.
        /// </summary>
        AfterSalesServiceTest ItemSelected_m = null;
        private bool showPID_m = false;
        /// <summary>
        /// Set around each DisplayDialog call so that OnDataReceived drops notifications that
        /// arrive during that synchronous span.
        /// </summary>
        private bool uibusy_m = false;

        public bool ShowPID
        {
            get { return showPID_m; }
            set
            {
                if (value != showPID_m)
                {
                    showPID_m = value;
                    OnPropertyChanged("ShowPID");
                }
            }
        }

        private int mTimeOutCounter; // count based timer (500ms tick)
        private CancellationTokenSource mElapseTimerCancellation; // trigger to cancel current active timer
        /// <summary>
        /// True from the moment the motor is started in StartInflation until StopInflation actually
        /// stops it. It also makes the motor timeout timer end when it turns false.
        /// </summary>
        private bool ismotorOn_m = false;
        public readonly int PRESSURETEST = 20;
        /// <summary>
        /// Number of seconds to wait after a ValveOpening notification before asking the user to
        /// stop the valve test.
        /// </summary>
        public readonly int VALVE_TEST_TIME = 5;
        /// <summary>
        /// Reference pocket number. The valve index passed to OpenCloseValve is REF_POCKET - 1.
        /// </summary>
        public readonly int REF_POCKET = 4;
        /// <summary>
        /// Counted in 500 ms ticks. With the post-decrement check in EnableMotorTimeOut, 60 gives
        /// 61 ticks, about 30.5 s.
        /// </summary>
        private readonly int MOTOR_TIMEOUT = 60;
        /// <summary>
        /// Also used as a tick count in EnableSPO2TimeOut, where 20 gives 21 ticks of 500 ms, about
        /// 10.5 s. SPO2Test instead uses it as seconds.
        /// </summary>
        private readonly int SPO2_TIMEOUT = 20;

        /// <summary>
        /// Prefix for embedded image resources. For example, "Ass_Motor" resolves to
        /// "BrimeRel.Images.&lt;theme&gt;.Ass_Motor.png".
        /// </summary>
        private readonly string EmbbededImageLocation = "BrimeRel.Images." + ThemeManager.CurrentThemeFile();

        private int temp1_m = 0;
        private int temp2_m = 0;
        private int maxtemp1_m = 0;
        private int maxtemp2_m = 0;
        /// <summary>
        /// True from the moment a GetTemp request is sent until the reply has been handled without
        /// a new request. StartInflation and StopInflation keep retrying every 250 ms while it is
        /// true.
        /// </summary>
        private bool iswaitingfortemp = false;


        private Xamarin.Forms.Color testresult_m = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["BackgroundColor"];
        public Xamarin.Forms.Color TestResult
        {
            get
            {
                return testresult_m;
            }
            set
            {
                if (value != testresult_m)
                {
                    testresult_m = value;
                    OnPropertyChanged("TestResult");
                }
            }
        }

        /// <summary>
        /// Last brightness value sent by LedBlinking. It alternates between 1 and 100.
        /// </summary>
        private int CurrentLedValue_m = 1;

        public ICommand OnListViewItemSelected { get; protected set; }
        public ICommand PIDCommand { get; protected set; }

        private static readonly Dictionary<AfterSalesServiceTest.Test, string> iconImage = new Dictionary<AfterSalesServiceTest.Test, string>()
        {
            { AfterSalesServiceTest.Test.MOTORS, "Ass_Motor" },
            { AfterSalesServiceTest.Test.SPO2, "Ass_SpO2" },
            { AfterSalesServiceTest.Test.VALVES, "Ass_Valve" },
            { AfterSalesServiceTest.Test.LED,"Ass_Led" },
        };
        /// <summary>
        /// Must contain an entry for every Test value. The constructor and the valve branch of
        /// OnTestSelected index it directly and would throw KeyNotFoundException on a missing one.
        /// </summary>
        public static readonly Dictionary<AfterSalesServiceTest.Test, string> labelDictionary = new Dictionary<AfterSalesServiceTest.Test, string>()
        {
            { AfterSalesServiceTest.Test.MOTORS, "Moteurs" },
            { AfterSalesServiceTest.Test.SPO2, "SpO2" },
            { AfterSalesServiceTest.Test.VALVES, "Vannes" },
            { AfterSalesServiceTest.Test.LED,"Leds" },
        };

        /// <summary>
        /// Static, so every instance of this view model shares the same list of tests.
        /// </summary>
        public static ObservableCollection<AfterSalesServiceTest> mItems { get; private set; }
        public ObservableCollection<AfterSalesServiceTest> Items
        {
            get
            {
                return mItems;
            }
            set
            {
                mItems = value;
                OnPropertyChanged("Items");
            }
        }

        /// <summary>
        /// Starts the chosen test only when the BLE link is ready, no other test is running, and
        /// the item has not been run yet. Setting NavBackImgSrc to null disables the back button
        /// until ActionPopUpTestClose restores it.
        /// </summary>
        private void OnTestSelected(object test)
        {
            if (test is null || bleComStatus_m != eComBleState.ComReady || ItemSelected_m != null)
                return; //still processing a previous test
            NavBackImgSrc = null;

            AfterSalesServiceTest stest_l = (AfterSalesServiceTest)test;
            if (stest_l == null)
                return;
            if (stest_l.State != AfterSalesServiceTest.TestState.NOTRUNNED)
                return;

            // Marks the test as running before it starts. This blocks further selections and lets
            // OnDataReceived route notifications to this test.
            ItemSelected_m = stest_l;
            switch (stest_l.TestId)
            {
                case AfterSalesServiceTest.Test.MOTORS:
                    MotorTest();
                    break;
                case AfterSalesServiceTest.Test.SPO2:
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnTestSelected : SPO2");
                    uibusy_m = true;
                    // The SpO2 test only asks for a finger and arms a timeout. The readings then
                    // arrive as notifications in OnDataReceived.
                    DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("putfinger2"), "", "", null, null, false);
                    uibusy_m = false;
                    EnableSPO2TimeOut();
                    break;
                case AfterSalesServiceTest.Test.VALVES:
                    // Mask devices inflate directly and prompt after 500 ms. Other devices save
                    // the current state of each test and open a dedicated valve page instead.
                    if (App.selectedDevice.Model.SpareType.Contains("mask"))
                    {
                        StartInflation();
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            DisplayDialog(ServerTraduction.GetValue("resulttest"), ServerTraduction.GetValue("stopvalvetest"), ServerTraduction.GetValue("ok"),
                                null, PopupYes, null, false);
                            return false;
                        });
                    }
                    else
                    {
                        for (int c = 0; c < mItems.Count; c++)
                        {
                            // Casts the list index c back to a Test value. This relies on the list
                            // being built in Enum.GetValues order, with the enum values equal to
                            // their positions.
                            Preferences.Set(labelDictionary[(AfterSalesServiceTest.Test)c], (int)mItems[c].State);
                        }
                        Application.Current.MainPage.Navigation.PushAsync(new ValvesTestPage());
                    }
                    break;
                case AfterSalesServiceTest.Test.LED:
                    try
                    {
                         LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnTestSelected : LED");
                    }
                    catch (Exception exc)
                    { }
                   
                        uibusy_m = true;
                        // PopupYes is the close action. It stops the blinking timer and restores
                        // the saved LED state.
                        DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("stopblinkingleds"), ServerTraduction.GetValue("ok"),
                            null, PopupYes, null, false);
                        uibusy_m = false;

                        EnableBlinkingLed();
                   
                    break;
            }
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Selected item = " + stest_l.TestId.ToString());
        }
        /// <summary>
        /// Common end of every test. It re-enables the back button, clears ItemSelected_m so
        /// another test can be chosen, and hides the popup if it is open.
        /// </summary>
        private void ActionPopUpTestClose()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ActionPopUpTestClose");
            NavBackImgSrc = BackImgSrc;

            ItemSelected_m = null;
            if (mPopupDialogView.IsOpen)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
        }

        /// <summary>
        /// Builds one NOTRUNNED item per Test value, in enum order, with its label and icon. The
        /// PID entry is shown only when the current account email equals App.AdminEmail.
        /// </summary>
        public AfterSalesServiceViewModel()
        {
            LTAG = "SAVPage";

            Items = new ObservableCollection<AfterSalesServiceTest>();
            foreach (AfterSalesServiceTest.Test test_l in Enum.GetValues(typeof(AfterSalesServiceTest.Test)))
            {
                Items.Add(new AfterSalesServiceTest {
                  TestId = test_l,
                  Name = labelDictionary[test_l],
                  Icon = IconSource(test_l),
                  State = AfterSalesServiceTest.TestState.NOTRUNNED,
                  TestLabel = ServerTraduction.GetValue("totest"),
                  StateImg = GetStateImg("startSession")
            });
            }

            OnListViewItemSelected = new Command<Object>(OnTestSelected);
            PIDCommand = new Command(() => OnPID());

            if (App.currentAccount.Email == App.AdminEmail)
            {
                ShowPID = true;
            }
        }

        /// <summary>
        /// Returns null for tests that have no entry in iconImage, so the item has no icon.
        /// </summary>
        private ImageSource IconSource(AfterSalesServiceTest.Test test)
        {
            if (iconImage.TryGetValue(test, out string str))
                return ImageSource.FromResource(EmbbededImageLocation + "." + str + ".png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
            return null;
        }

        private ImageSource GetStateImg(string str)
        {
            return ImageSource.FromResource(EmbbededImageLocation + "." + str + ".png", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }

        /// <summary>
        /// Clears iswaitingfortemp so that no pending inflation retry loop keeps waiting, then
        /// navigates to ParametersPage.
        /// </summary>
        protected override void OnBack()
        {
            iswaitingfortemp = false;
            mPage.Navigate(new ParametersPage());
        }

        /// <summary>
        /// Always returns true to mark the hardware back press as handled. It navigates only when
        /// NavBackImgSrc is set, which means no test is running.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            if (NavBackImgSrc != null)
                OnBack();
            return true;
        }

        /// <summary>
        /// On the first appearance it looks up the page, popup and layout views and registers the
        /// permission flow with StartConnection as the success action. CheckPopUp runs on every
        /// appearance with the first-appearance flag.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m == true)
            {
                mPage = (AfterSalesServicePage)CustomViewExtensions.GetCurrentPage();

                mPopupContentView = mPage.FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((AfterSalesServicePage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = mPage.FindByName<AbsoluteLayout>("mainAbsoluteLayout");

                SetPermissionAction(StartConnection, OnBack, ServerTraduction.GetValue("stop"), ServerTraduction.GetValue("errorlocationsav"),
                                    ServerTraduction.GetValue("errorblepermsav"));
                SetFocusOnAppearing(null, () => CheckDevice());
            }
            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        /// <summary>
        /// Subscribes to device notifications once the link is ready. Without this, OnDataReceived
        /// receives nothing.
        /// </summary>
        public override void OnAllReady()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "OnComReady");
            BLEService.Instance.SubscribeToNotif();
        }

        public override void OnBleError(Exception e)
        {
            base.OnBleError(e);

            // The error dialog's close action is OnBack, so dismissing it leaves the page.
            uibusy_m = true;
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : " + e.ToString(), ServerTraduction.GetValue("ok"),
                          null, OnBack, null, false);
            uibusy_m = false;
        }

        /// <summary>
        /// Clears the waiting flag and the running test so that the inflation loops stop deferring
        /// and a new test can start after reconnection through CheckDevice.
        /// </summary>
        public override void OnBleDisconnect()
        {
            base.OnBleDisconnect();

            iswaitingfortemp = false;

            ItemSelected_m = null;
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("connectionlost"), ServerTraduction.GetValue("ok"),
                          null, CheckDevice, null, true);
        }

        /// <summary>
        /// Dispatches on the first byte as an eNotificationOpCode. Empty packets and unknown
        /// opcodes are logged and dropped. Each branch reads fixed positions after the opcode, and
        /// only the temperature branch checks the packet length.
        /// </summary>
        public override void OnDataReceived(byte[] data)
        {
            if (uibusy_m)
                return;
            if (data.Length < 1)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDataReceived: invalid data length");
                return;
            }

            if (!Enum.IsDefined(typeof(eNotificationOpCode), (int)data[0]))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Notification unknown: 0x{0:X}", data[0]));
                return;
            }

            eNotificationOpCode opcode = (eNotificationOpCode)data[0];
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Notification: {0}", opcode.ToString()));
            if (opcode == eNotificationOpCode.HeartBeat)
            {
                if (ItemSelected_m != null)
                {
                    if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.SPO2)
                    {
                        // Combines the payload bytes with the lowest byte first. For example,
                        // bytes 72, 0, 0 give 72, which is shown as "72 bpm". At least four bytes
                        // are needed, or the indexing throws IndexOutOfRangeException.
                        Spo2value_m = data[1] | (data[2] << 8) | (data[3] << 16) | (data[2] << 24);

                        string str_l = ServerTraduction.GetValue("heartbeat") + " : " + Spo2value_m.ToString() + " " + ServerTraduction.GetValue("bpm") + "\n" + ServerTraduction.GetValue("oxymetry") + " : ";
                        // The other reading may not have arrived yet, so a zero is shown as a "__"
                        // placeholder.
                        if (Oxymetry_m == 0)
                        {
                            str_l += "__ %";
                        }
                        else
                        {
                            str_l += Oxymetry_m.ToString() + " %";
                        }

                        uibusy_m = true;
                        DisplayDialog(ServerTraduction.GetValue("resulttest"), str_l, ServerTraduction.GetValue("ok"),
                            null, PopupYes, null, false);
                        uibusy_m = false;
                    }
                }
            }
            else if (opcode == eNotificationOpCode.Oxymetry)
            {
                if (ItemSelected_m != null)
                {
                    if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.SPO2)
                    {
                        // Uses the same byte assembly as the heart beat. The dialog is rebuilt
                        // with both values each time either one changes.
                        Oxymetry_m = data[1] | (data[2] << 8) | (data[3] << 16) | (data[2] << 24);
                        string str_l = ServerTraduction.GetValue("heartbeat") + " : ";
                        if (Spo2value_m == 0)
                        {
                            str_l += "__ " + ServerTraduction.GetValue("bpm") + "\n";
                        }
                        else
                        {
                            str_l += Spo2value_m.ToString() + " " + ServerTraduction.GetValue("bpm") + "\n";
                        }
                        str_l += ServerTraduction.GetValue("oxymetry") + " : " + Oxymetry_m.ToString() + " %";

                        uibusy_m = true;
                        DisplayDialog(ServerTraduction.GetValue("resulttest"), str_l, ServerTraduction.GetValue("ok"),
                            null, PopupYes, null, false);
                        uibusy_m = false;
                    }
                }
            }
            else if (opcode == eNotificationOpCode.ParamType)
            {
                if (ItemSelected_m != null)
                {
                    if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.MOTORS)
                    {
                        // A temperature reply is expected to carry exactly two bytes after the
                        // opcode: motor 1 and motor 2. Replies of any other length are ignored,
                        // and iswaitingfortemp stays set.
                        if (data.Length == 3)
                        {
                            temp1_m = data[1];
                            temp2_m = data[2];

                            string devicetype_l = App.selectedDevice.Model.SpareType;
                            string str_l = ServerTraduction.GetValue("temperature") + "\n" + ServerTraduction.GetValue("motor");

                            // Mask devices have a single motor, so only one unnumbered line is
                            // shown and the second temperature is not displayed.
                            if (!devicetype_l.Contains("mask"))
                            {
                                str_l += " 1 : ";
                            }
                            else
                            {
                                str_l += " : ";
                            }
                            if (temp1_m > 0)
                            {
                                str_l += temp1_m.ToString();
                            }
                            else
                            {
                                str_l += "__";
                            }
                            str_l += "°C";
                            // The max values are read from Preferences in MotorTest. Zero or less
                            // hides the "(max : …)" line.
                            if (maxtemp1_m > 0)
                            {
                                str_l += "\n(max : " + maxtemp1_m.ToString() + "°C)";
                            }

                            if (!devicetype_l.Contains("mask"))
                            {
                                str_l += "\n" + ServerTraduction.GetValue("motor") + " 2 :";
                                if (temp2_m > 0)
                                {
                                    str_l += temp2_m.ToString();
                                }
                                else
                                {
                                    str_l += "__";
                                }
                                str_l += "°C";
                                if (maxtemp2_m > 0)
                                {
                                    str_l += "\n(max : " + maxtemp2_m.ToString() + "°C)";
                                }
                            }


                            uibusy_m = true;
                            DisplayDialog(ServerTraduction.GetValue("resulttest"), str_l, ServerTraduction.GetValue("ok"),
                            null, PopupYes, null, false);
                            uibusy_m = false;

                            // Polls again unless the motor is running with 10 or fewer ticks left,
                            // which is roughly the last 5 s. Stopping the requests then clears
                            // iswaitingfortemp so that StopInflation can proceed when the timeout
                            // fires.
                            if ((mTimeOutCounter > 10 && ismotorOn_m) || !ismotorOn_m)
                            {

                                // If the first send fails, it is retried once, but only while the
                                // link is still ComReady.
                                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp, null))
                                {
                                    if (bleComStatus_m == eComBleState.ComReady)
                                    {
                                        //renvoi l'ordre une 2eme fois
                                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp, null);
                                    }
                                }
                                // Each reply triggers the next request, so temperatures keep
                                // refreshing for as long as this branch keeps re-sending.
                                iswaitingfortemp = true;
                            }
                            else
                            {
                                iswaitingfortemp = false;
                            }
                        }
                    }
                    else
                    {
                        iswaitingfortemp = false;
                    }
                }
                else
                {
                    iswaitingfortemp = false;
                }
            }
            else if (opcode == eNotificationOpCode.ValveOpening)
            {
                // Gives the valves VALVE_TEST_TIME seconds, 5 here, before asking the user to end
                // the test.
                Device.StartTimer(TimeSpan.FromSeconds(VALVE_TEST_TIME), () =>
                {
                    DisplayDialog(ServerTraduction.GetValue("resulttest"), ServerTraduction.GetValue("stopvalvetest"), ServerTraduction.GetValue("ok"),
                        null, PopupYes, null, false);
                    return false;
                });
            }
            else if (opcode == eNotificationOpCode.Communication)
            {
                // data[1] is the device and data[2] is its state. The previous readings are kept
                // so the dialog is shown only if something had been measured before.
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Device: {0} State: {1}", data[1], data[2]));

                int oldSpo2 = Spo2value_m;
                int oldHeartBeat = Oxymetry_m;
                if (Enum.IsDefined(typeof(eComNotificationDevice), (int)data[1]))
                {
                    if (Enum.IsDefined(typeof(eComNotificationState), (int)data[2]))
                    {
                        switch ((eComNotificationState)data[2])
                        {
                            // Losing the signal clears both readings and Com_m. The dialog that
                            // follows then shows "__" placeholders.
                            case eComNotificationState.NoSignal:
                                Spo2value_m = 0;
                                Oxymetry_m = 0;
                                Com_m = 0;
                                break;
                            case eComNotificationState.Ok:
                                // Com_m becomes 1, which makes the SpO2 timeout timer stop on its
                                // next tick.
                                Com_m = 1;
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // An unknown state is treated like NoSignal and resets all readings.
                        Spo2value_m = 0;
                        Oxymetry_m = 0;
                        Com_m = 0;

                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Error unknown state: {0}", data[2]));
                    }
                    string str_l = ServerTraduction.GetValue("heartbeat") + " : ";
                    if (Spo2value_m == 0)
                    {
                        str_l += "__ " + ServerTraduction.GetValue("bpm") + "\n";
                    }
                    else
                    {
                        str_l += Spo2value_m.ToString() + " " + ServerTraduction.GetValue("bpm") + "\n";
                    }
                    str_l += ServerTraduction.GetValue("oxymetry") + " : ";
                    if (Oxymetry_m == 0)
                    {
                        str_l += "__ %\n";
                    }
                    else
                    {
                        str_l += Oxymetry_m.ToString() + " %\n";
                    }

                    // Shown only when a reading existed before this notification. For example,
                    // going from 72 bpm to NoSignal redisplays the dialog with "__ bpm".
                    if (oldSpo2 != 0 || oldHeartBeat != 0)
                    {
                        uibusy_m = true;
                        DisplayDialog(ServerTraduction.GetValue("resulttest"), str_l, ServerTraduction.GetValue("ok"),
                            null, PopupYes, null, false);
                        uibusy_m = false;
                    }
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, string.Format("Error unknown device: {0}", data[1]));
                }
            }
        }

        public void OnBeaconFound()
        {
        }
        public void OnListRefresh()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "OnListRefresh");
        }


        /// <summary>
        /// After SPO2_TIMEOUT seconds, it warns if neither reading has arrived. Otherwise it hides
        /// the dialog and ends the test through ActionPopUpTestClose.
        /// </summary>
        public void SPO2Test()
        {
            uibusy_m = true;

            Device.StartTimer(TimeSpan.FromSeconds(SPO2_TIMEOUT), () =>
            {
                if (Spo2value_m == 0 && Oxymetry_m == 0)
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ("SPO2Test : KO"));
                    }
                    catch (Exception exc)
                    { }

                    DisplayDialog(ServerTraduction.GetValue("warning"), ServerTraduction.GetValue("noSynchronizationSignal"), ServerTraduction.GetValue("ok"),
                        null, ActionPopUpTestClose, null, false);
                }
                else
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ("SPO2Test : OK"));
                    }
                    catch (Exception exc)
                    { }

                    mPopupDialogView.HideDialog();
                    PageAccessibility = true;
                    ActionPopUpTestClose();
                }
                return false;
            });

            uibusy_m = false;
        }

        /// <summary>
        /// Shows placeholder temperatures with the stored maximums, starts inflation, and after 750
        /// ms sends the first GetTemp request. The replies then keep the display updated in
        /// OnDataReceived.
        /// </summary>
        public void MotorTest()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnTestSelected : Motors");



            // The maximums come from Preferences keys "tempmotor1" and "tempmotor2". The default
            // is 0, which hides the max line.
            maxtemp1_m = Preferences.Get("tempmotor1", 0);
            maxtemp2_m = Preferences.Get("tempmotor2", 0);

            string str_l = "";

            string devicetype_l = App.selectedDevice.Model.SpareType;
            str_l = ServerTraduction.GetValue("temperature") + "\n" + ServerTraduction.GetValue("motor");

            if (!devicetype_l.Contains("mask"))
            {
                str_l += " 1 :";
            }
            else
            {
                str_l += " : ";
            }
            if (maxtemp1_m > 0)
            {
                str_l += "__°C \n(max : " + maxtemp1_m.ToString() + "°C)";
            }
            else
            {
                str_l += "__°C";
            }
            if (!devicetype_l.Contains("mask"))
            {
                str_l += "\n" + ServerTraduction.GetValue("motor") + " 2 :";
                if (maxtemp2_m > 0)
                {
                    str_l += "__°C \n(max : " + maxtemp2_m.ToString() + "°C)";
                }
                else
                {
                    str_l += "__°C";
                }
            }

            uibusy_m = true;
            DisplayDialog(ServerTraduction.GetValue("resulttest"), str_l, ServerTraduction.GetValue("ok"),
                null, PopupYes, null, false);
            uibusy_m = false;

            // Inflation starts the motor after 250 ms, so the first temperature request at 750 ms
            // is sent while the motor is running.
            StartInflation();

            Device.StartTimer(TimeSpan.FromMilliseconds(750), () =>
            {
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp, null))
                {
                    if (bleComStatus_m == eComBleState.ComReady)
                    {
                        //renvoi l'ordre une 2eme fois
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp, null);
                    }
                }
                // From here on, StartInflation and StopInflation wait until a reply handler clears
                // this flag.
                iswaitingfortemp = true;
                return false;
            });
        }


        /// <summary>
        /// Only logs the valve result and refreshes the page list. It requires ItemSelected_m to be
        /// set, or the TestId access throws.
        /// </summary>
        public void SetValveTest(bool result)
        {
            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.VALVES)
            {
                if (result)
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SetValveTest : OK");
                    }
                    catch(Exception exc)
                    { }

                }

                else
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ("SetValveTest : KO"));
                    }
                    catch (Exception esc)
                    { }

                }
            }
            ((AfterSalesServicePage)mPage).RefreshList();

        }

        /// <summary>
        /// Called every 500 ms by EnableBlinkingLed. It toggles the brightness between 1 and 100,
        /// so one full on/off cycle takes 1 s.
        /// </summary>
        public void LedBlinking()
        {

            if (CurrentLedValue_m == 100)
            {
                CurrentLedValue_m = 1;
            }
            else
            {
                CurrentLedValue_m = 100;
            }

            Byte[] bParam_l = new Byte[]
            {
                (Byte)CurrentLedValue_m
            };
            if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, bParam_l))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ERROR SetLed  not send");
            }
        }

        /// <summary>
        /// Ends the running test. If no test is selected, it only closes the popup. Otherwise it
        /// applies per-test cleanup before closing.
        /// </summary>
        public void PopupYes()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "PopupYes");

            if (ItemSelected_m == null)
            {
                ActionPopUpTestClose();
                return;
            }

            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.LED)
            {
                DisableTimer();
                // Restores the LED level stored in the device parameters. The string must parse as
                // an int, and the value is truncated to a byte.
                string ledstate_l = App.selectedDevice.Params["ledstate"];
                Byte[] bParam_l = new Byte[]
                {
                    (Byte)int.Parse(ledstate_l)
                };
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, bParam_l))
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ERROR SetLed  not send");
                }
            }

            // Resets both readings so the next SpO2 run starts from "__" and the Communication
            // branch does not redisplay old values.
            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.SPO2 || ItemSelected_m.TestId == AfterSalesServiceTest.Test.MOTORS)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
                Spo2value_m = 0;
                Oxymetry_m = 0;
            }

            // Motors and valves both inflate, so both must stop the motor. StopInflation defers
            // itself while a temperature request is pending.
            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.VALVES || ItemSelected_m.TestId == AfterSalesServiceTest.Test.MOTORS)
            {
                StopInflation();
            }

            uibusy_m = true;
            // The close is queued to the main thread, so it runs after uibusy_m has already been
            // set back to false.
            Device.BeginInvokeOnMainThread(() => {
                ActionPopUpTestClose();
            });
            uibusy_m = false;


        }

        /// <summary>
        /// Like PopupYes, but readings are kept and inflation is stopped only for the valve test.
        /// ItemSelected_m must be non-null here because there is no null check.
        /// </summary>
        public void PopupNo()
        {
            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.LED)
            {
                DisableTimer();
                string ledstate_l = App.selectedDevice.Params["ledstate"];
                Byte[] bParam_l = new Byte[]
                {
                    (Byte)int.Parse(ledstate_l)
                };
                if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, bParam_l))
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ERROR SetLed  not send");
                }

            }
            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.SPO2 || ItemSelected_m.TestId == AfterSalesServiceTest.Test.MOTORS)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.VALVES)
            {
                StopInflation();
            }

            uibusy_m = true;
            Device.BeginInvokeOnMainThread(() => {
                ActionPopUpTestClose();
            });
            uibusy_m = false;
        }

        public void OnPID()
        {
            mPage.Navigate(new PIDPage());
        }

        /// <summary>
        /// Waits until no temperature request is pending, retrying every 250 ms. It then opens the
        /// valves and, 250 ms later, arms the motor timeout and starts the motor at the reference
        /// pressure.
        /// </summary>
        public void StartInflation()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ("StartInflation: iswaitingfortemp:" + iswaitingfortemp.ToString()));

            if (!iswaitingfortemp)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Start motor");


                string devicetype_l = App.selectedDevice.Model.SpareType;
                int refpressure = 0;
                // Non-mask devices open all valves. Mask devices open only the reference pocket
                // valve and use a lower reference pressure value.
                if (!devicetype_l.Contains("mask"))
                {
                    refpressure = 75;
                    BLEService.Instance.OpenAll();
                }
                else
                {
                    refpressure = 20;
                    BLEService.Instance.OpenCloseValve((byte)(REF_POCKET - 1), true);
                }

                Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                {

                    EnableMotorTimeOut();
                    BLEService.Instance.StartMotorWithPressure(refpressure);
                    ismotorOn_m = true;

                    return false;
                });
            }
            else
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                {
                    StartInflation();
                    return false;
                });
            }

        }

        /// <summary>
        /// Does nothing if the motor is off. While a temperature request is pending, it retries
        /// every 250 ms. Otherwise it stops the motor and timeout, closes the valves 250 ms later,
        /// and after 750 ms requests one more temperature reading if the motor test is still
        /// selected.
        /// </summary>
        public void StopInflation()
        {
            if (ismotorOn_m)
            {

                if (!iswaitingfortemp)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ("StartInflation: stop motor" + iswaitingfortemp.ToString()));
                    ismotorOn_m = false;
                    // Cancels the shared timer source so that the motor timeout timer stops on its
                    // next tick.
                    mElapseTimerCancellation?.Cancel();
                    BLEService.Instance.StopMotor();


                    Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                    {
                        // This mirrors the valves opened in StartInflation for each device type.
                        if (App.selectedDevice.Model.SpareType.Contains("mask"))
                        {
                            BLEService.Instance.OpenCloseValve(REF_POCKET - 1, false);
                        }
                        else
                        {
                            BLEService.Instance.CloseAll();
                        }

                        return false;
                    });


                    Device.StartTimer(TimeSpan.FromMilliseconds(750), () =>
                    {

                        // Skipped if inflation restarted during the 750 ms delay. The final
                        // reading then lets the user see temperatures after the stop.
                        if (!ismotorOn_m)
                        {

                            if (ItemSelected_m != null)
                            {
                                if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.MOTORS)
                                {
                                    if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp, null))
                                    {
                                        if (bleComStatus_m == eComBleState.ComReady)
                                        {
                                            //renvoi l'ordre une 2eme fois
                                            BLEService.Instance.SendMainAppCommand(eCommandOpCode.GetTemp, null);
                                        }
                                    }
                                    iswaitingfortemp = true;
                                }
                            }
                        }


                        return false;
                    });
                }
                else
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                    {
                        StopInflation();
                        return false;
                    });
                }
            }
        }

        /// <summary>
        /// Each 500 ms tick checks for cancellation and a running motor, then counts down. When the
        /// value before decrement is 0, inflation stops, and the valve test is also closed through
        /// PopupYes.
        /// </summary>
        private void EnableMotorTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableMotorTimeOut");
            mTimeOutCounter = MOTOR_TIMEOUT;  // 30 sec timeout

            // The new source replaces the shared one. The timer lambda captures its own source, so
            // later Cancel calls reach only the timer started most recently.
            mElapseTimerCancellation?.Dispose();
            mElapseTimerCancellation = new CancellationTokenSource();
            var token = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                if (!ismotorOn_m)
                    return false;

                // Post-decrement, so the check sees the value before counting down. Starting from
                // 60, it is 0 on the 61st tick.
                int isTimeOutReached = mTimeOutCounter--;
                if (isTimeOutReached == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout Motor");
                    StopInflation();
                    if (ItemSelected_m != null)
                        if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.VALVES)
                            PopupYes();

                    return false;
                }
                else
                    return true;
            });
        }

        /// <summary>
        /// Prépare et démarre le timer qui enverra la commande de blinking leds.
        /// </summary>
        private void EnableBlinkingLed()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableBlinkingLed");

            // Uses the same shared source as the timeouts. DisableTimer in PopupYes or PopupNo
            // cancels it to stop the blinking.
            mElapseTimerCancellation?.Dispose();
            mElapseTimerCancellation = new CancellationTokenSource();
            var token = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                LedBlinking();

                // Returning true keeps the timer repeating until the token is cancelled.
                return true;

            });
        }

        /// <summary>
        /// Requests cancellation of whichever timer currently owns the shared source, without
        /// disposing it.
        /// </summary>
        private void DisableTimer()
        {
            if (this.mElapseTimerCancellation != null)
            {
                this.mElapseTimerCancellation.Cancel();
            }
        }

        /// <summary>
        /// Counts down SPO2_TIMEOUT ticks of 500 ms. It stops early once Com_m reports a signal. At
        /// zero it hides the dialog and, if SpO2 is still selected, ends the test through PopupYes.
        /// </summary>
        private void EnableSPO2TimeOut()
        {
            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableSPO2TimeOut");
            }
            catch(Exception exc)
            { }

            mTimeOutCounter = SPO2_TIMEOUT;

            mElapseTimerCancellation?.Dispose();
            mElapseTimerCancellation = new CancellationTokenSource();
            var token = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (token.IsCancellationRequested)
                    return false;

                // Once communication is Ok, the readings arrive by notification, so no timeout is
                // needed.
                if (Com_m > 0)
                    return false;

                // From 20, the timeout fires on the 21st tick, about 10.5 s after the finger
                // prompt.
                int isTimeOutReached = mTimeOutCounter--;
                if (isTimeOutReached == 0)
                {


                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout SPO2");
                    mPopupDialogView.HideDialog();
                    PageAccessibility = true;

                    if (ItemSelected_m != null)
                        if (ItemSelected_m.TestId == AfterSalesServiceTest.Test.SPO2)
                            PopupYes();


                    return false;
                }
                else
                    return true;
            });
        }
    }
}
