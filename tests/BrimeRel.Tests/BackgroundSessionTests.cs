using System;
using System.Linq;
using System.Reactive.Concurrency;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Plugin.BluetoothLE.Server;
using Xamarin.Essentials;
using Xunit;
using AndroidHost = Android.App.AndroidHost;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>A session goes on with the app in the background: the foreground service's notification tells
    /// its end or interruption, and tapping it brings the session page back with what the notification carried.</summary>
    [Collection("Forms")]
    public sealed class BackgroundSessionTests : IDisposable
    {
        // The console's clock, moved by the test.
        readonly HistoricalScheduler clock = new HistoricalScheduler();

        /// <summary>
        /// The console's clock is swapped for the historical one before any phone starts, so
        /// session time moves only when the test advances it.
        /// </summary>
        public BackgroundSessionTests()
        {
            BeldarioConsole.Clock = clock;
        }

        public void Dispose()
        {
            // Put the real scheduler back, or later tests in the collection would find a clock
            // nobody advances.
            BeldarioConsole.Clock = Scheduler.Default;
        }

        // Legs recovery for 10 min played on the console, then the home key.
        Phone TreatingInTheBackground()
        {
            var phone = new Phone();
            phone.Server.GrantCredits(Mac, 1);
            LogInAndConnect(phone);
            phone.Run("tap Cares", "tap RECOVERY", "tap Legs recovery", "tap 10 min", "tap OK");
            SessionJobsTests.Advance(clock, phone, 2);
            // Before the session is started, the notification shows the full 10 minutes chosen.
            Assert.Equal(ServerTraduction.GetValue("remainingtime") + " 10 min.", AndroidHost.Notifications.Single().Text);
            phone.Run("tap startPauseStopImage");
            SessionJobsTests.Advance(clock, phone, 8);
            phone.Run("home");
            return phone;
        }

        [Fact]
        public void SessionEndedInTheBackgroundIsNotifiedAndTheNotificationLeadsToTheRating()
        {
            using (Phone phone = TreatingInTheBackground())
            {
                // 600 s on the console's clock is the whole 10-minute session, so it ends while
                // the app is in the background. The one-second wait lets the app post the end
                // notification.
                clock.AdvanceBy(TimeSpan.FromSeconds(600));
                phone.Wait(TimeSpan.FromSeconds(1));
                Assert.Equal(ServerTraduction.GetValue("notifcareended"), AndroidHost.Notifications.Single().Text);

                // Tapping the notification is what brings the app back, so the page is checked
                // only after it.
                phone.Run("notification 10000");
                Assert.IsType<EndSessionPage>(phone.TopPage);
                // The session page took the bytes the notification carried (and cleared them).
                Assert.Equal("", Preferences.Get("SessionInfo", null));
            }
        }

        [Fact]
        public void ConsoleErrorInTheBackgroundReachesTheSessionPageOnReturn()
        {
            using (Phone phone = TreatingInTheBackground())
            {
                BeldarioConsole.ReportError(3);
                // Settle before tapping, so the error has already reached the notification.
                phone.Settle();
                phone.Run("notification 10000");

                Assert.Equal(ServerTraduction.GetValue("maxPressureExceeded"), PopupMessage(phone));
                Assert.Equal("", Preferences.Get("SessionInfo", null));
            }
        }
    }
}
