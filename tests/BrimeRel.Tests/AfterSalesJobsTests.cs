/*
 * Tests that drive a simulated phone through the after-sales service and check what the emulated
 * console and the server store end up holding. Each test opens a Phone in a using block, and most
 * reach the after-sales page through AfterSalesPage, which makes the seeded customer the admin
 * before logging in. Waits go through Until, which polls for up to 20 s. BeldarioConsole's
 * settings are static and shared across the "Forms" collection, whose tests xUnit does not run in
 * parallel. Tests that change Versions, HeartRate or Audio therefore restore them in finally, so
 * later tests start from the defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Plugin.BluetoothLE.Server;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>The after-sales entry (contact, self-tests), the valve test, PID and audio; then their rules.</summary>
    [Collection("Forms")]
    public class AfterSalesJobsTests
    {
        // The seeded account is the admin's (App.AdminEmail) on the server: logged in, connected, on the after-sales page.
        static void AfterSalesPage(Phone phone)
        {
            // The store is locked while edited because the server reads it too. The email must
            // change before Launch, so that the login below matches App.AdminEmail.
            lock (phone.Server.Store)
                phone.Server.Store.Customers[0].Email = App.AdminEmail;
            phone.Launch();
            phone.Run("tap Accept", "type email " + App.AdminEmail, "type password " + PhoneCommands.Password, "tap connectbtn");
            // Waiting for no popup as well as for the connection keeps the Settings tap from
            // landing on a popup.
            Assert.True(Until(phone, () => Connected() && PopupMessage(phone) == null));
            // The short wait lets the navigation finish before the page type is checked.
            phone.Run("tap Settings", "tap " + Text("sav"), "wait 0.5");
            // Only this admin login reaches AfterSalesServicePage. A customer who is not the admin
            // gets ParametersPage with the contact popup, as
            // ACustomerWhoIsNotTheAdminGetsTheAfterSalesContact shows.
            Assert.IsType<AfterSalesServicePage>(phone.TopPage);
        }

        [Fact]
        public void AdminRunsTheMotorSpO2AndLedTests()
        {
            using (var phone = new Phone())
            {
                // The stored LED level of 40 is what the LED test must return to once it ends.
                lock (phone.Server.Store)
                    phone.Server.Store.Devices[0].Params["ledstate"] = "40";
                AfterSalesPage(phone);

                // Motors: every valve open, the motor at 75 mbar, the temperatures read from the console while it runs.
                phone.Run("tap Moteurs");
                // Until polls once a second, because the motor test reaches 75 mbar with all
                // valves open only after some phone time.
                Assert.True(Until(phone, () => BeldarioConsole.Pressure == 75 && BeldarioConsole.Valves.All(open => open)));
                // The console's motor heats above the room's 25°C while it runs; the popup shows what the console answered.
                Assert.True(Until(phone, () => Regex.Match(PopupMessage(phone) ?? "", Regex.Escape(Text("motor")) + @" 1 : (\d+)°C") is Match m
                    && m.Success && int.Parse(m.Groups[1].Value) > 25));
                // Closing the popup stops the test, so the pressure falls to 0 and every valve
                // closes.
                phone.Run("tap OK");
                Assert.True(Until(phone, () => BeldarioConsole.Pressure == 0 && !BeldarioConsole.Valves.Any(open => open)));

                phone.Run("tap SpO2");
                // The 70 bpm comes from the console's default HeartRate, which the timeout test
                // restores to 70.
                Assert.True(Until(phone, () => PopupMessage(phone) == Text("heartbeat") + " : 70 " + Text("bpm") + "\n" + Text("oxymetry") + " : 98 %"));
                phone.Run("tap OK");

                // LEDs: they blink between 100 and 1 until OK, then go back to the device's stored level.
                phone.Run("tap Leds");
                // Samples the LED level every 100 ms for at most 200 steps (20 s) and stops early
                // once both 1 and 100 have been seen. Other levels seen along the way do not fail
                // the superset check.
                var levels = new HashSet<int>();
                for (int step = 0; step < 200 && !levels.IsSupersetOf(new[] { 1, 100 }); step++)
                {
                    FormsHost.Pump(System.TimeSpan.FromMilliseconds(100));
                    levels.Add(BeldarioConsole.Led);
                }
                Assert.Superset(new HashSet<int> { 1, 100 }, levels);
                phone.Run("tap OK");
                // After OK the console's LED is back at the device's stored 40, not at either
                // blink level.
                Assert.Equal(40, BeldarioConsole.Led);
                Assert.Null(PopupMessage(phone));
            }
        }

        [Fact]
        public void ValveTestAsksForEachZoneAndKeepsTheResult()
        {
            using (var phone = new Phone())
            {
                AfterSalesPage(phone);
                phone.Run("tap Vannes");
                Assert.IsType<ValvesTestPage>(phone.TopPage);
                // One answer per zone for all six. The translated yes/no text is what gets tapped.
                string[] answers = { "yes", "no", "yes", "yes", "yes", "yes" };
                for (int zone = 0; zone < answers.Length; zone++)
                {
                    // Each zone first asks the question, with that zone's valve open at 75 mbar.
                    Assert.True(Until(phone, () => PopupMessage(phone) == Text("questionvalvetest")));
                    Assert.Equal(75, BeldarioConsole.Pressure);
                    Assert.True(BeldarioConsole.Valves[zone]);
                    // Zone 2 also checks that both result images are shown and that only valve 2
                    // is open. Stop inflation drops the pressure to 0 before the answer is given.
                    if (zone == 2)
                    {
                        Assert.NotNull(phone.Find("beldarioV1.valveok.png"));
                        Assert.NotNull(phone.Find("beldarioV1.valveko.png"));
                        Assert.Equal(new[] { false, false, true, false, false, false }, BeldarioConsole.Valves);
                        phone.Run("tap " + Text("stopinflation"));
                        Assert.Equal(0, BeldarioConsole.Pressure);
                    }
                    phone.Run("tap " + Text(answers[zone]));
                }

                Assert.True(Until(phone, () => phone.TopPage is AfterSalesServicePage));
                // For these answers the result is kept in the "Vannes" preference as 2.
                Assert.Equal(2, Preferences.Get("Vannes", 0));
                Assert.Equal(0, BeldarioConsole.Pressure);
                // new bool[6] is six closed valves.
                Assert.Equal(new bool[6], BeldarioConsole.Valves);
            }
        }

        [Fact]
        public void PidIsReadSentAndSavedWithTheSoundThenTheConsoleReconnects()
        {
            using (var phone = new Phone())
            {
                try
                {
                    // A version string of 2.0 puts the console past the 1.5 threshold, so the PID
                    // page offers the sound switch.
                    BeldarioConsole.Versions = "2.0:1"; // the sound is there from firmware 1.5 on
                    lock (phone.Server.Store)
                    {
                        phone.Server.Store.Devices[0].Params["PID_P"] = "0.8";
                        phone.Server.Store.Devices[0].Params["PID_I"] = "2.5";
                    }
                    AfterSalesPage(phone);
                    phone.Run("tap PID");
                    Assert.IsType<PIDPage>(phone.TopPage);
                    // The back image appearing shows that the page has finished loading the params
                    // it displays.
                    Assert.True(Until(phone, () => phone.Find("beldarioV1.back.png") != null));
                    Assert.Equal("2.5", ((Xamarin.Forms.Entry)phone.Find("i")).Text);

                    phone.Run("type 0.8 1.2", "type i 4.5", "tap Sending PID");
                    Assert.True(Until(phone, () => (BeldarioConsole.PidP, BeldarioConsole.PidI) == (1.2, 4.5)));
                    // Going back after the switch changed saves the params and sets the console's
                    // audio, which the audioset popup announces.
                    phone.Run("tap off", "tap beldarioV1.back.png");
                    Assert.True(Until(phone, () => PopupMessage(phone) == Text("audioset")));
                    Assert.True(BeldarioConsole.Audio);
                    // The store keeps every param as a string, so audio is "True" rather than a
                    // bool.
                    lock (phone.Server.Store)
                        Assert.Equal(("1.2", "4.5", "True"), (phone.Server.Store.Devices[0].Params["PID_P"],
                            phone.Server.Store.Devices[0].Params["PID_I"], phone.Server.Store.Devices[0].Params["audio"]));
                    phone.Run("tap OK");
                    // OK after the audio popup leaves the page for Home with the console
                    // disconnected.
                    Assert.True(Until(phone, () => phone.TopPage is RealHomePage));
                    Assert.False(Connected());
                }
                finally
                {
                    // Restores the console defaults that other tests expect.
                    BeldarioConsole.Audio = false;
                    BeldarioConsole.Versions = "1.5:1";
                }
            }
        }

        [Fact]
        public void ACustomerWhoIsNotTheAdminGetsTheAfterSalesContact()
        {
            using (var phone = new Phone())
            {
                lock (phone.Server.Store)
                    phone.Server.Store.Languages[0].Urls["sav_phone"] = "+44 1632 960000";
                // LogInAndConnect uses the seeded email, not App.AdminEmail, so Settings leads to
                // the contact popup instead of the after-sales page.
                LogInAndConnect(phone);
                string screen = phone.Run("tap Settings", "tap " + Text("sav"));

                Assert.Contains("Label \"+44 1632 960000\"", screen);
                // The popup also shows the connected console's MAC.
                Assert.Contains("MAC : " + Mac, screen);
                phone.Run("tap OK");
                Assert.IsType<ParametersPage>(phone.TopPage);
                Assert.Null(phone.Find("+44 1632 960000"));
            }
        }

        [Fact]
        public void SpO2WithoutAFingerEndsAtItsTimeoutAndNoOtherTestStartsMeanwhile()
        {
            using (var phone = new Phone())
            {
                try
                {
                    // A heart rate of 0 makes the SpO2 test wait for a finger.
                    BeldarioConsole.HeartRate = 0;
                    AfterSalesPage(phone);
                    // Motors is tapped while SpO2 is still running. The pressure staying at 0
                    // shows that no second test started.
                    phone.Run("tap SpO2", "wait 1", "tap Moteurs", "wait 1");
                    Assert.Equal(Text("putfinger2"), PopupMessage(phone));
                    Assert.Equal(0, BeldarioConsole.Pressure);

                    // Moving the host clock 10 s lets the SpO2 wait time out. Settle runs the work
                    // due before the popup is checked.
                    FormsHost.Advance(System.TimeSpan.FromSeconds(10));
                    phone.Settle();
                    Assert.Null(PopupMessage(phone));
                    // Once SpO2 has ended, a new test such as the LEDs is accepted.
                    phone.Run("tap Leds");
                    Assert.Equal(Text("stopblinkingleds"), PopupMessage(phone));
                    phone.Run("tap OK");
                }
                finally
                {
                    BeldarioConsole.HeartRate = 70;
                }
            }
        }

        [Fact]
        public void OnAMaskTheValveTestInflatesTheReferencePocketUntilOk()
        {
            using (var phone = new Phone())
            {
                lock (phone.Server.Store)
                {
                    // Marks the device as a mask and moves every care point to zone 3, so the
                    // cares fit a mask device.
                    phone.Server.Store.Devices[0].Model.SpareType = "mask";
                    phone.Server.Store.AllCares().SelectMany(item => item.Care.CarePoints).ToList().ForEach(point => point.SpareZone.Refzone = 3);
                }
                AfterSalesPage(phone);
                phone.Run("tap Vannes");
                Assert.True(Until(phone, () => PopupMessage(phone) == Text("stopvalvetest")));
                // On a mask the valve test inflates only valve 3 at 20 mbar and waits for OK,
                // instead of asking zone by zone.
                Assert.Equal(20, BeldarioConsole.Pressure);
                Assert.Equal(new[] { false, false, false, true, false, false }, BeldarioConsole.Valves);

                phone.Run("tap OK");
                Assert.True(Until(phone, () => BeldarioConsole.Pressure == 0 && !BeldarioConsole.Valves.Any(open => open)));
                Assert.IsType<AfterSalesServicePage>(phone.TopPage);
            }
        }

        [Fact]
        public void BeforeFirmware15ThePidPageHasNoSoundAndBackWithoutChangeReturnsAtOnce()
        {
            using (var phone = new Phone())
            {
                try
                {
                    // Below 1.5, the PID page shows neither the audio label nor a switch.
                    BeldarioConsole.Versions = "1.4:1";
                    AfterSalesPage(phone);
                    string screen = phone.Run("tap PID", "wait 1");
                    Assert.DoesNotContain("Label \"" + Text("audio") + "\"", screen);
                    Assert.DoesNotContain("Switch", screen);

                    // With nothing changed, back returns straight to the after-sales page, with no
                    // save popup and no reconnection.
                    phone.Run("tap beldarioV1.back.png");
                    Assert.IsType<AfterSalesServicePage>(phone.TopPage);
                }
                finally
                {
                    BeldarioConsole.Versions = "1.5:1";
                }
            }
        }

        [Fact]
        public void ALostConnectionIsToldAndOkReconnectsForTheNextTest()
        {
            using (var phone = new Phone())
            {
                AfterSalesPage(phone);
                // Switching the console to Application mode breaks the link, and the app reports
                // the connection as lost.
                BeldarioConsole.Mode = BeldarioConsole.eMode.Application;
                Assert.True(Until(phone, () => PopupMessage(phone) == Text("connectionlost")));

                phone.Run("tap OK");
                Assert.True(Until(phone, Connected));
                // After the reconnection, a test can start again.
                phone.Run("wait 0.5", "tap Leds");
                Assert.Equal(Text("stopblinkingleds"), PopupMessage(phone));
                phone.Run("tap OK");
            }
        }
    }
}
