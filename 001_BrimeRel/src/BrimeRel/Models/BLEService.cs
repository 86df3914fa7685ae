using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using Plugin.BluetoothLE;
using Plugin.BluetoothLE.Server;
using BrimeRel.DependencyServices;
using BrimeRel.ViewModels;
using BrimeRel.Views;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace BrimeRel.Models
{
    public sealed class BLEService
    {
        public enum eCommState
        {
            None,
            Scanning,
            Starting,
            Connecting,
            Connected,
            CharacOk,
            ComOK
        }

        public enum eBondingStatus
        {
            None,
            Bonding,
            Bonded
        }

        public enum eDfuStatus
        {
            DfuStarted,
            DfuProgress,
            DfuCompleted,
            DfuAborted
        }

        public const int TimeOutConnection = 20;
        public const int TimeOutConnect = 4;//multiply by 500 ms
        public const int TimeOutBle = 5;
        public const int TimeOutSearching = 12;
        public const int TimeOutCharac = 16;
        public const int TimeOutFw = 10;
        public const int TimeOutFw2 = 16;
        public const int TimeOutDfu = 10;

        private const string UUID_SERVICE = "af601750-22c5-4f9b-8bf7-21db967b7c5f";
        private const string UUID_TX_CHARACTERISTIC = "af601751-22c5-4f9b-8bf7-21db967b7c5f";
        private const string UUID_RX_CHARACTERISTIC = "af601752-22c5-4f9b-8bf7-21db967b7c5f";
        private const string UUID_DFU_CHARACTERISTIC = "af601753-22c5-4f9b-8bf7-21db967b7c5f";
        private const string UUID_APPLE_CHARACTERISTIC = "af601754-22c5-4f9b-8bf7-21db967b7c5f";
        private const string BELVIVEX_START_UUID = "00000000-0000-0000-0000-";

        public const string CONSOLE = "Beldario";
        public const string BOOTLOADER = "BTLHolos";
        public const string DFU = "DfuTarg";

        static readonly Guid UUIDService = new Guid(UUID_SERVICE);
        static readonly Guid UUIDTxCharacteristic = new Guid(UUID_TX_CHARACTERISTIC);
        static readonly Guid UUIDRxCharacteristic = new Guid(UUID_RX_CHARACTERISTIC);
        static readonly Guid UUIDDfuCharacteristic = new Guid(UUID_DFU_CHARACTERISTIC);
        static readonly Guid UUIDAppleCharacteristic = new Guid(UUID_APPLE_CHARACTERISTIC);

        #region BLE
        static IDevice device_m = null;

        static IGattCharacteristic mTxCharacteristic = null;
        static IGattCharacteristic mRxCharacteristic = null;
        static IGattCharacteristic mAppleCharacteristic = null;
        static IGattCharacteristic mDfuCharacteristic = null;

        #region logging
        private const string TAG = "BLEService >>>>>>>>>>>> ";
        private const string LTAG = "BLEService";
        #endregion

        #region variables
        static IConsoleListener listener_m = null;
        static IForegroundServiceListener servicelistener_m = null;
        static readonly Lazy<BLEService> lazy = new Lazy<BLEService>(() => new BLEService());

        int mtuval_m = 20;
        private bool isRxnotifenabled_m = false;
        private bool isDfunotifenabled_m = false;

        private IDisposable watcher_m = null;
        private IDisposable watcher2_m = null;
        private IDisposable discoverTX_m = null;

        IObservable<IGattCharacteristic> characObservable_m = null;

        ConnectionConfig connectConfig_m = new ConnectionConfig
        {
            AutoConnect = false,
            AndroidConnectionPriority = ConnectionPriority.High
        };

        
        private IDisposable scanner_m = null;
        IDisposable deviceStatusObs_m = null;
        IDisposable deviceMtuObs_m = null;
        IDisposable deviceboundingObs_m = null;

        private string selecteduuid_m = "";
        private string selectedmac_m = "";
        private bool isComfinished_m = true;

        private int nbfounddevices = 0;
        List<byte[]> txbuffer_m = new List<byte[]>();
        bool rxdone_m = false;
        bool dfudone_m = false;
        private bool isDownloadMode_m = false;
        private bool isDfuMode_m = false;
        static bool isResetting_m = false;
        private CancellationTokenSource mElapseTimerCancellation;
        private int mTimeOutCounter;
        private bool isbleregistered_m = false;
        private bool istxblocked_m = false;
        private bool pairingpopupshown_m = false;
        private readonly List<string> devicenamelist_m = new List<string>{ CONSOLE, BOOTLOADER, DFU };
        private bool popupfirstcheck = true;

        private bool doingPairing_m = false;
        private bool syncsignal_m = false;

        static private eCommState comStatus_m = eCommState.None;

        static IDfuListener dfulistener_m = null;
        bool retrybonding = false;

        public static BLEService Instance { get { return lazy.Value; } }
        #endregion

        #region initialization
        static BLEService()
        {
            //Event on ble adapter status
            CrossBleAdapter.Current.WhenStatusChanged()
               .Subscribe((status) => { // This is where it hits when BlueTooth is turned off!
                   LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Ble status=" + status.ToString());
                   switch (status)
                   {
                       case AdapterStatus.Unauthorized:
                       case AdapterStatus.Unknown:
                       case AdapterStatus.Unsupported:
                       case AdapterStatus.Resetting:
                           LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, TAG, "Status: !!!!!!!!!!!!!!!!!!! " + status.ToString());
                           break;

                       case AdapterStatus.PoweredOff:
                           mTxCharacteristic = null;
                           mRxCharacteristic = null;
                           mAppleCharacteristic = null;
                           mDfuCharacteristic = null;
                           BLEService.Instance.DisableCom();
                           LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, TAG, "Status: !!!!!!!!!!!!!!!!!!! " + status.ToString());
                           try
                           {
                               CrossBleAdapter.Current.StopScan();
                           }
                           catch (Exception ex)
                           {
                               LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Failed to stop scan : " + ex.ToString());
                               listener_m?.OnBleError(ex);
                           }
                           if (isResetting_m)
                           {
                               isResetting_m = false;
                               if (CrossBleAdapter.Current.Features.HasFlag(AdapterFeatures.EnableAdapter))
                               {
                                   Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                   {
                                       LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Reset: BleOn");
                                       CrossBleAdapter.Current.SetAdapterState(true);
                                       return false;
                                   });
                               }
                               else if (CrossBleAdapter.Current.Features.HasFlag(AdapterFeatures.OpenSettings))
                               {
                                   CrossBleAdapter.Current.OpenSettings();
                               }
                           }
                           else
                           {
                               if(Device.RuntimePlatform == Device.iOS)
                               {
                                    listener_m?.OnBleDisconnect();
                                   servicelistener_m?.OnBleDisconnect();
                               }
                                else
                                {
                                    listener_m?.OnBleAdapterOff();
                                }
                              
                           }
                           break;

                       case AdapterStatus.PoweredOn:
                           if (listener_m != null) listener_m.OnBleAdapterOn();
                           if (isResetting_m) { isResetting_m = false; }
                           break;
                   }

               });
        }

        #endregion

        #region BLE management

        public bool IsBLEEnabled()
        {
            if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOff)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsBLEEnabled: false");
                comStatus_m = eCommState.None;
                return false;
            }

            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "IsBLEEnabled: true");
            return true;
        }

        public void CheckBLE()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "CheckBLE");
            if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOff)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckBLE : Ble is off - try to turn it on");
                if (CrossBleAdapter.Current.Features.HasFlag(AdapterFeatures.EnableAdapter))
                {
                    CrossBleAdapter.Current.SetAdapterState(true);
                }
                else if (CrossBleAdapter.Current.Features.HasFlag(AdapterFeatures.OpenSettings))
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CheckBLE : open settings");
                    CrossBleAdapter.Current.OpenSettings();
                }
            }
        }

        public void EnableCommunication()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService EnableCommunication");
            doingPairing_m = false;
            if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOn)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableCommunication: BLE is on");
                
                rxdone_m = false;
                App.appParam.Firmware = "";
                App.Nrf = "";
                popupfirstcheck = true;
                if (device_m == null)
                {
                    App.appParam.Firmware = "";
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableCommunication: device_m is null");

                    OnComStateChange(eCommState.Scanning);
                }

                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableCommunication: device_m not null, name:" + device_m.Uuid.ToString() + "  status:" + device_m.Status.ToString() + " before new connection");

                    if (CrossBleAdapter.Current.IsScanning)
                    {
                        try
                        {
                            CrossBleAdapter.Current.StopScan();
                        }
                        catch (Exception ex)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EnableCommunication: failed to stop scanning : " + ex.ToString());
                        }
                    }

                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EnableCommunication : comStatus_m : " + comStatus_m.ToString());
                    if (comStatus_m != eCommState.ComOK)
                    {
                        if (comStatus_m == eCommState.None)
                        {
                            ConnectToKnownDevice();
                        }
                        else
                        {
                            DisableCom();
                            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                            {
                                EnableCommunication();
                                return false;
                            });
                        }
                        return;
                    }
                }
            }
            else if(CrossBleAdapter.Current.Status != AdapterStatus.PoweredOff)//Unknow=>probably unmanaged ble hardware lets suppose ble is ok
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableCommunication: Unmanaged CrossBleAdapter Status:" + CrossBleAdapter.Current.Status.ToString());
            }
        }

        private string GetMacAddress(IScanResult scanResult)
        {
            string val = "";
            if (scanResult.AdvertisementData.ManufacturerData != null)
            {
                val = ByteToMac(scanResult.AdvertisementData.ManufacturerData);
            }
            if (val.Length != 17 && Device.RuntimePlatform == Device.Android)
            {
                val = UuidToMac(scanResult.Device.Uuid.ToString());
                return val;
            }
            return val;
        }

        private static string ByteToMac(byte[] bytes)
        {
            return string.Join(":", bytes.Skip(2).Select(b => b.ToString("X2"))).ToLower();
        }
		#region characteristic
        void OnCharacteristic()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharcacteristic");
            rxdone_m = false;
            isRxnotifenabled_m = false;
            isDfunotifenabled_m = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (characObservable_m == null)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "characObservable_m null");
                        characObservable_m = device_m.WhenAnyCharacteristicDiscovered();
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "characObservable_m not null");
                        characObservable_m = null;
                        characObservable_m = device_m.WhenAnyCharacteristicDiscovered();
                    }
                    if (discoverTX_m == null)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "discoverTX_m null");
                        discoverTX_m = characObservable_m.Subscribe((characteristic) =>
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "####################### " + characteristic.Uuid.ToString());
                            if (characteristic.Uuid.ToString() == UUIDTxCharacteristic.ToString())
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "####################### TX_CHARACTERISTIC #########################");
                                mTxCharacteristic = characteristic;
                                if (mRxCharacteristic != null && watcher_m != null && rxdone_m)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "PairAndCheck 3");
                                    if (mDfuCharacteristic == null)
                                    {
                                        OnComStateChange(eCommState.CharacOk);
                                    }
                                    else
                                    {
                                        if (dfudone_m)
                                            OnComStateChange(eCommState.CharacOk);
                                    }

                                }
                            }
                            else if (characteristic.Uuid.ToString() == UUID_RX_CHARACTERISTIC.ToString())
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "####################### RX_CHARACTERISTIC #########################");
                                if (mRxCharacteristic == null)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic :Rx is null");
                                    mRxCharacteristic = characteristic;
                                    if (mRxCharacteristic.IsNotifying)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharacteristic :!!!!!!!!!!!!Rx Notif already enabled!!!!!!!!!!!!");
                                        try
                                        {
                                            Task.Run(async () =>
                                            {
                                                await mRxCharacteristic.DisableNotifications();
                                                ActivateRxNotif();
                                            });
                                        }
                                        catch (Exception ex)
                                        {
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "OnCharacteristic : Rx Notif already enabled exception: " + ex.ToString());
                                        }
                                    }
                                    else
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic : subscribe on enablenotif");
                                        ActivateRxNotif();
                                    }
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharacteristic : Rx not null");
                                    mRxCharacteristic = null;
                                    mRxCharacteristic = characteristic;
                                    ActivateRxNotif();
                                }
                            }
                            else if (characteristic.Uuid.ToString() == UUIDAppleCharacteristic.ToString())
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "####################### APPLE_CHARACTERISTIC #########################");
                                mAppleCharacteristic = characteristic;
                                 
                            }

                            else if (characteristic.Uuid.ToString() == UUIDDfuCharacteristic.ToString())
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "####################### DFU_CHARACTERISTIC #########################");
                                if (mDfuCharacteristic == null)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic :Dfu is null");
                                    mDfuCharacteristic = characteristic;
                                    if (mDfuCharacteristic.IsNotifying)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharacteristic :!!!!!!!!!!!!Dfu Notif already enabled!!!!!!!!!!!!");

                                        try
                                        {
                                            Task.Run(async () =>
                                            {
                                                await mDfuCharacteristic.DisableNotifications();
                                                ActiveDfuNotif();
                                            });
                                        }
                                        catch (Exception ex)
                                        {
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "OnCharacteristic : Dfu Notif already enabled exception: " + ex.ToString());
                                        }
                                    }
                                    else
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic : subscribe on enablenotif");
                                        ActiveDfuNotif();
                                    }
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharacteristic :Dfu not null");
                                    mDfuCharacteristic = null;
                                    mDfuCharacteristic = characteristic;
                                    ActiveDfuNotif();
                                }
                            }

                        });
                    }
                    else
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "discoverTX_m not null");
                    }
                    
                }

                catch (Exception ex)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "exception when subcribe to characteristics: " + ex.ToString());
                    OnCharacteristic();
                }

            });
        }
        #endregion
        public void PairAndCheck()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "PairAndCheck");

            if (doingPairing_m) 
                return;

            doingPairing_m = true;

            pairingpopupshown_m = false;

            if (deviceboundingObs_m != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "deviceboundingObs_m not null");
                deviceboundingObs_m.Dispose();
                deviceboundingObs_m = null;
            }

            if (Device.RuntimePlatform == Device.Android)
            {

                Device.StartTimer(TimeSpan.FromMilliseconds(1250), () => //wait for battery level request to be on queue after charac discovered (no need to wait for descriptor)
                {
                    try
                    {
                        DateTime start = DateTime.Now;
                        deviceboundingObs_m = device_m.PairingRequest().Subscribe((bool x) =>
                        {
                            if (x)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "paired ok");
                                EnableFWTimeOut();
                                if (!SendMainAppCommand(eCommandOpCode.GetVersions))
                                {
                                    SendMainAppCommand(eCommandOpCode.GetVersions);
                                }
                            }
                            else
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "failed to do pairing ok");
                                if ((DateTime.Now - start).TotalMilliseconds <= 10000 && comStatus_m != eCommState.None) //probably there is android ble bug requesting too early => call again the api
                                {
                                    comStatus_m = eCommState.None;
                                    CorrectPairing();
                                }
                                else
                                {
                                    comStatus_m = eCommState.None;
                                    DisableCom();
                                    listener_m?.OnBoundingIssue();
                                }
                                                            
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "failed to do pairing (catch) : " + ex.ToString());
                        if (comStatus_m == eCommState.CharacOk)
                        {
                            EnableFWTimeOut();
                            if (!SendMainAppCommand(eCommandOpCode.GetVersions))
                            {
                                SendMainAppCommand(eCommandOpCode.GetVersions);
                            }
                        }

                    }
                    return false;
                });
                DependencyService.Get<IServiceRefreshBLE>().AndroidAck();
            }
            else
            {
                EnableFWTimeOut();
                if (!SendMainAppCommand(eCommandOpCode.GetVersions))
                {
                    SendMainAppCommand(eCommandOpCode.GetVersions);
                }
            }

        }//PairAndCheck

        public void DisableCom()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "DisableCom");
            isComfinished_m = true;
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }

            txbuffer_m?.Clear();
            istxblocked_m = false;
                if (mRxCharacteristic != null && mRxCharacteristic.IsNotifying)
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisableCom : Disabled Rx Characteristic");
                        watcher_m?.Dispose();
                        watcher_m = null;
                        watcher2_m?.Dispose();
                        watcher2_m = null;
                        discoverTX_m?.Dispose();
                        discoverTX_m = null;
                        characObservable_m = null;

                        if (device_m != null && device_m.Status != ConnectionStatus.Disconnected)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisableCom : CancelConnection");
                       
                            device_m?.CancelConnection();
                        }
                        else
                        {
                            mRxCharacteristic = null;
                            mTxCharacteristic = null;
                            mAppleCharacteristic = null;
                            mDfuCharacteristic = null;
                            deviceStatusObs_m?.Dispose();
                            deviceStatusObs_m = null;
                            deviceMtuObs_m?.Dispose();
                            deviceMtuObs_m = null;

                            device_m = null;
                            
                            selectedmac_m = "";
                            selecteduuid_m = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "DisableCom : error when disabling notification : " + ex.ToString());
                    }
                }
                if (mDfuCharacteristic != null && mDfuCharacteristic.IsNotifying)
                {
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisableCom : Disabled Dfu Characteristic");
                        watcher_m?.Dispose();
                        watcher_m = null;
                        watcher2_m?.Dispose();
                        watcher2_m = null;
                        discoverTX_m?.Dispose();
                        discoverTX_m = null;
                        characObservable_m = null;

                        if (device_m != null && device_m.Status != ConnectionStatus.Disconnected)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisableCom : CancelConnection");
                       
                            device_m?.CancelConnection();
                            
                        }
                        else
                        {
                            mRxCharacteristic = null;
                            mTxCharacteristic = null;
                            mAppleCharacteristic = null;
                            mDfuCharacteristic = null;
                            deviceStatusObs_m?.Dispose();
                            deviceStatusObs_m = null;
                            deviceMtuObs_m?.Dispose();
                            deviceMtuObs_m = null;

                            device_m = null;
                           
                            selectedmac_m = "";
                            selecteduuid_m = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "DisableCom : error when disabling notification : " + ex.ToString());
                    }
                }
                else
                {
                    watcher_m?.Dispose();
                    watcher_m = null;
                    watcher2_m?.Dispose();
                    watcher2_m = null;
                    discoverTX_m?.Dispose();
                    discoverTX_m = null;
                    characObservable_m = null;
                    if (device_m != null)
                    {
                        if (device_m != null && device_m.Status != ConnectionStatus.Disconnected)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisableCom : CancelConnection");
                          
                            device_m?.CancelConnection();
                            
                        }
                        else
                        {
                            mRxCharacteristic = null;
                            mTxCharacteristic = null;
                            mAppleCharacteristic = null;
                            mDfuCharacteristic = null;
                            deviceStatusObs_m?.Dispose();
                            deviceStatusObs_m = null;
                            deviceMtuObs_m?.Dispose();
                            deviceMtuObs_m = null;

                            device_m = null;
                            
                            selectedmac_m = "";
                            selecteduuid_m = "";
                        }
                    }
                    else if (comStatus_m == eCommState.Scanning)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "DisableCom : still scanning");

                        try
                        {
                            CrossBleAdapter.Current.StopScan();
                        }
                        catch (Exception ex)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "DisableCom : failed to stop scan" + ex.ToString());
                        }

                        scanner_m?.Dispose();
                        scanner_m = null;
                        comStatus_m = eCommState.None;
                        if (device_m != null)
                        {
                            device_m = null;
                            selectedmac_m = "";
                            selecteduuid_m = "";
                        }
                    }
                }
            popupfirstcheck = true;
        }//DisableCom

        /// <summary>
        /// Inform about receieved data
        /// </summary>
        private void OnDataReceived(byte[] data)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService OnDataReceived : " + System.BitConverter.ToString(data).Replace("-", " "));
            if (data[0] == 0x0F)// motor status
            {
                if (data.Length == 3)
                {
                    if (data[1] > Preferences.Get("tempmotor1", 0))
                    {
                        Preferences.Set("tempmotor1", data[1]);
                    }
                    if (data[2] > Preferences.Get("tempmotor2", 0))
                    {
                        Preferences.Set("tempmotor2", data[2]);
                    }
                    if (CustomViewExtensions.GetCurrentPage().ToString().Contains("AfterSalesService"))
                    {
                        listener_m?.OnDataReceived(data);
                    }
                }
            }
            else if (data[0] == 0x0C)//versions
            {
                var versions_str = Encoding.UTF8.GetString(data, 1, data.Length - 1);

                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "FW:HW =>" + versions_str);
                
                var versions = versions_str.Split(':');
                if( versions.Length == 2 )
                {
                    if (App.appParam.Firmware == "")
                    {
                        App.appParam.Firmware = versions[UpgradeViewModel.FW_INDEX];
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "On FW received");
                        if (mDfuCharacteristic != null && mDfuCharacteristic.CanWrite())
                        {
                            EnableNrfVersionTimeOut();
                            GetNrfVersion();
                        }
                        else
                        {
                            isDfuMode_m = false;
                            isDownloadMode_m = false;
                            CheckAudio();
                            
                        }
                      
                    }
                    else
                    {
                        listener_m.OnDataReceived(data);
                    }
                }
            }
            else if(data[0] == 0x12) //audio
            {
                if (data[1] == 0)
                {
                    App.Audio  = "False";
                }
                else
                {
                    App.Audio = "True";
                }
                OnComStateChange(eCommState.ComOK);
                #if DEBUG || UAT
                listener_m?.OnDataReceived(data);
                #endif
            }
            else
            {
                if (listener_m != null)
                {
                    listener_m.OnDataReceived(data);
                }
                if (servicelistener_m != null)
                {
                    servicelistener_m.OnDataReceived(data);
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "servicelistener_m is null");
                }
                if (data[0] == 0x08)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, $"Device: {data[1]} State: {data[2]}");
                    if (Enum.IsDefined(typeof(eComNotificationDevice), (int)data[1]) && Enum.IsDefined(typeof(eComNotificationState), (int)data[2]))
                    {
                        switch ((eComNotificationState)data[2])
                        {
                            case eComNotificationState.NoSignal:
                                syncsignal_m = false;
                                break;
                            case eComNotificationState.Ok:
                                syncsignal_m = true;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adding a console listener into current listener list
        /// </summary>
        /// <param name="listener">Listener.</param>
        public void OnAddingListener(IConsoleListener listener)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAddingListener");
            if (listener != null)
                listener_m = listener;
        }

        public void OnAddingServiceListener(IForegroundServiceListener service)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAddingServiceListener");
            servicelistener_m = service;
        }

        public void OnAddingDfuListener(IDfuListener listener)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnAddingDfuListener");
            dfulistener_m = listener;
        }

        /// <summary>
        /// Removing a Listener ifrom the BleService.
        /// </summary>
        public void OnRemovingListener()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnRemovingListener");
            if (listener_m != null)
                listener_m = null;

        }
        public void OnRemovinggroundServiceListener()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnRemovingServiceListener");
            if (servicelistener_m != null)
                servicelistener_m = null;
        }

        public void OnRemovingDfuListener()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnRemovingDfuListener");
            if (dfulistener_m != null)
                dfulistener_m = null;

        }

        private bool SendData(byte[] data)
        {
            try
            {
                    if (device_m.Status != ConnectionStatus.Connected)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "sendData result deconnected:" + BitConverter.ToString(data).Replace("-", " "));
                        return false;
                    }
                    else if (!istxblocked_m && txbuffer_m.Count == 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "sendData: " + BitConverter.ToString(data).Replace("-", " "));
                            istxblocked_m = true;
                            IObservable<CharacteristicGattResult> writer = mTxCharacteristic.Write(data).Timeout(TimeSpan.FromSeconds(2));

                            Action<CharacteristicGattResult> x = (result) =>
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Write Completed ok");

                            };
                            writer.Subscribe(x, (ex) =>
                            {
                                
                                App.Log.Info(LTAG, "Write error : " + ex.ToString());
                                if (comStatus_m == eCommState.CharacOk && !pairingpopupshown_m)
                                {
                                    IObservable<CharacteristicGattResult> writer2 = mTxCharacteristic.Write(data).Timeout(TimeSpan.FromSeconds(2));

                                    Action<CharacteristicGattResult> x2 = (result2) =>
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "3rd Write Completed ok");
                                    };
                                    writer2.Subscribe(x2, (ex2) =>
                                    {
                                        CorrectPairing();
                                    });
                                }

                            });
                            istxblocked_m = false;
                            App.Log.Info(LTAG, "after sendData");
                        });
                    }
                    else
                    {
                        txbuffer_m.Add(data);
                        Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
                        {
                            if (istxblocked_m == false)
                            {
                                if (txbuffer_m.Count > 0)
                                {
                                    byte[] tosend = txbuffer_m[0];
                                    txbuffer_m.RemoveAt(0);
                                    istxblocked_m = true;
                                    Task.Run(async () =>
                                    {
                                        try
                                        {
                                            App.Log.Info(LTAG, "sendData (try2): " + BitConverter.ToString(tosend).Replace("-", " "));
                                            await mTxCharacteristic.Write(tosend).Timeout(TimeSpan.FromMilliseconds(500.0));
                                            istxblocked_m = false;
                                            App.Log.Info(LTAG, "after sendData (try2)");
                                        }
                                        catch (Exception) { }

                                    });
                                    return true;
                                }
                                return false;
                            }
                            return true;
                        });
                    }
                return true;
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "sendData Failed:" + BitConverter.ToString(data).Replace("-", " ") + "  with reason :" + e.ToString());
                listener_m?.OnBleError(e);
                servicelistener_m?.OnBleError(e);
                return false;
            }
        }


        #endregion
        private bool SendCommand(eDataType dataType, byte opCode, byte[] parameters = null)
        {
            byte[] data;

            if (parameters == null)
            {
                data = new byte[1];
                data[0] = (byte)((byte)dataType + opCode);
            }
            else
            {
                data = new byte[1 + parameters.Length];
                data[0] = (byte)((byte)dataType | opCode);
                Array.Copy(parameters, 0, data, 1, parameters.Length);
            }
            return SendData(data);
        }

        public bool SendMainAppCommand(eCommandOpCode OpCode, byte[] parameters = null)
        {
            if (mTxCharacteristic != null)
            {
                return this.SendCommand(eDataType.SMARTDEVICE_TO_HOST_START, (byte)OpCode, parameters);
            }
            return false;
        }

        public bool SendFlashCommand(eFlashCommandOpCode OpCode, byte[] parameters = null)
        {
            if (mTxCharacteristic != null)
            {
                return this.SendCommand(eDataType.SMARTDEVICE_TO_BLE_START, (byte)OpCode, parameters);
            }
            return false;
        }


        public BLEService.eCommState getConnectionStatus()
        {
            if(device_m != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "getConnectionStatus : " + device_m.Status.ToString());
                return comStatus_m;
            }
            return BLEService.eCommState.None;
        }

        async public Task SetMtuAsync(int value)
        {
            if (device_m != null)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SetMtuAsync");
                await device_m.RequestMtu(value);
            }
        }

        public void setConnectionConfig(bool autoreconnect)
        {
            connectConfig_m.AutoConnect = autoreconnect;
        }

        public void Reset()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Reset");

            if (device_m != null)
            {
                if (comStatus_m == eCommState.ComOK)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "!!!!!!! No BLE Reset because device_m is not null and connected!!!");
                }
                else
                {
                    ResetDevice();
                }

            }
            if (device_m == null)
            {
                isResetting_m = true;
                if (CrossBleAdapter.Current.Features.HasFlag(AdapterFeatures.EnableAdapter))
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Reset: BleOff");
                    CrossBleAdapter.Current.SetAdapterState(false);
                    mTimeOutCounter = 1;
                    Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                    {
                        if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOn)
                        {
                            if (mTimeOutCounter < 40)
                            {
                                try
                                {
                                    CrossBleAdapter.Current.SetAdapterState(false);
                                }
                                catch (Exception)
                                {

                                }
                                mTimeOutCounter++;
                                return true;
                            }
                            else
                            {
                                listener_m?.OnBleAdapterOn();
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    });
                }
                else if (CrossBleAdapter.Current.Features.HasFlag(AdapterFeatures.OpenSettings))
                {
                    App.Log.Info(LTAG, "Reset: BleOff2");
                    CrossBleAdapter.Current.OpenSettings();
                }
            }
        }
       
        public int GetNbFoundDevices()
        {
            return nbfounddevices;
        }

        public void SearchDevice()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "SearchDevice");
            if (device_m == null)
            {
                OnComStateChange(eCommState.Scanning);
            }
            else
            {
                listener_m?.OnSearchFinished();
            }

        }
        //
        // START SCANNING PROCESS ///////////////////////////////////////////////////
		//
		public void Scanning()
		{
            popupfirstcheck = true;
            IObservable<IEnumerable<IDevice>> devicelist = null;
			IList<IEnumerable<IDevice>> devicelist2 = null;
			Task.Run(async () =>
			{
				LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Looking for paired devices...");
				devicelist = CrossBleAdapter.Current.GetPairedDevices();
				LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Looking for paired devices......Done");

				if (devicelist != null)
				{
					devicelist2 = await devicelist.ToList();
					if(devicelist2.Count > 0 )
					{
						LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "!!!!!!!There is " + devicelist2.Count + " paired device!!!");
						for (int i = 0; i < devicelist2.Count; ++i)
						{
							if (devicelist2[i].Count() > 0)
							{
								foreach (IDevice idev in devicelist2[i])
								{
									LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "old paired device :" + idev.Uuid.ToString());
									if (idev.Name != null)
									{
										LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "old paired device :" + idev.Name);
									}

								}
							}
							else
							{
								LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "!!!!!!!list is empty for paired device!!!");
							}
						}
					}
				}
			});
            nbfounddevices = 0;
            selecteduuid_m = "";
            selectedmac_m = "";


            try
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevice : Start scan");
               //-----BLE Scan 
               EnableScanningTimeOut();
                scanner_m = CrossBleAdapter.Current.Scan().
								Subscribe(scanResult =>
								{
									LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "End of Scan....");
									IDevice d = scanResult.Device;
									if (d != null)
									{                                       
										try
										{
											if (d.Name != null && d.Name!="")
											{
												App.Log.Info(LTAG, "SearchDevice :found: " + d.Name + " " + d.Uuid.ToString());
												if (d.Name.Equals(DFU) && isDfuMode_m)
												{
													LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevice : OnDfu");
													DependencyService.Get<IDfuService>().SetDfuDevice(d);
													EnableDfuTimeOut();
													DependencyService.Get<IDfuService>().StartUpdate();
												}
												else
												{
													if (devicenamelist_m.Contains(d.Name) && selecteduuid_m == "")//take the first
													{
														selecteduuid_m = d.Uuid.ToString();
														selectedmac_m = GetMacAddress(scanResult);
														device_m = d;
														OnComStateChange(eCommState.None);
														LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevice :OnSearchFinished");
														isbleregistered_m = false;
														for (int i = 0; i < devicelist2.Count; ++i)
														{
															foreach (IDevice idev in devicelist2[i])
															{
																if (idev.Uuid == device_m.Uuid)
																{
																	isbleregistered_m = true;
																	LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevice : device already registered");
																}
															}
														}
														LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevice :OnSearchFinished");
														listener_m?.OnSearchFinished();
													}
												}
											}
											else
											{
												nbfounddevices++;
                                                App.Log.Info(LTAG, "SearchDevice : found no name " + d.Uuid.ToString());
                                            }
										}
										catch (Exception ex)
										{
											LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, " SearchDevice Error: " + ex.ToString());
										}

									}
								});
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, " Exception while scanning: " + ex.ToString());
            }
        }//Scanning


        public string GetSelectedUuid()
        {
          return selecteduuid_m;
        }
        public string GetMacAddress()
        {
            return selectedmac_m;
        }

        private void SubscribeOnDeviceStatus()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG,"SubscribeOnDeviceStatus");

            try
            {
                if (deviceStatusObs_m != null)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "deviceStatusObs_m not null");
                    deviceStatusObs_m.Dispose();
                    deviceStatusObs_m = null;
                }
                deviceStatusObs_m = device_m?.WhenStatusChanged()
                            .Subscribe((status) =>
                            {
                                switch (status)
                                {
                                    case ConnectionStatus.Connecting:
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = Connecting");
                                        OnComStateChange(eCommState.Connecting);
                                        break;

                                    case ConnectionStatus.Connected:
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = Connected");
                                        OnComStateChange(BLEService.eCommState.Connected);                          
                                        break;

                                    case ConnectionStatus.Disconnected:
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = Disconnected");                                 
                                        try
                                        { //explicitly cancelled device  connection to device when adapttoggle bluetooth off/
                                            mTxCharacteristic = null;
                                            mAppleCharacteristic = null;
                                            if (mRxCharacteristic != null && mRxCharacteristic.IsNotifying)
                                            {
                                                 LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = Disconnected while Rx notifying");
                                                try
                                                {
                                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = into try Rx DisableNotifications");
                                                    mRxCharacteristic?.DisableNotifications();
                                            
                                                }catch(Exception ex )
                                                {
                                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error while Rx DisablingNotifications : " + ex.ToString());
                                                }
                                        
                                            }
                                            if (mDfuCharacteristic != null && mDfuCharacteristic.IsNotifying)
                                            {
                                                 LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = Disconnected while Dfu notifying");
                                                try
                                                {
                                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = into try  Dfu DisableNotifications");
                                                    mDfuCharacteristic?.DisableNotifications();
                                            
                                                }catch(Exception ex )
                                                {
                                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "Error while Dfu DisablingNotifications : " + ex.ToString());
                                                }
                                        
                                            }

                                            deviceboundingObs_m?.Dispose();
                                            deviceboundingObs_m = null;
                                            deviceMtuObs_m?.Dispose();
                                            deviceMtuObs_m = null;
                                            discoverTX_m?.Dispose();
                                            discoverTX_m = null;
                                            characObservable_m = null;
                                            watcher_m?.Dispose();
                                            watcher_m = null;
                                            watcher2_m?.Dispose();
                                            watcher2_m = null;
                                            mRxCharacteristic = null;
                                            mDfuCharacteristic = null;
                                            deviceStatusObs_m?.Dispose();
                                            deviceStatusObs_m = null;
                                            device_m?.CancelConnection();  
                                        }
                                        catch (Exception ex)
                                        {
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "SubscribeOnDeviceStatus : Error :" + ex.ToString());
                                        }
                                       OnComStateChange(eCommState.None);//needed probably because of os limitation
                                        break;
                                }
                            });
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SubscribeOnDeviceStatus : failed to subscribe device status: " + e.ToString());
            }
        }


        //
        // CONNNECT WITH THIS DEVICE ///////////////////////////////////////////////////
        //  3rd we connect with this device
        //
        public void ConnectToKnownDevice()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ConnectToKnownDevice");
            isRxnotifenabled_m = false;      

            isComfinished_m = false;
            if (device_m != null)
            {
                try
                {
                    if (deviceMtuObs_m != null)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "deviceMtuObs_m not null");
                        deviceMtuObs_m.Dispose();
                        deviceMtuObs_m = null;
                    }
                    try
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "deviceMtuObs_m null");
                        deviceMtuObs_m = device_m.WhenMtuChanged()
                                .Subscribe((int size) =>
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConnectToKnownDevice : subscribe mtu");
                                    mtuval_m = size;
                                    if (listener_m != null)
                                    {
                                        listener_m.OnMtuChanged(size);
                                    }
                                    else
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "listener_m null");
                                    }
                                });
                    }
                    catch (Exception)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "error when subcribe to mtu");
                    }
                    SubscribeOnDeviceStatus();
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConnectToKnownDevice : connection");
                    comStatus_m = eCommState.Starting;
                    EnableConnectTimeOut();
                    device_m.Connect(connectConfig_m);
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConnectToKnownDevice : Error :" + e.ToString());
                }

            }
            else
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "ConnectToKnownDevice : device_m is null!!!");
            }

        }//ConnectTo

        public void SubscribeToNotif()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SubscribeToNotif");
            byte[] param = new byte[2];
            param[0] = 0;
            param[1] = 0xFF;
            if (!SendMainAppCommand(eCommandOpCode.SubscribeToRealTimeData, param))
            {
                if (device_m.Status == ConnectionStatus.Connected)
                {
                    SendMainAppCommand(eCommandOpCode.SubscribeToRealTimeData, param);
                }
            }
            param = null;
        }

        public void StartMotorWithPressure(int pressure)
        {
            byte[] param = new byte[2];
            param[0] = 0;
            param[1] = (byte)pressure;

            if (!SendMainAppCommand(eCommandOpCode.SetPressure, param))
            {
                if (device_m.Status == ConnectionStatus.Connected)
                {
                    SendMainAppCommand(eCommandOpCode.SetPressure, param);
                }
            }
            param = null;
        }

        public void StopMotor()
        {
            byte[] param = new byte[2];
            param[0] = 0;
            param[1] = 0;

            if (!SendMainAppCommand(eCommandOpCode.SetPressure, param))
            {
                if (device_m.Status == ConnectionStatus.Connected)
                {
                    SendMainAppCommand(eCommandOpCode.SetPressure, param);
                }
            }
            param = null;
        }

        public void OpenCloseValve(int valveindex, bool onOff)
        {
            byte[] param = new byte[2];
            param[0] = (byte)valveindex;
            if (onOff)
                param[1] = 1;
            else
                param[1] = 0;

            if (!Instance.SendMainAppCommand(eCommandOpCode.SetPressureValve, param))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OpenCloseValve : retry");
                if (device_m.Status == ConnectionStatus.Connected)
                {
                    Instance.SendMainAppCommand(eCommandOpCode.SetPressureValve, param);
                }
            }
            param = null;
        }

        public void CloseAll()
        {
            OpenCloseValve(0, false);
            Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
            {
                OpenCloseValve(1, false);
                Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                {
                    OpenCloseValve(2, false);
                    Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                    {
                        OpenCloseValve(3, false);
                        Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                        {
                            OpenCloseValve(4, false);
                            Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                            {
                                OpenCloseValve(5, false);
                                return false;
                            });
                            return false;
                        });
                        return false;
                    });
                    return false;
                });
                return false;
            });            
        }

        public void OpenAll()
        {
            OpenCloseValve(0, true);
            Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
            {
                OpenCloseValve(1, true);
                Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                {
                    OpenCloseValve(2, true);
                    Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                    {
                        Instance.OpenCloseValve(3, true);
                        Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                        {
                            OpenCloseValve(4, true);
                            Device.StartTimer(TimeSpan.FromMilliseconds(25), () =>
                            {
                                OpenCloseValve(5, true);
                                return false;
                            });
                            return false;
                        });
                        return false;
                    });
                    return false;
                });
                return false;
            });
        }

        public void SetAudio(bool onOff)
        {
            byte[] param = new byte[1];
            if (onOff)
                param[0] =1;
            else
                param[0] = 0;

            if (!Instance.SendMainAppCommand(eCommandOpCode.SetAudio, param))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SetAudio : retry");
                if (device_m.Status == ConnectionStatus.Connected)
                {
                    Instance.SendMainAppCommand(eCommandOpCode.SetAudio, param);
                }
            }
            param = null;
        }
        public void GetAudio()
        {
            if (!Instance.SendMainAppCommand(eCommandOpCode.GetAudio))
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "GetAudio : retry");
                if (device_m.Status == ConnectionStatus.Connected)
                {
                    Instance.SendMainAppCommand(eCommandOpCode.GetAudio);
                }
            }
        }
        public string GetMacAddress(string uuidUnused = "")
        {
            return selectedmac_m;
        }

        public string UuidToMac(string uuid)
        {
            string val = "";
            string[] tabuuid = uuid.Split('-');
            if (tabuuid.Length == 5)
            {
                string tmp = tabuuid[4];
                if (tmp.Length == TimeOutSearching)
                {

                    for (int i = 0; i < 6; ++i)
                    {
                        val += tmp.Substring(2 * i, 2);
                        if (i < 5)
                        {
                            val += ":";
                        }
                    }
                }
            }
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "mac : " + val);
            return val;

        }
        public void ResetDevice()
        {
            selecteduuid_m = "";
            selectedmac_m = "";
            App.appParam.Firmware = "";
            App.Nrf = "";
            App.Audio = "";
            device_m = null;
        }

        public void SetDownloadMode(bool b)
        {
            isDownloadMode_m = b;
        }
        public bool GetDownloadMode()
        {
            return isDownloadMode_m;
        }
        private void EnableCharacTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableCharacTimeOut");
            mTimeOutCounter = TimeOutCharac;
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }
            mElapseTimerCancellation = null;

            mElapseTimerCancellation = new CancellationTokenSource();
            var cts0 = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (cts0.IsCancellationRequested)
                {
                    return false;
                }
                if (mRxCharacteristic != null && mTxCharacteristic != null && rxdone_m)
                {
                    return false;
                }
                if (mTimeOutCounter-- == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout Charac");
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        if (device_m.Status == ConnectionStatus.Disconnected && mRxCharacteristic == null && mTxCharacteristic == null && mAppleCharacteristic == null)
                        {
                            isbleregistered_m = true;
                            device_m?.CancelConnection();
                            listener_m?.OnPairingIssue();
                            return false;
                        }
                    }
                    if (device_m != null)
                    {
                        DisableCom();
                        listener_m?.OnBleTimeOut();
                    }
                    return false;
                }
                return true;
            });
        }
        private void EnableScanningTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableScanningTimeOut");
            mTimeOutCounter = TimeOutSearching;
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }
            mElapseTimerCancellation = null;

            mElapseTimerCancellation = new CancellationTokenSource();
            var cts0 = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (cts0.IsCancellationRequested)
                {
                    return false;
                }
                if (comStatus_m != eCommState.Scanning)
                {
                    return false;
                }
                if (mTimeOutCounter-- == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout Connect");
                    if (comStatus_m == eCommState.Scanning)
                    {

                        OnComStateChange(eCommState.None);
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "SearchDevice : stop scan  timeout, nb devices found:" + nbfounddevices);
                        listener_m?.OnSearchFinished();
                        return false;
                    }
                    return false;
                }
                return true;
            });
        }
        private void EnableConnectTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableConnectTimeOut");
            mTimeOutCounter = TimeOutConnect;
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }
            mElapseTimerCancellation = null;

            mElapseTimerCancellation = new CancellationTokenSource();
            var cts0 = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (cts0.IsCancellationRequested)
                {
                    return false;
                }
                if (comStatus_m != eCommState.Starting)
                {
                    return false;
                }
              
                if (mTimeOutCounter-- == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout Connect");
                    if (comStatus_m == eCommState.Starting)
                    {
                        if (device_m != null && device_m.IsConnected())
                        {
                           OnCharacteristic();
                            EnableCharacTimeOut();
                            return false;
                        }
                    }
                    if (device_m != null)
                    {
                        DisableCom();
                        listener_m?.OnBleTimeOut();
                    }
                    return false;
                }
                return true;
            });
        }

        private void EnableFWTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableFWTimeOut");
            mTimeOutCounter = TimeOutFw;
            if (mElapseTimerCancellation != null)
            {
                mElapseTimerCancellation.Cancel();
            }
            mElapseTimerCancellation = null;

            if (App.appParam.Firmware == "")
            {
                mElapseTimerCancellation = new CancellationTokenSource();
                var cts0 = mElapseTimerCancellation;
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    if (cts0.IsCancellationRequested)
                    {
                        return false;
                    }
                    if (App.appParam.Firmware != "")
                    {
                        return false;
                    }

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        if (DependencyService.Get<IServiceRefreshBLE>().IsBondingPopUpDisplayed()) 
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout FW counter: paused1 at " + mTimeOutCounter);
                            pairingpopupshown_m = true;
                        }
                        else
                        {
                            --mTimeOutCounter;
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout FW counter:" + mTimeOutCounter);
                        }
                    }
                    else if(Device.RuntimePlatform == Device.iOS)
                    {
                        if (!App.isInBackground)
                        {
                            --mTimeOutCounter;
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout FW counter:" + mTimeOutCounter);
                        }
                        else
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout FW counter: paused2 at " + mTimeOutCounter);
                            pairingpopupshown_m = true;
                        }
                    }

                    if (mTimeOutCounter == 0)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout FW");
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            try
                            {
                                int val = DependencyService.Get<IServiceRefreshBLE>().GetBondState(device_m);
                                if (val == (int)eBondingStatus.Bonded)
                                {

                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Bonding OK");
                                    if (!retrybonding)
                                    {
                                        retrybonding = true;
                                        istxblocked_m = false;
                                        mTimeOutCounter = 5;
                                        SendMainAppCommand(eCommandOpCode.GetVersions);
                                        return true;
                                    }
                                    else
                                    {
                                        App.Log.Info(LTAG, "device in btl mode");
                                        isDownloadMode_m = true;
                                        listener_m?.OnBTL();
                                        return false;
                                    }
                                }else if (val == (int)eBondingStatus.Bonding)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Still Bonding");
                                    if (!retrybonding)
                                    {
                                        retrybonding = true;
                                        istxblocked_m = false;
                                        mTimeOutCounter = TimeOutFw;
                                        SendMainAppCommand(eCommandOpCode.GetVersions);
                                        return true;
                                    }
                                    else
                                    {
                                        DisableCom();
                                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                        {
                                            listener_m?.OnBoundingIssue();
                                            return false;
                                        });
                                        return false;
                                    }
                                }

                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Not bonded");
                                if (popupfirstcheck)
                                {
                                    listener_m?.OnBoundingIssue();
                                    mTimeOutCounter = TimeOutFw;
                                    device_m.CancelConnection();
                                    popupfirstcheck = false;
                                    return true;
                                }
                                else
                                {
                                    DisableCom();
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {
                                        listener_m?.OnBoundingIssue();
                                        return false;
                                    });
                                    return false;
                                }
                            }
                            catch (Exception)
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Failed to get bounding info");

                                DisableCom();
                                listener_m?.OnBleTimeOut();
                                return false;
                            }
                        }
                        else
                        {
                            if (pairingpopupshown_m)
                            {
                                App.Log.Info(LTAG, "miss pairing popup");
                                device_m?.CancelConnection();
                                listener_m?.OnBleTimeOut();
                                return false;
                            }
                            else if( istxblocked_m && mAppleCharacteristic != null && isDownloadMode_m == false)
                            {
                                if (isbleregistered_m)
                                {
                                    App.Log.Info(LTAG, "console has forgotten key, device shall be forgotten");
                                    Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                                    {
                                        BLEService.Instance.DisableCom();
                                        listener_m?.OnPairingIssue();
                                        return false;
                                    });
                                }
                                else
                                {
                                    App.Log.Info(LTAG, "device is forgotten on ble menu (ios)");
                                    CorrectPairing();
                                }
                                return false;
                            }
                            else
                            {
                                App.Log.Info(LTAG, "device in btl mode");
                                isDownloadMode_m = true;
                                listener_m?.OnBTL();
                                return false;
                            }
                        }
                    }
                    return true;
                });
            }
        }
        private void EnableDfuTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableCharacTimeOut");
            mTimeOutCounter = TimeOutDfu;
            mElapseTimerCancellation?.Cancel();
            mElapseTimerCancellation = null;

            mElapseTimerCancellation = new CancellationTokenSource();
            var cts0 = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (cts0.IsCancellationRequested)
                {
                    return false;
                }
                if (mTimeOutCounter-- == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout Dfu");
                    {
                        dfulistener_m?.OnDfuAborted();
                    }
                    return false;
                }
                return true;
            });
        }
        private void EnableNrfVersionTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableNrfVersionTimeOut");
            mTimeOutCounter = TimeOutFw2;
            mElapseTimerCancellation = null;

            mElapseTimerCancellation = new CancellationTokenSource();
            var cts0 = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (cts0.IsCancellationRequested)
                {
                    return false;
                }
                if (App.Nrf != "")
                {
                    return false;
                }
                if (mTimeOutCounter-- == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout NrfVersion");
                    device_m?.CancelConnection();                      
                    listener_m?.OnBleTimeOut();
                    return false;
                }
                return true;
            });
        }

        private void EnableAudioTimeOut()
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "EnableAudioTimeOut");
            mTimeOutCounter = TimeOutFw2;
            mElapseTimerCancellation = null;

            mElapseTimerCancellation = new CancellationTokenSource();
            var cts0 = mElapseTimerCancellation;
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                if (cts0.IsCancellationRequested)
                {
                    return false;
                }
                if (App.Audio != "")
                {
                    return false;
                }
                if (mTimeOutCounter-- == 0)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "Timeout Audio");
                    App.Audio = (App.selectedDevice.Params != null && App.selectedDevice.Params.ContainsKey("audio")) ? App.selectedDevice.Params["audio"] : "False";
                    OnComStateChange(eCommState.ComOK);
                    return false;
                }
                return true;
            });
        }
        public bool IsBleRegistered()
        {
            return isbleregistered_m;
        }

        public bool IsBLEResetting()
        {
            return isResetting_m;
        }

        public void GetNrfVersion()
        {
            if (mDfuCharacteristic != null )
            {
                Task.Run(async () =>
                {
                    try
                    {
                        byte[] data = new byte[] { 0xEF, 0xF1, 0x67, 0x65, 0x74 };
                        App.Log.Info(LTAG, "sendData: " + BitConverter.ToString(data).Replace("-", " "));
                        await mDfuCharacteristic.Write(data).Timeout(TimeSpan.FromMilliseconds(500));
                        App.Log.Info(LTAG, "after send getnrf");
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, LTAG, "Failed to getnrf:"+ex.ToString());
                        device_m?.CancelConnection();
                        listener_m?.OnBleTimeOut();
                    }
                });
            }
        }


        private void ActiveDfuNotif()
        {
            try
            {
                if (!mDfuCharacteristic.IsNotifying)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActiveDfuNotif : dfu characteristic is not notifying");
                    mDfuCharacteristic.EnableNotifications()
                            .Subscribe((result) =>
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActiveDfuNotif : dfu enablenotif result");
                                if (device_m.Status == ConnectionStatus.Connected)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActiveDfuNotif :dfu enablenotif result, device_m connected");
                                    if (watcher2_m != null)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActiveDfuNotif : dfu watcher2 not null");
                                        watcher2_m.Dispose();
                                    }
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActiveDfuNotif : setting dfu watcher2");
                                    watcher2_m = mDfuCharacteristic.WhenNotificationReceived().Subscribe((notification) =>
                                    {
                                        byte[] data = notification.Data;
                                        App.Log.Info(LTAG, "version :" + BitConverter.ToString(data).Replace("-", " "));
                                        String ver = Encoding.UTF8.GetString(data, 0, data.Length - 1); //where last byte is \0 
                                        App.Log.Info(LTAG, "temp :" + App.Nrf);
                                        App.Nrf = ver;
                                        App.Log.Info(LTAG, "App.Nrf :" + App.Nrf);
                                        isDfuMode_m = false;
                                        isDownloadMode_m = false;
                                        CheckAudio();
                                    });
                                    dfudone_m = true;

                                    if (mRxCharacteristic != null && mTxCharacteristic != null && rxdone_m)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "PairAndCheck 4");
                                        OnComStateChange(eCommState.CharacOk);
                                    }

                                }
                                else
                                {
                                   LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Cannot activate dfu notification because device not connected !!!");
                                   LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Do nothing to see ...");
                                }
                            });
                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "dfu characteristic is notifying");
                    dfudone_m = true;
                    isDfunotifenabled_m = true;
                    if (watcher2_m != null)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActiveDfuNotif : dfu watcher2 not null");
                        watcher2_m.Dispose();
                    }
                    if (mRxCharacteristic != null && mTxCharacteristic != null && rxdone_m)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "PairAndCheck 5");
                       OnComStateChange(eCommState.CharacOk);
                    }

                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic : setting dfu watcher2");
                    watcher2_m = mDfuCharacteristic.WhenNotificationReceived().Subscribe((notification) =>
                    {
                        byte[] data = notification.Data;
                        App.Log.Info(LTAG, "version :" + BitConverter.ToString(data).Replace("-", " "));
                        String ver = Encoding.UTF8.GetString(data, 0, data.Length - 1); //where last byte is \0 
                        App.Log.Info(LTAG, "temp :" + App.Nrf);
                        App.Nrf = ver;
                        App.Log.Info(LTAG, "App.Nrf :" + App.Nrf);
                        OnComStateChange(eCommState.ComOK);
                        isDfuMode_m = false;
                        isDownloadMode_m = false;

                    });
                    dfudone_m = true;
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharacteristic : Rx Notif isnot notifying => exception : " + ex.ToString());
            }
        }

        private void ActivateRxNotif()
        {
            try
            {
                if (!mRxCharacteristic.IsNotifying)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActivateRxNotif : Rx characteristic is not notifying");
                    mRxCharacteristic.EnableNotifications()
                            .Subscribe((result) =>
                            {
                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActivateRxNotif : Rx enablenotif result");
                                if (device_m.Status == ConnectionStatus.Connected)
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActivateRxNotif :Rx enablenotif result, device_m connected");
                                    if (watcher_m != null)
                                    {
                                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActivateRxNotif : Rx watcher not null");
                                        watcher_m.Dispose();
                                    }
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "ActivateRxNotif : setting Rx watcher");
                                    watcher_m = mRxCharacteristic.WhenNotificationReceived().Subscribe((notification) =>
                                    {
                                        byte[] value = new byte[notification.Data.Length];
                                        Array.Copy(notification.Data, value, value.Length);
                                        OnDataReceived(notification.Data);
                                    });
                                    isRxnotifenabled_m = true;
                                    rxdone_m = true;
                                    if (mTxCharacteristic != null)
                                    {
                                        if (mDfuCharacteristic == null)
                                        {
                                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "PairAndCheck 1 null");
                                            OnComStateChange(eCommState.CharacOk);
                                        }
                                        else
                                        {
                                            if (dfudone_m)
                                            {
                                                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "PairAndCheck 1 done");
                                                OnComStateChange(eCommState.CharacOk);
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Cannot activate Rx notification because device not connected !!!");
                                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Do nothing to see ...");
                                }
                            });

                }
                else
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "Rx characteristic is notifying");
                    rxdone_m = true;
                    if (watcher_m != null)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic : Rx watcher not null");
                        watcher_m.Dispose();
                    }
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "OnCharacteristic : setting Rx watcher");
                    watcher_m = mRxCharacteristic.WhenNotificationReceived().Subscribe((notification) =>
                    {
                        byte[] value = new byte[notification.Data.Length];
                        Array.Copy(notification.Data, value, value.Length);
                        OnDataReceived(notification.Data);
                    });
                    isRxnotifenabled_m = true;
                    rxdone_m = true;
                    if (mTxCharacteristic != null)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "PairAndCheck 2");
                        if (mDfuCharacteristic == null)
                        {
                            OnComStateChange(eCommState.CharacOk);
                        }
                        else
                        {
                            if (dfudone_m)
                            {
                                OnComStateChange(eCommState.CharacOk);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnCharacteristic : Rx Notif isnot notifying => exception : " + ex.ToString());
            }
        }
        public bool SendToDfu()
        {
            if(mDfuCharacteristic != null)
            {
                Task.Run(async () =>
                {
                    byte[] data = new byte[] { 0xEF, 0xF1, 0x64, 0x66, 0x75 };    //enter dfu command
                    App.Log.Info(LTAG, "sendData: " + BitConverter.ToString(data).Replace("-", " "));
                    isDfuMode_m = true;
                    await mDfuCharacteristic.Write(data).Timeout(TimeSpan.FromMilliseconds(500));   //send the dfu command     
                    App.Log.Info(LTAG, "after send dfucmd");
                });
                return true;
            }
            return false;
        }

        public void HandleDfu(eDfuStatus status, int progress = 0)
        {
            switch (status)
            {
                case eDfuStatus.DfuStarted:
                    dfulistener_m?.OnDfuStarted();
                    if (mElapseTimerCancellation != null)
                    {
                        mElapseTimerCancellation.Cancel();
                    }
                    break;
                case eDfuStatus.DfuProgress:
                    if (mElapseTimerCancellation != null)
                    {
                        mElapseTimerCancellation.Cancel();
                    }
                    if (progress != 0)
                    {
                        dfulistener_m?.OnDfuProgress(progress);
                    }
                    break;
                case eDfuStatus.DfuCompleted:
                    isDfuMode_m = false;
                    dfulistener_m?.OnDfuCompleted();
                    break;
                case eDfuStatus.DfuAborted:
                    if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOn)
                    {
                        isDfuMode_m = false;
                    }                                    
                    dfulistener_m?.OnDfuAborted();
                    break;
            }
        }

        public bool IsDeviceNull()
        {
            if(device_m == null)
            {
                return true;
            }
            return false;
        }

        public bool GetDfuMode()
        {
            return isDfuMode_m;
        }

        public void ForceDfuMode()
        {

            //set cur device as dfu device
            isDfuMode_m = true;
            if(device_m != null)
            {
                DependencyService.Get<IDfuService>().SetDfuDevice(device_m);
                DependencyService.Get<IDfuService>().StartUpdate();
            }
            else
            {
                EnableCommunication();
            }
           
        }
        public string GetDeviceName()
        {
            if(device_m == null)
            {
                return "";
            }
            if (device_m.Name != null )
            {
                return device_m.Name;
            }
            return "";

        }

        private void CheckAudio()
        {
            int major = 0;
            int minor = 0;
            string[] fw = App.appParam.Firmware.Split('.');
            try
            {
                if (fw.Length >= 2)
                {
                    major = int.Parse(fw[0]);
                    minor = int.Parse(fw[1]);
                }
                if (major > 1 || (major == 1 && minor >= 5))
                {
                    EnableAudioTimeOut();
                    GetAudio();
                }
                else
                {
                    if (App.selectedDevice.Params != null)
                    {
                        if (!App.selectedDevice.Params.ContainsKey("audio"))
                        {
                            App.selectedDevice.Params.Add("audio", "False");
                        }
                        else
                        {
                            App.selectedDevice.Params["audio"] = "False";
                        }
                        App.Audio = App.selectedDevice.Params["audio"];
                    }
                    OnComStateChange(eCommState.ComOK);
                }
            }
            catch(Exception)
            {
                if (App.selectedDevice.Params != null)
                {
                    if (!App.selectedDevice.Params.ContainsKey("audio"))
                    {
                        App.selectedDevice.Params.Add("audio", "False");
                    }
                    else
                    {
                        App.selectedDevice.Params["audio"] = "False";
                    }
                    App.Audio = App.selectedDevice.Params["audio"];
                }
                OnComStateChange(eCommState.ComOK);
            }
        }

        private void OnComStateChange(eCommState newState)
        {            
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "OnComStateChange : old: " + comStatus_m.ToString() +" new: "+ newState.ToString());
            switch (newState)
            {
                case eCommState.None:
                    HandleComLost();
                    break;
                case eCommState.Scanning:
                    if (comStatus_m == eCommState.None)
                    {
                        if (CrossBleAdapter.Current.Status == AdapterStatus.PoweredOn)
                        {
                            if (!CrossBleAdapter.Current.IsScanning)
                            {
                                comStatus_m = eCommState.Scanning;
                                Scanning();
                            }
                        }
                    }
                    break;
                case eCommState.Connecting:
                    if(comStatus_m == eCommState.Starting)
                    {
                        comStatus_m = newState;
                        EnableCharacTimeOut();
                    }
                    break;

                case eCommState.Connected:
                    if (comStatus_m == eCommState.Connecting || (comStatus_m == eCommState.Starting && Device.RuntimePlatform == Device.iOS))
                    {
                        comStatus_m = newState;
                        int bondingstatus = (int)DependencyService.Get<IServiceRefreshBLE>().GetBondState(device_m);
                        if (bondingstatus == (int)eBondingStatus.Bonding)
                        {
                            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, TAG, "BLEService Status = Bonding");

                            Device.StartTimer(TimeSpan.FromMilliseconds(250), () =>
                            {
                                bondingstatus = (int)DependencyService.Get<IServiceRefreshBLE>().GetBondState(device_m);
                                if (bondingstatus == (int)eBondingStatus.Bonding)
                                {
                                    return true;
                                }
                                else
                                {
                                    OnCharacteristic();
                                    return false;
                                }
                            });
                        }
                        else
                        {
                            OnCharacteristic();
                        }
                    }
                    break;
                case eCommState.CharacOk:
                    if (comStatus_m == eCommState.Connected)
                    {
                        comStatus_m = newState;
                        PairAndCheck();
                    }
                    break;
                case eCommState.ComOK:
                    if (comStatus_m == eCommState.CharacOk && !istxblocked_m)
                    {
                        comStatus_m = newState;
                        listener_m?.OnComReady();
                    }
                    break;
            }//switch(newState)

        }

        private void CorrectPairing()
        {
            Task.Run(async () =>
            {
                byte[] data = new byte[] { 0xEF, 0xF1, 0x15, 0x0D, 0xF1, 0xFE };

                App.Log.Info(LTAG, "sendData: " + BitConverter.ToString(data).Replace("-", " "));
                await mAppleCharacteristic.Write(data).Timeout(TimeSpan.FromMilliseconds(500.0));
                App.Log.Info(LTAG, "after send reset");
            });
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                istxblocked_m = true;// used as flag for boundng issue
                Instance.DisableCom();
                listener_m?.OnPairingIssue();
                return false;
            });
        }

        public bool GetSyncSignal()
        {
            return syncsignal_m;
        }

        public void HandleComLost()
        {
            doingPairing_m = false;
            syncsignal_m = false;

            switch (comStatus_m)
            {
                case eCommState.ComOK:
                    if (!isComfinished_m)
                    {
                        listener_m?.OnBleDisconnect();
                        servicelistener_m?.OnBleDisconnect();
                    }
                    break;

                case eCommState.CharacOk:
                    istxblocked_m = false;
                    if (!isComfinished_m)
                    {
                        DisableCom();
                        if (pairingpopupshown_m)
                        {
                            listener_m?.OnBoundingIssue();
                        }
                        else
                        {
                            listener_m?.OnBleTimeOut();
                        }
                    }
                    break;
                
                case eCommState.Starting:
                    device_m?.Connect();
                    break;

                case eCommState.Scanning:
                    try
                    {
                        CrossBleAdapter.Current.StopScan();
                    }
                    catch (Exception ex)
                    {
                        LoggerHelper.Log(LoggerHelper.eLogLevel.Error, LTAG, "EnableCommunication: failed to stop scanning : " + ex.ToString());
                    }

                    scanner_m?.Dispose();
                    scanner_m = null;
                    break;
            }

            comStatus_m = eCommState.None;
        }
		#endregion

    }
}
