using System;
using System.IO;
using System.Linq;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Plugin.BluetoothLE.Server;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>J24: a device whose contract allows it switches the app to offline mode: the account, profiles, device
    /// and cares kept in the phone's database, Home without login or network, sessions queued in server.txt and
    /// replayed once the server is back.</summary>
    [Collection("Forms")]
    public class OfflineModeTests
    {
        // The seeded user logs in once (credits bought) with a device whose contract allows offline mode.
        static void SwitchToOffline(string data)
        {
            using (var phone = new Phone(data))
            {
                lock (phone.Server.Store)
                    phone.Server.Store.Devices[0].Contract.AllowOffline = true;
                phone.Server.GrantCredits(Mac, 5);
                LogIn(phone);
                Assert.True(Until(phone, () => Connected() && PopupMessage(phone) == null));
            }
        }

        // The phone without network starts on Home (no login) and connects the console known from its database.
        static Phone OfflineHome(string data)
        {
            var phone = new Phone(data, networkOn: false);
            phone.Launch();
            Assert.IsType<RealHomePage>(phone.TopPage);
            Until(phone, () => Connected() && PopupMessage(phone) == null);
            return phone;
        }

        [Fact]
        public void OfflineSessionIsKeptThenReplayedWhenTheServerIsBack()
        {
            string data = PhoneCommands.NewDataDirectory();
            string queue = Path.Combine(data, "server.txt");
            try
            {
                SwitchToOffline(data);
                Assert.Equal("TRUE", File.ReadAllText(Path.Combine(data, "offline.txt")));
                using (Phone phone = OfflineHome(data))
                {
                    Assert.True(Connected());
                    phone.Run("tap Cares", "tap Recovery", "tap Legs recovery", "tap 10 min", "tap OK");
                    Assert.IsType<SessionPage>(phone.TopPage);
                    Assert.Equal(11, App.localdb.GetLastHistoric(App.currentUser.ID)[0].SessionID);
                }
                // account 1, profile 1, care 11, device 1, 10 min, 0 s run, the date.
                Assert.StartsWith("1,1,11,1,10,0,", File.ReadAllText(queue));

                using (var phone = new Phone(data))
                {
                    phone.Server.GrantCredits(Mac, 1);
                    lock (phone.Server.Store)
                    {
                        phone.Server.Store.Profils[0].Firstname = "Alicia";
                        phone.Server.Store.Profils[0].DateUpd = DateTime.Now;
                    }
                    phone.Launch();
                    // The database catches up with the server (profiles), then Home, shown again, replays the queue.
                    Assert.True(Until(phone, () => App.localdb.GetUsers().Single().FirstName == "Alicia"));
                    phone.Run("tap Settings", "back");
                    Assert.True(Until(phone, () => !File.Exists(queue)));
                    lock (phone.Server.Store)
                        Assert.Contains(phone.Server.Store.Activities, activity => (activity.ProfilId, activity.CareId, activity.Duration) == (1, 11, 10));
                }
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void OfflineAConsoleNotInTheDatabaseIsRefused()
        {
            string data = PhoneCommands.NewDataDirectory();
            try
            {
                SwitchToOffline(data);
                BeldarioConsole.MacAddress = "C0:FF:EE:00:00:02";
                using (Phone phone = OfflineHome(data))
                {
                    Assert.StartsWith(ServerTraduction.GetValue("wrongdevice") + " (c0:ff:ee:00:00:02)", PopupMessage(phone));
                    Assert.False(Connected());
                }
            }
            finally
            {
                BeldarioConsole.MacAddress = Mac.ToUpperInvariant();
                Directory.Delete(data, true);
            }
        }
    }
}
