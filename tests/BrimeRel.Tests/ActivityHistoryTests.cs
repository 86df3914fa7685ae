/*
 * Tests the activity history page. RunCares, from LastActivityTests, records past cares as (care
 * id, minutes, start) with a credit count, after which the test logs in, connects and opens
 * Activity. Checks read the static ActivityViewModel.SessionList (durations in the shown period)
 * and LineList (where bars are drawn), move between periods with the previous and startSession
 * images, touch bars on the canvas, and relaunch a care. Two tests first remove a duration or a
 * category from the server store, under its lock, to show where the relaunch leads when the care
 * is no longer offered.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.ViewModels;
using BrimeRel.Views;
using Xamarin.Essentials;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;
using static BrimeRel.Tests.LastActivityTests;

namespace BrimeRel.Tests
{
    /// <summary>The activity history (a month's or a week's chart, a bar's session) and the relaunch of a past care.</summary>
    [Collection("Forms")]
    public class ActivityHistoryTests
    {
        /// <summary>
        /// Midnight on the first day of the current month; each care is placed relative to it.
        /// </summary>
        static readonly DateTime Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // The bars the chart drew: the top of each, in the canvas surface's pixels.
        static ActivityViewModel.SessionLine[] Bars => ActivityViewModel.LineList.ToArray();

        static int[] Durations => ActivityViewModel.SessionList.Select(session => session.Duration).ToArray();

        // The user touches a bar just below its top.
        static void TouchBar(Phone phone, ActivityViewModel.SessionLine bar)
        {
            // InvariantCulture keeps a dot as the decimal sign whatever the phone's culture; one
            // pixel below the bar's top lands inside the bar.
            phone.Run(string.Format(CultureInfo.InvariantCulture, "touch canvasView {0} {1}", bar.Xval, bar.Yval + 1));
        }

        static void OpenHistory(Phone phone, long credits, params (int Care, int Minutes, DateTime Start)[] cares)
        {
            RunCares(phone, credits, cares);
            LogInAndConnect(phone);
            phone.Run("tap Activity");
            Assert.IsType<RealActivityPage>(phone.TopPage);
        }

        [Fact]
        public void HistoryChartsTheMonthAndPlayRelaunchesATappedCare()
        {
            using (var phone = new Phone())
            {
                // Six credits for cares of 20, 10 and 20 minutes. The third starts ten days before
                // Month, so it falls in the previous month.
                OpenHistory(phone, 6, (11, 20, Month.AddHours(9)), (21, 10, Month.AddHours(18.5)), (31, 20, Month.AddDays(-10)));

                // This month: the first day's two cares, the second bar stacked on the first.
                Assert.NotNull(phone.Find(Month.ToString("MMMM")));
                Assert.Equal(new[] { 20, 10 }, Durations);
                ActivityViewModel.SessionLine[] firstDay = Bars;
                // Both cares are on the first day, so they share an x, and the second has a
                // smaller y because it is stacked above the first.
                Assert.Equal(firstDay[0].Xval, firstDay[1].Xval);
                Assert.True(firstDay[1].Yval < firstDay[0].Yval);

                // The month before: its one care, 20 min high as the first day's first bar, on a later day.
                phone.Run("tap beldarioV1.previous.png");
                Assert.NotNull(phone.Find(Month.AddMonths(-1).ToString("MMMM")));
                ActivityViewModel.SessionLine earlier = Assert.Single(Bars);
                // Also 20 minutes long, so its top is as high as the first day's first bar.
                Assert.Equal(firstDay[0].Yval, earlier.Yval);
                // Ten days before a month's start is between the 19th and the 22nd of the month
                // before, so it is further right than day 1.
                Assert.True(earlier.Xval > firstDay[0].Xval);

                // Here the startSession image goes forward one period, back to this month; Bars[1]
                // is its 10-minute bar.
                phone.Run("tap beldarioV1.startSession.png");
                TouchBar(phone, Bars[1]);
                Assert.NotNull(phone.Find(Month.ToLongDateString() + " :"));
                Assert.NotNull(phone.Find(ServerTraduction.GetValue("duration") + ": 10 min"));

                phone.Run("tap " + ServerTraduction.GetValue("duration") + ": 10 min");
                // Relaunching the 10-minute care costs 1 credit, asked in a popup before the
                // session starts.
                Assert.StartsWith(ServerTraduction.GetValue("cost") + " : 1 ", PopupMessage(phone));
                phone.Run("tap OK");
                Assert.IsType<SessionPage>(phone.TopPage);
                // The relaunch keeps the care's id, 21, and its duration, 10.
                Assert.Equal(new[] { 21, 10 }, new[] { App.currentActivity.SessionID, App.currentActivity.Duration });
            }
        }

        [Fact]
        public void WeekShowsItsCaresAndAPeriodWithoutCareNone()
        {
            using (var phone = new Phone())
            {
                // One care today and one exactly a week before, so each week holds a single care.
                OpenHistory(phone, 3, (12, 10, DateTime.Today), (11, 20, DateTime.Today.AddDays(-7)));

                // Month, already shown, then Week.
                phone.Run("tap plotM", "tap plotS");
                Assert.Equal(new[] { 10 }, Durations);
                // A touch beside the bars selects nothing; on a bar, its session.
                string session = ServerTraduction.GetValue("duration") + ": 10 min";
                // The corner at (5, 5) is not on any bar.
                phone.Run("touch canvasView 5 5");
                Assert.Null(phone.Find(session));
                TouchBar(phone, Assert.Single(Bars));
                Xamarin.Forms.VisualElement shown = phone.Find(session);
                Assert.NotNull(shown);

                // The week before: the session shown and its play button go (the next-period arrow stays).
                string screen = phone.Run("tap beldarioV1.previous.png");
                Assert.Equal(new[] { 20 }, Durations);
                Assert.Single(Bars);
                Assert.False(shown.IsVisible);
                // Only one startSession match is left, the next-period arrow.
                Assert.Single(Regex.Matches(screen, "startSession"));

                // Two steps forward pass this week and reach next week, which has no care, so it
                // is empty.
                phone.Run("tap beldarioV1.startSession.png", "tap beldarioV1.startSession.png");
                Assert.Empty(Durations);
                Assert.Empty(Bars);
            }
        }

        [Fact]
        public void WithoutNetworkThePeriodIsFetchedOnRetry()
        {
            using (var phone = new Phone())
            {
                OpenHistory(phone, 2, (31, 20, Month.AddDays(-10)));

                // With no network, fetching the previous month fails and a retry popup appears.
                EssentialsHost.NetworkAccess = NetworkAccess.None;
                phone.Run("tap beldarioV1.previous.png", "wait 1");
                Assert.Equal(ServerTraduction.GetValue("servernetworkerror"), PopupMessage(phone));
                Assert.Empty(Durations);
                EssentialsHost.NetworkAccess = NetworkAccess.Internet;
                phone.Run("tap " + ServerTraduction.GetValue("retry"), "wait 1");
                Assert.Equal(new[] { 20 }, Durations);
            }
        }

        [Fact]
        public void RelaunchOfADurationNoLongerOfferedLeadsToTheDurations()
        {
            using (var phone = new Phone())
            {
                RunCares(phone, 2, (11, 20, Month.AddHours(9)));
                lock (phone.Server.Store)
                    phone.Server.Store.CareCategories[0].Cares[0].Times.RemoveAll(time => time.Time == 20);
                LogInAndConnect(phone);
                phone.Run("tap Activity");

                TouchBar(phone, Assert.Single(Bars));
                phone.Run("tap " + ServerTraduction.GetValue("duration") + ": 20 min");
                Assert.Equal(ServerTraduction.GetValue("durationnotfordevice"), PopupMessage(phone));
                phone.Run("tap OK");
                Assert.IsType<DurationPage>(phone.TopPage);
            }
        }

        [Fact]
        public void RelaunchOfACareNoLongerOfferedLeadsToTheCategories()
        {
            using (var phone = new Phone())
            {
                RunCares(phone, 1, (21, 10, Month.AddHours(9)));
                lock (phone.Server.Store)
                    phone.Server.Store.CareCategories.RemoveAll(category => category.Id == 2);
                LogInAndConnect(phone);
                phone.Run("tap Activity");

                TouchBar(phone, Assert.Single(Bars));
                phone.Run("tap " + ServerTraduction.GetValue("duration") + ": 10 min");
                Assert.Equal(ServerTraduction.GetValue("carenotfordevice"), PopupMessage(phone));
                phone.Run("tap OK");
                // A care the server no longer offers sends the user back to choose a category.
                Assert.IsType<CategoryPage>(phone.TopPage);
            }
        }
    }
}
