using System;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Plugin.BluetoothLE.Server;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>Choose a category, care and duration; run the session on the console; rate it.</summary>
    [Collection("Forms")]
    public sealed class SessionJobsTests : IDisposable
    {
        // The console's clock, moved by the tests: a session's seconds pass at once.
        readonly HistoricalScheduler clock = new HistoricalScheduler();

        public SessionJobsTests()
        {
            // xUnit makes one instance per test, so each test's console runs on its own clock.
            BeldarioConsole.Clock = clock;
        }

        public void Dispose()
        {
            BeldarioConsole.Clock = Scheduler.Default;
            // These statics are shared with later tests, so the real clock and the usual pulse are
            // put back.
            BeldarioConsole.HeartRate = 70;
        }

        // Credits bought (the server's own call); the user logs in and Home connects.
        static void Home(Phone phone, long credits)
        {
            phone.Server.GrantCredits(Mac, credits);
            LogInAndConnect(phone);
        }

        // Home, then Cares, Recovery (two cares), its first care: the durations.
        static void OnDurations(Phone phone, long credits)
        {
            Home(phone, credits);
            phone.Run("tap Cares", "tap RECOVERY", "tap Legs recovery");
        }

        // The session page of Legs recovery for 10 min, the console waiting for play.
        void OnSessionPage(Phone phone)
        {
            // One credit is exactly enough for one 10 min session.
            OnDurations(phone, 1);
            phone.Run("tap 10 min", "tap OK");
            // This gives the console 2 s to take the session.
            Advance(clock, phone, 2);
            Assert.IsType<SessionPage>(phone.TopPage);
        }

        // The console runs for that many seconds; the phone handles what it sent.
        internal static void Advance(HistoricalScheduler clock, Phone phone, int seconds)
        {
            for (int second = 0; second < seconds; second++)
            {
                // The clock moves one second at a time with the phone settled after each, so each
                // second's messages are handled before the next second's.
                clock.AdvanceBy(TimeSpan.FromSeconds(1));
                phone.Settle();
            }
        }

        // Play pressed on the session page: the console inflates, then treats.
        void Treating(Phone phone)
        {
            OnSessionPage(phone);
            phone.Run("tap startPauseStopImage");
            Advance(clock, phone, 8);
            Assert.Equal(8, BeldarioConsole.State);
        }

        // The session played to its end: the rating page.
        void Ended(Phone phone)
        {
            Treating(phone);
            // The rest of the session passes at once, and a second of phone time brings up the
            // rating page.
            clock.AdvanceBy(TimeSpan.FromSeconds(600));
            phone.Wait(TimeSpan.FromSeconds(1));
            Assert.IsType<EndSessionPage>(phone.TopPage);
        }

        static string Remaining(Phone phone)
        {
            return ((Label)phone.Find("elapseTimeLabel")).Text;
        }

        static bool Enabled(Phone phone, string name)
        {
            return phone.Find(name).IsEnabled;
        }

        // The states the app sent the server for the session's activity (sent in the background), once the last came.
        static string[] States(Phone phone, string last)
        {
            Func<string[]> states = () =>
            {
                lock (phone.Server.Store)
                    return phone.Server.Store.Activities.Single().States.Select(state => state.State).ToArray();
            };
            Until(phone, () => states().LastOrDefault() == last);
            return states();
        }

        [Fact]
        public void ChooseCategoryCareAndDuration()
        {
            using (var phone = new Phone())
            {
                OnDurations(phone, 1);
                Assert.IsType<DurationPage>(phone.TopPage);

                // Back, step by step, to Home (the back key on the categories goes to the category page shown).
                phone.Run("back", "back");
                Assert.IsType<CategoryPage>(phone.TopPage);
                phone.Run("back");
                Assert.IsType<RealHomePage>(phone.TopPage);
                phone.Run("tap Cares", "tap RECOVERY", "tap Legs recovery");

                // 20 min costs 2 credits: refused; 10 min: its cost shown, Cancel, then OK.
                phone.Run("tap 20 min");
                Assert.Equal(ServerTraduction.GetValue("nosessiontoken"), PopupMessage(phone));
                phone.Run("tap OK", "tap 10 min");
                Assert.Equal(ServerTraduction.GetValue("cost") + " : 1 " + ServerTraduction.GetValue("credits") + " \n"
                    + ServerTraduction.GetValue("remainingcredit") + " : 1 " + ServerTraduction.GetValue("credits"), PopupMessage(phone));
                // Cancel stays on the durations, and the second 10 min tap starts the session.
                phone.Run("tap Cancel", "tap 10 min", "tap OK");

                Assert.IsType<SessionPage>(phone.TopPage);
                Assert.NotNull(phone.Find("Legs recovery"));
                Assert.Equal("10:00", Remaining(phone));
                // The activity is created on the server when the session starts.
                lock (phone.Server.Store)
                    Assert.Equal((11, 10), (phone.Server.Store.Activities.Single().CareId, phone.Server.Store.Activities.Single().Duration));
            }
        }

        [Fact]
        public void AnUnlimitedPlanSkipsTheCostAndWarnsOfTheSuitsUsage()
        {
            using (var phone = new Phone())
            {
                lock (phone.Server.Store)
                {
                    phone.Server.Store.Devices[0].Contract.BusinessPlan = "unlimited";
                    phone.Server.Store.Devices[0].RealTimeUsageInSeconds = 3564001;
                }
                // Relaxation has one care: straight to its durations.
                Home(phone, 0);
                // With no credit granted, the user still reaches the durations and a session.
                phone.Run("tap Cares", "tap RELAXATION");
                Assert.IsType<DurationPage>(phone.TopPage);
                phone.Run("tap 20 min");

                Assert.Equal(ServerTraduction.GetValue("nosuittoken"), PopupMessage(phone));
                phone.Run("tap OK");
                Assert.IsType<SessionPage>(phone.TopPage);
                Assert.NotNull(phone.Find("Relax"));
            }
        }

        [Fact]
        public void SessionPlaysPausesResumesAndEndsOnTime()
        {
            using (var phone = new Phone())
            {
                // No finger on the console's sensor yet: no pulse, no play.
                BeldarioConsole.HeartRate = 0;
                OnSessionPage(phone);
                // The console holds the care's session: 10 min, pressure 60, three points.
                Assert.Equal((10, 60, 3), (BeldarioConsole.SessionMinutes, BeldarioConsole.RefPressure, BeldarioConsole.SessionPoints.Count));
                Assert.NotNull(phone.Find(ServerTraduction.GetValue("putfinger")));
                Assert.False(Enabled(phone, "startPauseStopImage"));
                BeldarioConsole.HeartRate = 70;
                Advance(clock, phone, 2);
                Assert.Equal(4, BeldarioConsole.State);
                Assert.Equal("70", ((Label)phone.Find("heartRateLabel")).Text);

                // Play: the console inflates (no button), then treats; the remaining time counts down.
                phone.Run("tap startPauseStopImage");
                Assert.False(Enabled(phone, "startPauseStopImage"));
                Advance(clock, phone, 9);
                // Only treating time counts down: 9 s after play leaves 09:57, not 09:51.
                Assert.Equal("09:57", Remaining(phone));

                // Pause, then resume: the console is paused, then inflates and treats again.
                phone.Run("tap startPauseStopImage");
                Assert.Equal(9, BeldarioConsole.State);
                phone.Run("tap startImage");
                Advance(clock, phone, 7);
                Assert.Equal(8, BeldarioConsole.State);
                // 7 s after resuming counts only one more second, because inflating again isn't
                // counted.
                Assert.Equal("09:56", Remaining(phone));
                // 09:56 remaining is notified as 9 min.
                Assert.Equal(ServerTraduction.GetValue("remainingtime") + " 9 min.", Android.App.AndroidHost.Notifications.Single().Text);

                // The rest of the time: the end of the session.
                clock.AdvanceBy(TimeSpan.FromSeconds(600));
                phone.Wait(TimeSpan.FromSeconds(1));
                Assert.IsType<EndSessionPage>(phone.TopPage);
                // Resuming sends no second PLAY, and STOP ends the list.
                Assert.Equal(new[] { "PLAY", "PROGRESS", "PAUSE" }.Concat(Enumerable.Repeat("PROGRESS", 10)).Append("STOP"), States(phone, "STOP"));
            }
        }

        [Fact]
        public void StopAfterPauseAsksForConfirmation()
        {
            using (var phone = new Phone())
            {
                Treating(phone);
                // The first tap pauses, and the second asks whether to stop.
                phone.Run("tap startPauseStopImage", "tap startPauseStopImage");
                Assert.Equal(ServerTraduction.GetValue("stopsession"), PopupMessage(phone));
                phone.Run("tap " + ServerTraduction.GetValue("no"));
                // No leaves the console paused.
                Assert.Equal(9, BeldarioConsole.State);

                phone.Run("tap startPauseStopImage", "tap " + ServerTraduction.GetValue("yes"));
                Assert.IsType<RealHomePage>(phone.TopPage);
                // Yes goes to Home, with the console at state 1 and STOP sent.
                Assert.Equal(1, BeldarioConsole.State);
                Assert.Equal("STOP", States(phone, "STOP").Last());
            }
        }

        [Fact]
        public void AConsoleErrorEndsTheSession()
        {
            using (var phone = new Phone())
            {
                Treating(phone);
                BeldarioConsole.ReportError(3);
                // The error is handled at the next settle.
                phone.Settle();

                Assert.Equal(ServerTraduction.GetValue("maxPressureExceeded"), PopupMessage(phone));
                Assert.Equal("ERROR", States(phone, "ERROR").Last());
                phone.Run("tap OK");
                Assert.IsType<RealHomePage>(phone.TopPage);
            }
        }

        [Fact]
        public void RatingIsSentToTheServer()
        {
            using (var phone = new Phone())
            {
                Ended(phone);
                phone.Run("tap fivestars");

                Assert.IsType<RealHomePage>(phone.TopPage);
                lock (phone.Server.Store)
                    Assert.Equal(5, phone.Server.Store.Activities.Single().Rating);

                // The credit the session cost is counted at the next choice.
                phone.Run("tap Cares", "tap RECOVERY", "tap Legs recovery");
                Assert.Equal(ServerTraduction.GetValue("nosessiontoken"), PopupMessage(phone));
            }
        }

        [Fact]
        public void ARatingTheServerDidNotGetIsQueued()
        {
            using (var phone = new Phone())
            {
                Ended(phone);
                // The network is lost after the session ends but before the rating is sent.
                EssentialsHost.NetworkAccess = NetworkAccess.None;
                phone.Run("tap fivestars");
                phone.Wait(TimeSpan.FromSeconds(1));
                Assert.Equal(ServerTraduction.GetValue("servernetworkerror"), PopupMessage(phone));
                phone.Run("tap " + ServerTraduction.GetValue("cancel"));

                Assert.IsType<RealHomePage>(phone.TopPage);
                int activity;
                lock (phone.Server.Store)
                    activity = phone.Server.Store.Activities.Single().Id;
                // The rating is queued against the server's activity ID.
                Assert.Equal("1," + activity + ",5;\r\n", File.ReadAllText(Path.Combine(phone.DataDirectory, "server.txt")));
            }
        }
    }
}
