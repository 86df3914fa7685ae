/*
 * Android started service that keeps the app in the foreground during a session.
 * ACTION_START_SERVICE posts the ongoing notification, sets isStarted and registers a
 * ForegroundServiceListener with BLEService; ACTION_STOP_SERVICE and OnDestroy undo this. While
 * the service runs, SendNotif rewrites that same notification with remaining-time updates or
 * session alerts, and tapping any of them opens MainActivity with extras describing the event. If
 * the task is removed mid-session, OnTaskRemoved stops the device, records the session locally and
 * stops the service.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using System;
using Plugin.BluetoothLE;
using Xamarin.Forms;
using Plugin.CurrentActivity;
using Device = Xamarin.Forms.Device;
using Java.Util;
using BrimeRel.ViewModels;
using BrimeRel.DependencyServices;
using BrimeRel.Models;
using BrimeRel.Droid.DependencyServices;
using Application = Android.App.Application;

using Abs = System.IO;
using ObviFen;
using System.Linq;

namespace BrimeRel.Droid.DependencyServices
{
    [Android.App.ServiceAttribute(DirectBootAware = true)]
    public class ForegroundService : Android.App.Service
    {
        readonly string LTAG = "ForegroundService";

        /// <summary>
        /// Prevents the notification and the BLE listener from being registered twice when
        /// ACTION_START_SERVICE arrives again.
        /// </summary>
        bool isStarted = false;

        /// <summary>
        /// SESSION_ERROR has no case in SendNotif's switch, so its message stays empty.
        /// </summary>
        public enum eAlertType { SESSION_UPDATE, SESSION_END, SESSION_STOP, SESSION_ERROR, SESSION_PAUSED, BLE_DISCONNECTED, BLE_ERROR}

        public const string ACTION_START_SERVICE = "Beldario.action.START_SERVICE";
        public const string ACTION_STOP_SERVICE = "Beldario.action.STOP_SERVICE";
        public const string SERVICE_STARTED_KEY = "has_service_been_started";
        public const string ACTION_ALERT = "Beldario.action.SESSION_INFO";
        public const string ACTION_UPDATE = "Beldario.action.SESSION_UPDATE";

        // Identifies the notification that runs the service
        public const int SERVICE_RUNNING_NOTIFICATION_ID = 10000;

        /// <summary>
        /// Kept for the service's lifetime; OnDestroy asks BLEService to remove its listener and
        /// then drops this reference.
        /// </summary>
        ForegroundServiceListener myBlelistener = null;

        public override void OnCreate()
        {
            base.OnCreate();
            Log.Info(LTAG, "OnCreate: the service is initializing.");
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // When the system recreates a sticky service the intent is null. The null-conditional
            // then makes both checks fail, so the call only returns Sticky.
            if (intent?.Action == ACTION_START_SERVICE)
            {
                if (isStarted)
                {
                    App.Log.Debug(LTAG, "OnStartCommand: The service is already running.");
                }
                else
                {
                    App.Log.Debug(LTAG, "OnStartCommand: The service is starting.");
                    RegisterForegroundService();
                    isStarted = true;
                    myBlelistener = new ForegroundServiceListener(this); // to catch action start session from watch
                    BLEService.Instance.OnAddingServiceListener(myBlelistener);
                }
            }
            else if (intent?.Action == ACTION_STOP_SERVICE)
            {
                App.Log.Debug(LTAG, "OnStartCommand: The service is stopping.");
                // Passing true removes the notification together with the foreground state.
                StopForeground(true);
                StopSelf();
                isStarted = false;
            }

            // Sticky asks Android to recreate the service after it is killed, delivering the null
            // intent handled above.
            return StartCommandResult.Sticky;
        }

        public override Android.OS.IBinder OnBind(Intent intent)
        {
            // Return null because this is a pure started service.
            return null;
        }

        public override void OnDestroy()
        {
            // We need to shut the service down.
            App.Log.Debug(LTAG, "OnDestroy: The started service is shutting down.");

            // Remove the notification from the status bar.
            BLEService.Instance.OnRemovinggroundServiceListener();
            myBlelistener = null;
            NotificationManager notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            notificationManager.Cancel(SERVICE_RUNNING_NOTIFICATION_ID);

            isStarted = false;

            base.OnDestroy();
        }

        /// <summary>
        /// Both branches build the same ongoing notification and differ only in channel id.
        /// ACTION_UPDATE and SERVICE_STARTED_KEY use "ForegroundServiceUpdate"; every other action
        /// uses "ForegroundService".
        /// </summary>
        public Notification updateNotification(string msg, string action, byte[] data)
        {
            
            if(action == ACTION_UPDATE || action == SERVICE_STARTED_KEY)
            {
                Notification.Builder notif = new Notification.Builder(this, "ForegroundServiceUpdate")
                    .SetContentTitle(ServerTraduction.GetValue("care"))
                    .SetContentText(msg).SetContentIntent(BuildIntentToShowMainActivity(action, data)).SetOngoing(true);
                if (App.isVelbeNix)
                    notif.SetSmallIcon(Resource.Drawable.streamlineicon_com);
                else
                    notif.SetSmallIcon(Resource.Drawable.icon);
                return notif.Build();
            }
            else
            {
                Notification.Builder notifBuilder = new Notification.Builder(this, "ForegroundService")
                    .SetContentTitle(ServerTraduction.GetValue("care"))
                    .SetContentText(msg).SetContentIntent(BuildIntentToShowMainActivity(action, data)).SetOngoing(true);
                if (App.isVelbeNix)
                    notifBuilder.SetSmallIcon(Resource.Drawable.streamlineicon_com);
                else
                    notifBuilder.SetSmallIcon(Resource.Drawable.icon);
                return notifBuilder.Build();
            }
        }

        /// <summary>
        /// Example: a Duration of 30 gives the translated "remainingtime" text followed by " 30
        /// min.". A Duration of 255 or more gives " &gt;= 4h", the same cap SendNotif applies to
        /// data[0].
        /// </summary>
        void RegisterForegroundService()
        {
            string msg = ServerTraduction.GetValue("remainingtime");
            if (App.currentActivity.Duration < 255)
                msg += " " + App.currentActivity.Duration.ToString()+" min.";
            else
                msg += " >= 4h";
            var notification = updateNotification(msg, SERVICE_STARTED_KEY, null);
            // SendNotif later passes the same id to Notify, so its alerts replace this
            // notification instead of adding new ones.
            StartForeground(SERVICE_RUNNING_NOTIFICATION_ID, notification);
        }

        /// <summary>
        /// A start notification carries a boolean extra under SERVICE_STARTED_KEY. An alert with
        /// data carries the raw bytes under ACTION_ALERT. An update carries no extra.
        /// </summary>
        PendingIntent BuildIntentToShowMainActivity(string action, byte[] data)
        {
            var notificationIntent = new Intent(Application.Context, typeof(MainActivity));
            // ClearTop removes any activities stacked above an existing MainActivity, so a tap
            // returns to it.
            notificationIntent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.BroughtToFront);
            
            if (action == SERVICE_STARTED_KEY)
                notificationIntent.PutExtra(action, true);
            else if (action == ACTION_ALERT && data != null)
                notificationIntent.PutExtra(ACTION_ALERT, data);

            // Request code 0 with UpdateCurrent makes every call share one PendingIntent and
            // overwrite its extras. The extras delivered are therefore those of the latest
            // notification.
            var pendingIntent = PendingIntent.GetActivity(Application.Context, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);
            return pendingIntent;
        }

        public void SendNotif(eAlertType type, byte[] data)
        {
            Notification notification = null;
            App.Log.Debug(LTAG , "SendNotif: type:" + type.ToString() + "  data:" + data.AsHexString());
            string msg = "";
            switch (type)
            {
                case eAlertType.SESSION_END:
                    msg = ServerTraduction.GetValue("notifcareended");                  
                break;

                case eAlertType.SESSION_PAUSED:
                    msg = ServerTraduction.GetValue("noSynchronizationSignal");
                    break;

                case eAlertType.SESSION_STOP:
                case eAlertType.BLE_DISCONNECTED:
                case eAlertType.BLE_ERROR:
                    msg = ServerTraduction.GetValue("notifcareinterrupted");
                    break;

                case eAlertType.SESSION_UPDATE:
                    // Byte 0 of data holds the remaining minutes, and 255 is shown as " >= 4h";
                    // for example, 45 gives " 45 min.". If data is null, msg stays empty but the
                    // update is still posted below.
                    if (data != null)
                    {
                        msg = ServerTraduction.GetValue("remainingtime");
                        if (data[0] == 255)
                            msg += " >= 4h";
                        else
                            msg += " "+data[0].ToString() + " min.";
                    }
                   
                    break;
            }
            if(type == eAlertType.SESSION_UPDATE)
            {
                notification = updateNotification(msg, ACTION_UPDATE, data);
            }
            else
            {
                // Alerts are shown only while the app is in the background. In the foreground,
                // notification stays null and nothing is posted.
                if(App.isInBackground)
                {
                    notification = updateNotification(msg, ACTION_ALERT, data);
                }
            }
            
            NotificationManager notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            if (notification != null)
            {
                notificationManager.Notify(SERVICE_RUNNING_NOTIFICATION_ID, notification);
                App.Log.Debug(LTAG, "Notif sent :" + msg);

            }
        }

        /// <summary>
        /// Runs when the user removes the app's task while the service is alive. Device
        /// communication is stopped first, whatever the session state.
        /// </summary>
        public override void OnTaskRemoved(Android.Content.Intent rootIntent)
        {
            App.Log.Debug(LTAG, "Apk was killed during session !!!!!!!!!!!");
            BLEService.Instance.SendMainAppCommand(eCommandOpCode.Stop_all);
            BLEService.Instance.DisableCom();
            // Records the session only for a started VelbeNix session; clearing isStarted first
            // makes this happen once.
            if (App.isVelbeNix && isStarted)
            {
                isStarted = false;
                string resSessionAdded = "";
                if (App.currentActivity.ID == 0) // fake activity created in server otherwise ID=zero => error
                    resSessionAdded = App.currentAccount.ID + "," + App.currentUser.ID + "," + 
                                    App.currentCare.SessionID + "," + App.selectedDevice.Id.Value + "," + 
                                    App.currentActivity.Duration + "," + App.currentActivity.RealDuration + "," 
                                    + string.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", new DateTime(App.currentActivity.RunningDate + App.DateRef.Ticks + App.currentActivity.RunningTime)) + ";\r\n";
                else
                    resSessionAdded = App.currentAccount.ID + "," + App.currentActivity.ID + ",ERROR,server error: Apk killed," 
                                    + App.currentActivity.RealDuration + "," 
                                    + String.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + ";\r\n";
                // Each record is appended to server.txt in the personal folder as one
                // comma-separated line ending in ";\r\n". With ID 0 it holds account, user,
                // session, device, planned and real duration, and a start time built from the
                // stored date and time ticks plus DateRef. Otherwise it holds account, activity
                // id, an error marker with text, real duration and the current time.
                string filePath = Abs.Path.Combine(App.myFileService.GetPath(), "server.txt");
                Abs.File.AppendAllText(filePath, resSessionAdded);

                // The real duration is copied into the last history entry and added to the
                // device's total usage, and both are saved to the local database.
                App.lastHistoric.RealDuration = App.currentActivity.RealDuration;
                App.localdb.SaveHistoricItem(App.lastHistoric);
                
                App.selectedDevice.RealTimeUsageInSeconds += App.currentActivity.RealDuration;
                App.localdb.SaveModifBelvivexDevice(MyBelvivexDevice.FromServerDeviceTomyBelvivexDevice(App.selectedDevice));
            }
            StopForeground(true);
            StopSelf();
        }
        

        /// <summary>
        /// Builds a notification button whose PendingIntent sends ACTION_STOP_SERVICE back to this
        /// service, where OnStartCommand's stop branch handles it.
        /// </summary>
        Notification.Action BuildStopServiceAction()
        {
            var stopServiceIntent = new Intent(this, GetType());
            stopServiceIntent.SetAction(ACTION_STOP_SERVICE);
            var stopServicePendingIntent = PendingIntent.GetService(this, 0, stopServiceIntent, 0);

            Notification.Action.Builder builder = null;
            if (App.isVelbeNix)
                builder = new Notification.Action.Builder(Resource.Drawable.streamlineicon_com, GetText(Resource.String.stop_care), stopServicePendingIntent);
            else
                builder = new Notification.Action.Builder(Resource.Drawable.icon, GetText(Resource.String.stop_care), stopServicePendingIntent);
            return builder.Build();
        }
    }
}
