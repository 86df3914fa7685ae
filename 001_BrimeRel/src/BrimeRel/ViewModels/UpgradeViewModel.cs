/*
 * Finds newer console firmware, either in local files or from the server, and then installs it. A
 * main-firmware image is pushed through BLE flash commands, while a Ble zip is handed to the DFU
 * service obtained through DependencyService. The private state_m enum ties the asynchronous
 * callbacks together in this order: OnPlay sends ToFlash, OnDataReceived and OnBleDisconnect
 * reconnect, StartBTL raises the MTU, OnMtuChanged sends the image header, and OnDataReceived
 * paces the data packets and the final execute command from the device's replies. rawData,
 * fwByteArrayIndex_m, packetnb_m and errorcnt are shared between the senders and the reply
 * handler, and a cancellable response timer resends or aborts when a reply is late. Progress is an
 * integer percentage drawn as a stroked line on a SkiaSharp canvas.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using BrimeRel.DependencyServices;
using BrimeRel.Models;
using BrimeRel.Views;
using ObviFen;

namespace BrimeRel.ViewModels
{
    /// <summary>
    /// Upgrade page.
    /// check if there is a firmware or ble upgrade and send it to the device
    /// </summary>
    public class UpgradeViewModel : BLEConnectedViewModel , IDfuListener
    {
        public static readonly int HW_INDEX = 1;
        public static readonly int FW_INDEX = 0;

        private static List<string> versionList_m = new List<string>();

        /// <summary>
        /// Multiplier for the 64-byte packet payload. SendFWData, SendSetInfo and the rewind
        /// arithmetic all scale by 64 * CHUNCKSIZE, so with 1 each data packet carries 64 firmware
        /// bytes and its buffer is 1 + 64 + 2 + 2 = 69 bytes.
        /// </summary>
        private int CHUNCKSIZE = 1;
        /// <summary>
        /// Limit on consecutive bad flash replies. errorcnt must exceed it before the transfer
        /// stops, so with 10 the 11th failure in a row sets ERROR and shows the sendfwerror dialog.
        /// </summary>
        private int ERRORMAX = 10;

        private string majlabel_m = "";
        /// <summary>
        /// Status text above the progress bar: the available versions, in-progress, done or
        /// no-upgrade. Like the other bound properties, it raises OnPropertyChanged only when the
        /// value really changes.
        /// </summary>
        public string MAJLabel
        {
            get
            {
                return majlabel_m;
            }
            set
            {
                if (value != majlabel_m)
                {
                    majlabel_m = value;
                    OnPropertyChanged("MAJLabel");
                }
            }
        }

        /// <summary>
        /// Percentage backing UpgradeProgress. It starts at -1, so nothing is filled until a
        /// transfer sets it to 0 or more, and DrawPlotASync draws the filled segment only when it
        /// is above 0.
        /// </summary>
        private int progress_m = -1;

        private string curversion_m = "";
        /// <summary>
        /// Version text shown to the user. When the app already knows a Ble version, the
        /// constructor appends it as " (Ble:x)".
        /// </summary>
        public string CurVersion
        {
            get
            {
                return curversion_m;
            }
            set
            {
                if (value != curversion_m)
                {
                    curversion_m = value;
                    OnPropertyChanged("CurVersion");
                }
            }
        }

        /// <summary>
        /// Ble version captured from App.Nrf in OnAllReady. CheckSDcardFirmware compares local Ble
        /// zip names against it; an empty value leaves the comparison base at 0.0.
        /// </summary>
        private string curnrfversion_m = "";

        /// <summary>
        /// Full path of the chosen main-firmware image. It comes from the local file list or is
        /// built under GetFwPath after a server download, and it is deleted once the upgrade
        /// reaches DONE.
        /// </summary>
        private string filetodownload_m = "";

        /// <summary>
        /// Number written into the next data packet. SendSetInfo resets it to 1, SendFWData
        /// increments it after each packet, and the Busy and failure replies rebuild it from the
        /// device's byte; as a ushort it wraps after 65535.
        /// </summary>
        private ushort packetnb_m = 1;

        /// <summary>
        /// Bare file name of a server-downloaded .bin, set only in EndRemoteFirmwareCheck. OnPlay
        /// writes rawData under this name again before starting.
        /// </summary>
        private string fwfilename = "";
        /// <summary>
        /// Full path of the Ble zip given to the DFU service. OnDfuCompleted deletes it.
        /// </summary>
        private string blefiletodownload_m = "";

        private string progressaccess_m = "";
        /// <summary>
        /// Accessible text for the progress value, kept next to UpgradeProgress by every method
        /// that changes the percentage.
        /// </summary>
        public string ProgressAccess
        {
            get
            {
                return progressaccess_m;
            }
            set
            {
                if (value != progressaccess_m)
                {
                    progressaccess_m = value;
                    OnPropertyChanged("ProgressAccess");
                }
            }
        }

        private string curversionaccess_m = "";
        public string CurVersionAccess
        {
            get
            {
                return curversionaccess_m;
            }
            set
            {
                if (value != curversionaccess_m)
                {
                    curversionaccess_m = value;
                    OnPropertyChanged("CurVersionAccess");
                }
            }
        }

        private bool isplayvisible_m = false;
        /// <summary>
        /// Shows the start button. It is set only when an upgrade is found outside bootloader
        /// download mode, because in download mode StartBTL starts the transfer without user
        /// action.
        /// </summary>
        public bool IsPlayVisible
        {
            get
            {
                return isplayvisible_m;
            }
            set
            {
                if (value != isplayvisible_m)
                {
                    isplayvisible_m = value;
                    OnPropertyChanged("IsPlayVisible");
                }
            }
        }

        private bool isupgrading_m = false;
        public bool IsUpgrading
        {
            get
            {
                return isupgrading_m;
            }
            set
            {
                if (value != isupgrading_m)
                {
                    isupgrading_m = value;
                    OnPropertyChanged("IsUpgrading");
                }
            }
        }

        private bool isthereupgrade_m = false;
        /// <summary>
        /// Set by CheckSDcardFirmware and EndRemoteFirmwareCheck when a newer image exists.
        /// OnAllReady and ToBLTDirectly read it to choose between installing at once and asking the
        /// server.
        /// </summary>
        public bool IsThereUpgrade
        {
            get
            {
                return isthereupgrade_m;
            }
            set
            {
                if (value != isthereupgrade_m)
                {
                    isthereupgrade_m = value;
                    OnPropertyChanged("IsThereUpgrade");
                }
            }
        }

        /// <summary>
        /// Current step of the upgrade. Callbacks from BLEService, timers and the DFU service all
        /// branch on it, so each step must set it before the event that the next step waits for.
        /// </summary>
        private UpgradeViewModel.eUpgradeState state_m;
        /// <summary>
        /// The declaration order is significant: EnableResponseTimeOut compares with &lt;=
        /// FW_SENDING_INFO, which covers the first nine values, SENDING_MTU included.
        /// </summary>
        private enum eUpgradeState
        {
            LISTING_FW,
            ASKING_CONSOLE_FW,
            FW_CHECKING,
            NO_FW,
            FW_DOWNLOADING,
            BLE_SWITCHING,
            BLE_BETWEEN,
            SENDING_MTU,
            FW_SENDING_INFO,
            FW_SENDING_DATA,
            FW_SENDING_EXE,
            DFU_BETWEEN,
            DFU_MODE,
            DFU_DONE,
            DFU_ABORTED,
            ERROR,
            REBOOT,
            DONE
        }

        private bool isversionvisible_m = false;
        public bool IsVersionVisible
        {
            get
            {
                return isversionvisible_m;
            }
            set
            {
                if (value != isversionvisible_m)
                {
                    isversionvisible_m = value;
                    OnPropertyChanged("IsVersionVisible");
                }
            }
        }

        /// <summary>
        /// Exposes progress_m as text for binding. The setter parses with Int32.Parse, so callers
        /// must pass digits only ("0" to "100"); any other text throws.
        /// </summary>
        public string UpgradeProgress
        {
            get
            {
                return progress_m.ToString();
            }
            set
            {
                if (value != progress_m.ToString())
                {
                    progress_m = Int32.Parse(value);
                    OnPropertyChanged("UpgradeProgress");
                }
            }
        }

        /// <summary>
        /// Offset in rawData of the next chunk to send. SendFWData advances it by 64 even for the
        /// last, shorter chunk, so a value at or past rawData.Length means all data has been sent;
        /// a value of 0 means no data packet has gone out yet.
        /// </summary>
        private int fwByteArrayIndex_m = 0;
        /// <summary>
        /// Count of SendData OK replies. Its multiple of 256 is combined with the single
        /// packet-number byte the device returns, to rebuild a full packet number when
        /// resynchronising.
        /// </summary>
        private ushort lastpacketreceivedok = 0;

        public ICommand PaintCommand
        {
            get;
            private set;
        }

        public ICommand OnPlayCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Paint for the filled part of the progress line; UnfillPaint draws the empty track
        /// underneath. Both use a 7-unit scaled stroke with round caps, and their colors come from
        /// application resources at construction.
        /// </summary>
        private readonly SKPaint FillPaint = new SKPaint()
        {
            Style = SKPaintStyle.Stroke,
            Color = ((Color)Application.Current.Resources["ActiveColor"]).ToSKColor(),
            StrokeWidth = (float)Utils.ScaleStroke(7),
            StrokeCap = SKStrokeCap.Round
        };
        private readonly SKPaint UnfillPaint = new SKPaint()
        {
            Style = SKPaintStyle.Stroke,
            Color = ((Color)Application.Current.Resources["EmptyProgressBarColor"]).ToSKColor(),
            StrokeWidth = (float)Utils.ScaleStroke(7),
            StrokeCap = SKStrokeCap.Round
        };
        /// <summary>
        /// Display scaling used to size the side margins of the progress line.
        /// </summary>
        private static readonly double skiascaling = RefDevice.Scaling;
        /// <summary>
        /// Last paint event arguments. DrawPlotASync reads them because it takes no parameters.
        /// </summary>
        private SKPaintSurfaceEventArgs args;
        private SKCanvasView canvasView_m;
        /// <summary>
        /// Packet buffer allocated once by SendFWData and then reused. The retransmit branches in
        /// OnDataReceived resend its current contents unchanged.
        /// </summary>
        private byte[] datatosend = null;
        /// <summary>
        /// Counts consecutive failures for the current command and is reset on each OK reply.
        /// EnableResponseTimeOut also reads it to allow just one automatic header resend.
        /// </summary>
        private int errorcnt = 0;
        /// <summary>
        /// Complete main-firmware image that is sent in chunks. SendSetInfo takes its length and
        /// CRC32 from it.
        /// </summary>
        private byte[] rawData = null;
        private byte[] bleData = null;
        /// <summary>
        /// isbleupgrade_m selects the DFU route and isfwupgrade_m the flash-command route. Both can
        /// be set, in which case the Ble update runs first and OnDfuCompleted then starts the
        /// firmware transfer.
        /// </summary>
        private bool isbleupgrade_m = false;
        private bool isfwupgrade_m = false;
        /// <summary>
        /// Cancels the pending response timer. EnableResponseTimeOut replaces it for each command
        /// and DisableResponseTimeOut cancels it when a reply arrives.
        /// </summary>
        private CancellationTokenSource mElapseTimerCancellation = new CancellationTokenSource();
        
        /// <summary>
        /// Binds the commands and picks the starting state from what the app already knows. With a
        /// known firmware version it starts in FW_CHECKING; without one it starts in
        /// ASKING_CONSOLE_FW, which OnBleDisconnect handles by re-enabling communication.
        /// </summary>
        public UpgradeViewModel(SKCanvasView canvas)
        {
            LTAG = "UpgradeViewModel";
            pageaccess_m = BrimeRel.Models.ServerTraduction.GetValue("upgradescreen");
            canvasView_m = canvas;
            OnPlayCommand = new Command(() => OnPlayConfirm());
            PaintCommand = new Command<SKPaintSurfaceEventArgs>(OnPainting);
            IsVersionVisible = true;
            CurVersion = App.appParam.Firmware;
            if (curversion_m != null && curversion_m != "")
            {
                state_m = eUpgradeState.FW_CHECKING;
                if (App.Nrf != "")
                {
                    CurVersion = App.appParam.Firmware + " (Ble:" + App.Nrf+")";
                }
            }
            else
            {
                state_m = eUpgradeState.ASKING_CONSOLE_FW;
            }
            // The accessible label joins the translated prefix with the full version text,
            // including any Ble part added above.
            CurVersionAccess = BrimeRel.Models.ServerTraduction.GetValue("curversion") + CurVersion;
        }

        /// <summary>
        /// A Ble-only upgrade starts without confirmation. Whenever a main-firmware image is
        /// involved, a dialog asks first, and cancelling only restores the back button.
        /// </summary>
        private void OnPlayConfirm()
        {
            if (isbleupgrade_m && (!isfwupgrade_m))
            {
                OnPlay();
                return;
            }
            DisplayDialog(ServerTraduction.GetValue("confirmation"),
              ServerTraduction.GetValue("upgradeconfirm"),
              ServerTraduction.GetValue("ok"),
              ServerTraduction.GetValue("cancel"),
              () =>
              {
                  OnPlay();
              },
              () =>
              {
                  NavBackImgSrc = BackImgSrc;
              }
              );
        }

        /// <summary>
        /// Starts the upgrade along one of two routes. The Ble route sends the device to DFU. The
        /// firmware route stores the image and sends ToFlash, so the device answers with
        /// SwichtToBLE and the bootloader reconnect in OnDataReceived and OnBleDisconnect takes
        /// over.
        /// </summary>
        private void OnPlay()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnPlay :" + CurVersion);
            if (isbleupgrade_m)
            {
                if (blefiletodownload_m != "")
                {
                    if (bleData == null || bleData.Length < 1)
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error bleData length !!!!");
                    if (blefiletodownload_m != "")
                    {
                        // Gives the DFU service the zip path before asking the device to enter
                        // DFU. DFU_BETWEEN makes OnBleDisconnect reconnect about 5 s after the
                        // device drops the link.
                        DependencyService.Get<IDfuService>().SetDfuZipFile(blefiletodownload_m);
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error Dfu.zip file!!!!");
                    }
                    BLEService.Instance.OnAddingDfuListener(this);
                    BLEService.Instance.SendToDfu();
                    state_m = eUpgradeState.DFU_BETWEEN;
                    // Clearing App.Nrf matters because CheckSDcardFirmware and
                    // EndRemoteFirmwareCheck accept a Ble zip only while App.Nrf is non-empty, so
                    // later checks will not pick the Ble package again.
                    App.Nrf = "";

                    if (isfwupgrade_m && (rawData == null || rawData.Length < 1))
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error rawData length !!!!");
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error ble zip file !!!!");
                }
            }
            else
            {
                if (rawData.Length < 1)
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error firmware length !!!!");
                else
                {
                    // Writes the server image into the firmware folder so that a later
                    // CheckSDcardFirmware finds it locally.
                    if (fwfilename != "")
                        File.WriteAllBytes(App.myFileService.GetFwPath() + "/" + fwfilename, rawData);
                }
                // In SENDING_MTU the device is already in its bootloader, so ToFlash is not sent.
                if (fwfilename != "" || filetodownload_m != "")
                    if (state_m != eUpgradeState.SENDING_MTU)
                        SendToFlashCmd();
            }
            // With the stored version cleared, CheckSDcardFirmware compares against 0.0 and
            // OnDownLoadChecking sends its fixed text instead of an empty version.
            App.appParam.Firmware = "";
            Device.BeginInvokeOnMainThread(() =>
            {
                // The firmware route closes the confirmation popup. The Ble route, or a popup that
                // is already closed, gets the switchtodfu information dialog. The back image is
                // then removed so the user cannot leave mid-transfer.
                if (mPopupDialogView.IsOpen && !isbleupgrade_m)
                {
                    PageAccessibility = true;
                    mPopupDialogView.HideDialog();
                }
                else
                {
                    DisplayDialog(ServerTraduction.GetValue("information"),
                     ServerTraduction.GetValue("switchtodfu"),
                     null,
                     null,
                     null,
                     null);
                }
                NavBackImgSrc = null;
                MAJLabel = BrimeRel.Models.ServerTraduction.GetValue("majinprogress");
                IsPlayVisible = false;
                IsUpgrading = true;
                UpgradeProgress = "0";
                ProgressAccess = UpgradeProgress + "0%";
            });
        }

        /// <summary>
        /// Bound to PaintCommand. It stores the surface arguments and draws from them.
        /// </summary>
        private async void OnPainting(SKPaintSurfaceEventArgs args1)
        {
            args = args1;
            await DrawPlotASync();
        }

        /// <summary>
        /// Draws a grey track across the canvas and a filled segment proportional to progress_m,
        /// both at half height. Example: scaling 2 gives a 30 px margin; a width of 400 leaves 340
        /// px, and 50% fills from x=30 to 30 + 50*340/100 = 200.
        /// </summary>
        public Task DrawPlotASync()
        {
            try
            {
                var info = args.Info;
                var canvas = args.Surface.Canvas;

                var height = info.Height;
                var width = info.Width;

                var plotwidth = (int)Math.Round(skiascaling * 15); ;
                var plotwidth2 = width - (2 * plotwidth);

                canvas.Clear();
                canvas.DrawLine(plotwidth, height / 2, plotwidth + plotwidth2, height / 2, UnfillPaint);
                //Track Paint
                if (progress_m > 0)
                    canvas.DrawLine(plotwidth, height / 2, (plotwidth + ((progress_m * plotwidth2) / 100)), height / 2, FillPaint);
                return Task.FromResult<object>(null);
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "DrawPlotASync: Error: " + e.ToString());
                return Task.FromResult<object>(null);
            }
        }

        /// <summary>
        /// Asks the server for firmware newer than the stored version, with EndRemoteFirmwareCheck
        /// as the result handler. A MyTimer of twice the long server timeout is given the same
        /// handler and an action that reissues the request, and EndRemoteFirmwareCheck uses
        /// App.servertimer to accept only one outcome.
        /// </summary>
        public void OnDownLoadChecking()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "OnDownLoadChecking");
            try
            {
                IsWaiting = true;
                string fwserver = App.appParam.Firmware;
                // When no version is stored, a fixed text is sent rather than an empty string.
                if (fwserver == "")
                {
                    fwserver = "defaut";
                }
                ObviFen.BeldarioServerCom.Callback(App.com.FirmwareCheck(App.selectedDevice.Id.Value, fwserver), EndRemoteFirmwareCheck);
                App.servertimer = new BrimeRel.Models.MyTimer(
                    TimeSpan.FromMilliseconds(App.serverLongTimeout*2),
                    EndRemoteFirmwareCheck,
                    () => {
                        ObviFen.BeldarioServerCom.Callback(App.com.FirmwareCheck(App.selectedDevice.Id.Value, fwserver), EndRemoteFirmwareCheck);
                    }
                    );
                App.servertimer.Start();

                NavBackImgSrc = null;
            }
            catch (System.Exception)
            {
                ObviFen.FirmwareJsonResult result = new FirmwareJsonResult();
                result.Ok = false;
                result.Msg = ServerTraduction.GetValue("servertimeout");
                EndRemoteFirmwareCheck(result);
            }
        }

        /// <summary>
        /// Always returns true, so the hardware back key is consumed. It navigates only while a
        /// back image is shown, and the transfer steps clear that image.
        /// </summary>
        public bool OnBackButtonPressed()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBackButtonPressed");
            if (NavBackImgSrc != null)
                OnBack();
            return true;
        }

        /// <summary>
        /// IsNavigating_m stops a second navigation. The keep-foreground request is released on the
        /// main thread, and any failure of that call is ignored.
        /// </summary>
        protected override void OnBack()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnBack");
            if (IsNavigating_m)
                return;
            IsNavigating_m = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    App.KeepForeground(false);
                }
                catch (Exception) { }
            });
            mPage.Navigate(new ParametersPage()); 
        }

        /// <summary>
        /// On the first appearance it resolves the page, popup and layout, registers the permission
        /// callbacks, and schedules either an internet check (when isVelbeNix is set) or a device
        /// check. Later appearances only log. CheckPopUp runs every time, told whether this was the
        /// first appearance.
        /// </summary>
        public void OnAppearing(object sender, EventArgs e)
        {
            if (firstAppearing_m)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAppearing : first appearing");
                mPage = (UpgradePage)CustomViewExtensions.GetCurrentPage();

                mPopupContentView = ((UpgradePage)mPage).FindByName<ContentView>("popupContentView");
                mPopupDialogView = ((UpgradePage)mPage).FindDialogView("popupContentView");
                mMainAbsoluteLayout = ((UpgradePage)mPage).FindByName<AbsoluteLayout>("mainAbsoluteLayout");
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = BackImgSrc;
                    // Puts the popup view behind the main content until a dialog is shown.
                    mMainAbsoluteLayout.LowerChild(mPopupContentView);
                });

                SetPermissionAction(
                    () => StartConnection(),
                    () => ErrorConnection(),
                    ServerTraduction.GetValue("stop"),
                    ServerTraduction.GetValue("errorlocationreinit"),
                    ServerTraduction.GetValue("errorblepermreinit"));


                if (App.isVelbeNix)
                {
                    SetFocusOnAppearing(null, () => CheckInternet());
                }
                else
                {
                    SetFocusOnAppearing(null, () => CheckDevice());
                }

            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAppearing : wakeup");
            }

            CheckPopUp(firstAppearing_m);

            firstAppearing_m = false;
        }

        /// <summary>
        /// A bootloader already in download mode with a selected UUID goes straight to
        /// ToBLTDirectly. When an upgrade is pending, the user is asked to put the console into
        /// advertising; after 500 ms it connects, or on cancel it goes home. Otherwise the base
        /// device check runs.
        /// </summary>
        protected override void CheckDevice()
        {
            if (BLEService.Instance.GetDownloadMode() && BLEService.Instance.GetSelectedUuid() != "")
            {
                ToBLTDirectly();
            }
            else if (isbleupgrade_m || isfwupgrade_m)
            {
                DisplayDialog(ServerTraduction.GetValue("information"),
              ServerTraduction.GetValue("asktopressadvertising"),
              ServerTraduction.GetValue("ok"),
              ServerTraduction.GetValue("cancel"),
              () =>
              {
                  Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                  {
                      // Before reconnecting for a firmware transfer, the bar is reset to 0 so that
                      // a previous DFU percentage is not left on screen.
                      if (isfwupgrade_m)
                      {
                          Device.BeginInvokeOnMainThread(() =>
                          {
                              UpgradeProgress = "0";
                              ProgressAccess = UpgradeProgress + "0%";
                              canvasView_m.InvalidateSurface();
                          });
                      }
                      StartConnection();
                      return false;
                  });
              },
              () =>
              {
                  Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                  {
                      mPage.Navigate(new RealHomePage());
                      return (false);
                  });
              });
            }
            else
            {
                base.CheckDevice();
            }
        }

        /// <summary>
        /// Leaves for the parameters page after a failed connection, unless BLEService reports a
        /// BLE reset in progress.
        /// </summary>
        public void ErrorConnection()
        {
            if (!BLEService.Instance.IsBLEResetting())
            {
                base.OnBack();
                mPage.Navigate(new ParametersPage()); 
            }
        }

        /// <summary>
        /// Called when the link is ready. It hides the connection popup and rescans the local
        /// firmware folder. With nothing local it asks the server, offering retry after a network
        /// error. With a local package it starts the Ble upgrade at once or just resets the bar for
        /// a firmware image.
        /// </summary>
        public override void OnAllReady()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAllReady : state_m:" + state_m.ToString());

            connectionerror = 0;

            // Snapshots the Ble version before CheckSDcardFirmware compares against it.
            curnrfversion_m = App.Nrf;

            Device.BeginInvokeOnMainThread(() =>
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
                mMainAbsoluteLayout.LowerChild(mPopupContentView);
            });
            CheckSDcardFirmware();
            if (IsThereUpgrade == false)
            {

                CheckNetwork(() =>
                {
                    OnDownLoadChecking();
                },
                    () =>
                    {
                        DisplayDialog(ServerTraduction.GetValue("error"),
                    ServerTraduction.GetValue("servernetworkerror"),
                    ServerTraduction.GetValue("retry"),
                    ServerTraduction.GetValue("cancel"),
                    () =>
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            OnDownLoadChecking();
                      
                        return (false);
                        });
                    },
                    () =>
                    {
                        NavBackImgSrc = BackImgSrc;

                    }
                    );
                    });
            }
            else
            {
                // permits to reinstall when the device is in boot (version check fails in bootloader)
                if (isbleupgrade_m)
                {
                    // A pending Ble package is installed without waiting for the start button.
                    OnPlay();
                }
                else
                {
                    if (rawData != null && rawData.Length != 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            UpgradeProgress = "0";
                            ProgressAccess = UpgradeProgress + "0%";
                            canvasView_m.InvalidateSurface();
                        });
                    }
                  
                }
            }
        }

        /// <summary>
        /// In BLE_BETWEEN the device is rebooting into its bootloader, so errors are expected and
        /// communication is simply restarted. In any other state the error is shown, and OK leads
        /// to ErrorConnection.
        /// </summary>
        public override void OnBleError(Exception e)
        {
            base.OnBleError(e);
            if (state_m == eUpgradeState.BLE_BETWEEN)
            {
                BLEService.Instance.DisableCom();
                BLEService.Instance.EnableCommunication();
            }
            else
            {
                DisplayDialog(ServerTraduction.GetValue("error"),
                ServerTraduction.GetValue("bleError") + " : " + e.ToString(),
                ServerTraduction.GetValue("ok"),
                null,
                () => ErrorConnection(),
                null
                );
            }
        }

        /// <summary>
        /// The first byte selects the message. Notification opcodes are matched directly; otherwise
        /// the byte minus 208 is tried as a flash command opcode (a first byte of 210 becomes value
        /// 2). For flash replies, byte 1 is the response code and the optional byte 2 is the low
        /// byte of a packet number.
        /// </summary>
        public override void OnDataReceived(byte[] data)
        {
            if (data.Length >= 1)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Data Received : " + BitConverter.ToString(data).Replace("-", " "));
                if (Enum.IsDefined(typeof(eNotificationOpCode), (int)data[0]))
                {
                    eNotificationOpCode opcode = (eNotificationOpCode)data[0];
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, String.Format("Notification: {0}", opcode.ToString()));
                    // The device is leaving its main app. BLE_BETWEEN plus download mode makes
                    // OnBleDisconnect wait for the old link to go away and then reconnect to the
                    // bootloader.
                    if (opcode == eNotificationOpCode.SwichtToBLE)
                    {
                        DisplayDialog(ServerTraduction.GetValue("information"),
                ServerTraduction.GetValue("switchtobootloader"),
                null,
                null,
                null,
                null);
                        state_m = eUpgradeState.BLE_BETWEEN;
                        BLEService.Instance.SetDownloadMode(true);
                        OnBleDisconnect();
                    }
                }
                else if (Enum.IsDefined(typeof(eFlashCommandOpCode), (int)data[0] - 208))
                {
                    eFlashCommandOpCode opcode = (eFlashCommandOpCode)data[0] - 208;
                    if (data.Length >= 2)
                    {
                        eFlashResponse response = (eFlashResponse)data[1];
                        if (opcode == eFlashCommandOpCode.SetInfos)
                        {
                            // A reply arrived, so the pending response timer must not fire.
                            DisableResponseTimeOut();
                            if (response == eFlashResponse.OK)
                            {
                                errorcnt = 0;
                                state_m = eUpgradeState.FW_SENDING_DATA;
                                // Marks the console as possibly half-flashed. It is cleared only
                                // when SendExe is acknowledged.
                                Xamarin.Essentials.Preferences.Set("rebootneeded", true);

                                // Sends packet 1 and updates the bar only when the whole
                                // percentage changes. Example: offset 6400 of a 25600-byte image
                                // gives floor(6400/25600*100) = 25.
                                if (fwByteArrayIndex_m < rawData.Length)
                                {
                                    SendFWData();
                                    int tmp = (int)Math.Floor((decimal)((decimal)fwByteArrayIndex_m / (decimal)rawData.Length) * (decimal)100);
                                    if (tmp.ToString() != UpgradeProgress)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "tmp: " + tmp.ToString() + "  %download: " + ((int)Math.Floor((decimal)((decimal)fwByteArrayIndex_m / (decimal)rawData.Length) * (decimal)75)).ToString());

                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            UpgradeProgress = tmp.ToString();
                            ProgressAccess = UpgradeProgress + "%";
                                            canvasView_m.InvalidateSurface();
                                        });
                                    }
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FW Download DONE!!!");
                                    state_m = eUpgradeState.FW_SENDING_EXE;
                                    errorcnt = 0;
                                    Device.StartTimer(TimeSpan.FromMilliseconds(5000), () =>
                                    {
                                        SendExeCmd();
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            UpgradeProgress = "100";
                                            ProgressAccess = UpgradeProgress + "%";
                                            canvasView_m.InvalidateSurface();
                                        });
                                        return (false);
                                    });
                                }
                            }
                            else
                            {
                                // A refused header is resent up to ERRORMAX times. SendSetInfo
                                // restarts at offset 0 and packet 1.
                                errorcnt++;

                                if (errorcnt > ERRORMAX)
                                {
                                    state_m = eUpgradeState.ERROR;
                                    errorcnt = 0;
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "FWSendData max error reached");
                                    DisplayDialog(ServerTraduction.GetValue("error"),
                ServerTraduction.GetValue("sendfwerror"),
                ServerTraduction.GetValue("ok"),
                ServerTraduction.GetValue("stop"),
                null,
                () => OnBack()
                );
                                }
                                else
                                {
                                    SendSetInfo();
                                }
                            }
                        }
                        else if (eFlashCommandOpCode.SendData == (eFlashCommandOpCode)opcode)
                        {
                            DisableResponseTimeOut();
                            if (response == eFlashResponse.OK)
                            {
                                // Each acknowledged packet moves the pipeline on by one: the next
                                // chunk is sent and the bar updated, or, once the offset reaches
                                // the image length, execution is scheduled as in the header
                                // branch.
                                lastpacketreceivedok++;
                                errorcnt = 0;
                                if (fwByteArrayIndex_m < rawData.Length)
                                {
                                    SendFWData();
                                    int tmp = (int)Math.Floor((decimal)((decimal)fwByteArrayIndex_m / (decimal)rawData.Length) * (decimal)100);
                                    if (tmp.ToString() != UpgradeProgress)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "tmp: " + tmp.ToString() + "  %download: " + ((int)Math.Floor((decimal)((decimal)fwByteArrayIndex_m / (decimal)rawData.Length) * (decimal)100)).ToString() + "lastpacketreceivedok:" + lastpacketreceivedok.ToString());

                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            UpgradeProgress = tmp.ToString();
                                            canvasView_m.InvalidateSurface();
                                        });
                                    }
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FW Download DONE!!!");
                                    state_m = eUpgradeState.FW_SENDING_EXE;
                                    errorcnt = 0;
                                    Device.StartTimer(TimeSpan.FromMilliseconds(5000), () =>
                                    { SendExeCmd();
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            UpgradeProgress = "100";
                                            canvasView_m.InvalidateSurface();
                                        });
                                        return (false); });
                                }
                            }
                            else if (response == eFlashResponse.Busy)
                            {
                                Device.StartTimer(TimeSpan.FromMilliseconds(3), () =>
                                {
                                    if (fwByteArrayIndex_m > 0)
                                    {
                                        if (data.Length >= 3)
                                        {
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Send error: lastpacketrecivedok:" + lastpacketreceivedok.ToString() + "  packetnb_m:" + packetnb_m.ToString());
                                            if (data[2] == (lastpacketreceivedok + 1) % 256)
                                            {
                                                SendFWData();
                                            }
                                            else
                                            {
                                                packetnb_m = (ushort)(lastpacketreceivedok / 256 * 256 + data[2]);
                                                fwByteArrayIndex_m = (packetnb_m - 1) * 64 * CHUNCKSIZE;
                                                SendFWData();
                                            }
                                        }
                                        else
                                        {
                                            SendFWData();
                                        }

                                    }
                                    else
                                    {
                                        SendSetInfo();
                                    }
                                    return (false);
                                });
                            }
                            else if (response == eFlashResponse.CRC_Failed || response == eFlashResponse.PacketNb_Failed || response == eFlashResponse.Failed)
                            {
                                // A CRC, packet-number or general failure counts toward ERRORMAX.
                                // If the reported byte differs from the low byte of packetnb_m,
                                // the offset is rewound with the same arithmetic as the Busy case
                                // before the retry.
                                errorcnt++;
                                if (fwByteArrayIndex_m > 0)
                                {
                                    if (data.Length >= 3)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Send error: lastpacketrecivedok:" + lastpacketreceivedok.ToString() + "  packetnb_m:" + packetnb_m.ToString());
                                        if (data[2] != packetnb_m % 256)
                                        {
                                            packetnb_m = (ushort)(lastpacketreceivedok / 256 * 256 + data[2]);
                                            fwByteArrayIndex_m = (packetnb_m - 1) * 64 * CHUNCKSIZE;
                                        }
                                        if (errorcnt > ERRORMAX)
                                        {
                                            state_m = eUpgradeState.ERROR;
                                            errorcnt = 0;
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "FWSendData: max error reached");
                                            DisplayDialog(ServerTraduction.GetValue("error"),
                     ServerTraduction.GetValue("sendfwerror"),
                     ServerTraduction.GetValue("ok"),
                     null,
                     null,
                     null
                     );
                                        }
                                        else
                                        {
                                            SendFWData();
                                        }
                                    }
                                    else
                                    {
                                        if (errorcnt > ERRORMAX)
                                        {
                                            state_m = eUpgradeState.ERROR;
                                            errorcnt = 0;
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "FWSendData: max error reached");
                                            DisplayDialog(ServerTraduction.GetValue("error"),
            ServerTraduction.GetValue("sendfwerror"),
            ServerTraduction.GetValue("ok"),
            null,
            null,
            null
            );
                                        }

                                        if (datatosend != null)
                                        {
                                            if (!BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendData, datatosend))
                                            {

                                                if (bleComStatus_m == eComBleState.ComReady)
                                                    BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendData, datatosend);
                                            }
                                        }
                                    }
                                }
                                else
                                {

                                    if (errorcnt > ERRORMAX)
                                    {
                                        errorcnt = 0;
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "FWSendData: Max error reached");
                                        DisplayDialog(ServerTraduction.GetValue("error"),
                ServerTraduction.GetValue("sendfwerror"),
                ServerTraduction.GetValue("ok"),
                null,
                null,
                null
                );
                                    }
                                    else
                                        SendSetInfo();

                                }
                            }
                        }
                        else if (eFlashCommandOpCode.SendExe == (eFlashCommandOpCode)opcode)
                        {
                            // The device accepted the new image. DONE clears the reboot flag and
                            // download mode, and the link loss that follows is handled by
                            // OnBleTimeOut and OnBleDisconnect.
                            if (response == eFlashResponse.OK)
                            {
                                state_m = eUpgradeState.DONE;
                                Xamarin.Essentials.Preferences.Set("rebootneeded", false);
                                App.appParam.Firmware = "";
                                BLEService.Instance.SetDownloadMode(false);
                                DisplayDialog(ServerTraduction.GetValue("information"),
                 ServerTraduction.GetValue("fwdownloadfinalreboot"),
                 null,
                 null,
                 null,
                 null
                 );
                            }
                            else
                            {
                                // A busy device gets the same execute payload again after 3 ms,
                                // but only while still in FW_SENDING_EXE; any other refusal
                                // resends at once.
                                if (response == eFlashResponse.Busy)
                                {
                                    if (state_m == eUpgradeState.FW_SENDING_EXE)
                                        Device.StartTimer(TimeSpan.FromMilliseconds(3), () =>
                                         {
                                             byte[] datatosend = new byte[4]
                                             {
                                                0x01, 0x00, 0xE1, 0xF0
                                             };
                                             BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendExe, datatosend);
                                             return (false);
                                         });
                                }
                                else
                                {
                                    SendExeCmd();
                                }
                            }
                        }
                    }
                    else
                    {
                        // A flash reply without a response byte resends the current packet,
                        // provided a transfer is under way.
                        if (fwByteArrayIndex_m != 0 && datatosend != null)
                        {
                            if (!BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendData, datatosend))
                            {
                                if (bleComStatus_m == eComBleState.ComReady)
                                    BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendData, datatosend);
                            }
                        }
                    }
                }
            }
        }

        public override void OnBleTimeOut()
        {
            if (state_m == eUpgradeState.DONE)
                OnBleDisconnect(); // the console restarts with its new firmware: the link to its bootloader ends
            else
                base.OnBleTimeOut();
        }

        /// <summary>
        /// Blocks navigation, cancels the response timer and marks the link as down, then reacts
        /// according to how far the upgrade has progressed.
        /// </summary>
        public override void OnBleDisconnect()
        {
            IsNavigating_m = true;
            NavBackImgSrc = null;
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "OnBleDisconnect, state_m: " + state_m.ToString());
            bleComStatus_m = eComBleState.None;
            DisableResponseTimeOut();
            switch (state_m)
            {
                // The main app is going away. Every second the device is reset until BLEService
                // reports none, and the callback returns true to repeat. Then SENDING_MTU is set
                // and a new connection to the bootloader is opened while bleinprogress is shown.
                case eUpgradeState.BLE_SWITCHING:
                case eUpgradeState.BLE_BETWEEN:
                    BLEService.Instance.DisableCom();
                    BLEService.Instance.ResetDevice();
                    App.selectedDevice.Id = 0;
                    App.selectedDevice.MacAddress = "";

                    Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                    {
                        if (BLEService.Instance.IsDeviceNull())
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "here ");
                            state_m = eUpgradeState.SENDING_MTU;
                            bleComStatus_m = eComBleState.Connecting;
                            BLEService.Instance.setConnectionConfig(false);
                            BLEService.Instance.OnAddingListener(this);
                            BLEService.Instance.EnableCommunication();

                            DisplayDialog(ServerTraduction.GetValue("information"),
                   ServerTraduction.GetValue("bleinprogress"),
                   null,
                   null,
                   null,
                   null
                   );
                        }
                        else
                        {

                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, LTAG + "there ");
                            BLEService.Instance.ResetDevice();
                            return (true);
                        }
                        return (false);
                    });
                    break;
                // The device restarts into DFU. After 5 s, if the link is not yet ComReady, any
                // half-open attempt is dropped and communication is started again.
                case eUpgradeState.DFU_BETWEEN:
                    BLEService.Instance.DisableCom();
                    BLEService.Instance.ResetDevice();
                    Device.StartTimer(TimeSpan.FromMilliseconds(5000), () =>
                    {
                        if (bleComStatus_m != eComBleState.ComReady)
                        {
                            if (bleComStatus_m == eComBleState.Connecting)
                            {
                                BLEService.Instance.DisableCom();
                            }

                            BLEService.Instance.setConnectionConfig(false);
                            BLEService.Instance.EnableCommunication();

                            DisplayDialog(ServerTraduction.GetValue("information"),
                   ServerTraduction.GetValue("bleinprogress"),
                   null,
                   null,
                   null,
                   null
                   );
                            return (false);
                        }
                        return false;
                    });
                    break;
                case eUpgradeState.ASKING_CONSOLE_FW:
                    BLEService.Instance.EnableCommunication();
                    break;
                // The console restarted with its new firmware. The selected device is forgotten,
                // the bar is set to 100, the image file is deleted and the user is sent home.
                case eUpgradeState.DONE:
                    BLEService.Instance.DisableCom();
                    App.selectedDevice.Id = 0;
                    App.selectedDevice.MacAddress = "";
                    App.selectedDevice.Model = null;
                    App.selectedDevice.SerialNumber = "";
                    mPopupDialogView.HideDialog();
                    PageAccessibility = true;
                    UpgradeProgress = "100";
                    ProgressAccess = UpgradeProgress + "%";
                    canvasView_m.InvalidateSurface();
                    MAJLabel = ServerTraduction.GetValue("majdone");
                    File.Delete(filetodownload_m);
                    isfwupgrade_m = false;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavBackImgSrc = BackImgSrc;
                        BLEService.Instance.ResetDevice();
                        mPage.Navigate(new RealHomePage()); 
                        try
                        {
                            App.KeepForeground(false);
                        }
                        catch (Exception) { }
                    });
                    break;
                // The bootloader link was lost before the MTU exchange, so the device check runs
                // again after 500 ms.
                case eUpgradeState.SENDING_MTU:
                    DisableResponseTimeOut();
                    BLEService.Instance.DisableCom();
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                    {
                        CheckDevice();
                        return (false);
                    });
                    break;
                // The transfer broke off. The link is torn down and, after 250 ms, an error dialog
                // appears. OK polls every 500 ms: on iOS with BLE off it shows the permission
                // dialog and polls again; otherwise it runs CheckDevice, but with BLE on only if
                // no permission dialog was shown during this poll.
                case eUpgradeState.FW_SENDING_DATA:
                case eUpgradeState.ERROR:
                    DisableResponseTimeOut();
                    BLEService.Instance.DisableCom();
                    BLEService.Instance.ResetDevice();
                    if (mPopupDialogView.IsOpen == true)
                    {
                        mPopupDialogView.HideDialog();
                        PageAccessibility = true;
                    }
                    Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                    {
                        DisplayDialog(ServerTraduction.GetValue("error"),
                  ServerTraduction.GetValue("sendfwerror"),
                  ServerTraduction.GetValue("ok"),
                  null,
                  () =>
                  {
                      nbtry = 0;
                      Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                  {
                      if (BLEService.Instance.IsBLEEnabled() == false)
                      {
                          if (Device.RuntimePlatform == "iOS")
                          {
                              nbtry++;
                              DisplayDialog(ServerTraduction.GetValue("information"),
                  ServerTraduction.GetValue("errorbleperm"),
                  ServerTraduction.GetValue("ok"),
                  null,
                  null,
                  null
                  );
                              return (true);
                          }
                          else
                          {
                              CheckDevice();
                              return false;
                          }
                      }
                      else
                      {
                          if (nbtry == 0)
                          {
                              CheckDevice();
                              return false;
                          }
                      }
                      return (false);
                  });
                  },
                  null,
                  false
                  );
                        return (false);
                    });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The MTU request from StartBTL has completed. Only when the link is ComReady does it
        /// cancel the timer, switch to FW_SENDING_INFO, reset the UI, keep the app in the
        /// foreground and send the image header.
        /// </summary>
        public override void OnMtuChanged(int size)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "On MTU CHanged " + size.ToString());

            if (bleComStatus_m == eComBleState.ComReady)
            {
                DisableResponseTimeOut();
                if (mPopupDialogView.IsOpen == true)
                {
                    mPopupDialogView.HideDialog();
                    PageAccessibility = true;
                }
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "On MTU CHanged2 " + size.ToString());
                state_m = eUpgradeState.FW_SENDING_INFO;

                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = null;
                    MAJLabel = ServerTraduction.GetValue("majinprogress");
                    IsPlayVisible = false;
                    IsUpgrading = true;
                    UpgradeProgress = "0";
                    ProgressAccess = UpgradeProgress + "0%";
                    canvasView_m.InvalidateSurface();
                    try
                    {
                        App.KeepForeground(true);
                    }
                    catch (Exception) { }
                });
                SendSetInfo();
            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "On MTU CHanged not connected");
            }
        }

        /// <summary>
        /// Extracts "major.minor" from a package name, or returns "" when the name does not fit. A
        /// .bin needs three underscore parts, as in A_2.5_B.bin, which gives "2.5". A Ble .zip
        /// needs two, as in Ble_3.4.zip: "3.4.zip" splits into 3, 4, zip and gives "3.4". Both
        /// numbers must parse as integers.
        /// </summary>
        public string CheckFile(string file)
        {
            if ((file.Contains("BeldarioFW") && file.Contains(".bin")) || (file.Contains("Ble") && file.Contains(".zip")))
            {
                string[] results = file.Split(new char[1] { '_' });
                if ((results.Length == 3 && file.Contains(".bin")) || (results.Length == 2 && file.Contains(".zip")))
                {
                    string tmpversion = results[1];
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "tmpversion:" + tmpversion);
                    string[] versions = tmpversion.Split(new char[1] { '.' });
                    if (versions.Length >= 2)
                    {
                        try
                        {
                            int int1 = int.Parse(versions[0]);
                            int int2 = int.Parse(versions[1]);
                            return (versions[0] + "." + versions[1]);
                        }
                        catch (Exception)
                        {
                            return ("");
                        }
                    }
                    else
                    {
                        return ("");
                    }
                }
                else
                {
                    return ("");
                }
            }
            else
            {
                return ("");
            }
        }

        /// <summary>
        /// Builds and sends one data packet. Byte 0 holds 66, bytes 1 to 64 hold the chunk
        /// (zero-padded at the end of the image), bytes 65 and 66 hold packetnb_m big-endian, and
        /// bytes 67 and 68 hold a CRC16 over the 66 bytes that start at offset 1. It then arms the
        /// response timer.
        /// </summary>
        public void SendFWData()
        {
            if (datatosend == null)
                datatosend = new byte[1 + 64 * CHUNCKSIZE + 2 + 2];

            datatosend[0] = (byte)((64 * CHUNCKSIZE) + 2);

            int remaining = rawData.Length - fwByteArrayIndex_m;
            if (remaining >= (64 * CHUNCKSIZE))
                System.Array.Copy(rawData, fwByteArrayIndex_m, datatosend, 1, (64 * CHUNCKSIZE));
            else
            {
                System.Array.Copy(rawData, fwByteArrayIndex_m, datatosend, 1, remaining);
                // The last chunk is padded with zeros from a fresh array, so no bytes left from
                // the previous packet stay in the shared buffer.
                byte[] endtmp = new byte[(64 * CHUNCKSIZE) - remaining];
                System.Array.Copy(endtmp, 0, datatosend, 1 + remaining, (64 * CHUNCKSIZE) - remaining);
            }
            fwByteArrayIndex_m = fwByteArrayIndex_m + (64 * CHUNCKSIZE);

            byte[] tmp = BitConverter.GetBytes(packetnb_m);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp);
            System.Array.Copy(tmp, 0, datatosend, (64 * CHUNCKSIZE) + 1, 2);
            packetnb_m++;

            //Put CRC
            MyCRC CRC = new MyCRC();
            byte[] hash = BitConverter.GetBytes((short)(CRC.GetCRC16CCITFALSE(datatosend, datatosend[0], 1)));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(hash);
            System.Array.Copy(hash, 0, datatosend, (64 * CHUNCKSIZE) + 3, 2);
            // A failed send is retried once, and only if the link reports ComReady; the response
            // timer is armed either way.
            if (!BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendData, datatosend))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "SendFWData not sent ");
                if (bleComStatus_m == eComBleState.ComReady)
                    BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendData, datatosend);
            }
            EnableResponseTimeOut();
        }

        /// <summary>
        /// Restarts the transfer from the first byte and sends the 12-byte header. Byte 0 is 9,
        /// bytes 1 to 4 hold the image length big-endian, bytes 6 to 9 hold its CRC32, and bytes 10
        /// and 11 hold a CRC16 over bytes 1 to 9. Example: 25600 bytes are written as 00 00 64 00.
        /// </summary>
        private void SendSetInfo()
        {
            if (mPopupDialogView.IsOpen)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            fwByteArrayIndex_m = 0;
            packetnb_m = 1;
            MyCRC CRC = new MyCRC();
            ulong mycrc32jam = CRC.GetCRC32JAM(rawData, rawData.Length, 0);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mycrc32jam = " + mycrc32jam.ToString());
            uint mycrc = CRC.GetCRC16CCITFALSE(rawData, rawData.Length, 0);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mycrc16ccitfalse = " + mycrc.ToString());

            byte[] tmpData = new byte[8 + 4];
            tmpData[0] = 0x09;
            byte[] tmp = BitConverter.GetBytes((int)rawData.Length);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp);
            System.Array.Copy(tmp, 0, tmpData, 1, 4);
            tmpData[5] = (byte)((rawData.Length / (CHUNCKSIZE * 64)) + (rawData.Length % (CHUNCKSIZE * 64)));
            byte[] tmp2 = BitConverter.GetBytes((int)mycrc32jam);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp2);
            System.Array.Copy(tmp2, 0, tmpData, 6, 4);

            mycrc = CRC.GetCRC16CCITFALSE(tmpData, tmpData[0], 1);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mycrc16ccitfalse = " + mycrc.ToString());

            byte[] tmp3 = BitConverter.GetBytes((short)mycrc);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp3);
            System.Array.Copy(tmp3, 0, tmpData, 10, 2);
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "data to send : " + BitConverter.ToString(tmpData).Replace("-", " "));
            // The header is resent once if the first send fails, whatever the link state, and the
            // timer is armed afterwards.
            if (!BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SetInfos, tmpData))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "ERROR FW nbBytes not send");
                BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SetInfos, tmpData);
            }
            EnableResponseTimeOut();
        }

        /// <summary>
        /// Sends the fixed execute payload. No response timer is armed here, so progress depends on
        /// the SendExe reply.
        /// </summary>
        private void SendExeCmd()
        {
            byte[] datatosend = new byte[4]
            {
                0x01, 0x00, 0xE1, 0xF0
            };
            BLEService.Instance.SendFlashCommand(eFlashCommandOpCode.SendExe, datatosend);
        }

        /// <summary>
        /// The link to the bootloader is up. This page registers again as the BLE listener and
        /// continues as when download mode was found at the device check.
        /// </summary>
        public override void OnBTL()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, LTAG + "OnBTL : state_m" + state_m.ToString());
            connectionerror = 0;
            BLEService.Instance.OnAddingListener(this);
            ToBLTDirectly();
        }

        /// <summary>
        /// Rechecks the packages before using the bootloader link. It returns at once during
        /// FW_SENDING_DATA so that a callback arriving mid-transfer does not restart it. With
        /// nothing local it asks the server; otherwise StartBTL runs.
        /// </summary>
        private void ToBLTDirectly()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ToBLTDirectly state_m:" + state_m.ToString());
            if (state_m == eUpgradeState.FW_SENDING_DATA)
                return;
            // permits to reinstall when the device is in boot (version check fails in bootloader)
            state_m = eUpgradeState.FW_CHECKING;
            IsWaiting = true;
            CheckSDcardFirmware();
            if (IsThereUpgrade == false)
            {

                CheckNetwork(() =>
                {
                    OnDownLoadChecking();
                },
                    () =>
                    {

                        DisplayDialog(ServerTraduction.GetValue("error"),
                 ServerTraduction.GetValue("servernetworkerror"),
                 ServerTraduction.GetValue("retry"),
                 ServerTraduction.GetValue("cancel"),
                 () =>
                 {
                     Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                     {
                         OnDownLoadChecking();
                        
                         return (false);
                     });
                 },
                 () =>
                 {
                     NavBackImgSrc = BackImgSrc;

                 }
                 );
                    }
                    );
            }
            else
            {
                StartBTL();
            }
        }

        /// <summary>
        /// Begins the install that was found. For a Ble package without a ComOK link it reloads the
        /// zip into the DFU service and forces DFU mode. For a firmware image it arms the timer,
        /// sets SENDING_MTU and requests a 257-byte MTU, and OnMtuChanged continues from there.
        /// </summary>
        private async void StartBTL()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartBTL");
            if (IsThereUpgrade)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    NavBackImgSrc = null;
                    MAJLabel = ServerTraduction.GetValue("majinprogress");
                    IsPlayVisible = false;
                    IsUpgrading = true;
                    UpgradeProgress = "0";
                    ProgressAccess = UpgradeProgress + "0%";
                    canvasView_m.InvalidateSurface();
                });
                errorcnt = 0;

                if (isbleupgrade_m)
                {
                    if(BLEService.Instance.getConnectionStatus()!= BLEService.eCommState.ComOK)
                { 
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ToBLTDirectly device not connected in dfu");

                        DependencyService.Get<IDfuService>().Dispose();
                        if (blefiletodownload_m != "")
                        {
                            DependencyService.Get<IDfuService>().SetDfuZipFile(blefiletodownload_m);
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error Dfu.zip file!!!!");
                        }

                        BLEService.Instance.OnAddingDfuListener(this);
                        // DFU_ABORTED here only records that the device was pushed into DFU
                        // directly; the DFU listener callbacks drive what follows.
                        state_m = eUpgradeState.DFU_ABORTED;
                        BLEService.Instance.ForceDfuMode();
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ToBLTDirectly device already connected in dfu?");
                    }
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "StartBTL device in downloadmode");
                    EnableResponseTimeOut();
                    state_m = eUpgradeState.SENDING_MTU;
                    await BLEService.Instance.SetMtuAsync(257);
                }
            }
        }


        /// <summary>
        /// Asks the running app to switch to its bootloader. If the send fails, a 1 s timer resends
        /// while in FW_DOWNLOADING with a ComReady link and returns true to repeat; otherwise it
        /// restarts communication and stops. The state always becomes BLE_SWITCHING.
        /// </summary>
        private void SendToFlashCmd()
        {
            if (!BLEService.Instance.SendMainAppCommand(eCommandOpCode.ToFlash, null))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "ERROR Send ToFlashcmd");
                Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
                {
                    if ((state_m == eUpgradeState.FW_DOWNLOADING) && bleComStatus_m == eComBleState.ComReady)
                    {
                        BLEService.Instance.SendMainAppCommand(eCommandOpCode.ToFlash, null);
                        return (true);
                    }
                    else
                        BLEService.Instance.EnableCommunication();
                    return (false);
                });
            }
            state_m = eUpgradeState.BLE_SWITCHING;
        }

        /// <summary>
        /// Scans the firmware folder and keeps the highest version above the current one of each
        /// kind. Example: current 1.4 with files 1.5 and 2.0 selects 2.0 in either order, because
        /// the comparison base is raised after each match. A Ble zip is accepted only while App.Nrf
        /// is non-empty. IsThereUpgrade is reset first.
        /// </summary>
        public void CheckSDcardFirmware()
        {
            int fwversion1 = 0;
            int fwversion2 = 0;

            int nrfversion1 = 0;
            int nrfversion2 = 0;

            int tmpfwversion1 = 0;
            int tmpfwversion2 = 0;

            int tmpnrfversion1 = 0;
            int tmpnrfversion2 = 0;

            IsThereUpgrade = false;

            if (App.appParam.Firmware != "")
            {
                // Unparsable or missing versions stay at 0.0, so any valid package counts as
                // newer.
                string[] versions = App.appParam.Firmware.Split(new char[1] { '.' });
                if (versions.Length >= 2)
                {
                    try
                    {
                        fwversion1 = int.Parse(versions[0]);
                        fwversion2 = int.Parse(versions[1]);
                    }
                    catch (Exception) { }
                }
            }
            if (curnrfversion_m != "")
            {
                string[] versions = curnrfversion_m.Split(new char[1] { '.' });
                if (versions.Length >= 2)
                {
                    try
                    {
                        nrfversion1 = int.Parse(versions[0]);
                        nrfversion2 = int.Parse(versions[1]);
                    }
                    catch (Exception) { }
                }
            }
            string[] allfiles = App.myFileService.GetFirmwareFiles();
            if (allfiles != null)
                foreach (string file in allfiles)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, file);
                    if (file.Contains("BeldarioFW") && file.Contains(".bin"))
                    {
                        string[] results = file.Split(new char[1] { '_' });
                        if (results.Length == 3)
                        {
                            string tmpversion = results[1];
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "tmpversion fw:" + tmpversion);
                            string[] versions = tmpversion.Split(new char[1] { '.' });
                            // Firmware names need exactly two dot parts in the middle field. Ble
                            // names allow more, because their field still carries the .zip
                            // extension.
                            if (versions.Length == 2)
                            {
                                try
                                {
                                    tmpfwversion1 = int.Parse(versions[0]);
                                    tmpfwversion2 = int.Parse(versions[1]);
                                    if ((tmpfwversion1 > fwversion1) || (tmpfwversion1 == fwversion1 && tmpfwversion2 > fwversion2))
                                    {
                                        filetodownload_m = file;
                                        IsThereUpgrade = true;
                                        fwversion1 = tmpfwversion1;
                                        fwversion2 = tmpfwversion2;
                                        isfwupgrade_m = true;
                                        // pas ble ici
                                    }
                                }
                                catch (Exception ex) { LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ex.ToString()); }
                            }
                        }
                    }
                    else if (file.Contains("Ble") && file.Contains(".zip"))
                    {
                        string[] results = file.Split(new char[1] { '_' });
                        if (results.Length == 2)
                        {
                            string tmpversion = results[1];
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "tmpversion ble:" + tmpversion);
                            string[] versions = tmpversion.Split(new char[1] { '.' });
                            if (versions.Length >= 2)
                            {
                                try
                                {
                                    tmpnrfversion1 = int.Parse(versions[0]);
                                    tmpnrfversion2 = int.Parse(versions[1]);
                                    if ((tmpnrfversion1 > nrfversion1) || (tmpnrfversion1 == nrfversion1 && tmpnrfversion2 > nrfversion2))
                                    {
                                        if (App.Nrf != "")
                                        {
                                            isbleupgrade_m = true;
                                            blefiletodownload_m = file;
                                            IsThereUpgrade = true;
                                            nrfversion1 = tmpnrfversion1;
                                            nrfversion2 = tmpnrfversion2;
                                        }
                                    }
                                }
                                catch (Exception ex) { LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, ex.ToString()); }
                            }
                        }
                    }
                }
            // The label lists the versions that were found and is announced for accessibility. The
            // start button appears only outside download mode, and the firmware image is loaded
            // into rawData here.
            if (IsThereUpgrade)
            {
                IsWaiting = false;
                string tmpMAJLabel = ServerTraduction.GetValue("majdispo") + ": \n";
                if (fwversion1 != 0 || fwversion2 != 0)
                {
                    if (isfwupgrade_m)
                    {
                        tmpMAJLabel += "fw: " + fwversion1.ToString() + "." + fwversion2.ToString()+" ";
                    }
                }

                if (nrfversion1 != 0 || nrfversion2 != 0)
                {
                    if (isbleupgrade_m)
                    {
                        tmpMAJLabel += "nrf: " +nrfversion1.ToString() + "." + nrfversion2.ToString();
                    }
                }

                MAJLabel = tmpMAJLabel;
                DependencyService.Get<IAccessibility>().AnnounceAccessibility(tmpMAJLabel);
                if (BLEService.Instance.GetDownloadMode() == false)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavBackImgSrc = BackImgSrc;
                    });
                    IsPlayVisible = true;
                }
                if (isfwupgrade_m)
                {

                    rawData = File.ReadAllBytes(filetodownload_m);
                    if ((isbleupgrade_m == false) && (BLEService.Instance.GetDownloadMode() == false))
                    {
                        // The main-app route moves to FW_DOWNLOADING. If the bootloader reconnect
                        // is already at SENDING_MTU, only the waiting popup is removed.
                        if (state_m != eUpgradeState.SENDING_MTU)
                            state_m = eUpgradeState.FW_DOWNLOADING;
                        else
                        {
                            if (mPopupDialogView.IsOpen == true)
                            {
                                mPopupDialogView.HideDialog();
                                PageAccessibility = true;
                                mMainAbsoluteLayout.LowerChild(mPopupContentView);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the server reply, or the timer's result, for OnDownLoadChecking. Only the first
        /// call that finds App.servertimer naming this handler and this instance proceeds; it
        /// clears the timer, so the other outcome returns early. Each build file is downloaded,
        /// checked against its MD5, versioned with CheckFile and stored.
        /// </summary>
        private async void EndRemoteFirmwareCheck(FirmwareJsonResult result)
        {
            NavBackImgSrc = BackImgSrc;

            if (App.servertimer == null)
            {
                return;
            }
            if (!App.servertimer.GetRequest().Contains("EndRemoteFirmwareCheck") || !App.servertimer.GetRequest().Contains(this.ToString()))
            {
                return;
            }
            string versionfw = "";
            string versionnrf = "";
            App.servertimer?.Stop();
            App.servertimer = null;
            if (result.Ok)
            {
                // The same version as the stored one means nothing to install.
                if (result.Firmware != null && result.Firmware.Version != App.appParam.Firmware)
                {
                    App.Log.Info(LTAG, "New Firmware version");
                    foreach (FirmwareBuildFile fwfile in result.Firmware.FirmwareBuildFiles)
                    {
                        byte[] path_tmp = await App.com.BuildFileDownload(fwfile.Id.Value, fwfile.Md5);
                        if (App.com.CheckFile(path_tmp, fwfile.Md5))
                        {
                            App.Log.Info(LTAG, "file " + fwfile.Filename + " téléchargé");
                            App.Log.Info(LTAG, "Path: " + App.myFileService.GetFwPath());
                            string vesiontmp = CheckFile(fwfile.Filename);
                            if (vesiontmp != "")
                            {
                                // A .bin becomes rawData and is written under the firmware folder.
                                // A .zip is kept in bleData but is written and flagged only while
                                // App.Nrf is non-empty.
                                if (fwfile.Filename.Contains(".bin"))
                                {
                                    rawData = new byte[path_tmp.Length];
                                    System.Array.Copy(path_tmp, 0, rawData, 0, path_tmp.Length);
                                    fwfilename = fwfile.Filename;
                                    versionfw = vesiontmp;
                                    filetodownload_m = App.myFileService.GetFwPath() + "/" + fwfile.Filename;
                                    File.WriteAllBytes(filetodownload_m, rawData);
                                    isfwupgrade_m = true;
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        NavBackImgSrc = BackImgSrc;
                                    });
                                }
                                else if (fwfile.Filename.Contains(".zip"))
                                {
                                    bleData = new byte[path_tmp.Length];
                                    System.Array.Copy(path_tmp, 0, bleData, 0, path_tmp.Length);
                                    blefiletodownload_m = App.myFileService.GetFwPath() + "/" + fwfile.Filename;
                                    versionnrf = vesiontmp;
                                    if (App.Nrf != "")
                                    {
                                        File.WriteAllBytes(blefiletodownload_m, bleData);
                                        isbleupgrade_m = true;
                                    }
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        NavBackImgSrc = BackImgSrc;
                                    });
                                }
                            }
                        }
                        else
                        {
                            // A checksum failure shows fwcorrupted, and the loop carries on with
                            // the remaining files. In bootloader download mode, OK leads to
                            // ErrorNoFile.
                            App.Log.Info(LTAG, "Erreur checksum firmware build file " + fwfile.Filename);

                            DisplayDialog(ServerTraduction.GetValue("error"),
                              ServerTraduction.GetValue("fwcorrupted"),
                             ServerTraduction.GetValue("ok"),
                             null,
                             () =>
                             {
                                 Device.BeginInvokeOnMainThread(() =>
                                 {
                                     NavBackImgSrc = BackImgSrc;
                                 });
                                 if (BLEService.Instance.GetDownloadMode())
                                     ErrorNoFile();
                             },
                             null
                             );

                        }
                    }
                    // At least one usable package was found. The bootloader route installs at once
                    // through StartBTL; otherwise the start button is shown.
                    if (versionfw != "" || versionnrf != "")
                    {
                        string tmpMAJLabel = ServerTraduction.GetValue("majdispo") + ": \n";
                        if (versionfw != "")
                        {
                            tmpMAJLabel += "fw: " + versionfw+" ";
                        }
                        if (versionnrf != "")
                        {
                            tmpMAJLabel += "nrf: " + versionnrf;
                        }
                        IsThereUpgrade = true;
                        MAJLabel = tmpMAJLabel;
                        IsVersionVisible = true;
                        state_m = eUpgradeState.FW_DOWNLOADING;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            NavBackImgSrc = BackImgSrc;
                        });

                        if (BLEService.Instance.GetDownloadMode())
                        {
                            StartBTL();
                        }
                        else
                            IsPlayVisible = true;
                    }
                    else
                    {
                        // The files were listed but none was usable, which ends in NO_FW; a
                        // bootloader waiting in download mode is told that there is nothing to
                        // install.
                        MAJLabel = ServerTraduction.GetValue("nomaj");
                        IsVersionVisible = true;
                        state_m = eUpgradeState.NO_FW;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            NavBackImgSrc = BackImgSrc;
                        });
                        if (BLEService.Instance.GetDownloadMode())
                            ErrorNoFile();

                    }
                }
                else
                {
                    App.Log.Info(LTAG, "result OK but no update");
                    MAJLabel = ServerTraduction.GetValue("nomaj");
                    IsVersionVisible = true;
                    state_m = eUpgradeState.NO_FW;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavBackImgSrc = BackImgSrc;
                    });
                    if (BLEService.Instance.GetDownloadMode())
                        ErrorNoFile();
                }
            }
            else
            {
                // The server refused the request. Its message is shown and the page ends in NO_FW.
                MAJLabel = ServerTraduction.GetValue("nomaj");
                IsVersionVisible = true;
                state_m = eUpgradeState.NO_FW;
                DisplayDialog(ServerTraduction.GetValue("servererror"),
                        result.Msg,
                        ServerTraduction.GetValue("ok"),
                        null,
                        () =>
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                NavBackImgSrc = BackImgSrc;
                            });
                            if (BLEService.Instance.GetDownloadMode())
                                ErrorNoFile();
                        },
                        null
                        );

            }
            IsWaiting = false;
        }


        /// <summary>
        /// Arms a one-shot reply timer: 3 s for the early states and the first two data packets, 5
        /// s otherwise. The token source is captured locally, so cancelling or replacing the field
        /// only affects this timer.
        /// </summary>
        private void EnableResponseTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "EnableResponseTimeOut");
            mElapseTimerCancellation = null;
            mElapseTimerCancellation = new CancellationTokenSource();
            var cts = mElapseTimerCancellation;
            int timeout = 5;
            if (state_m <= eUpgradeState.FW_SENDING_INFO || (state_m == eUpgradeState.FW_SENDING_DATA && packetnb_m <= 2))
            {
                timeout = 3;
            }

            Device.StartTimer(TimeSpan.FromSeconds(timeout), () =>
            {
                if (cts.IsCancellationRequested)
                    return false;
                // The first silent timeout in the early states resends the header after 250 ms.
                // SENDING_MTU also falls within the <= test, so its own branch runs only once
                // errorcnt is non-zero.
                if (state_m <= eUpgradeState.FW_SENDING_INFO && errorcnt == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "EnableResponseTimeOut => timeout");
                    errorcnt++;
                    Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                    {
                        SendSetInfo();
                        return (false);
                    });
                }
                else if (state_m == eUpgradeState.SENDING_MTU)
                {
                    // After a repeated timeout during SENDING_MTU, the MTU request is made again
                    // on a worker thread and the header follows 250 ms later.
                    Task.Run(async () =>
                    {
                        await BLEService.Instance.SetMtuAsync(257);
                        Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                        {
                            SendSetInfo();
                            return (false);
                        });
                    });
                }
                else
                {
                    state_m = eUpgradeState.ERROR;
                    errorcnt = 0;
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "EnableResponseTimeOut => timeout");
                    OnBleDisconnect();
                }
                return (false);
            });
        }

        /// <summary>
        /// Cancels the current reply timer, so its callback returns without action.
        /// </summary>
        private void DisableResponseTimeOut()
        {
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }
        }

        /// <summary>
        /// Used when isVelbeNix is set. The device check runs only with internet access and a
        /// logged-in user; otherwise a dialog leads back to the parameters page.
        /// </summary>
        private void CheckInternet()
        {
            if (App.isInternetOk)
            {
                if (App.isUserLogged == false)
                {
                    DisplayDialog(ServerTraduction.GetValue("information"),
                  ServerTraduction.GetValue("restartapk"),
                   ServerTraduction.GetValue("ok"),
                   null,
                    () => mPage.Navigate(new ParametersPage()),
                    null
                   );
                }
                else
                    CheckDevice();
            }
            else
            {
                DisplayDialog(ServerTraduction.GetValue("information"),
                    ServerTraduction.GetValue("nointernet") + "\r" + ServerTraduction.GetValue("callsav"),
                   ServerTraduction.GetValue("ok"),
                   null,
                    () => mPage.Navigate(new ParametersPage()),
                    null
                   );

            }
        }
        /// <summary>
        /// DFU has begun. The popup is closed, the back image removed and the bar reset on the main
        /// thread.
        /// </summary>
        public void OnDfuStarted()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (mPopupDialogView.IsOpen == true)
                {
                    mPopupDialogView.HideDialog();
                    PageAccessibility = true;
                }
                NavBackImgSrc = null;
                MAJLabel = ServerTraduction.GetValue("majinprogress");
                IsPlayVisible = false;
                IsUpgrading = true;
                UpgradeProgress = "0";
                ProgressAccess = UpgradeProgress + "0%";
            });
        }
        /// <summary>
        /// Forwards the DFU percentage to the bar and its accessible text.
        /// </summary>
        public void OnDfuProgress(int tmp)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                UpgradeProgress = tmp.ToString();
                ProgressAccess = UpgradeProgress + "%";
                canvasView_m.InvalidateSurface();
            });
        }

        /// <summary>
        /// The Ble update is finished. The DFU listener and link are released, the device is
        /// forgotten, the zip is deleted and the DFU service disposed. If a firmware image is also
        /// pending, OK resets the device after 500 ms and runs CheckDevice, which then reconnects
        /// for the flash transfer; otherwise the user goes home.
        /// </summary>
        public void OnDfuCompleted()
        {
            state_m = eUpgradeState.DFU_DONE;
            BLEService.Instance.OnRemovingDfuListener();
            BLEService.Instance.DisableCom();
            App.selectedDevice.Id = 0;
            App.selectedDevice.MacAddress = "";
            App.selectedDevice.Model = null;
            App.selectedDevice.SerialNumber = "";
            File.Delete(blefiletodownload_m);
            DependencyService.Get<IDfuService>().Dispose();
            isbleupgrade_m = false;
            MAJLabel = ServerTraduction.GetValue("majdone");
            DisplayDialog(ServerTraduction.GetValue("information"),
                 ServerTraduction.GetValue("dfucompleted"),
                 ServerTraduction.GetValue("ok"),
                 null,
                   () =>
                   {
                       if (isfwupgrade_m)
                       {
                           Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                           {
                               BLEService.Instance.ResetDevice();
                               OnDfuProgress(0);

                               MAJLabel = ServerTraduction.GetValue("majinprogress");
                               CheckDevice();
                               return (false);
                           });
                       }
                       else
                       {
                           mPage.Navigate(new RealHomePage()); 
                       }
                   },
                    () => mPage.Navigate(new RealHomePage())
                   );
        }
        /// <summary>
        /// DFU failed. The stored version is cleared and the link reset. OK then polls BLE every
        /// 500 ms, with the same iOS permission handling as the FW_SENDING_DATA case of
        /// OnBleDisconnect, before running CheckDevice again.
        /// </summary>
        public void OnDfuAborted()
        {
            state_m = eUpgradeState.DFU_ABORTED;
            App.appParam.Firmware = "";
            BLEService.Instance.DisableCom();
            BLEService.Instance.ResetDevice();
            DisplayDialog(ServerTraduction.GetValue("information"),
                 ServerTraduction.GetValue("dfuerror"),
                 ServerTraduction.GetValue("ok"),
                 null,
                  () =>
                  {
                      nbtry = 0;
                              Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                             {
                                 if (BLEService.Instance.IsBLEEnabled() == false)
                                 {
                                     if (Device.RuntimePlatform == "iOS")
                                     {
                                         nbtry++;
                                         DisplayDialog(ServerTraduction.GetValue("information"),
                                ServerTraduction.GetValue("errorbleperm"),
                                ServerTraduction.GetValue("ok"),
                                null,
                                null,
                                null
                                );
                                         return (true);
                                     }
                                     else
                                     {
                                         CheckDevice();
                                         return false;
                                     }
                                 }
                                 else
                                 {
                                     if (nbtry == 0)
                                     {
                                         CheckDevice();
                                         return false;
                                     }
                                 }
                                 return (false);
                             });
                     },
                      null
                   );
            }

        /// <summary>
        /// While an upgrade is pending, the page takes over the end of the scan. Without a selected
        /// UUID it starts communication again; otherwise it connects to the known device after 500
        /// ms, marking the link as Connecting.
        /// </summary>
        public override void OnSearchFinished()
        {
            if (isbleupgrade_m || isfwupgrade_m)
            {
                if (BLEService.Instance.GetSelectedUuid() == "")
                {
                    BLEService.Instance.EnableCommunication();
                }
                else {
                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                   {
                       bleComStatus_m = eComBleState.Connecting;
                       BLEService.Instance.ConnectToKnownDevice();
                       return (false);
                   });
                }
                
            }
            else
            {
                base.OnSearchFinished();
            }
        }
        /// <summary>
        /// Used when the device sits in download mode and no installable package exists. Any open
        /// popup is closed and, after 500 ms, an error is shown with the value from GetMacAddress.
        /// </summary>
        private void ErrorNoFile()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Fatal, LTAG, "No file to download!");
            if (mPopupDialogView.IsOpen == true)
            {
                mPopupDialogView.HideDialog();
                PageAccessibility = true;
            }
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                DisplayDialog(ServerTraduction.GetValue("error"),
                  ServerTraduction.GetValue("nofwinbtl") + "\n" + BLEService.Instance.GetMacAddress(),
                  ServerTraduction.GetValue("ok"),
                  null,
                  () =>
                  {
                      Device.BeginInvokeOnMainThread(() =>
                      {
                          NavBackImgSrc = BackImgSrc;
                      });

                  },
                  null
                  );
                return (false);
            });
        }
    }
}
