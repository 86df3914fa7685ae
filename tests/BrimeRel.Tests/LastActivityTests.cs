/*
 * Tests Home's last-activity tile. RunCares grants credits and records paid cares on the server
 * from a separate signed-in session. LogInAndConnect then brings the app to Home, and each test
 * checks the tile and what its play button opens: the credit popup and session, a refusal, the
 * durations page or the categories page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Xamarin.Forms;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;
using static BrimeRel.Tests.PhoneCommands;

namespace BrimeRel.Tests
{
    /// <summary>Home's last-activity tile, and its play button relaunching that care through the credit check.</summary>
    [Collection("Forms")]
    public class LastActivityTests
    {
        // Credits bought (the server's own call), then cares run and paid for on the server, as the app records them.
        internal static void RunCares(Phone phone, long credits, params (int Care, int Minutes, DateTime Start)[] cares)
        {
            // Credits are granted to the device identified by Mac.
            phone.Server.GrantCredits(Mac, credits);
            // Opens a connection separate from the app's own session. The Logout at the end lets
            // the app log in on its own afterwards.
            ObviFen.BeldarioServerCom com = SignedIn(phone, out int device);
            foreach (var care in cares)
                Assert.True(com.ActivityCreation(1, care.Care, device, care.Minutes, dateStart: care.Start).Result.Ok);
            com.Logout().Wait();
        }

        [Fact]
        public void TileShowsTheLastActivityAndPlayRelaunchesIt()
        {
            using (var phone = new Phone())
            {
                // Of the two cares, the later one (care 21, 10 minutes, 5 March) is the one the
                // tile shows.
                RunCares(phone, 4, (11, 20, new DateTime(2024, 3, 1, 9, 0, 0)), (21, 10, new DateTime(2024, 3, 5, 18, 30, 0)));
                LogInAndConnect(phone);

                Assert.NotNull(phone.Find(new DateTime(2024, 3, 5).ToLongDateString()));
                Assert.NotNull(phone.Find(ServerTraduction.GetValue("duration") + ": 10 min"));
                phone.Tap("beldarioV1.startSession.png");
                // The popup text is the cost line and the remaining-credit line, each counted in
                // credits and joined by " \n".
                Assert.Equal(ServerTraduction.GetValue("cost") + " : 1 " + ServerTraduction.GetValue("credits") + " \n"
                    + ServerTraduction.GetValue("remainingcredit") + " : 1 " + ServerTraduction.GetValue("credits"), PopupMessage(phone));
                phone.Tap("OK");

                Assert.IsType<SessionPage>(phone.TopPage);
                Assert.NotNull(phone.Find("Relax"));
                // The session timer starts at the full 10 minutes.
                Assert.Equal("10:00", ((Label)phone.Find("elapseTimeLabel")).Text);
                Assert.Equal(new[] { 21, 10 }, new[] { App.currentActivity.SessionID, App.currentActivity.Duration });
            }
        }

        [Fact]
        public void HomeAsksAgainForALastActivityRecordedSinceTheConnection()
        {
            using (var phone = new Phone())
            {
                // One credit and no recorded care, so Home shows no play button.
                phone.Server.GrantCredits(Mac, 1);
                LogInAndConnect(phone);
                Assert.Null(phone.Find("beldarioV1.startSession.png"));

                // A care recorded meanwhile (with the app's own session), then Home shown again.
                int device = App.selectedDevice.Id.Value;
                // Records a care with the app's own session, for the current user and the selected
                // device.
                Assert.True(Task.Run(() => App.com.ActivityCreation(App.currentUser.ID, 21, device, 10,
                    dateStart: new DateTime(2024, 3, 5, 18, 30, 0))).Result.Ok);
                // Leaving Home and coming back makes it ask again, and the one-second wait lets
                // the answer arrive.
                phone.Run("tap Account", "back", "wait 1");
                Assert.NotNull(phone.Find(new DateTime(2024, 3, 5).ToLongDateString()));
            }
        }

        [Fact]
        public void PlayWithoutCreditLeftIsRefused()
        {
            using (var phone = new Phone())
            {
                // With one credit granted and one care recorded, the test expects nothing left for
                // play.
                RunCares(phone, 1, (21, 10, new DateTime(2024, 3, 5, 18, 30, 0)));
                LogInAndConnect(phone);

                phone.Tap("beldarioV1.startSession.png");
                Assert.Equal(ServerTraduction.GetValue("nosessiontoken"), PopupMessage(phone));
                phone.Tap("OK");
                Assert.IsType<RealHomePage>(phone.TopPage);
            }
        }

        [Fact]
        public void ADurationNoLongerOfferedLeadsToTheDurations()
        {
            using (var phone = new Phone())
            {
                RunCares(phone, 2, (11, 20, new DateTime(2024, 3, 1, 9, 0, 0)));
                // Edits the server's store under its lock, removing the 20-minute time that the
                // recorded care used.
                lock (phone.Server.Store)
                    phone.Server.Store.CareCategories[0].Cares[0].Times.RemoveAll(time => time.Time == 20);
                LogInAndConnect(phone);

                phone.Tap("beldarioV1.startSession.png");
                Assert.Equal(ServerTraduction.GetValue("durationnotfordevice"), PopupMessage(phone));
                phone.Tap("OK");
                Assert.IsType<DurationPage>(phone.TopPage);
            }
        }

        [Fact]
        public void TileWithoutActivityLeadsToTheCategories()
        {
            using (var phone = new Phone())
            {
                LogInAndConnect(phone);

                // With no activity there is no play button. Tapping the tile itself reports the
                // care as unavailable and leads to the categories.
                Assert.Null(phone.Find("beldarioV1.startSession.png"));
                phone.Tap(ServerTraduction.GetValue("lastActivity"));
                Assert.Equal(ServerTraduction.GetValue("carenotfordevice"), PopupMessage(phone));
                phone.Tap("OK");
                Assert.IsType<CategoryPage>(phone.TopPage);
            }
        }
    }
}
