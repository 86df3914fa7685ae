/*
 * Drives the settings screens end to end on a simulated phone, checking what reaches the console,
 * the server's store and the app's preferences. The private helpers build the starting points in
 * layers: Home logs the seeded user in and connects, Settings goes on to the settings hub, and the
 * tests tap onward from there. Changes to the server's store are made under a lock on the store,
 * and pages that load late are waited for with Until before they are tapped.
 */
using System.IO;
using System.Linq;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Plugin.BluetoothLE.Server;
using Xamarin.Essentials;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>The settings jobs: the settings hub and its password gating, the
    /// preferences, the user guide, the shop, the re-initialisation; then the rules they rest on.</summary>
    [Collection("Forms")]
    public class SettingsJobsTests
    {
        // The seeded user logged in, connected, on Home.
        static Phone Home(string dataDirectory = null)
        {
            var phone = new Phone(dataDirectory);
            LogInAndConnect(phone);
            return phone;
        }

        /// <summary>
        /// Asserting the hub here makes any test that starts from it fail at its setup, not at a
        /// later tap.
        /// </summary>
        static Phone Settings(string dataDirectory = null)
        {
            Phone phone = Home(dataDirectory);
            phone.Run("tap Settings");
            Assert.IsType<ParametersPage>(phone.TopPage);
            return phone;
        }

        /// <summary>
        /// Single throws unless exactly one device in the server's store has the console's address.
        /// </summary>
        static BeldarioServer.Device ServerDevice(Phone phone) => phone.Server.Store.Devices.Single(device => device.MacAddress == Mac);

        /// <summary>
        /// Reads the key from the first language only; a missing key throws rather than yielding an
        /// empty URL.
        /// </summary>
        static string Url(Phone phone, string key) => phone.Server.Store.Languages.First().Urls[key];

        [Fact]
        public void SettingsEntriesOpenTheirPages()
        {
            using (Phone phone = Settings())
            {
                phone.Run("tap Preferences");
                Assert.IsType<Parameters2Page>(phone.TopPage);
                // The back image appears only once the preferences page has loaded, so tapping it
                // sooner would find nothing.
                Assert.True(Until(phone, () => phone.Find("beldarioV1.back.png") != null));
                phone.Run("tap beldarioV1.back.png", "tap Reset");
                Assert.IsType<ReinitPage>(phone.TopPage);
                phone.Run("tap No", "tap Update");
                Assert.IsType<UpgradePage>(phone.TopPage);
            }
        }

        [Fact]
        public void SecureAccessAsksThePasswordTheServerChecks()
        {
            using (Phone phone = Settings())
            {
                Preferences.Set("secureaccess", true);
                // With secure access on, Reset opens a password entry; a wrong password gives the
                // authentication error and leaves the hub showing.
                phone.Run("tap Reset", "type popUpEntry wrong-password", "tap OK");
                Assert.Equal(Text("errorauthent"), PopupMessage(phone));
                phone.Run("tap OK", "type popUpEntry " + PhoneCommands.Password, "tap OK");
                Assert.IsType<ReinitPage>(phone.TopPage);

                // Back on Home, its tiles ask too.
                phone.Run("tap No", "tap beldarioV1.back.png");
                // Home's tiles are gated too: tapping Store shows the password entry and leaves
                // Home on top, so no shop page opens.
                Assert.True(Until(phone, () => phone.Run("tap Store").Contains("popUpEntry CustomEntry")));
                Assert.IsType<RealHomePage>(phone.TopPage);
            }
        }

        [Fact]
        public void PreferencesReachTheConsoleTheServerAndTheNextStart()
        {
            // One data folder serves both phones below, so the second launch reads what the first
            // one saved.
            string data = PhoneCommands.NewDataDirectory();
            try
            {
                using (Phone phone = Settings(data))
                {
                    phone.Run("tap Preferences");
                    Assert.True(Until(phone, () => phone.Find("beldarioV1.back.png") != null));
                    phone.Run("slide Slider 40", "toggle Switch#1", "toggle Switch#2");
                    // The slider's value reaches the console at once, while the server only gets
                    // the device's ledstate after leaving the page.
                    Assert.Equal(40, BeldarioConsole.Led);
                    phone.Run("tap beldarioV1.back.png");
                    Assert.IsType<ParametersPage>(phone.TopPage);
                    Assert.Equal("40", ServerDevice(phone).Params["ledstate"]);
                }
                using (var phone = new Phone(data))
                {
                    phone.Server.GrantCredits(Mac, 3);
                    lock (phone.Server.Store)
                        ServerDevice(phone).RealTimeUsageInSeconds = 7 * 3600;
                    phone.Launch();
                    // Only the password is typed on this second launch.
                    phone.Run("type password " + PhoneCommands.Password, "tap connectbtn");
                    // The popup check waits for any connection message to be dismissed before
                    // Settings is tapped.
                    Assert.True(Until(phone, () => Connected() && PopupMessage(phone) == null));
                    string screen = phone.Run("tap Settings", "tap Preferences");
                    // The two switches toggled on the first phone are read back in the states that
                    // launch saved.
                    Assert.Contains("Switch \"off\"\n  Image \"beldarioV1.secureaccess.png\"\n  Label \"" + Text("secureaccess") + "\"\n  Switch \"on\"", screen);
                    Assert.Contains("Label \"3 " + Text("credits") + "\"", screen);
                    Assert.Contains("Label \"7 / 990 h\"", screen);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the shared folder is always removed.
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void UserGuideShowsTheServersManualWhileOnline()
        {
            using (Phone phone = Settings())
            {
                phone.Run("tap Preferences", "tap User guide");
                Assert.Contains("WebView \"" + Url(phone, "user_manual") + "\"", phone.Run("show"));
                phone.Run("back");
                Assert.IsType<Parameters2Page>(phone.TopPage);

                EssentialsHost.NetworkAccess = NetworkAccess.None;
                // Offline, the entry is dimmed to 0.3 opacity; the third argument compares to
                // three decimal places.
                Assert.Equal(0.3, phone.Find("User guide").Opacity, 3);
                phone.Run("tap User guide");
                Assert.Equal(Text("nointernet"), PopupMessage(phone));
                Assert.IsType<Parameters2Page>(phone.TopPage);
            }
        }

        [Fact]
        public void StoreShowsTheShopAndGrantsNothing()
        {
            using (Phone phone = Home())
            {
                phone.Run("tap Store");
                Assert.Contains("WebView \"" + Url(phone, "buy") + "\"", phone.Run("show"));
                phone.Run("back");
                Assert.IsType<RealHomePage>(phone.TopPage);
                // Opening the shop only shows the web page, so the device's stay credits stay at
                // zero.
                Assert.Equal(0, ServerDevice(phone).StayCredits);
            }
        }

        [Fact]
        public void ReinitDeletesEveryProfileAndResetsTheSettings()
        {
            using (var phone = new Phone())
            {
                var store = phone.Server.Store;
                int customer = store.Profils[0].CustomerId;
                lock (store)
                {
                    // A second profile of the same customer, and one activity for each profile, so
                    // the reset has more than one profile and some activities to delete.
                    store.Profils.Add(new BeldarioServer.Profil { Id = 99, CustomerId = customer, Firstname = "Bob", Lastname = "Martin" });
                    store.Activities.AddRange(new[] { store.Profils[0].Id, 99 }.Select(profile => new BeldarioServer.Activity { ProfilId = profile, CareId = 11 }));
                    ServerDevice(phone).Params["ledstate"] = "40";
                }
                LogIn(phone);
                phone.Run("tap Alice", "tap " + Text("selectprofile"));
                // Waiting until the console's LED reads 40 shows that the server's ledstate
                // reached the console before the reset.
                Assert.True(Until(phone, () => Connected() && PopupMessage(phone) == null && BeldarioConsole.Led == 40));
                // Turned off here so that the reset can be seen turning it back on.
                Preferences.Set("notifstate", false);
                phone.Run("tap Settings");

                phone.Run("tap Reset", "tap Yes");
                Assert.True(Until(phone, () => phone.TopPage is LoginScreen));
                // The server keeps the account's main profile: the account logs in again.
                Assert.Equal("Alice", store.Profils.Single(profile => profile.CustomerId == customer).Firstname);
                Assert.Empty(store.Activities);
                // The reset puts the LED back to 100 on the server, on the console and in the
                // preferences, and turns notifications and secure access back on.
                Assert.Equal("100", ServerDevice(phone).Params["ledstate"]);
                Assert.Equal(100, BeldarioConsole.Led);
                Assert.Equal((true, true, 100), (Preferences.Get("notifstate", false), Preferences.Get("secureaccess", false), Preferences.Get("ledstate", 0)));
                // The account's remaining profile still logs in, which goes straight to Home.
                phone.Run("type email " + PhoneCommands.Email, "type password " + PhoneCommands.Password, "tap connectbtn");
                Assert.IsType<RealHomePage>(phone.TopPage);
            }
        }
    }
}
