/*
 * Runs the suit valve test over six zones through the BLE service and shows each zone's result. On
 * first appearance OnAppearing caches page elements, resets the counters and starts the permission
 * and device checks. When the base class calls OnAllReady, back navigation is enabled and
 * StartInflation runs for the current zone: it opens the valve, starts the motor and asks the user
 * for the result. The yes or no answer closes the valves, sets that zone's style and calls
 * NextTest. NextTest either advances to the next zone and redraws the canvas, or stores an overall
 * pass/fail value in Preferences and navigates back.
 */
using System;
using BrimeRel.Themes;
using System.Windows.Input;
using Xamarin.Forms;
using BrimeRel.Models;
using BrimeRel.Views;
using System.Reflection;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using System.Threading.Tasks;
using Xamarin.Essentials;

namespace BrimeRel.ViewModels
{
    public class Coordonate
    {
        public double x;
        public double y;
        public Coordonate() { }
    }


    /// <summary>
    /// Class ValvesTestViewModel
    /// This class displays the valves test
    /// There is 6 steps along the test, one for each zone of the suit.
    /// For each zone, application opens the valve of the zone and inflates the suit up to 75 mbar.
    /// After a short delay a popup asks user the result of the test. Then the process continues
    /// until the 6 steps are completed and the result is saved.
    /// </summary> 
    public class ValvesTestViewModel : BLEConnectedViewModel
    {

        /// <summary>
        /// Sizes the bitmap array and bounds every valve index, which runs from 0 to NBZONE - 1.
        /// </summary>
        public readonly int NBZONE = 6; //  Keep the number of valves in the suit (4 on the pockets and 2 for the lowerparts)
        public readonly int PRESSURETEST = 20;
        /// <summary>
        /// Counted from 1: StopInflation closes valve index REF_POCKET - 1, which is 3.
        /// </summary>
        public readonly int REF_POCKET = 4; // Reference zone which shall be closed during tests


        #region ENUM
        public enum eTestState: int
        {
            IDLE_STATE = 0,
            SETPRESSURE_STATE = 1,
            INFLATE_STATE = 2,
            STOP_INFLATION_STATE = 3,
            ENDING_TEST_STATE = 4,
            ERROR_STATE = 5
        };
        #endregion

        #region Properties

        // Commands : Paint, OnStop
        public ICommand PaintCommand { private set; get; }
        public ICommand OnStopCommand { protected set; get; }
        /// <summary>
        /// Each label is the translated "suitarea" text followed by the 1-based zone number.
        /// </summary>
        public string Zone1 { get => ServerTraduction.GetValue("suitarea") + " 1"; }
        public string Zone2 { get => ServerTraduction.GetValue("suitarea") + " 2"; }
        public string Zone3 { get => ServerTraduction.GetValue("suitarea") + " 3"; }
        public string Zone4 { get => ServerTraduction.GetValue("suitarea") + " 4";  }
        public string Zone5 { get => ServerTraduction.GetValue("suitarea") + " 5"; }
        public string Zone6 { get => ServerTraduction.GetValue("suitarea") + " 6"; }
        /// <summary>
        /// Field initializers read Application.Current.Resources, so the "valveNA" style resource
        /// must exist before the view model is built; UpdateTestOK and UpdateTestKO later replace
        /// each style with "valveok" or "valveko".
        /// </summary>
        private Style valve1src_m = (Style)Application.Current.Resources["valveNA"];
        private Style valve2src_m = (Style)Application.Current.Resources["valveNA"];
        private Style valve3src_m = (Style)Application.Current.Resources["valveNA"];
        private Style valve4src_m = (Style)Application.Current.Resources["valveNA"];
        private Style valve5src_m = (Style)Application.Current.Resources["valveNA"];
        private Style valve6src_m = (Style)Application.Current.Resources["valveNA"];

        /// <summary>
        /// Change notification is raised only when a different Style instance is assigned; each of
        /// the six valve properties follows this pattern.
        /// </summary>
        public Style Valve1Src { get => valve1src_m;
                set
                {
                    if (valve1src_m != value)
                    {
                        valve1src_m = value;
                        OnPropertyChanged("Valve1Src");
                    }
                } 
        }
        public Style Valve2Src
        {
            get => valve2src_m;
            set
            {
                if (valve2src_m != value)
                {
                    valve2src_m = value;
                    OnPropertyChanged("Valve2Src");
                }
            }
        }
        public Style Valve3Src
        {
            get => valve3src_m;
            set
            {
                if (valve3src_m != value)
                {
                    valve3src_m = value;
                    OnPropertyChanged("Valve3Src");
                }
            }
        }
        public Style Valve4Src
        {
            get => valve4src_m;
            set
            {
                if (valve4src_m != value)
                {
                    valve4src_m = value;
                    OnPropertyChanged("Valve4Src");
                }
            }
        }
        public Style Valve5Src
        {
            get => valve5src_m;
            set
            {
                if (valve5src_m != value)
                {
                    valve5src_m = value;
                    OnPropertyChanged("Valve5Src");
                }
            }
        }
        public Style Valve6Src
        {
            get => valve6src_m;
            set
            {
                if (valve6src_m != value)
                {
                    valve6src_m = value;
                    OnPropertyChanged("Valve6Src");
                }
            }
        }
        #endregion
        #region Private Members
        /// <summary>
        /// Only UpdateTestOK increments this, and NextTest compares it with NBZONE when the last
        /// zone is done.
        /// </summary>
        int nbSuccess_m = 0; // Counter for successfull tests
        /// <summary>
        /// Stays at -1 until OnAppearing sets it to 0. StartInflation and StopInflation ignore
        /// values outside 0..NBZONE-1. DrawPlotASync indexes the bitmaps with it, so a paint at -1
        /// throws, and DrawPlotASync catches and logs the exception.
        /// </summary>
        private int currentValveId_m = -1; // Current tested valve
        #endregion

        /// <summary>
        /// DrawPlotASync multiplies this by 0.85, so the zone image spans RefDevice.Scaling * 0.595
        /// of each canvas dimension.
        /// </summary>
        private static readonly double skiascaling = RefDevice.Scaling*0.7; // scaling factor for the image
        /// <summary>
        /// Holds the latest paint arguments, which DrawPlotASync reads.
        /// </summary>
        SKPaintSurfaceEventArgs args = null;


        private readonly SKCanvasView canvasView_m;
        private readonly SKBitmap[] nbBitmap;
       

        public ValvesTestViewModel(SKCanvasView canvas)
        {
            LTAG = "ValvesTestPage";
            // A null back image blocks OnBackButtonPressed until OnAllReady sets it, so the user
            // cannot leave before the connection is ready.
            NavBackImgSrc = null;
            canvasView_m = canvas;
            nbBitmap = new SKBitmap[NBZONE];

            // Load all image texture
            Assembly assembly = GetType().GetTypeInfo().Assembly;
            for (int i = 0; i < NBZONE; i++)
            {
                // Resource names follow the pattern BrimeRel.Images.<theme>.pantszone1.png to
                // pantszone6.png, so index i holds the picture of zone i + 1.
                nbBitmap[i] = SKBitmap.Decode(assembly.GetManifestResourceStream("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".pantszone" + (i+1).ToString() + ".png"));
            }
             

            // Commands
            PaintCommand = new Command<SKPaintSurfaceEventArgs>(OnPainting);
            // Bound to the page's stop button; OnBack also stops the motor.
            OnStopCommand = new Command(() => OnStopMotor());
        }

        public void OnAppearing(object sender, EventArgs e)
        {
            // Page lookups, counter resets and permission setup happen only once; CheckPopUp runs
            // on every appearance and receives whether this is the first one.
            if (firstAppearing_m)
            {
                mPage = (ValvesTestPage)Views.CustomViewExtensions.GetCurrentPage();
                mPopupContentView = ((ValvesTestPage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((ValvesTestPage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((ValvesTestPage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                nbSuccess_m = 0; // initialize no success
                currentValveId_m = 0;
                // Passes StartConnection and OnBack as the two permission actions, together with
                // the translated stop and error texts.
                SetPermissionAction(new Action(StartConnection), new Action(OnBack), ServerTraduction.GetValue("stop"), ServerTraduction.GetValue("errorlocationsav"), ServerTraduction.GetValue("errorblepermsav"));
                SetFocusOnAppearing(null, () => CheckDevice());
            }

            CheckPopUp(firstAppearing_m);
            firstAppearing_m = false;
        }

        private void OnStopMotor()
        {
            BLEService.Instance.StopMotor();
        }



        protected override void CheckDevice()
        {
            base.CheckDevice();
        }
        public bool OnBackButtonPressed()
        {
            // The hardware back press is always reported as handled; it navigates only after
            // OnAllReady has set the back image.
            if (NavBackImgSrc != null)
                OnBack();
            return true;
        }
        protected override void OnBack()
        {
            if (IsNavigating_m)
                return;
            // Set before stopping the motor and navigating, so a later OnBack call on this
            // instance returns immediately. Error dialogs and NextTest can also call OnBack.
            IsNavigating_m = true;
            // The motor is stopped before leaving the page.
            OnStopMotor();
            mPage.Navigate(new AfterSalesServicePage());     
        }
        public override void OnBleError(Exception e)
        {
            base.OnBleError(e);
            // Closing either error dialog leads back to the after-sales page through OnBack.
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("bleError") + " : " + e.ToString(), ServerTraduction.GetValue("ok"), null, () => OnBack(), null, false);
        }
        public override void OnBleDisconnect()
        {
            base.OnBleDisconnect();
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("connectionlost"), ServerTraduction.GetValue("ok"), null, () => OnBack(), null, true);
        }

        public override void OnDataReceived(byte[] data)
        {
            // An empty packet is logged and dropped, because the first byte is the opcode.
            if (data.Length < 1) // at least respond with 1 byte - the operation id
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnDataReceived: invalid data length");
                return;
            }

            // Unknown opcodes skip the switch and are logged in hex. Known valve opening and
            // closing notifications are only logged and cause no state change.
            if (Enum.IsDefined(typeof(eNotificationOpCode), (int)data[0]))
            {
                eNotificationOpCode notf = (eNotificationOpCode)data[0];
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Notification: {notf.ToString()}");
                switch (notf)
                {
                    case eNotificationOpCode.ValveOpening:
                        break;
                    case eNotificationOpCode.ValveClosing:
                        break;
                    default:
                        break;
                }
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Notification unknown: 0x{data[0]:X}");
            }

        }
        public override void OnAllReady()
        {
            base.OnAllReady();
            
            // UI changes are marshalled to the main thread. LowerChild moves the popup view behind
            // the other children of the main layout.
            Device.BeginInvokeOnMainThread(() => 
            {
                NavBackImgSrc = BaseViewModel.BackImgSrc; 
                mMainAbsoluteLayout.LowerChild(mPopupContentView); 
            });

            // Delay 250ms to refresh question popup
            Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
            {
              StartInflation();
              return false;
            }) ;

        }


        public void StartInflation()
        {
            // Any index outside 0..NBZONE-1 is logged and nothing is sent.
            if (currentValveId_m >= 0 && currentValveId_m < NBZONE)
            {
                BLEService.Instance.OpenCloseValve((byte)currentValveId_m, true);
                // Both timers are counted from this call. The valve opens at once, the motor
                // starts at 500 ms and the question dialog appears at 600 ms. Each timer returns
                // false, so it fires once.
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    BLEService.Instance.StartMotorWithPressure(75);
                    return false;
                });


                // Yes routes to UpdateTestOK and No to UpdateTestKO; both end by calling NextTest,
                // which chains the zones together.
                Device.StartTimer(TimeSpan.FromMilliseconds(600), () => { DisplayDialog(ServerTraduction.GetValue("resulttest"), ServerTraduction.GetValue("questionvalvetest"), ServerTraduction.GetValue("yes"), ServerTraduction.GetValue("no"), () => UpdateTestOK(), () => UpdateTestKO(), false); 
                    return false;
                });
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Wrong value for currentValveID_m = {currentValveId_m}");
            }
               
        }


        public void StopInflation()
        {
            if (currentValveId_m >= 0 && currentValveId_m < NBZONE)
            {
                BLEService.Instance.OpenCloseValve((byte)currentValveId_m, false);
                // The reference valve is closed as well unless it is the valve under test. For
                // example, zone index 0 closes valves 0 and 3, while index 3 closes only valve 3.
                if( currentValveId_m != (REF_POCKET -1))
                { 
                    BLEService.Instance.OpenCloseValve((byte)(REF_POCKET - 1), false); // Close reference valve
                }
                
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Wrong value for currentValvaeID_m = {currentValveId_m}");
            }
        }

        /// <summary>
        /// Called when test succeeded. 
        /// </summary>
        public void UpdateTestOK()
        {
            // Valves are closed before the result is recorded and the next zone starts.
            StopInflation();
            nbSuccess_m++;
            // Maps the 0-based valve index to the 1-based property, so 0 sets Valve1Src and 5 sets
            // Valve6Src.
            switch (currentValveId_m)
            {
                case 0:
                    Valve1Src = (Style)Application.Current.Resources["valveok"];
                    break;
                case 1:
                    Valve2Src = (Style)Application.Current.Resources["valveok"];
                    break;
                case 2:
                    Valve3Src = (Style)Application.Current.Resources["valveok"];
                    break;
                case 3:
                    Valve4Src = (Style)Application.Current.Resources["valveok"];
                    break;
                case 4:
                    Valve5Src = (Style)Application.Current.Resources["valveok"];
                    break;
                case 5:
                    Valve6Src = (Style)Application.Current.Resources["valveok"];
                    break;
                default:
                    break;
            }
            // Test the next valve
            NextTest();
        }

        /// <summary>
        /// Called when test failed
        /// </summary>
        public void UpdateTestKO()
        {
            StopInflation();
            // Same mapping as UpdateTestOK, but with the failure style; the success counter is not
            // touched.
            switch (currentValveId_m)
            {
                case 0:
                    Valve1Src = (Style)Application.Current.Resources["valveko"];
                    break;
                case 1:
                    Valve2Src = (Style)Application.Current.Resources["valveko"];
                    break;
                case 2:
                    Valve3Src = (Style)Application.Current.Resources["valveko"];
                    break;
                case 3:
                    Valve4Src = (Style)Application.Current.Resources["valveko"];
                    break;
                case 4:
                    Valve5Src = (Style)Application.Current.Resources["valveko"];
                    break;
                case 5:
                    Valve6Src = (Style)Application.Current.Resources["valveko"];
                    break;
                default:
                    break;
            }
            //  Test the next valve
            NextTest();

        }

        /// <summary>
        /// Draws the next Zone picture
        /// </summary>
        public void NextTest()
        {

            // With NBZONE 6, indexes 0 to 4 advance to the next zone. Answering for index 5
            // finishes the test.
            if (currentValveId_m < NBZONE - 1)
            {
                currentValveId_m++;
                // Requests a repaint so the canvas shows the picture of the newly selected zone.
                canvasView_m.InvalidateSurface();
                StartInflation();
            }
            else
            {
                // Stores 1 when all six zones were answered yes and 2 otherwise, under the label
                // key for the VALVES test.
                if(nbSuccess_m == NBZONE)
                {
                    Preferences.Set(AfterSalesServiceViewModel.labelDictionary[AfterSalesServiceTest.Test.VALVES], 1);
                }
                else
                {
                    Preferences.Set(AfterSalesServiceViewModel.labelDictionary[AfterSalesServiceTest.Test.VALVES], 2);
                }
                // Ends the test through OnBack, which also stops the motor.
                OnBack();
            }
        }

        #region private method


        /// <summary>
        /// This async void paint handler stores the arguments before the draw reads them.
        /// DrawPlotASync runs synchronously and returns a completed task.
        /// </summary>
        private async void OnPainting(SKPaintSurfaceEventArgs args1)
        {
            args = args1;
            await DrawPlotASync();
        }

        /// <summary>
        /// Draws the picture of the current Zone
        /// </summary>
        /// <returns>Task</returns>
        public Task DrawPlotASync()
        {
            try
            {
                SKImageInfo mAInfo = args.Info;
                SKCanvas mACanvas = args.Surface.Canvas;

                int mAMyCanvasHeight = mAInfo.Height;
                int mAMyCanvasWidth = mAInfo.Width;
                // clear all area
                mACanvas.Clear();

                // scale the plot
                double mAscaleCoef = skiascaling * 0.85;

                // Actual Height and Width are scaled picture
                // centering point plot horizontally
                int mActualx = (int)Math.Round((mAMyCanvasWidth - (mAMyCanvasWidth * mAscaleCoef)) / 2);

                // centering pressure plot vertically
                int mActualy = (int)Math.Round((mAMyCanvasHeight - (mAMyCanvasHeight * mAscaleCoef)) / 2);

                // resize the bitmap
                nbBitmap[currentValveId_m] = nbBitmap[currentValveId_m].Resize(new SKImageInfo((int)Math.Round(mAMyCanvasWidth * mAscaleCoef), (int)Math.Round(mAMyCanvasHeight * mAscaleCoef)), SKFilterQuality.Medium);
                mACanvas.DrawBitmap(nbBitmap[currentValveId_m], mActualx, mActualy);
                return Task.FromResult((object)null);
            }
            catch (Exception ex)
            {
                // Any failure, such as null paint arguments or an out-of-range index, is logged,
                // and a completed task is returned so the paint handler does not throw.
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DrawPlotASync: Error" + ex.ToString());
                return Task.FromResult((object)null);
            }
        }
        #endregion

    }
}
