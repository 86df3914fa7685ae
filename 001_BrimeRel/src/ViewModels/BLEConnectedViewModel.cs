/*
 * Drives the Bluetooth LE connection workflow for a page's view model: location and storage
 * permissions, device scanning, approval of the found device by the server or the local database,
 * loading care categories, and then a staged setup of the connected device (theme, LEDs, PID
 * values, audio). The public On… handlers are the listener side of the registration made with the
 * BLEService singleton in the constructor, and each step advances the eComBleState machine in
 * OnComStateChange, which only accepts a stage when the current stage is its expected predecessor.
 * Server requests share the static App.servertimer: a reply handler only proceeds while that timer
 * names it, so a reply and its timeout are handled once, and the local-database mode reuses the
 * same handlers by passing them a locally built failed result. Dialog buttons route back into the
 * flow through the cmdOK_m and cmdKO_m actions stored by SetPermissionAction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using BrimeRel.ViewModels;
using BrimeRel.Models;
using BrimeRel.Views;
using System.Threading.Tasks;
using BrimeRel.DependencyServices;
using Xamarin.Essentials;
using BrimeRel.Themes;
using ObviFen;
using ObviFen.Entity;
using System.IO;
using Care = ObviFen.Care;
using Device = Xamarin.Forms.Device;
using PermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus;

namespace BrimeRel.ViewModels
{
    /* ************************************************************************* */
    public class BLEConnectedViewModel : PopUpViewModel, IConsoleListener
    {
        /// <summary>
        /// Counts failed pairings. OnPairingIssue moves Paired_OK to Pairing_KO1 on the first issue
        /// and to Pairing_KO2 on any later one, and OnSearchFinished picks the title and text of
        /// its "device not found" dialog from it. No code here sets it back to Paired_OK.
        /// </summary>
        public enum ePairingState
        {
            Paired_OK,
            Pairing_KO1,
            Pairing_KO2
        }

        /// <summary>
        /// Connection stages in the order the machine passes through them. The order of the members
        /// matters because the code compares stages with &lt;= and &gt;= (OnBleAdapterOff
        /// disconnects only from Connected onward, OnBleDisconnect tears down from Connecting
        /// onward, StartConnection enables communication only up to Connecting), so inserting or
        /// reordering members changes those checks.
        /// </summary>
        public enum eComBleState
        {
            /// <summary>
            /// Idle stage; Scanning can only be entered from here, and OnBleDisconnect returns the
            /// machine here.
            /// </summary>
            None,
            Scanning,
            /// <summary>
            /// The found device passed the check in EndDevicesCheck; a Connecting request from this
            /// stage is what opens communication.
            /// </summary>
            DeviceApproved,
            /// <summary>
            /// Communication was requested; a further Connecting request while here is handled as a
            /// retry of the connection.
            /// </summary>
            Connecting,
            /// <summary>
            /// Communication is up; entering it either starts the theme step or, outside
            /// RealHomePage, jumps straight to ComReady.
            /// </summary>
            Connected,
            /// <summary>
            /// ThemeOK, LedSet and PIDSet are each accepted only from the stage just before them,
            /// and each entry triggers the next setup step: SetLeds, SetRegisteredPID, then
            /// SetRegisteredAudio.
            /// </summary>
            ThemeOK,
            LedSet,
            PIDSet,
            AudioSet,
            /// <summary>
            /// Final stage, reached from PIDSet after full setup or from Connected when setup is
            /// skipped; entering it calls OnAllReady.
            /// </summary>
            ComReady,
            /// <summary>
            /// ComLost has no case in OnComStateChange, so requesting it changes nothing.
            /// </summary>
            ComLost
        };

        /// <summary>
        /// Action run when the permission and location checks succeed; set through
        /// SetPermissionAction and replaced by StartConnection once categories are loaded. It may
        /// be null, so the calls here use ?. to invoke it.
        /// </summary>
        protected Action cmdOK_m = null;
        /// <summary>
        /// Action for the negative path: run when a permission check fails or throws, and passed as
        /// the stop or cancel button action of most error dialogs.
        /// </summary>
        protected Action cmdKO_m = null;
        /// <summary>
        /// Set when the user retries after a scan that found nothing; on the next empty scan
        /// Android resets the BLE service instead of scanning again. Cleared as soon as a scan
        /// finds a device.
        /// </summary>
        protected bool devnotfoundretry_m = false;

        /// <summary>
        /// Set true when a scan or the storage-permission flow begins, and reset to false by error
        /// dialogs, pairing and bonding issues and ChangeTheme.
        /// </summary>
        protected bool IsNavigating_m = false;

        protected int bltctn = 0;
        /// <summary>
        /// Consecutive connection timeouts. OnBleTimeOut increments it: below 2 a retry is made
        /// silently, from 2 on the user is asked. Reset by StartConnection when not already
        /// Connecting, and by adapter-on, disconnect, OnComReady and OnBTL.
        /// </summary>
        protected int connectionerror = 0;

        protected ePairingState pairingState_m = ePairingState.Paired_OK;
        /// <summary>
        /// Current stage of the connection machine. OnComStateChange writes it for normal
        /// transitions, but several recovery paths assign it directly (for example to
        /// DeviceApproved or Connecting) so that the next requested stage is accepted.
        /// </summary>
        protected eComBleState bleComStatus_m = eComBleState.None;
        /// <summary>
        /// Texts stored by SetPermissionAction: errorlocation_m is the message of the
        /// location-refused dialog, stop_m the label of the button that runs cmdKO_m in the
        /// Bluetooth-off dialogs.
        /// </summary>
        protected string errorlocation_m = "";
        protected string errorble_m = "";
        protected string stop_m = "";
        /// <summary>
        /// UUID of the device picked by the last scan, copied from BLEService; used to ask the
        /// service for the device's MAC address for server checks and error messages, and cleared
        /// when the server rejects the device.
        /// </summary>
        protected string selectedUUID = "";


        ///* ************************************************************************* */
        public BLEConnectedViewModel() : base()
        {
            // Registers this instance with the BLEService singleton; OnBack and OnBTL remove the
            // registration, so a page that leaves by other means keeps it.
            BLEService.Instance.OnAddingListener(this);
        }

        /* ************************************************************************* */
        /// Called on COM state change. Check for next state to process
        /* ************************************************************************* */
        void OnComStateChange(eComBleState newState)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnComStateChange : old: " + bleComStatus_m.ToString() + " new: " + newState.ToString());
            // Every case acts only when the current stage is the expected predecessor, so
            // duplicate or out-of-order requests fall through without effect. Example: while
            // Scanning a second Scanning request does nothing, and PIDSet is accepted only while
            // the stage is LedSet.
            switch (newState)
            {
                case eComBleState.Scanning:
                    // Scanning is entered only from None, so starting a scan while connecting or
                    // connected leaves the stage as it is.
                    if (bleComStatus_m == eComBleState.None)
                        bleComStatus_m = eComBleState.Scanning;
                    break;
                
                case eComBleState.DeviceApproved:
                    // Approval is accepted from None, Scanning or DeviceApproved but never moves
                    // the machine back once connecting has begun.
                    if (bleComStatus_m <= eComBleState.DeviceApproved)
                        bleComStatus_m = eComBleState.DeviceApproved;
                    break;
                
                case eComBleState.Connecting:
                    // First Connecting request after approval: record the stage, then ask the
                    // service to open communication; the order matters because later Connecting
                    // requests are read as retries.
                    if (bleComStatus_m == eComBleState.DeviceApproved)
                    {
                        bleComStatus_m = eComBleState.Connecting;
                        BLEService.Instance.EnableCommunication();
                    }
                    else
                    {
                        // A Connecting request while already Connecting is a retry, as sent by
                        // OnBleTimeOut. With fewer than 2 timeouts StartConnection runs again;
                        // from 2 on, iOS retries the same way while other platforms reset the BLE
                        // service. Example: first timeout sets connectionerror to 1 and retries;
                        // the second shows a dialog whose retry lands here with 2, so Android
                        // resets. Any other stage ignores the request.
                        if(bleComStatus_m == eComBleState.Connecting)
                        {
                            if(connectionerror < 2)
                            {
                                StartConnection();
                            }
                            else
                            {
                                if(Device.RuntimePlatform == Device.iOS)
                                {
                                    StartConnection();
                                }
                                else
                                {
                                    BLEService.Instance.Reset();
                                }
                            }    
                        }
                    } 
                    break;
                
                case eComBleState.Connected:
                    // Only a connection that was being made is accepted. The page decides what
                    // follows: on RealHomePage the full setup chain starts with ChangeTheme;
                    // elsewhere device setup is skipped.
                    if (bleComStatus_m == eComBleState.Connecting)
                    {
                        bleComStatus_m = eComBleState.Connected;
                        if (mPage.ToString().Contains("RealHomePage"))
                        {
                            ChangeTheme();
                        }
                        else
                        {
                            // Outside RealHomePage the busy flags are cleared and ComReady is
                            // requested directly, which that case accepts from Connected.
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "Connected but in RealHomePage");
                            NavBackImgSrc = BackImgSrc;
                            IsNavigating_m = false;
                            IsWaiting = false;
                            OnComStateChange(eComBleState.ComReady);
                        }
                    }
                    break;
                case eComBleState.ThemeOK:
                    // ThemeOK arrives from ChangeTheme when no theme switch was needed and starts
                    // the LED step.
                    if (bleComStatus_m == eComBleState.Connected)
                    {
                        bleComStatus_m = eComBleState.ThemeOK;
                        SetLeds();
                    }
                    break;
                case eComBleState.LedSet:
                    // LedSet arrives from SetLeds even when the LED value could not be parsed, so
                    // a bad parameter does not stall the chain.
                    if (bleComStatus_m == eComBleState.ThemeOK)
                    {
                        bleComStatus_m = eComBleState.LedSet;
                        SetRegisteredPID();
                    }
                    break;
                case eComBleState.PIDSet:
                    // PIDSet starts the audio step; SetRegisteredAudio either requests ComReady or
                    // reconfigures audio and reconnects.
                    if (bleComStatus_m == eComBleState.LedSet)
                    {
                        bleComStatus_m = eComBleState.PIDSet;
                        SetRegisteredAudio();
                    }
                    break;
                case eComBleState.ComReady:
                    //At this point, the app is ready and connected
                    if (bleComStatus_m == eComBleState.PIDSet)
                    {
                        bleComStatus_m = eComBleState.ComReady;
                        OnAllReady();
                    }
                    else
                    {
                       if(bleComStatus_m == eComBleState.Connected)
                        {
                            bleComStatus_m = eComBleState.ComReady;
                            OnAllReady();
                        }
                    }
                    break;

                default:
                    break;
            };
        }
        /* ************************************************************************* */
        public virtual void OnAllReady()
        {
            // Hook for derived view models, called when the machine enters ComReady; here it only
            // logs.
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAllReady");
        }
        /* ************************************************************************* */
        public virtual void OnBleAdapterOff()
        {
            // Bluetooth switched off: the selected device is forgotten, so the next CheckDevice2
            // no longer takes its "device known" branch, and communication is released only if a
            // connection had been reached.
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleAdapterOff");
            App.selectedDevice.MacAddress = "";
            App.selectedDevice.Id = 0;
            if (bleComStatus_m >= eComBleState.Connected)
                OnBleDisconnect();
        }
        /* ************************************************************************* */
        public virtual void OnBleAdapterOn()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleAdapterOn");
            // Bluetooth back on: start a fresh timeout count, close the Bluetooth message if that
            // is the dialog still open, clear the back image and re-run the permission chain.
            connectionerror = 0;

            // The open dialog is recognised by comparing its text with the translated
            // "errorbleperm" message, so any other dialog stays open.
            if (mPopupDialogView != null && mPopupDialogView.IsOpen && PopUpMessageText == ServerTraduction.GetValue("errorbleperm"))
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            Device.BeginInvokeOnMainThread(() => {
                NavBackImgSrc = null;
            });

            // Permissions are rechecked 500 ms later on the UI timer; returning false makes the
            // timer fire once.
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                CheckPermissionsAsync();
                return false;
            });
        }
        /* ************************************************************************* */
        public virtual void OnPairingIssue()
        {
            App.Log.Info(LTAG, "OnPairingIssue");
            // The back image depends on the page: the logout image on RealHomePage, the back image
            // elsewhere; it is assigned on the main thread.
            if (CustomViewExtensions.GetCurrentPage().ToString().Contains("RealHomePage"))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = LogOutImgSrc;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = BackImgSrc;
                });
            }
            IsNavigating_m = false;
            IsWaiting = false;
            if (mPopupDialogView != null && mPopupDialogView.IsOpen)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            // If the device is already registered with the phone, the user is only told to forget
            // it; otherwise the pairing counter advances and a rescan is offered.
            if (BLEService.Instance.IsBleRegistered())
            {
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("forgetdevice"), ServerTraduction.GetValue("ok"), null, null, null, false);
            }
            else
            {
                // First issue gives Pairing_KO1, every later one Pairing_KO2, which switches the
                // wording OnSearchFinished uses when nothing is found.
                if (pairingState_m == ePairingState.Paired_OK)
                {
                    pairingState_m = ePairingState.Pairing_KO1;
                }
                else
                {
                    pairingState_m = ePairingState.Pairing_KO2;
                }
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("asktopressadvertising2"), ServerTraduction.GetValue("ok"), null, () =>
                     {
                         // After OK, wait 250 ms, set Scanning directly and rescan; the Scanning
                         // request made by StartSearching then has no effect because it only moves
                         // from None.
                         Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                         {
                             bleComStatus_m = eComBleState.Scanning;
                             SearchDevices();

                             return false;
                         });
                     }, null, false);
            }
        }
        /* ************************************************************************* */
        public virtual void OnBoundingIssue()
        {
            // Same page-dependent back image, flag reset and dialog closing as OnPairingIssue, but
            // without touching the pairing counter.
            if (CustomViewExtensions.GetCurrentPage().ToString().Contains("RealHomePage"))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = LogOutImgSrc;
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = BackImgSrc;
                });
            }
            IsNavigating_m = false;
            IsWaiting = false;
            if (mPopupDialogView != null && mPopupDialogView.IsOpen)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            // The dialog's OK resumes after 350 ms: with no selected UUID a new scan runs;
            // otherwise the stage is forced to DeviceApproved so the following Connecting request
            // reopens communication through OnComStateChange.
            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorbounding") + "\n" + ServerTraduction.GetValue("asktopressadvertising2"), ServerTraduction.GetValue("ok"), null, () =>
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(350), () =>
                {
                    if (BLEService.Instance.GetSelectedUuid() == "")
                    {
                        bleComStatus_m = eComBleState.Scanning;
                        SearchDevices();
                    }
                    else
                    {
                        bleComStatus_m = eComBleState.DeviceApproved;
                        OnComStateChange(eComBleState.Connecting);
                    }
                    return false;
                });
            }, null, false);
        }
        /* ************************************************************************* */
        public virtual void OnBleDisconnect()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleDisconnect: bleComStatus_m:" + bleComStatus_m.ToString());
            // The LED flag is cleared and the timeout count restarted on every disconnect,
            // whatever the stage.
            App.isLedSet = false;
            connectionerror = 0;
            // Only a connection that had at least started is torn down: communication disabled,
            // selected device cleared and the stage returned to None, so a later scan can enter
            // Scanning again. A disconnect during scanning leaves the stage unchanged.
            if (bleComStatus_m >= eComBleState.Connecting)
            {
                BLEService.Instance.DisableCom();
                App.selectedDevice.Id = 0;
                App.selectedDevice.MacAddress = "";
                bleComStatus_m = eComBleState.None;
            }
        }
        /* ************************************************************************* */
        public virtual void OnBleError(Exception e)
        {
            // Errors are only logged, with the exception text when one is given; the stage is not
            // changed here.
            if (e != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleError: bleComStatus_m:" + bleComStatus_m.ToString() + " " + e.ToString());
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleError: bleComStatus_m:" + bleComStatus_m.ToString());
            }
        }
        /* ************************************************************************* */
        public virtual void OnComReady()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnComReady");
            // Communication is up: reset timeouts and close any open dialog, then on the main
            // thread announce success for accessibility, lower the popup layer and request
            // Connected, which is accepted only while the stage is Connecting.
            connectionerror = 0;
            if (mPopupDialogView.IsOpen)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IAccessibility>().AnnounceAccessibility(ServerTraduction.GetValue("connectok"));
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
                OnComStateChange(eComBleState.Connected);
            });
        }
        /* ************************************************************************* */
        public virtual void OnDataReceived(byte[] data)
        {
        }
        /* ************************************************************************* */
        public virtual void OnMtuChanged(int size)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnMtuChanged, size : " + size.ToString());
        }
        /* ************************************************************************* */
        public virtual void OnBleTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBleTimeOut");
            // Each timeout adds one to the count; the branch below decides between a silent retry
            // and asking the user.
            connectionerror++;
            if (connectionerror >= 2)
            {
                // From the second timeout a dialog asks the user to press the advertising button;
                // its retry button waits 250 ms and sends Connecting, which, while still
                // Connecting with the count at 2 or more, calls StartConnection on iOS and resets
                // the service elsewhere. The other button, labelled stop_m, runs cmdKO_m.
                DisplayDialog(ServerTraduction.GetValue("warning"), ServerTraduction.GetValue("noconnection") + "\n" + ServerTraduction.GetValue("asktopressadvertising"), ServerTraduction.GetValue("retry"), stop_m, () =>
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                    {
                        OnComStateChange(eComBleState.Connecting);
                        return false;
                    });
                }, cmdKO_m, false);
            }
            else
            {
                // First timeout: a Connecting request while Connecting calls StartConnection
                // again, which keeps the count because the stage is Connecting.
                OnComStateChange(eComBleState.Connecting);
            }
        }
        /* ************************************************************************* */
        /// Start BLE connection
        /* ************************************************************************* */
        public void StartConnection()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartConnection: bleComStatus_m :" + bleComStatus_m.ToString());
            // The timeout count survives retries: it is reset only when a connection is started
            // from a stage other than Connecting.
            if (bleComStatus_m != eComBleState.Connecting)
                connectionerror = 0;

            if (!BLEService.Instance.IsBLEEnabled())
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartConnection: BLE Disabled");
                // On iOS the user is shown the Bluetooth message; after OK a 5-second timer keeps
                // firing (it returns true while Bluetooth is off) and re-shows the message on each
                // tick until Bluetooth is on.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("errorbleperm"), ServerTraduction.GetValue("ok"), null, () =>
                    {
                        Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                        {
                            if (!BLEService.Instance.IsBLEEnabled())
                            {
                                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("errorbleperm"), ServerTraduction.GetValue("ok"), null, null, null, false);
                                return true;
                            }
                            else
                                return false;
                        });
                    }, null, false);
                }
                else
                {
                    // Elsewhere CheckBLE is called and the adapter checked once, 5 s later: if it
                    // is now on only the back image is cleared; otherwise an error dialog offers
                    // stop (cmdKO_m) or retry (StartConnection).
                    BLEService.Instance.CheckBLE();
                    Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                    {
                        if (BLEService.Instance.IsBLEEnabled())
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartConnection: BLE Enabled");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                NavBackImgSrc = null;
                            });
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartConnection: ble is off");
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorblepermparam"), stop_m, ServerTraduction.GetValue("retry"), cmdKO_m,
                                () =>
                                {
                                    StartConnection();
                                }, false);
                        }
                        return false;
                    });
                }
            }
            else
            {
                // Bluetooth on: show the "in progress" dialog without buttons and clear the back
                // image on the main thread.
                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("bleinprogress"), null, null, null, null, false);
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = null;
                });
                // Communication is requested only up to Connecting; from Connected on no second
                // request is made.
                if (bleComStatus_m <= eComBleState.Connecting)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartConnection: EnableCommunication");
                    BLEService.Instance.EnableCommunication();
                }
            }
        }
        protected override void OnBack()
        {
            // Leaving the page unregisters from BLEService and sets firstAppearing_m back to true
            // before the base navigation runs.
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack");
            BLEService.Instance.OnRemovingListener();
            firstAppearing_m = true;
            base.OnBack();
        }

        /* ************************************************************************* */
        protected async void CheckPermissionsAsync()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync");
            // Only Android runs the location-permission check; other platforms go straight to
            // cmdOK_m. The flow is: check, show a rationale when the system asks for one, request,
            // then on grant let CheckGPS choose between cmdOK_m and cmdKO_m. Being async void, it
            // catches its own exceptions and routes them to cmdKO_m.
            if (Device.RuntimePlatform == Device.Android)
            {
                try
                {
                    PermissionStatus permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                    if (permissionStatus != PermissionStatus.Granted)
                    {
                        if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                        {
                            await mPage.DisplayAlert("Need location", "Gunna need that location", "OK");
                        }
                        // The request returns a dictionary keyed by permission, so the status is
                        // read back for the permission that was asked for.
                        var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                        permissionStatus = results[Permission.Location];

                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync: permission status  :" + permissionStatus.GetTypeCode().ToString());

                        if (permissionStatus == PermissionStatus.Granted)
                        {
                            CheckGPS(() =>
                            {
                                cmdOK_m?.Invoke();
                            }, () =>
                            {
                                cmdKO_m?.Invoke();
                            });
                        }
                        else
                        {
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                // After a refusal, a false ShouldShowRequestPermissionRationale is
                                // read as "do not ask again": only an OK dialog running cmdKO_m is
                                // shown. Otherwise the dialog shows errorlocation_m with a retry
                                // button that runs this method again.
                                if (!(await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location)))
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync: location permission refused + do not ask again");
                                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorlocation2"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync: location permission refused ");
                                    DisplayDialog(ServerTraduction.GetValue("error"), errorlocation_m, ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("retry"), cmdKO_m, () =>
                                    {
                                        CheckPermissionsAsync();
                                    }, false);
                                }
                            }
                            else if (Device.RuntimePlatform == Device.iOS)
                            {
                                if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.LocationWhenInUse))
                                {
                                    await mPage.DisplayAlert("Need location", "Gunna need that location", "OK");
                                }
                                results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.LocationWhenInUse);
                                permissionStatus = results[Permission.LocationWhenInUse];

                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync: permission status  :" + permissionStatus.GetTypeCode().ToString());

                                if (permissionStatus == PermissionStatus.Granted)
                                {
                                    CheckGPS(() =>
                                    {
                                        bleComStatus_m = eComBleState.Scanning;
                                        cmdOK_m?.Invoke();
                                    }, () =>
                                    {
                                        cmdKO_m?.Invoke();
                                    });
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync: location permission when in used refused ");
                                    DisplayDialog(ServerTraduction.GetValue("error"), errorlocation_m, ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("retry"), cmdKO_m, () =>
                                    {
                                        CheckPermissionsAsync();
                                    }, false);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Permission already held: the GPS check alone decides between cmdOK_m and
                        // cmdKO_m.
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermissionsAsync: permission already granted");
                        CheckGPS(() =>
                        {
                            cmdOK_m?.Invoke();
                        }, () =>
                        {
                            cmdKO_m?.Invoke();
                        });
                    }
                    // Every path that did not throw clears firstAppearing_m, whatever the
                    // permission result; only an exception sets it true again before running
                    // cmdKO_m.
                    firstAppearing_m = false;
                }
                catch (Exception ex)
                {
                    firstAppearing_m = true;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check permission Error :" + ex.ToString());
                    cmdKO_m?.Invoke();
                }
            }
            else
            {
                cmdOK_m?.Invoke();
            }
        }
        /* ************************************************************************* */
        /// Set YES and NO choice actions for alert
        /// STOP string in case of negative choice => display alert about error and action aborted.
        /* ************************************************************************* */
        protected void SetPermissionAction(Action cmd1, Action cmd2, string stop, string errorloc, string errorble)
        {
            // Builds a log line from the method names of the given actions and the stop text; any
            // error while logging is swallowed so the assignments below always run.
            string msg = "SetPermission ";
            if (cmd1 != null)
                msg += "cmd1:" + cmd1.Method.Name;
            if (cmd2 != null)
                msg += " cmd2:" + cmd2.Method.Name;
            if (stop != null && stop != "")
                msg += " stopstring:" + stop;
            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, msg);
            }
            catch (Exception)
            {
            }

            // All five settings are replaced together, so a later call overwrites earlier actions,
            // including with null.
            cmdOK_m = cmd1;
            cmdKO_m = cmd2;
            stop_m = stop;
            errorlocation_m = errorloc;
            errorble_m = errorble;
        }
        /* ************************************************************************* */
        public virtual void OnBTL()
        {
            // Stops listening to BLEService and, after 500 ms, offers to go to UpgradePage. The
            // cancel label is empty when App.isVelbeNix is set, and its action only acts when that
            // flag is clear: it disables communication, leaves download mode and returns to
            // LoginScreen. EndDevicesCheck calls this when the service reports the device name
            // "DfuTarg".
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBTL");
            BLEService.Instance.OnRemovingListener();
            connectionerror = 0;
            string msgcancel = "";
            if(!App.isVelbeNix) { msgcancel = ServerTraduction.GetValue("cancel"); }
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("onbtl"), ServerTraduction.GetValue("ok"), msgcancel, () =>
                {
                    mPage.Navigate(new UpgradePage());
                }, ()=>
                {
                    if(!App.isVelbeNix)
                    {
                        BLEService.Instance.DisableCom();
                        BLEService.Instance.SetDownloadMode(false);
                        mPage.Navigate(new LoginScreen());
                    }
                }, false);
                return false;
            });
        }
        /* ************************************************************************* */
        protected async void CheckWritePerm()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckWritePerm");
            try
            {
                // IsNavigating_m is set for the whole storage flow; the cancel buttons below set
                // it again before going back.
                IsNavigating_m = true;
                PermissionStatus permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "permission status  :" + permissionStatus.ToString());
                if (permissionStatus != PermissionStatus.Granted)
                {
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                    permissionStatus = results[Permission.Storage];
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "permission status  :" + permissionStatus.GetTypeCode().ToString());
                    if (permissionStatus == PermissionStatus.Granted)
                    {
                        // Once storage is granted the network must also be reachable; then the
                        // device check runs, except on LoginScreen where the location-permission
                        // check runs instead. A network failure runs cmdKO_m.
                        CheckNetwork(() =>
                        {
                            if (!mPage.ToString().Contains("LoginScreen"))
                            {
                                CheckDevice();
                            }
                            else
                            {
                                CheckPermissionsAsync();
                            }
                        }, cmdKO_m);
                    }
                    else
                    {
                        // Refusal: both dialogs offer retry (this method again) or cancel, which
                        // goes back; they differ in message and in the last dialog argument,
                        // chosen by whether the system still shows a rationale.
                        if (!(await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Storage)))
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckWritePerm: storage permission refused + do not ask again");
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorstorage2"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                CheckWritePerm, () => { IsNavigating_m = true; OnBack(); return; }, true);
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckWritePerm: storage permission refused ");
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorstorage"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                CheckWritePerm, () => { IsNavigating_m = true; OnBack(); return; }, false);
                        }
                    }
                }
                else
                {
                    // Storage already granted: same page-dependent choice as above, without a
                    // network check.
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckWritePerm: permission already granted ");
                    if (!mPage.ToString().Contains("LoginScreen"))
                    {
                        CheckDevice();
                    }
                    else
                    {
                        CheckPermissionsAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception resets firstAppearing_m and leaves the page.
                firstAppearing_m = true;
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Check permission Error :" + ex.ToString());
                OnBack();
            }
        }

        /* ************************************************************************ */
        protected virtual void CheckDevice()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice : App.selectedDevice.Id:" + App.selectedDevice.Id.ToString());
            // Without a usable local database the server must be reachable, so CheckDevice2 runs
            // only after CheckNetwork succeeds. The error dialog's retry hides the dialog and
            // calls CheckDevice again 250 ms later; cancel runs cmdKO_m.
            if (!App.localdbOk)
            {
                CheckNetwork(() => { CheckDevice2(); },
                         () =>
                         {
                             DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                             () => { mPopupDialogView.HideDialog(); PageAccessibility = true; Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(250), () => { CheckDevice(); return false; }); }, cmdKO_m, false);
                         });
            }
            else
            {
                CheckDevice2();
            }
        }
        /* ************************************************************************ */
        protected virtual void CheckDevice2()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : App.selectedDevice.Id:" + App.selectedDevice.Id.ToString());
            // Three cases in order: a device already identified (MAC and Id set), a device picked
            // by a scan but not yet identified (selected UUID), and no device at all, which
            // restarts the permission chain that leads to a scan.
            if (App.selectedDevice.MacAddress != "" && App.selectedDevice.Id != 0)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : mac!= null");

                // No categories loaded yet: they must be fetched before the device can be
                // connected.
                if (App.CategoryList == null || App.CategoryList.Count == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : no CategoryList");
                    // Not yet communicating: the stage is set to DeviceApproved so a later
                    // Connecting request opens communication, and the user is asked to press the
                    // advertising button before the fetch starts.
                    if (BLEService.Instance.getConnectionStatus() != BLEService.eCommState.ComOK)
                    {
                        App.isLedSet = false;
                        bleComStatus_m = eComBleState.DeviceApproved;
                            DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("asktopressadvertising"), ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("cancel"),
                                 () =>
                                 {
                                     // Logged-in users fetch from the server when the network is
                                     // up. On network failure, without a local database a retry
                                     // dialog appears; with one, the cached categories are used by
                                     // passing EndCategoryList a locally built failed result.
                                     if (App.isUserLogged)
                                     {
                                         CheckNetwork(() =>
                                         {
                                             GettingCategoryList();
                                         }, () =>
                                         {
                                             if (!App.localdbOk)
                                             {
                                                 DisplayDialog(ServerTraduction.GetValue("error"),
                                                 ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                                 () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { GettingCategoryList(); return false; }); }, () => { IsWaiting = false; IsNavigating_m = false; NavBackImgSrc = BackImgSrc; }, false);
                                             }
                                             else
                                             {
                                                 // The timer is created first because EndCategoryList
                                                 // ignores any result unless App.servertimer is set
                                                 // and its request names EndCategoryList; the result
                                                 // with Ok false then takes the local-database branch
                                                 // there.
                                                 App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), (result) => { EndCategoryList(result); }, null);
                                                 App.servertimer.Start();
                                                 CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                                                 rslt.Ok = false;
                                                 rslt.Msg = ServerTraduction.GetValue("servertimeout");
                                                 EndCategoryList(rslt);
                                             }
                                         });
                                     }
                                     else
                                     {
                                         // Not logged in: only the local database can supply
                                         // categories; without one nothing further happens after
                                         // OK.
                                         if (App.localdbOk)
                                         {
                                             App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), (result) => { EndCategoryList(result); }, null);
                                             App.servertimer.Start();
                                             CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                                             rslt.Ok = false;
                                             rslt.Msg = ServerTraduction.GetValue("servertimeout");
                                             EndCategoryList(rslt);
                                         }
                                     }
                                 }, cmdKO_m, false);
                    }
                    else
                    {
                        // Already communicating but no categories: the same fetch as above runs
                        // without the advertising prompt.
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "CheckDevice2 : Device connected but no SessionList!!!");
                        if (App.isUserLogged)
                        {
                            CheckNetwork(() =>
                            {
                                GettingCategoryList();
                            }, () =>
                            {
                                if (!App.localdbOk)
                                {
                                    DisplayDialog(ServerTraduction.GetValue("error"),
                                ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { GettingCategoryList(); return false; }); }, () => { IsWaiting = false; IsNavigating_m = false; NavBackImgSrc = BackImgSrc; }, false);
                                }
                                else
                                {
                                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), (result) => { EndCategoryList(result); }, null);
                                    App.servertimer.Start();
                                    CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                                    rslt.Ok = false;
                                    rslt.Msg = ServerTraduction.GetValue("servertimeout");
                                    EndCategoryList(rslt);
                                }
                            });
                        }
                        else
                        {
                            if (App.localdbOk)
                            {
                                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), (result) => { EndCategoryList(result); }, null);
                                App.servertimer.Start();
                                CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                                rslt.Ok = false;
                                rslt.Msg = ServerTraduction.GetValue("servertimeout");
                                EndCategoryList(rslt);
                            }
                        }
                    }
                }
                else
                {
                    // Categories are present; an empty image on the first care of the first
                    // category is only logged and nothing else happens.
                    if (App.CategoryList[0].ListCare[0].ImgBase64 == "")
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : no image for care");
                    }
                    else
                    {
                        // Everything is loaded. If not yet communicating, the stage becomes
                        // Connecting and the connection starts; with Bluetooth on the user first
                        // confirms the advertising prompt, with it off StartConnection shows its
                        // own Bluetooth prompt.
                        if (BLEService.Instance.getConnectionStatus() != BLEService.eCommState.ComOK) //plus securisé 
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : got everything");
                            bleComStatus_m = eComBleState.Connecting;
                            if (BLEService.Instance.IsBLEEnabled())
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : not connected");
                                App.isLedSet = false;
                                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("asktopressadvertising"), ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("cancel"),
                                    () => { StartConnection(); }, cmdKO_m, true);
                            }
                            else
                            {
                                StartConnection();
                            }
                        }
                        else
                        {
                            // Already communicating: the stage is set to Connecting so the
                            // Connected request is accepted and the theme, LED, PID and audio
                            // setup runs.
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : got everything and already connected");
                            bleComStatus_m = eComBleState.Connecting;
                            OnComStateChange(eComBleState.Connected);
                        }

                    }
                }
            }
            else if(BLEService.Instance.GetSelectedUuid() != "")
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : selectuuid != null");
                selectedUUID = BLEService.Instance.GetSelectedUuid();
                selectedUUID = BLEService.Instance.GetSelectedUuid();
                {
                    bool dbFound = false;
                    // Local lookup only in the App.isVelbeNix mode with a working local database:
                    // the scanned device's MAC is compared case-insensitively with each stored
                    // device, and the first match fills App.selectedDevice, creating missing
                    // Contract, Model and SpareModel objects before writing into them.
                    if (App.isVelbeNix && App.localdbOk)
                    {
                        var tmptab = App.localdb.GetBelvivexDevices();
                        if (tmptab != null && tmptab.Count > 0)
                        {
                            for (int i = 0; i < tmptab.Count; i++)
                            {
                                if (tmptab[i].MacAddress.ToLower() == BLEService.Instance.GetMacAddress(selectedUUID).ToLower())
                                {
                                    dbFound = true;
                                    App.selectedDevice.Id = tmptab[i].DeviceID;
                                    App.selectedDevice.MacAddress = BLEService.Instance.GetMacAddress(selectedUUID).ToLower();
                                    App.selectedDevice.SerialNumber = tmptab[i].SerialNumber;
                                    if (App.selectedDevice.Contract == null)
                                    {
                                        App.selectedDevice.Contract = new Contract();
                                    }
                                    App.selectedDevice.Contract.BusinessPlan = tmptab[i].BusinessPlan;
                                    App.selectedDevice.Contract.AllowOffline = tmptab[i].AllowOffline;
                                    App.selectedDevice.StayCredits = tmptab[i].StayCredits;
                                    if (App.selectedDevice.Model == null)
                                    {
                                        App.selectedDevice.Model = new DeviceModel();
                                    }
                                    if (App.selectedDevice.Model.SpareModel == null)
                                    {
                                        App.selectedDevice.Model.SpareModel = new SpareModel();
                                    }
                                    App.selectedDevice.Model.SpareType = tmptab[i].SpareModeltype;
                                    App.selectedDevice.RealTimeUsageInSeconds = tmptab[i].RealTimeUsageInSeconds;
                                    // Params is rebuilt with the stored LED value only, so audio
                                    // and PID keys are absent; SetRegisteredAudio checks
                                    // ContainsKey and SetRegisteredPID catches the missing key.
                                    App.selectedDevice.Params = new System.Collections.Generic.Dictionary<string, string>
                                    { { "ledstate", tmptab[i].LedParam.ToString() } };
                                    break;
                                }
                            }
                        }
                    }
                    // Not found locally: a logged-in user's MAC is checked by the server, with a
                    // retry dialog if the network is down; when not logged in nothing further
                    // happens here.
                    if (!dbFound)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : device not registered");
                        if (App.isUserLogged)
                        {
                            CheckNetwork(() =>
                            {
                                CheckingMAC();
                            }, () =>
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"),
                            ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                            () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { CheckingMAC(); return false; }); }, () => { IsWaiting = false; IsNavigating_m = false; NavBackImgSrc = BackImgSrc; }, false);
                            }
                            );

                        }
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : device not already registered");
                        // Found locally: approval goes through EndDevicesCheck with a locally
                        // built failed result, which, in this mode with a non-zero device Id,
                        // moves to DeviceApproved and then loads categories.
                        App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), (result) => { EndDevicesCheck(result); }, null);
                        App.servertimer.Start();
                        DeviceJsonResult rslt = new DeviceJsonResult();
                        rslt.Ok = false;
                        rslt.Msg = ServerTraduction.GetValue("servertimeout");
                        EndDevicesCheck(rslt);
                    }
                }
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckDevice2 : no selecteduuid");
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckPermission: no device known");
                CheckPermissionsAsync();
            }
        }
        /* ************************************************************************* */
        public virtual void OnSearchFinished()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnSearchFinished: " + BLEService.Instance.GetSelectedUuid());
            // A non-empty selected UUID means the scan found a device; the else branch handles an
            // empty scan.
            if (BLEService.Instance.GetSelectedUuid() != "")
            {
                devnotfoundretry_m = false;
                // In download mode the device check is skipped and a Connecting request follows
                // 500 ms later.
                if (BLEService.Instance.GetDownloadMode())
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        OnComStateChange(eComBleState.Connecting);
                        return false;
                    });
                    return;
                }
                selectedUUID = BLEService.Instance.GetSelectedUuid();
                // The "device found, checking" dialog has no buttons; the branches below replace
                // it with their own dialogs or continue the flow.
                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("devicefound") + "\r\n" + ServerTraduction.GetValue("checkdevice"), null, null, null, null, false);

                bool dbFound = false;
                // In the App.isVelbeNix mode the local database is searched first by the
                // lower-cased MAC; a record found there is turned into App.selectedDevice.
                if (App.isVelbeNix)
                {
                    var tmptab = App.localdb.GetBelvivexDevicesFromMAC(BLEService.Instance.GetMacAddress(selectedUUID).ToLower());
                    if (tmptab != null)
                    {
                        dbFound = true;
                        App.selectedDevice = MyBelvivexDevice.FromMyBelvivexDeviceToServerDevice(tmptab);
                        //JUST FOR TEST - > CHANGE USURE DEVICE
                        if (App.isVelbeNix && App.isUsureTest)
                        {
                            App.selectedDevice.RealTimeUsageInSeconds = 3563999;
                        }
                    }
                    else if (App.localdbOk)
                    {
                        // Not found locally while a local database exists: continue to the server
                        // only when logged in and online; otherwise the device is reset and
                        // rejected, with the "wrong device" message when offline and the "restart"
                        // message when online but not logged in.
                        if (App.isUserLogged && Connectivity.NetworkAccess == NetworkAccess.Internet)
                        {
                            dbFound = false;
                        }
                        else
                        {
                            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                            {
                                IsWaiting = false;
                                IsNavigating_m = false;
                                string tmp = BLEService.Instance.GetMacAddress(selectedUUID).ToLower();
                                BLEService.Instance.ResetDevice();
                                App.selectedDevice.Id = 0;
                                App.selectedDevice.MacAddress = "";
                                DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("wrongdevice") + " (" + tmp + ").\n" + ServerTraduction.GetValue("wrongdevice2"), ServerTraduction.GetValue("ok"), null, null, null, false);

                            }
                            else
                            {
                                IsWaiting = false;
                                IsNavigating_m = false;
                                BLEService.Instance.ResetDevice();
                                App.selectedDevice.Id = 0;
                                App.selectedDevice.MacAddress = "";
                                DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("restartapk2"), ServerTraduction.GetValue("ok"), null, null, null, false);
                            }
                            return;
                        }
                    }
                }
                if (!dbFound)
                {
                    // Server check requires login and internet. If CheckNetwork fails, the
                    // App.isVelbeNix mode with a device Id already set falls back to local
                    // approval; otherwise a retry dialog re-runs CheckingMAC after 500 ms.
                    if (App.isUserLogged && Connectivity.NetworkAccess == NetworkAccess.Internet)
                    {
                        CheckNetwork(() =>
                        {
                            CheckingMAC();
                        }, () =>
                        {
                            if (App.isVelbeNix && App.selectedDevice.Id != 0)
                            {
                                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), (result) => { EndDevicesCheck(result); }, null);
                                App.servertimer.Start();
                                DeviceJsonResult rslt = new DeviceJsonResult();
                                rslt.Ok = false;
                                rslt.Msg = ServerTraduction.GetValue("servertimeout");
                                EndDevicesCheck(rslt);
                            }
                            else
                            {
                                IsWaiting = false;
                                IsNavigating_m = false;
                                DisplayDialog(ServerTraduction.GetValue("error"),
                                ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                                () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { CheckingMAC(); return false; }); }, cmdKO_m, false);
                            }
                        });
                    }
                    else
                    {
                        // No login or no internet: the device is reset and rejected; the message
                        // names the MAC in the App.isVelbeNix mode and reports a network error
                        // otherwise.
                        IsWaiting = false;
                        IsNavigating_m = false;
                        string tmp = BLEService.Instance.GetMacAddress(selectedUUID).ToLower();
                        BLEService.Instance.ResetDevice();
                        App.selectedDevice.Id = 0;
                        App.selectedDevice.MacAddress = "";
                        string msg = "";
                        if (App.isVelbeNix)
                        {
                            msg = ServerTraduction.GetValue("wrongdevice") + " (" + tmp + ").\n" + ServerTraduction.GetValue("wrongdevice2");
                        }
                        else
                        {
                            msg = ServerTraduction.GetValue("servernetworkerror");
                        }
                        DisplayDialog(ServerTraduction.GetValue("error"), msg, ServerTraduction.GetValue("ok"), null, null, null, false);
                    }
                }
                else
                {
                    // Found locally: approve through the not-Ok branch of EndDevicesCheck, using
                    // the same timer guard as the other locally built results.
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndDevicesCheck, null);
                    App.servertimer.Start();
                    DeviceJsonResult rslt = new DeviceJsonResult();
                    rslt.Ok = false;
                    rslt.Msg = ServerTraduction.GetValue("servertimeout");
                    EndDevicesCheck(rslt);
                }
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Popup to ask for user to press advertising btn");

                string title = "";
                string message = "";
                // Nothing found: the wording follows pairingState_m. Pairing_KO1 asks to press the
                // advertising button again, Pairing_KO2 uses the "forgotten device" title, and the
                // default also says the device was not found.
                switch (pairingState_m)
                {
                    case ePairingState.Pairing_KO1:
                        title = ServerTraduction.GetValue("information");
                        message = ServerTraduction.GetValue("asktopressadvertising2");
                        break;

                    case ePairingState.Pairing_KO2:
                        title = ServerTraduction.GetValue("forgottendevice2");
                        message = ServerTraduction.GetValue("asktopressadvertising");
                        break;


                    default:
                        title = ServerTraduction.GetValue("information");
                        message = ServerTraduction.GetValue("devicenotfound") + "\n" + ServerTraduction.GetValue("asktopressadvertising");
                        break;
                }

                DisplayDialog(title, message, ServerTraduction.GetValue("ok"), ServerTraduction.GetValue("cancel"), () =>
                 {
                     // OK: the first retry rescans and sets devnotfoundretry_m; once a retry has
                     // been made, Android resets the BLE service instead while other platforms
                     // keep rescanning. Cancel runs cmdKO_m.
                     if (devnotfoundretry_m && Device.RuntimePlatform == Device.Android)
                     {
                         BLEService.Instance.Reset();
                     }
                     else
                     {
                         devnotfoundretry_m = true;
                         StartSearching();
                     }
                 }, cmdKO_m, true);
            }
        }

        /* ************************************************************************ */
        public void SearchDevices()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "SearchDevices");
            // Same Bluetooth-off handling as StartConnection, except that the iOS dialog runs
            // cmdKO_m without polling and the Android retry calls SearchDevices. With Bluetooth
            // on, IsNavigating_m is set and the scan starts.
            if (!BLEService.Instance.IsBLEEnabled())
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevices : BLE Disabled");
                if (Device.RuntimePlatform == Device.iOS)
                {
                    DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("errorbleperm"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                }
                else
                {
                    BLEService.Instance.CheckBLE();
                    Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                    {
                        // After 5 s an enabled adapter is only logged; no scan is started from
                        // this timer.
                        if (BLEService.Instance.IsBLEEnabled())
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevices: BLE Enabled");
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevices: BLE still disabled");
                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("errorblepermparam"), stop_m, ServerTraduction.GetValue("retry"), cmdKO_m,
                                () =>
                                {
                                    SearchDevices();
                                }, false);
                        }
                        return false;
                    });
                }
            }
            else
            {
                IsNavigating_m = true;

                StartSearching();
            }
        }

        /* ************************************************************************ */
        protected void StartSearching()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartSearching");
            // Shows the scanning dialog, moves None to Scanning, then asks the service to scan;
            // OnSearchFinished handles the outcome.
            DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("scanningdevices"), null, null, null, null, true);
            OnComStateChange(eComBleState.Scanning);
            BLEService.Instance.SearchDevice();
        }

        /* ************************************************************************ */
        void EndDevicesCheck(DeviceJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndDevicesCheck");
            bool ok = false;
            // Handles the server's device check or a locally built failed result. IsWaiting is
            // cleared on entry, before the guard, so even an ignored result ends the waiting
            // state.
            IsWaiting = false;
            // Only the first of the reply and the timeout gets past here: the handler proceeds
            // while App.servertimer is set and its request names EndDevicesCheck, then clears the
            // timer, so a later arrival returns early.
            if (App.servertimer == null)
                return;
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, App.servertimer.GetRequest() + "  " + this.ToString());
            if (!App.servertimer.GetRequest().Contains("EndDevicesCheck"))
                return;
            App.servertimer?.Stop();
            App.servertimer = null;
            if (result.Ok)
            {
                // A reply without a device Id is treated as a rejection in the else branch below,
                // showing the server message.
                if (result.Device.Id != null)
                {
                    // The previous usage is kept before the server value overwrites it; the local
                    // record may replace it further down.
                    long olddeviceusure = App.selectedDevice.RealTimeUsageInSeconds;
                    // A device whose contract allows offline use switches an online app into the
                    // App.isVelbeNix mode: the flag is written to App.QuabeLorFilePath, the local
                    // database loaded, app parameters saved, the last password stored in
                    // Preferences after Crypto.DESEncrypt, and the account and its profiles saved
                    // locally.
                    if (!App.isVelbeNix && result.Device.Contract.AllowOffline)
                    {
                        App.isVelbeNix = true;
                        File.WriteAllText(App.QuabeLorFilePath, "TRUE");
                        App.LoadDatabase();

                        App.SaveAppParamFromLastAppInstallCheck();

                        App.currentAccount.KeepPwd = true;
                        Preferences.Set("lastUserPwd", Crypto.DESEncrypt(App.LastPw, App.secretkey));
                        App.localdb.SaveModifAccount(App.currentAccount);
                        App.currentAccount.ProfileList.ForEach(p => { App.localdb.SaveModifUser(p); });
                    }
                    // Server values replace the selected device's Id, MAC, model, serial number,
                    // credits and usage.
                    App.selectedDevice.Id = result.Device.Id.Value;
                    App.selectedDevice.MacAddress = result.Device.MacAddress;
                    App.selectedDevice.Model = result.Device.Model;
                    App.selectedDevice.SerialNumber = result.Device.SerialNumber;

                    App.selectedDevice.StayCredits = result.Device.StayCredits;
                    App.selectedDevice.RealTimeUsageInSeconds = result.Device.RealTimeUsageInSeconds;
                    // A device without model is rejected: Id cleared, busy flags reset, and an
                    // error naming the MAC runs cmdKO_m on OK.
                    if (result.Device.Model != null)
                    {
                        App.selectedDevice.Model = result.Device.Model;
                    }
                    else
                    {
                        App.selectedDevice.Id = 0;
                        IsNavigating_m = false;
                        NavBackImgSrc = BackImgSrc;
                        IsWaiting = false;
                        DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("serverdevicemodelenull") + " \nMAC : " + BLEService.Instance.GetMacAddress(selectedUUID), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                        return;
                    }
                    if (result.Device.Contract != null)
                    {
                        App.selectedDevice.Contract = result.Device.Contract;
                    }
                    else
                    {
                        // In the App.isVelbeNix mode a missing contract rejects the device and
                        // resets the BLE device; in the online mode the flow continues without
                        // one.
                        if (App.isVelbeNix)
                        {
                            string tmp = BLEService.Instance.GetMacAddress(selectedUUID).ToLower();
                            App.selectedDevice.Id = 0;
                            App.selectedDevice.MacAddress = "";
                            IsNavigating_m = false;
                            NavBackImgSrc = BackImgSrc;
                            IsWaiting = false;
                            BLEService.Instance.ResetDevice();
                            DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("serverdevicecontractnull") + " MAC : " + tmp, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                            return;
                        }
                    }
                    if (result.Device.Params != null)
                    {
                        // With a working local database and a stored LED value different from the
                        // server's, the local parameters are kept and pushed to the server in the
                        // background, with errors ignored; otherwise the server's parameters are
                        // taken.
                        if (App.localdbOk && App.selectedDevice.Params != null && App.selectedDevice.Params["ledstate"] != result.Device.Params["ledstate"])
                        {
                            Task.Run(async () =>
                            {
                                try
                                {
                                    await App.com.DeviceSetParams(App.selectedDevice.Id.Value, App.selectedDevice.Params);
                                }
                                catch (Exception)
                                {
                                }
                            });
                        }
                        else
                        {
                            App.selectedDevice.Params = result.Device.Params;
                        }
                    }
                    // Defaults when neither side supplied parameters: LED value "100" and audio
                    // "False", so SetLeds and SetRegisteredAudio have keys to read.
                    if (App.selectedDevice.Params == null)
                    {
                        App.selectedDevice.Params = new System.Collections.Generic.Dictionary<string, string>
                        { { "ledstate", "100" }, { "audio", "False" } };
                    }

                    if (App.isVelbeNix)
                    {
                        if (App.selectedDevice.Contract != null)
                        {
                            if (App.selectedDevice.Contract.AllowOffline)
                            {
                                if (App.localdbOk)
                                {
                                    // Usage reconciliation against the stored record: local usage
                                    // replaces the server's when the server's is lower but within
                                    // the shift summed in the condition. Example: server 1000 s,
                                    // local 1200 s, shift 300: 1300 ≥ 1200 and 1000 < 1200, so
                                    // 1200 is kept; with shift 100, 1100 < 1200 and the server's
                                    // 1000 stays.
                                    var olddevice = App.localdb.GetBelvivexDevicesFromMAC(App.selectedDevice.MacAddress);
                                    if (olddevice != null)
                                    {
                                        olddeviceusure = olddevice.RealTimeUsageInSeconds;
                                        long shift = GetShiftUsure();
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndDevicesCheck : olddeviceusure = " + olddeviceusure.ToString() + "  server usure = " + App.selectedDevice.RealTimeUsageInSeconds.ToString() + "  shift = " + shift.ToString());
                                        if (GetShiftUsure() + App.selectedDevice.RealTimeUsageInSeconds >= olddeviceusure && App.selectedDevice.RealTimeUsageInSeconds < olddeviceusure)
                                        {
                                            App.selectedDevice.RealTimeUsageInSeconds = olddeviceusure;
                                        }
                                    }
                                    else if (App.isUserLogged)
                                    {
                                        // Device not stored locally for a logged-in user: the
                                        // local data is cleared for the new device and localdbOk
                                        // set false, which sends the category step below to the
                                        // server.
                                        App.localdb.DeleteForNewDevice();
                                        App.localdbOk = false;
                                        App.SessionList.Clear();
                                        App.CategoryList.Clear();
                                    }
                                    else
                                    {
                                        // Not logged in: the device cannot be verified, so it is
                                        // reset and rejected with the "wrong device" message
                                        // offline or the "restart" message online.
                                        if (!App.isInternetOk)
                                        {
                                            IsWaiting = false;
                                            IsNavigating_m = false;
                                            string tmp = BLEService.Instance.GetMacAddress(selectedUUID).ToLower();
                                            BLEService.Instance.ResetDevice();
                                            App.selectedDevice.Id = 0;
                                            App.selectedDevice.MacAddress = "";
                                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("wrongdevice") + " (" + tmp + ").\n" + ServerTraduction.GetValue("wrongdevice2"), ServerTraduction.GetValue("ok"), null, null, null, false);

                                        }
                                        else
                                        {
                                            IsWaiting = false;
                                            IsNavigating_m = false;
                                            BLEService.Instance.ResetDevice();
                                            App.selectedDevice.Id = 0;
                                            App.selectedDevice.MacAddress = "";
                                            DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("restartapk2"), ServerTraduction.GetValue("ok"), null, null, null, false);
                                        }
                                        return;
                                    }
                                }
                                // Save the device locally; a result below 1 means nothing was
                                // written and the flow stops with an error.
                                if (App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice)) < 1)
                                {
                                    IsNavigating_m = false;
                                    DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("devicenotsaved"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                    return;
                                }
                            }
                            else
                            {
                                // Contract forbids offline use: reject and reset; the MAC is
                                // cleared only after it has been put into the message.
                                App.selectedDevice.Id = 0;
                                IsNavigating_m = false;
                                NavBackImgSrc = BackImgSrc;
                                IsWaiting = false;
                                BLEService.Instance.ResetDevice();
                                DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("devicenotforoffline") + "\nMAC : " + App.selectedDevice.MacAddress, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                App.selectedDevice.MacAddress = "";
                                return;
                            }
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EndDevicesCheck: return null contract");
                            IsNavigating_m = false;
                            string tmp = result.Msg;
                            if (result.Msg.Contains("SAV") || result.Msg.Contains("ASS") || result.Msg.Contains("Sale"))
                            {
                                tmp += " " + BLEService.Instance.GetMacAddress(selectedUUID);
                            }
                            DisplayDialog(ServerTraduction.GetValue("servererror"), tmp, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                            App.selectedDevice.Id = 0;
                            App.selectedDevice.MacAddress = "";
                            BLEService.Instance.ResetDevice();
                        }
                    }
                    // Approved: DeviceApproved lets the later Connecting request open
                    // communication, and ok lets the category step below run.
                    OnComStateChange(eComBleState.DeviceApproved);

                    ok = true;
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EndDevicesCheck: return null device.id");
                    IsNavigating_m = false;
                    string tmp = result.Msg;
                    // Server messages containing "SAV", "ASS" or "Sale" get the MAC appended
                    // before being shown.
                    if (result.Msg.Contains("SAV") || result.Msg.Contains("ASS") || result.Msg.Contains("Sale"))
                    {
                        tmp += " " + BLEService.Instance.GetMacAddress(selectedUUID);
                    }
                    App.selectedDevice.Id = 0;
                    App.selectedDevice.MacAddress = "";
                    DisplayDialog(ServerTraduction.GetValue("servererror"), tmp, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                }
            }
            else
            {

                // Failure in the App.isVelbeNix mode with a working local database: a device
                // already identified locally (non-zero Id) is approved anyway, otherwise rejected.
                // The locally built results from CheckDevice2 and OnSearchFinished land in this
                // branch.
                if (App.isVelbeNix && App.localdbOk)
                {
                    if (App.selectedDevice != null && App.selectedDevice.Id != 0)
                    {
                        ok = true;
                        OnComStateChange(eComBleState.DeviceApproved);
                    }
                    else
                    {
                        IsNavigating_m = false;
                        string tmp = BLEService.Instance.GetMacAddress(selectedUUID).ToLower();
                        BLEService.Instance.ResetDevice();
                        DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("wrongdevice") + " (" + tmp + ").\n" + ServerTraduction.GetValue("wrongdevice2"), ServerTraduction.GetValue("ok"), null, null, null, false);
                    }
                }
                else
                {
                    IsNavigating_m = false;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EndDevicesCheck: return error " + result.Msg);
                    string errormsg = result.Msg;
                    // Online failure: a device reporting the name "DfuTarg" is handed to OnBTL;
                    // otherwise the error names the MAC, or shows "invalidios" when no MAC is
                    // known, and the device Id and selected UUID are cleared.
                    if (BLEService.Instance.GetDeviceName() == "DfuTarg")
                    {
                        OnBTL();
                    }
                    else
                    {
                        string mac = BLEService.Instance.GetMacAddress(selectedUUID);
                        if (mac != "")
                        {
                            errormsg += " " + mac;
                        }
                        else
                        {
                            errormsg = ServerTraduction.GetValue("invalidios");
                        }
                        App.selectedDevice.Id = 0;
                        selectedUUID = "";
                        BLEService.Instance.ResetDevice();
                        DisplayDialog(ServerTraduction.GetValue("servererror"), errormsg, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                    }
                }
            }
            // Online mode with no last activity yet, on RealHomePage once
            // App.appParam.IsAppChecked is set: fetch the last activity first and clear ok,
            // leaving the category fetch to EndActivityLast.
            if (ok && !App.isVelbeNix)
            {
                if (App.lastHistoric == null)
                {
                    if (mPage.ToString().Contains("RealHomePage") && App.appParam.IsAppChecked)
                    {
                        ok = false;
                        CheckNetwork(() =>
                        {
                            GettingLastActivity();
                        }, () =>
                        {
                            DisplayDialog(ServerTraduction.GetValue("error"),
                            ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                            () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { GettingLastActivity(); return false; }); }, () => { IsWaiting = false; IsNavigating_m = false; NavBackImgSrc = BackImgSrc; }, false);
                        });
                    }
                }
            }
            if (ok)
            {
                // Categories come from the server in the online mode and for logged-in
                // App.isVelbeNix users without a usable local database; otherwise from the local
                // database through a locally built failed result.
                if (!App.isVelbeNix || (App.isVelbeNix && App.isUserLogged && !App.localdbOk))
                {
                    CheckNetwork(() =>
                    {
                        GettingCategoryList();
                    }, () =>
                        {
                            if (!App.localdbOk)
                            {
                                DisplayDialog(ServerTraduction.GetValue("error"),
                             ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                             () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { GettingCategoryList(); return false; }); }, () => { NavBackImgSrc = BackImgSrc; IsNavigating_m = false; IsWaiting=false; }, false);
                            }
                            else
                            {
                                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), (result2) => { EndCategoryList(result2); }, null);
                                App.servertimer.Start();
                                CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                                rslt.Ok = false;
                                rslt.Msg = ServerTraduction.GetValue("servertimeout");
                                EndCategoryList(rslt);
                            }
                    });
                }
                else
                {
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndCategoryList, null);
                    App.servertimer.Start();
                    CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                    rslt.Ok = false;
                    rslt.Msg = ServerTraduction.GetValue("servertimeout");
                    EndCategoryList(rslt);
                }
            }
        }

        /* ************************************************************************ */
        protected void EndCategoryList(CareCategoryListJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndCategoryList");
            // Same timer guard as EndDevicesCheck: only a result whose timer request names
            // EndCategoryList is processed, and only once.
            IsWaiting = false;
            if (App.servertimer == null)
                return;
            if (!App.servertimer.GetRequest().Contains("EndCategoryList"))
                return;
            App.servertimer?.Stop();
            App.servertimer = null;
            if (result.Ok)
            {
                // Empty list: an error appears only without a local database; with one, the cached
                // categories stay as they are and the flow stops.
                if ((result.CareCategories == null) || (result.CareCategories.Count == 0))
                {
                    IsNavigating_m = false;
                    if (!App.localdbOk)
                    {
                        DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("nocategoryfound") + "  \nMAC : " + App.selectedDevice.MacAddress, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                    }
                    return;
                }
                else
                {
                    // The online mode rebuilds both lists from scratch; the App.isVelbeNix mode
                    // merges into the existing ones.
                    if (!App.isVelbeNix)
                    {
                        App.CategoryList.Clear();
                        App.SessionList.Clear();
                    }
                    foreach (CareCategory cc in result.CareCategories)
                    {
                        // Invalid categories are skipped and processing continues with the next;
                        // the error dialog appears only without a local database.
                        if (!cc.Id.HasValue)
                        {
                            IsNavigating_m = false;
                            if (!App.localdbOk)
                            {
                                DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("categoryinvalid") + "\n" + cc.Name, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                            }
                            continue;
                        }
                        if ((cc.Cares == null) || (cc.Cares.Count == 0))
                        {
                            IsNavigating_m = false;
                            if (!App.localdbOk)
                            {
                                DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("nocareforcategory") + "\nID : " + cc.Id.Value, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                            }
                            continue;
                        }
                        Category tmp = new Category()
                        {
                            CategoryID = cc.Id.Value,
                            Name = cc.Name,
                            ImgBase64 = cc.Img,
                            ListCare = new List<BelvivexCare>()
                        };

                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Category ID : " + cc.Id.Value);

                        foreach (Care c in cc.Cares)
                        {
                            // A care needs an Id, at least 2 care points, at least one time and a
                            // category Id. Without a local database one bad care aborts the whole
                            // list; with one it is only skipped.
                            if (!c.Id.HasValue || c.CarePoints == null || c.CarePoints?.Count < 2 || c.Times == null || c.Times?.Count == 0 || !c.CareCategory.Id.HasValue)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EndCaresList returned care error (either id null or carepoints<2)");
                                if (!App.localdbOk)
                                {
                                    IsNavigating_m = false;
                                    DisplayDialog(ServerTraduction.GetValue("servererror"), ServerTraduction.GetValue("servercarenull"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                    return;
                                }
                                continue;
                            }
                            BelvivexCare care = BelvivexCare.CareToBelvivexCare(c);
                            if (care != null)
                            {
                                tmp.ListCare.Add(care);
                            }

                            if (App.isVelbeNix)
                            {
                                // The App.isVelbeNix mode checks that the local database holds as
                                // many session points and times for the care as the server sent; a
                                // mismatch aborts only while localdbOk is false.
                                List<SessionPoint> tmpsp = App.localdb.GetRelatedSessionPoints(c.Id.Value);
                                if (tmpsp == null || tmpsp.Count != c.CarePoints.Count)
                                {
                                    if (!App.localdbOk)
                                    {
                                        IsNavigating_m = false;
                                        DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("carepointsnotsaved"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                        return;
                                    }
                                }
                                List<MyCareTime> tmptime = App.localdb.GetRelatedSessionTimes(c.Id.Value);
                                if (tmptime == null || tmptime.Count != c.Times.Count)
                                {
                                    if (!App.localdbOk)
                                    {
                                        IsNavigating_m = false;
                                        DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("caretimesnotsaved"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                        return;
                                    }
                                }
                            }
                        }
                        // Merge by CategoryID: new categories are added; an existing one is
                        // replaced only when the new version kept at least one care, so a category
                        // whose cares all failed validation does not wipe the cached one.
                        var catindex = App.CategoryList.FindIndex(x => x.CategoryID == tmp.CategoryID);
                        if (catindex < 0)
                        {
                            //cat pas trouvé -> on l'ajoute
                            App.CategoryList.Add(tmp);
                        }
                        else if (tmp.ListCare.Count > 0)
                        {
                            // cat trouvée et avec des modifs à sauvegarder, sinon on ne mets pas à jour
                            App.CategoryList[catindex] = tmp;

                        }
                        if (App.isVelbeNix)
                        {
                            // Stored cares for the category are compared by count with the
                            // server's; when more are stored, those whose SessionID matches no
                            // server care Id are deleted.
                            var tmpcarelist = App.localdb.GetBelvivexCaresFromCatID(cc.Id.Value);
                            if (tmpcarelist == null || tmpcarelist.Count != cc.Cares.Count)
                            {
                                if (!App.localdbOk)
                                {
                                    IsNavigating_m = false;
                                    DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("carenotsaved"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                    return;
                                }
                                //clean it
                                if (tmpcarelist != null && tmpcarelist.Count > cc.Cares.Count)
                                {
                                    for (int i = 0; i < tmpcarelist.Count; i++)
                                    {
                                        var tmpfindid = cc.Cares.FindIndex(x => x.Id.Value == tmpcarelist[i].SessionID);
                                        if (tmpfindid < 0)
                                        {
                                            App.localdb.DeleteBelvivexCare(tmpcarelist[i]);
                                        }
                                    }
                                }
                            }
                            // A failed category save aborts only while localdbOk is false.
                            if (App.localdb.SaveModifCategory(tmp) < 1)
                            {
                                if (!App.localdbOk)
                                {
                                    IsNavigating_m = false;
                                    DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("categorynotsaved"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                    return;
                                }
                            }
                        }

                    }
                    if (App.isVelbeNix)
                    {
                        // After all categories the same count check runs on categories, deleting
                        // stale ones; when the counts match, the local database is marked OK and
                        // saved.
                        var tmpcheck = App.localdb.GetCategory();
                        if (tmpcheck == null || tmpcheck.Count != result.CareCategories.Count)
                        {
                            if (!App.localdbOk)
                            {
                                IsNavigating_m = false;
                                DisplayDialog(ServerTraduction.GetValue("localdberror"), ServerTraduction.GetValue("carenotsaved"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                                return;
                            }
                            if (tmpcheck != null && tmpcheck.Count > result.CareCategories.Count)
                            {
                                for (int i = 0; i < tmpcheck.Count; i++)
                                {
                                    var tmpfindid = result.CareCategories.FindIndex(x => x.Id.Value == tmpcheck[i].CategoryID);
                                    if (tmpfindid < 0)
                                    {
                                        App.localdb.DeleteCategory(tmpcheck[i]);
                                    }
                                }
                            }
                        }
                        else
                        {
                            App.localdbOk = true;
                            App.localdb.SaveDB();
                        }
                        
                    }

                    // Not yet communicating: cmdOK_m becomes StartConnection and Connecting is
                    // requested, which OnComStateChange acts on only from DeviceApproved or
                    // Connecting.
                    if (BLEService.Instance.getConnectionStatus() != BLEService.eCommState.ComOK) //plus securisé 
                    {
                        cmdOK_m = StartConnection;
                        OnComStateChange(eComBleState.Connecting);
                    }

                }
            }
            else
            {
                // Request failed: without a local database the server message is shown. With one
                // the flow continues on cached data, forcing DeviceApproved so Connecting opens
                // communication, or, if already communicating, forcing Connecting so Connected
                // runs device setup.
                if (!App.localdbOk)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EndCategoryList request error: " + result.Msg);
                    IsNavigating_m = false;
                    DisplayDialog(ServerTraduction.GetValue("servererror"), result.Msg, ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                }
                else
                {
                    if (BLEService.Instance.getConnectionStatus() != BLEService.eCommState.ComOK) //plus securisé 
                    {
                        cmdOK_m = StartConnection;
                        bleComStatus_m = eComBleState.DeviceApproved;
                        OnComStateChange(eComBleState.Connecting);
                    }
                    else
                    {
                        bleComStatus_m = eComBleState.Connecting;
                        OnComStateChange(eComBleState.Connected);
                    }
                }
            }

        }
        protected void EndActivityLast(ActivityJsonResult result)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EndActivityLast");
            // Same timer guard as the other handlers, for requests naming EndActivityLast.
            IsWaiting = false;
            if (App.servertimer == null)
                return;
            if (!App.servertimer.GetRequest().Contains("EndActivityLast"))
                return;
            App.servertimer?.Stop();
            App.servertimer = null;
            if (result.Ok)
            {
                if (result.Activity != null)
                {
                    HistoricItem it = new HistoricItem();
                    // The start is split into ticks: RunningDate is the start day's midnight
                    // measured from App.DateRef, RunningTime the time of day. Example: a start at
                    // 10:30 gives RunningTime = 37 800 s × 10 000 000 = 378 000 000 000 ticks.
                    it.RunningDate = result.Activity.DateStart.Date.Ticks - App.DateRef.Ticks;
                    it.RunningTime = result.Activity.DateStart.Ticks - result.Activity.DateStart.Date.Ticks;
                    it.ID = 0;
                    it.Duration = result.Activity.Duration;
                    it.Rating = 0;
                    it.SessionID = 0;
                    it.UserID = App.currentUser.ID;
                    App.lastHistoric = it;
                    if (result.Activity.Id.HasValue)
                    {
                        App.lastHistoric.ID = result.Activity.Id.Value;
                    }
                    if (result.Activity.Care.Id.HasValue)
                    {
                        App.lastHistoric.SessionID = result.Activity.Care.Id.Value;
                    }
                    if (result.Activity.Rating.HasValue)
                    {
                        App.lastHistoric.Rating = result.Activity.Rating.Value;
                    }
                }
                else
                {
                    // No activity on the server: an empty item with ID 0 is stored so lastHistoric
                    // is no longer null and EndDevicesCheck does not request it again.
                    App.lastHistoric = new HistoricItem();
                    App.lastHistoric.ID = 0;
                }
            }

            // Runs after a failed request too: with categories or sessions missing, categories are
            // fetched next; otherwise the connection starts if the first session has an image and
            // communication is not up.
            if (App.CategoryList == null || App.CategoryList.Count == 0 || App.SessionList == null || App.SessionList.Count == 0)
            {
                CheckNetwork(() =>
                {
                    GettingCategoryList();
                }, () =>
                {
                    DisplayDialog(ServerTraduction.GetValue("error"),
                    ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("retry"), ServerTraduction.GetValue("cancel"),
                   () => { Device.StartTimer(TimeSpan.FromMilliseconds(500), () => { GettingCategoryList(); return false; }); }, () => { NavBackImgSrc = BackImgSrc; IsNavigating_m = false; IsWaiting = false; }, false);
                });
            }
            else
            {
                if (App.SessionList[0].Image != null)
                {
                    if (BLEService.Instance.getConnectionStatus() != BLEService.eCommState.ComOK) //plus securisé 
                    {
                        cmdOK_m = StartConnection;
                        StartConnection();
                    }
                }
            }
        }

        /* ************************************************************************ */
        private void SetLeds()
        {
            // The "ledstate" parameter is parsed as an integer and sent as one byte with the
            // SetLed command; for example "100" sends 0x64. A missing key or non-numeric value is
            // only logged, and LedSet is requested in every case so setup continues.
            byte[] data = new byte[1];
            try
            {
                int ledParam = Int32.Parse(App.selectedDevice.Params["ledstate"]);
                data[0] = (byte)ledParam;
                BLEService.Instance.SendMainAppCommand(eCommandOpCode.SetLed, data);
                App.isLedSet = true;
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Failed to parse led: " + e.ToString());
            }
            OnComStateChange(eComBleState.LedSet);
        }
        /* ************************************************************************ */
        public void SetRegisteredPID()
        {
            // Sends two 9-byte ParamType commands: byte 0 selects the value (0 for PID_P, 1 for
            // PID_I) and bytes 1 to 8 hold the double from BitConverter.GetBytes. Commas are
            // turned into dots before parsing. P is sent 300 ms after the call and I 300 ms after
            // that, reusing the same buffer.
            double pid_p = 0;
            byte[] data;
            try
            {
                data = new byte[9];
                var s = App.selectedDevice.Params["PID_P"].Replace(",", ".");
                pid_p = Double.Parse(s);
                data[0] = 0;
                Array.ConstrainedCopy(BitConverter.GetBytes(pid_p), 0, data, 1, 8);
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "pdata : " + pid_p.ToString() + " data:" + BitConverter.ToString(data).Replace("-", " "));
                    BLEService.Instance.SendMainAppCommand(eCommandOpCode.ParamType, data);
                    try
                    {
                        data[0] = 1;
                        Array.ConstrainedCopy(BitConverter.GetBytes(Double.Parse(App.selectedDevice.Params["PID_I"].Replace(",", "."))), 0, data, 1, 8);
                        Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                        {
                            BLEService.Instance.SendMainAppCommand(eCommandOpCode.ParamType, data);
                            OnComStateChange(eComBleState.PIDSet);
                            return false;
                        });
                    }
                    catch (Exception)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Failed to get or Parse PID_I");
                    }
                    OnComStateChange(eComBleState.PIDSet);
                    return false;
                });
            }
            catch (Exception)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Failed to get or Parse PID_P");
            }
            // PIDSet is requested here at once and again from each timer; OnComStateChange accepts
            // it only from LedSet, so the first call advances setup and later ones have no effect.
            OnComStateChange(eComBleState.PIDSet);
        }
        /* ************************************************************************ */
        // Force restart of comm follow the audio change (disable + 1st check)
        /* ************************************************************************ */
        public void SetRegisteredAudio()
        {
            // Only when the device has an "audio" parameter that differs from App.Audio: after 300
            // ms the service gets the new setting ("True" means on, anything else off) and the
            // user confirms a dialog; after OK, communication is disabled 500 ms later and
            // CheckDevice runs 500 ms after that to connect again. Otherwise ComReady ends setup.
            if (App.selectedDevice.Params.ContainsKey("audio") && App.Audio != App.selectedDevice.Params["audio"])
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "setting audio");
                    bool param = false;
                    if (App.selectedDevice.Params["audio"] == "True")
                    {
                        param = true;
                    }
                    else
                    {
                        param = false;
                    }
                    BLEService.Instance.SetAudio(param);
                    App.isLedSet = true;
                    IsWaiting = false;
                    DisplayDialog(ServerTraduction.GetValue("information"), ServerTraduction.GetValue("audioset"), ServerTraduction.GetValue("ok"), null,
                        () =>
                        {
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                OnComStateChange(eComBleState.None);
                                BLEService.Instance.DisableCom();
                                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                               {
                                   CheckDevice();
                                   return false;
                               });
                                return false;
                            });

                        }, null, false);

                    return false;
                });
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "no audio change");
                OnComStateChange(eComBleState.ComReady);
            }
        }

        /* *********************************************************** */
        // Get care category list
        /* *********************************************************** */
        public void GettingCategoryList()
        {
            try
            {
                // IsWaiting is set before the request; EndCategoryList clears it on entry.
                IsWaiting = true;
                // The request is sent first, then App.servertimer is armed with EndCategoryList
                // and the long timeout, so the reply and the timeout are handled once; the action
                // passed third sends the same request again. App.selectedDevice.Id must be set,
                // since reading Id.Value otherwise throws into the catch below.
                BeldarioServerCom.Callback(App.com.CareCategoryList(App.selectedDevice.Id.Value), result => EndCategoryList(result));

                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), EndCategoryList, () =>
                {
                    BeldarioServerCom.Callback(App.com.CareCategoryList(App.selectedDevice.Id.Value), result => EndCategoryList(result));
                });
                App.servertimer.Start();
            }
            catch (Exception ex2)
            {
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsNavigating_m = false;
                // On failure the dialog appears only without a local database; with one, the
                // cached categories are used through a locally built failed result.
                if (!App.localdbOk)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + ex2.ToString(), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                }
                else
                {
                    App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverLongTimeout), (result) => { EndCategoryList(result); }, null);
                    App.servertimer.Start();
                    CareCategoryListJsonResult rslt = new CareCategoryListJsonResult();
                    rslt.Ok = false;
                    rslt.Msg = ServerTraduction.GetValue("servertimeout");
                    EndCategoryList(rslt);
                }
            }
        }

        /* ************************************************************************ */
        public void GettingLastActivity()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request ActivityLast");
            try
            {
                IsWaiting = true;
                // Same pattern as GettingCategoryList with the short timeout, for the current
                // user's last activity on the selected device; a failure shows the error only
                // without a local database and otherwise leaves the flow where it is.
                BeldarioServerCom.Callback(App.com.ActivityLast(App.currentUser.ID, App.selectedDevice.Id.Value), result => EndActivityLast(result));

                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndActivityLast, () =>
                {
                    BeldarioServerCom.Callback(App.com.ActivityLast(App.currentUser.ID, App.selectedDevice.Id.Value), result => EndActivityLast(result));
                });
                App.servertimer.Start();
            }
            catch (Exception ex2)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request ActivityLast Failed :" + ex2.ToString());
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsNavigating_m = false;
                if (!App.localdbOk)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror") + ex2.ToString(), ServerTraduction.GetValue("ok"), null, null, null, false);
                }
                // Ignore unknown server error, it's just to get the lasthistory

            }
        }

        /* ************************************************************************ */
        public void CheckingMAC()
        {
            string addr = "";
            try
            {
                // Asks the server to check the selected UUID's MAC, with EndDevicesCheck handling
                // both the reply and the short timeout; a failure clears the busy flags and shows
                // an error only without a local database.
                addr = BLEService.Instance.GetMacAddress(selectedUUID);
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Request CheckDevice");
                IsWaiting = true;
                BeldarioServerCom.Callback(App.com.DeviceCheck(addr, null), result => EndDevicesCheck(result));

                App.servertimer = new MyTimer(TimeSpan.FromMilliseconds(App.serverShortTimeout), EndDevicesCheck, () =>
                {
                    BeldarioServerCom.Callback(App.com.DeviceCheck(addr, null), result => EndDevicesCheck(result));
                });
                App.servertimer.Start();
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "OnSearchFinished : DeviceCheck request failed :" + ex.ToString());
                App.servertimer?.Stop();
                App.servertimer = null;
                IsWaiting = false;
                IsNavigating_m = false;
                if (!App.localdbOk)
                {
                    DisplayDialog(ServerTraduction.GetValue("error"), ServerTraduction.GetValue("servernetworkerror"), ServerTraduction.GetValue("ok"), null, cmdKO_m, null, false);
                }
            }
        }
        private long GetShiftUsure()
        {
            // Sum the usage shifts stored in the server file, then delete the file
            string path = Path.Combine(App.myFileService.GetPath(), "server.txt");
            // Reads "server.txt" from the file service folder; each line with at least 6
            // comma-separated fields adds its second-to-last field as an integer, and unparsable
            // fields are skipped. Example: "a,b,c,d,120,x" and "a,b,c,d,e,30,y" give 120 + 30 =
            // 150. The file is deleted afterwards, so each value is counted by one call only.
            long totalShiftUsure = 0;
            if (File.Exists(path))
            {
                string line = "";
                StreamReader file = new StreamReader(path);
                while ((line = file.ReadLine()) != null)
                {
                    string[] args = line.Split(',');
                    if (args.Length >= 6)
                    {
                        try
                        {
                            totalShiftUsure += Convert.ToInt32(args[args.Length - 2]);
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
                file.Close();
                File.Delete(path);
            }
            return totalShiftUsure;
        }
        /* ************************************************************************ */
        private void ChangeTheme()
        {
            // The theme follows the device model: a SpareType containing "mask" needs the Mask
            // theme, anything else BeldarioV1. A switch is made on a timer (10 ms, or 3000 ms
            // while accessibility is active), App.lastPage keeps the page, and ThemeOK is not
            // requested here. Without a switch, ThemeOK continues setup. In download mode no
            // BeldarioV1 switch is made.
            int time = 10;
            if (DependencyService.Get<IAccessibility>().IsActivated())
            {
                time = 3000;
            }
            if (App.selectedDevice.Model.SpareType.Contains("mask"))
            {
                if (ThemeManager.CurrentTheme() != ThemeManager.Themes.Mask)
                {
                    App.lastPage = mPage;

                    Device.StartTimer(TimeSpan.FromMilliseconds(time), () =>
                   {
                       IsNavigating_m = false;
                       ThemeManager.ChangeTheme(ThemeManager.Themes.Mask);
                       UpdateLogout();
                       return false;
                   });
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "ChangeTheme : no change");
                    IsNavigating_m = false;
                    OnComStateChange(eComBleState.ThemeOK);
                }
            }
            else
            {
                if (ThemeManager.CurrentTheme() != ThemeManager.Themes.BeldarioV1)
                {
                    if (!BLEService.Instance.GetDownloadMode())
                    {
                        App.lastPage = mPage;
                        Device.StartTimer(TimeSpan.FromMilliseconds(time), () =>
                       {
                           IsNavigating_m = false;

                           ThemeManager.ChangeTheme(ThemeManager.Themes.BeldarioV1);
                           UpdateLogout();
                           return false;
                       });
                    }
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "ChangeTheme no change");
                    OnComStateChange(eComBleState.ThemeOK);
                }
            }

        }

        /* ************************************************************************ */

    }
}
