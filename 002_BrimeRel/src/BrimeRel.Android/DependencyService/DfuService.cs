/*
 * Runs a firmware update on Android through the Nordic DFU library. SetDfuDevice and SetDfuZipFile
 * can be called in either order, and StartUpdate then launches the Nordic DFU service.
 * SetDfuDevice builds the initiator and registers the progress listener, and Dispose unregisters
 * the listener and drops both. DfuLogListener passes DFU log events to App.Log.
 */
using Android.Bluetooth;
using Plugin.BluetoothLE;
using Xamarin.Nordic.DFU.Android;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.DfuService))]
namespace BrimeRel.Droid.DependencyServices
{
    public class DfuLogListener : Java.Lang.Object, IDfuLogListener
    {
        public void OnLogEvent(string deviceAddress, int level, string message)
        {
            App.Log.Info("DFU", $"{deviceAddress}, lvl {level}: {message}");
        }
    }

    class DfuService : BrimeRel.DependencyServices.IDfuService
    {
        const string TAG = "DfuService";
        BluetoothDevice device_m = null;
        DfuServiceInitiator _dfuServiceInitiator = null;
        DfuProgressListenerAdapter _progressListener;
        string zipfile_m = "";

        public void GetDfuDevice()
        {
        }

        public void SetDfuDevice(IDevice dfudevice)
        {
            device_m = (BluetoothDevice)dfudevice.NativeDevice;

            // The initiator is built only while it is null, so later calls change device_m but
            // keep the first device's address until Dispose.
            if(_dfuServiceInitiator==null)
            {
                _dfuServiceInitiator = new DfuServiceInitiator(device_m.Address);
                _dfuServiceInitiator.SetForeground(false);
                _dfuServiceInitiator.SetPacketsReceiptNotificationsEnabled(true);
                _dfuServiceInitiator.SetDisableNotification(true);

                //console cannot switch already from buttonless state to dfu after 2nd attempt
                _dfuServiceInitiator.SetUnsafeExperimentalButtonlessServiceInSecureDfuEnabled(true);

                _progressListener = new DfuProgressListener();
                DfuServiceListenerHelper.RegisterProgressListener(Android.App.Application.Context, _progressListener);

                // If SetDfuZipFile ran first, its file is applied here; if it runs later, it
                // applies the file itself.
                if(zipfile_m!="")
                    _dfuServiceInitiator.SetZip(zipfile_m);
                else
                    App.Log.Debug(TAG, "no dfu zip file");
            }
        }

        public void SetDfuZipFile(string zipfile)
        {
            zipfile_m = zipfile;
            App.Log.Debug(TAG, "duf zipfile : "+ zipfile_m);
            if(_dfuServiceInitiator!=null && zipfile_m!="")
                _dfuServiceInitiator.SetZip(zipfile_m);
        }

        public void StartUpdate()
        {
            // SetDfuDevice must have been called first, because the initiator is only created
            // there.
            _dfuServiceInitiator.Start(Android.App.Application.Context,
                                       Java.Lang.Class.FromType(typeof(NordicDfuService)));

        }

        public void Dispose()
        {
            // The listener is unregistered before it is disposed. Both fields are then set to null
            // so that a later SetDfuDevice builds a new initiator and listener.
            if(_progressListener!=null)
                DfuServiceListenerHelper.UnregisterProgressListener(Android.App.Application.Context, _progressListener);
            _progressListener?.Dispose();
            _progressListener = null;


            _dfuServiceInitiator?.Dispose();
            _dfuServiceInitiator = null;

        }
    }
}
