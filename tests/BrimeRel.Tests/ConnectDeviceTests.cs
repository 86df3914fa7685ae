using System;
using System.Collections.Generic;
using System.Linq;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Themes;
using Plugin.BluetoothLE;
using Plugin.BluetoothLE.Server;
using Xamarin.Forms;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>Home connects to the console: scan, the server's approval, cares, the BLE chain, the device params.</summary>
    [Collection("Forms")]
    public class ConnectDeviceTests
    {
        /// <summary>
        /// Must match the MAC of the device seeded on the server.
        /// </summary>
        internal const string Mac = "c0:ff:ee:00:00:01";

        // The seeded user logs in from a fresh phone; Home appears and starts the connection.
        internal static void LogIn(Phone phone)
        {
            phone.Launch();
            phone.Run("tap Accept", "type email " + PhoneCommands.Email, "type password " + PhoneCommands.Password, "tap connectbtn");
        }

        // The seeded user logged in, Home connected to the console with no popup left.
        internal static void LogInAndConnect(Phone phone)
        {
            LogIn(phone);
            // Connected alone is not enough: a popup still showing means the connection is waiting
            // on the user.
            Assert.True(Until(phone, () => Connected() && PopupMessage(phone) == null));
        }

        // The app's text for that key (the server's translation, else its own).
        internal static string Text(string key) => ServerTraduction.GetValue(key);

        // What the app itself sends the server (ObviFen, logged in as the seeded user), before the phone starts.
        internal static ObviFen.BeldarioServerCom SignedIn(Phone phone, out int device)
        {
            // UrlBase first, so the instance talks to this phone's server. The calls block on
            // Result because the phone is not running yet.
            ObviFen.BeldarioServerCom.UrlBase = phone.ServerUrl;
            ObviFen.BeldarioServerCom com = ObviFen.BeldarioServerCom.GetInstance(true);
            Assert.True(com.Login(PhoneCommands.Email, PhoneCommands.Password).Result.Ok);
            device = com.DeviceCheck(Mac).Result.Device.Id.Value;
            return com;
        }

        internal static string PopupMessage(Phone phone)
        {
            return (phone.Find("popUpMessageLabel", byText: false) as Label)?.Text;
        }

        internal static bool Connected()
        {
            return BLEService.Instance.getConnectionStatus() == BLEService.eCommState.ComOK;
        }

        // Lets the phone run until the condition holds, at most 20 s.
        internal static bool Until(Phone phone, Func<bool> condition)
        {
            // The condition is checked once a second, at most 20 times. A last check follows, so a
            // condition met during the final wait still counts. On timeout it returns false and
            // does not throw.
            for (int second = 0; second < 20 && !condition(); second++)
                phone.Wait(TimeSpan.FromSeconds(1));
            return condition();
        }

        [Fact]
        public void HomeConnectsTheConsoleAndSendsItTheDeviceParams()
        {
            using (var phone = new Phone())
            {
                ObviFen.BeldarioServerCom com = SignedIn(phone, out int device);
                var settings = new Dictionary<string, string> { ["ledstate"] = "40", ["PID_P"] = "0.8", ["PID_I"] = "2.5", ["audio"] = "False" };
                Assert.True(com.DeviceSetParams(device, settings).Result.Ok);
                try
                {
                    BeldarioConsole.Audio = true;
                    BeldarioConsole.Versions = "2.0:1"; // the console's sound is set from firmware 1.5 on
                    LogIn(phone);

                    // The console's sound differs from the device's param: the app sets it, then reconnects when asked.
                    Assert.True(Until(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("audioset")));
                    // The console's sound is already off, matching the "False" param, when the
                    // popup appears.
                    Assert.False(BeldarioConsole.Audio);
                    phone.Tap("OK");
                    Assert.True(Until(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("asktopressadvertising")));
                    phone.Tap("OK");

                    Assert.True(Until(phone, () => Connected() && PopupMessage(phone) == null));
                    Assert.True(BeldarioConsole.Bonded);
                    Assert.Equal(Mac, App.selectedDevice.MacAddress);
                    // The params are stored as strings ("40", "0.8", "2.5") and reach the console
                    // as numbers.
                    Assert.Equal(new[] { 40, 0.8, 2.5 }, new[] { BeldarioConsole.Led, BeldarioConsole.PidP, BeldarioConsole.PidI });
                    Assert.Equal(new[] { 1, 2, 3 }, App.CategoryList.Select(category => category.CategoryID));
                    Assert.Equal(new[] { 11, 12 }, App.CategoryList[0].ListCare.Select(care => care.SessionID));
                    Assert.NotNull(phone.Find("beldarioV1.logout.png"));
                }
                finally
                {
                    (BeldarioConsole.Audio, BeldarioConsole.Versions) = (false, "1.5:1");
                }
            }
        }

        [Fact]
        public void MaskDeviceSwitchesTheTheme()
        {
            using (var phone = new Phone())
            {
                // The server may be answering requests at the same time, so the store is changed
                // under its lock.
                lock (phone.Server.Store)
                {
                    phone.Server.Store.Devices[0].Model.SpareType = "mask";
                    // Every zone is moved to 3, so the cares fit a mask device instead of being
                    // left out as on pants.
                    phone.Server.Store.AllCares().SelectMany(item => item.Care.CarePoints).ToList().ForEach(point => point.SpareZone.Refzone = 3);
                }
                LogIn(phone);
                Assert.True(Until(phone, () => Connected() && phone.Find("mask.cares.png") != null));

                Assert.Equal(ThemeManager.Themes.Mask, ThemeManager.CurrentTheme());
                Assert.IsType<Views.RealHomePage>(phone.TopPage);
            }
        }

        [Fact]
        public void BluetoothOffAsksForItThenConnects()
        {
            using (var phone = new Phone(bluetoothOn: false))
            {
                // A phone where the app may not switch the radio on itself: it opens the settings.
                BeldarioConsole.AdapterFeatures = AdapterFeatures.OpenSettings;
                try
                {
                    // The counter is static and shared between tests, so only the increase is
                    // checked.
                    int opened = BeldarioConsole.SettingsOpened;
                    LogIn(phone);
                    Assert.True(Until(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("errorblepermparam")));
                    Assert.Equal(opened + 1, BeldarioConsole.SettingsOpened);
                    Assert.False(Connected());

                    BeldarioConsole.AdapterOn = true;
                    Assert.True(Until(phone, Connected));
                }
                finally
                {
                    // Put back the default features for the other tests of the collection.
                    BeldarioConsole.AdapterFeatures = AdapterFeatures.EnableAdapter | AdapterFeatures.OpenSettings;
                }
            }
        }

        [Fact]
        public void ConsoleNotFoundThenFoundByARescan()
        {
            using (var phone = new Phone())
            {
                // The console is not advertising, so the first scan finds nothing.
                BeldarioConsole.Advertising = false;
                LogIn(phone);
                Assert.True(Until(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("devicenotfound") + "\n" + ServerTraduction.GetValue("asktopressadvertising")));

                // The user presses the console's button, then OK: the app scans again.
                BeldarioConsole.Advertising = true;
                phone.Tap("OK");
                Assert.True(Until(phone, Connected));
            }
        }

        [Fact]
        public void CaresThatDoNotFitAreLeftOutAndAnIncompleteOneStopsTheConnection()
        {
            using (var phone = new Phone())
            {
                lock (phone.Server.Store)
                {
                    // Care 12 gets a mask zone (the device is pants); care 21 keeps a single point.
                    phone.Server.Store.CareCategories[0].Cares[1].CarePoints[1].SpareZone.Refzone = 3;
                    phone.Server.Store.CareCategories[1].Cares[0].CarePoints.RemoveAt(1);
                }
                LogIn(phone);

                Assert.True(Until(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("servercarenull")));
                // Category 2 is dropped with its only care. In category 1, care 12 is left out.
                Assert.Equal(new[] { 1 }, App.CategoryList.Select(category => category.CategoryID));
                Assert.Equal(new[] { 11 }, App.CategoryList[0].ListCare.Select(care => care.SessionID));
                Assert.False(Connected());
            }
        }
    }
}
