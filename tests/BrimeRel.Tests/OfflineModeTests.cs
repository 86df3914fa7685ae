using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Plugin.BluetoothLE.Server;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>A device whose contract allows it switches the app to offline mode: the account, profiles, device
    /// and cares kept in the phone's database, Home without login or network, sessions and ratings kept there and
    /// queued in server.txt, replayed once the server is back.</summary>
    [Collection("Forms")]
    public sealed class OfflineModeTests : IDisposable
    {
        // The console's clock, moved by the test: a session's minutes pass at once.
        readonly HistoricalScheduler clock = new HistoricalScheduler();

        public void Dispose()
        {
            // The console's clock is a shared static, so it is put back for the tests that follow.
            BeldarioConsole.Clock = Scheduler.Default;
        }

        // The seeded user logs in once (credits bought) with a device whose contract allows offline mode.
        static void SwitchToOffline(string data)
        {
            using (var phone = new Phone(data))
            {
                // Offline mode is allowed before login, so that login switches the app to offline
                // mode.
                lock (phone.Server.Store)
                    phone.Server.Store.Devices[0].Contract.AllowOffline = true;
                phone.Server.GrantCredits(Mac, 5);
                LogInAndConnect(phone);
            }
        }

        // The phone without network starts on Home (no login) and connects the console known from its database.
        static Phone OfflineHome(string data)
        {
            var phone = new Phone(data, networkOn: false);
            phone.Launch();
            Assert.IsType<RealHomePage>(phone.TopPage);
            // This waits for the console to connect with no popup left open.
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
                // The online login wrote the switch into the data folder.
                Assert.Equal("TRUE", File.ReadAllText(Path.Combine(data, "offline.txt")));
                // The clock is moved only from here on, so the online login ran on the real clock.
                BeldarioConsole.Clock = clock;
                using (Phone phone = OfflineHome(data))
                {
                    Assert.True(Connected());
                    phone.Run("tap Cares", "tap Recovery", "tap Legs recovery", "tap 10 min", "tap OK");
                    // 2 s to reach the session page, then play, 8 s until treating, then 600 s for
                    // the whole 10 min.
                    SessionJobsTests.Advance(clock, phone, 2);
                    phone.Run("tap startPauseStopImage");
                    SessionJobsTests.Advance(clock, phone, 8);
                    clock.AdvanceBy(TimeSpan.FromSeconds(600));
                    phone.Run("wait 1", "tap fivestars", "wait 1");
                    Assert.IsType<RealHomePage>(phone.TopPage);
                    HistoricItem session = App.localdb.GetLastHistoric(App.currentUser.ID).Single();
                    Assert.Equal((11, 10, 600, 5), (session.SessionID, session.Duration, session.RealDuration, session.Rating));
                }
                // account 1, profile 1, care 11, device 1, 10 min, 600 s run, the date, 5 stars.
                Assert.Matches("^1,1,11,1,10,600,[0-9/: ]+,5;", File.ReadAllText(queue));

                using (var phone = new Phone(data))
                {
                    phone.Server.GrantCredits(Mac, 1);
                    lock (phone.Server.Store)
                    {
                        phone.Server.Store.Profils[0].Firstname = "Alicia";
                        // A newer update date means the server's profile is taken over the phone's
                        // copy.
                        phone.Server.Store.Profils[0].DateUpd = DateTime.Now;
                    }
                    phone.Launch();
                    // The database catches up with the server (profiles), then Home, shown again, replays the queue.
                    Assert.True(Until(phone, () => App.localdb.GetUsers().Single().FirstName == "Alicia"));
                    phone.Run("tap Settings", "back");
                    // The queue file is removed once it has been replayed.
                    Assert.True(Until(phone, () => !File.Exists(queue)));
                    lock (phone.Server.Store)
                        Assert.Contains(phone.Server.Store.Activities, activity => (activity.ProfilId, activity.CareId, activity.RealDuration, activity.Rating) == (1, 11, 600, 5));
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
                // This is a console the phone's database doesn't know; it is put back in finally.
                BeldarioConsole.MacAddress = "C0:FF:EE:00:00:02";
                using (Phone phone = OfflineHome(data))
                {
                    // The address is shown in lower case.
                    Assert.StartsWith(ServerTraduction.GetValue("wrongdevice") + " (c0:ff:ee:00:00:02)", PopupMessage(phone));
                    Assert.False(Connected());
                }
            }
            finally
            {
                // This restores the shared console address in upper case.
                BeldarioConsole.MacAddress = Mac.ToUpperInvariant();
                Directory.Delete(data, true);
            }
        }
    }
}
