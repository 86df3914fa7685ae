/*
 * Hosts the Xamarin.Forms app on Android and connects it to a foreground service and Bluetooth
 * scanning. OnCreate applies the saved theme, runs the launch intent through OnNewIntent,
 * registers an Android Bluetooth packet provider if none exists, creates notification channels on
 * API 26 and above, and builds the start and stop intents for ForegroundService. OnNewIntent
 * handles two inputs: a deep link that sets Localize.ForcedLanguage, and extras that update the
 * static isStarted flag or store session bytes as a hex string in preferences. isStarted keeps
 * StartService from launching the service twice and is carried through saved instance state.
 * MySwitchRenderer tints Android switches green or grey and copies the checked state back to the
 * Forms element.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using Android.Util;
using Android.Content.PM;
using Android.Views;
using Android;
using BrimeRel.Droid;
using BrimeRel.Models;
using OpenNETCF.IoC;
using Plugin.CurrentActivity;
using UniversalBeacon.Library.Core.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Switch), typeof(BrimeRel.Droid.MySwitchRenderer))]
namespace BrimeRel.Droid
{
    /// <summary>
    /// With SingleTop, a launch while this activity is already on top is delivered to OnNewIntent
    /// instead of creating a second instance. The intent filter lets links with the custom scheme
    /// and the setlanguage host reach that handler.
    /// </summary>
    [Activity(NoHistory = false, MainLauncher = false, ConfigurationChanges = global::Android.Content.PM.ConfigChanges.ScreenLayout, ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop)]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionView },
              Categories = new[] { global::Android.Content.Intent.CategoryDefault, global::Android.Content.Intent.CategoryBrowsable },
              DataScheme = "nordatra-open",
              DataHost = "setlanguage")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        Intent startServiceIntent;
        Intent stopServiceIntent;
        public const string ACTION_START_SERVICE = "Beldario.action.START_SERVICE";
        public const string ACTION_STOP_SERVICE = "Beldario.action.STOP_SERVICE";
        public const string SERVICE_STARTED_KEY = "has_service_been_started";
        public const string ACTION_ALERT = "Beldario.action.SESSION_INFO";
        public const string LTAG = "Beldario>>>MainActivity";
        public byte[] SessionInfo;
        public static bool isStarted = false;
        public static bool isChangingTheme = false;
        public static bool mObscured = false;
        internal static MainActivity Instance { get; private set; }
        // Keys must match the query value exactly, using the default case-sensitive comparer. "gb"
        // maps to "en" and "tw" maps to "zh-TW". Any value not listed here makes GetCultureInfo
        // return null.
        static Dictionary<string, string> _languages = new Dictionary<string, string>()
        {
            //use either the language part ("en") or the language-and-country part ("en-US") to set the language
            { "en", "en" },
            { "gb", "en" },
            { "fr", "fr" },
            { "it", "it" },
            { "zh", "zh" },
            { "tw", "zh-TW" }
        };
        // OnActivityResult forwards every result here. While this is null, results are dropped.
        public Action<int, Result, Intent> ActivityResult { get; internal set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Log.Debug(LTAG, "OnCreate");
            // Instance is set first so code reached from the calls below can already see this
            // activity.
            Instance = this;
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;
            // The launch intent goes through the same handling as later intents, so a language
            // link that starts the app takes effect too.
            OnNewIntent(Intent);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);

            // A stored value of 1 selects the light theme. Any other value, including the default
            // 0 when nothing is stored, selects MainTheme. The theme has to be set before
            // base.OnCreate inflates the views.
            int lastTheme = Xamarin.Essentials.Preferences.Get("LastTheme", 0);
            if (lastTheme == 1)
                SetTheme(Resource.Style.MainTheme_Light);
            else
                SetTheme(Resource.Style.MainTheme);

            Forms.Init(this, savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);

            base.OnCreate(savedInstanceState);

            // On recreation, this restores the service flag that OnSaveInstanceState wrote. A
            // missing key reads as false.
            if (savedInstanceState != null)
            {
                isStarted = savedInstanceState.GetBoolean(SERVICE_STARTED_KEY, false);
            }

            LoadApplication(new App());

            // A provider already in the service registry, for example from an earlier instance of
            // this activity, is reused rather than replaced.
            IBluetoothPacketProvider btPacketProvider = RootWorkItem.Services.Get<IBluetoothPacketProvider>();
            if (btPacketProvider == null)
            {
                btPacketProvider = new UniversalBeacon.Library.AndroidBluetoothPacketProvider(this);
                RootWorkItem.Services.Add<IBluetoothPacketProvider>(btPacketProvider);
            }

			// Notification channels exist only on API 26 and above, so older versions skip this
			// block. The three ids differ in importance: High, Max and Low.
			if ((int)global::Android.OS.Build.VERSION.SdkInt >= 26)
            {
			// Create the notification channel
			String name = "Beldario";
			String description = "Beldario channel";
			var importance = NotificationImportance.High;
			var channel1 = new global::Android.App.NotificationChannel("Beldario Channel", name, importance)
			{
				Description = description
			};

			
			String name2 = "ForegroundService";
			String description2 = "ForegroundService channel";
			var importance2 = NotificationImportance.Max;
			var channel2 = new global::Android.App.NotificationChannel("ForegroundService", name2, importance2)
			{
				Description = description2
			};
            // Update channel
            String name3 = "ForegroundServiceUpdate";
            String description3 = "ForegroundService channel update";
            var importance3 = NotificationImportance.Low;
            var channel3 = new global::Android.App.NotificationChannel("ForegroundServiceUpdate", name3, importance3)
            {
                Description = description3
            };
            var notificationManager = (global::Android.App.NotificationManager)GetSystemService(global::Android.Content.Context.NotificationService);
			notificationManager.CreateNotificationChannel(channel1);
			notificationManager.CreateNotificationChannel(channel2);
            notificationManager.CreateNotificationChannel(channel3);
            }

            // Both intents target the same service class and differ only by action, so the service
            // decides what to do from the action string.
            startServiceIntent = new Intent(this, typeof(DependencyServices.ForegroundService));
            startServiceIntent.SetAction(MainActivity.ACTION_START_SERVICE);
            stopServiceIntent = new Intent(this, typeof(DependencyServices.ForegroundService));
            stopServiceIntent.SetAction(MainActivity.ACTION_STOP_SERVICE);
            // Keeps the screen on for as long as this window is visible.
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
        }

        protected override void OnStart()
        {
            Log.Debug(LTAG, "OnStart");
            base.OnStart();

        }

        protected override void OnNewIntent(Intent intent)
        {
            Log.Debug(LTAG, "OnNewIntent");
            if (intent == null)
                return;

            // The host check is a case-insensitive suffix match. A missing or unknown language
            // parameter gives null, which clears any forced language once
            // Localize.ResetCultureInfo copies ForcedLanguage into its cache.
            if (intent?.Data?.Host?.EndsWith("setlanguage", StringComparison.OrdinalIgnoreCase) == true)
            {
                string language = intent.Data.GetQueryParameter("language");
                Localize.ForcedLanguage = GetCultureInfo(language);
            }

            // The branches form an else-if chain, so only the first matching key is acted on.
            // SERVICE_STARTED_KEY takes precedence over the stop and alert keys.
            Bundle extras = intent.Extras;
            if (extras != null)
            {
                //For requesting a service start or stop
                if (extras.ContainsKey(MainActivity.SERVICE_STARTED_KEY))
                {
                    Log.Debug(LTAG, "SERVICE_STARTED_KEY");
                    //Service started: Service.ACTION_START_SERVICE => start
                    isStarted = true;
                }
                else if (extras.ContainsKey(ACTION_STOP_SERVICE))
                {
                    Log.Debug(LTAG, "SERVICE_STOP_KEY");
                    //Service stopped: Service.ACTION_STOP_SERVICE => stop
                    isStarted = false;
                }
                //Grab session package from foreground service
                else if (extras.ContainsKey(MainActivity.ACTION_ALERT))
                {
                    Log.Debug(LTAG, ACTION_ALERT);
                    // The bytes are saved as a hex string under "SessionInfo". A null array writes
                    // nothing, so the previously stored value stays.
                    var data = extras.GetByteArray(ACTION_ALERT);
                    if (data != null)
                    {
                        Log.Debug(LTAG, "ACTION_ALERT, data:" + data.AsHexString());
                        Xamarin.Essentials.Preferences.Set("SessionInfo", data.AsHexString());
                    }
                    else
                    {
                        Log.Debug(LTAG, "ACTION_ALERT, data null");
                    }
                    
                }
            }
        }
		
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
            // Permission results are handed to the Permissions plugin so its pending requests can
            // complete.
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (ActivityResult != null)
                ActivityResult(requestCode, resultCode, data);
        }

        protected override void OnDestroy()
        {
            Log.Debug(LTAG, "Activity is being destroyed; stop the service.");
            // isChangingTheme works as a one-shot flag. When it is set, the BLE link is left alone
            // and the flag is cleared. Either way the foreground service is stopped and isStarted
            // is reset.
            if (!isChangingTheme)
            {
                BLEService.Instance.DisableCom();
                BLEService.Instance.ResetDevice();
            }
            else
                isChangingTheme = false;
            StopService(stopServiceIntent);
            isStarted = false;
            base.OnDestroy();
        }
        protected override void OnSaveInstanceState(Bundle outState)
        {
            // Stores the flag that OnCreate reads back when the activity is recreated.
            outState.PutBoolean(SERVICE_STARTED_KEY, isStarted);
            base.OnSaveInstanceState(outState);
        }
        // Sends the stop intent unconditionally, even when isStarted is already false.
        public void StopService()
        {
            Log.Debug(LTAG, "User requested that the service be stopped.");
            StopService(stopServiceIntent);
            isStarted = false;
        }

        public void StartService()
        {
            Log.Debug(LTAG, "User requested that the service be started.");
            // The guard relies on isStarted. If the service stopped without this flag being
            // cleared, this call does nothing.
            if (!isStarted)
            {
                StartService(startServiceIntent);
                isStarted = true;
            }
        }

        public void OnFinish()
        {
            Log.Debug(LTAG, "OnFinish");
            base.Finish();
        }

        /// <summary>
        /// ApplicationWentBackground
        /// </summary>
        protected override void OnPause()
        {
            // Set while the activity is paused and cleared in OnResume, so it reports whether the
            // UI is currently in the foreground.
            mObscured = true;
            base.OnPause();
        }

        /// <summary>
        /// ApplicationWentForeground
        /// </summary>
        protected override void OnResume()
        {
            mObscured = false;
            base.OnResume();
        }

        // Example: "tw" returns zh-TW and "fr" returns fr. null, "de" or "TW" return null because
        // the lookup is exact.
        public static System.Globalization.CultureInfo GetCultureInfo(string language)
        {
            System.Globalization.CultureInfo reto = null;
            if (language != null && _languages.ContainsKey(language))
            {
                reto = new System.Globalization.CultureInfo(_languages[language]);
            }
            return reto;
        }
    }

    public class MySwitchRenderer : SwitchRenderer
    {
        /// <summary>
        /// RGB 136,119,119 for off and pure green for on. Both are applied to the thumb and the
        /// track with SrcAtop.
        /// </summary>
        global::Android.Graphics.Color greyColor = new global::Android.Graphics.Color(136, 119, 119);
        global::Android.Graphics.Color greenColor =
            new global::Android.Graphics.Color(0, 255, 0);
        public MySwitchRenderer(global::Android.Content.Context context) : base(context)
        {

        }

		protected override void Dispose(bool disposing)
		{
            // Detaches the handler attached in OnElementChanged before the base class disposes the
            // control.
            Control.CheckedChange -= OnCheckedChange;
			base.Dispose(disposing);
		}
		protected override void OnElementChanged(
            ElementChangedEventArgs<Switch> e)
        {
            base.OnElementChanged(e);
            // Control can be null here, for example when the renderer is detached, so tinting and
            // subscribing are skipped.
            if (Control != null)
            {
                // The first tint matches the switch's current state, because OnCheckedChange only
                // runs after a later change.
                if (Control.Checked)
                {
                    Control.ThumbDrawable.SetColorFilter(
                        greenColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
                    Control.TrackDrawable.SetColorFilter(
                        greenColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
                }
                else
                {
                    Control.ThumbDrawable.SetColorFilter(
                        greyColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
                    Control.TrackDrawable.SetColorFilter(
                        greyColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
                }
                // From now on, each toggle on the native control re-tints it and updates the Forms
                // element.
                Control.CheckedChange += OnCheckedChange;
            }
        }

        void OnCheckedChange(object sender, global::Android.Widget.CompoundButton.CheckedChangeEventArgs e)
        {
            // Reads Control.Checked directly rather than the event args, so the tint follows the
            // control's actual state.
            if (Control.Checked)
            {
                Control.ThumbDrawable.SetColorFilter(
                    greenColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
                Control.TrackDrawable.SetColorFilter(
                    greenColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
            }
            else
            {
                Control.ThumbDrawable.SetColorFilter(
                    greyColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
                Control.TrackDrawable.SetColorFilter(
                    greyColor, global::Android.Graphics.PorterDuff.Mode.SrcAtop);
            }
            // Copies the native state to the Forms Switch so bindings on IsToggled see the user's
            // change.
            this.Element.IsToggled = Control.Checked;
        }
    }
}
