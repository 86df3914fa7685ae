/*
 * Tests MyTimer, which takes a timeout, a callback for the result and an action that sends the
 * request again; FormsHost.Advance moves the Forms timer clock, so no real time passes. The
 * constructor swaps App.Log for a silent log, registers the Android Localize service and clears
 * ServerTraduction.Current so the app's own texts answer; Dispose puts the log and the
 * translations back. One test answers in time through BeldarioServerCom.Callback; the other never
 * answers, to see the resend and the timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BrimeRel.DependencyServices;
using BrimeRel.Models;
using BrimeRel.Resources;
using ObviFen;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>App.servertimer around a server request, as the view models use it.</summary>
    [Collection("Forms")]
    public class MyTimerTests : IDisposable
    {
        /// <summary>
        /// A log that does nothing, so nothing is written to disk during the tests.
        /// </summary>
        private sealed class Log : ILogService
        {
            public void Debug(string tag, string message) { }
            public void Info(string tag, string message) { }
            public void DeleteOldFile() { }
        }

        /// <summary>
        /// One wait equals App.serverShortTimeout milliseconds.
        /// </summary>
        private readonly TimeSpan wait = TimeSpan.FromMilliseconds(App.serverShortTimeout);
        private readonly ILogService previousLog = App.Log;
        private readonly Dictionary<string, string> previousTraductions = ServerTraduction.Current;

        public MyTimerTests()
        {
            // What App.OnStart takes from the platform (the app's own localization service, as its [assembly: Dependency]
            // registers it); no server translations yet, so the app's own texts answer.
            App.Log = new Log();
            DependencyService.Register<ILocalize, BrimeRel.Droid.Localize>();
            ServerTraduction.Current = null;
        }

        public void Dispose()
        {
            App.Log = previousLog;
            ServerTraduction.Current = previousTraductions;
        }

        [Fact]
        public void AnswerInTimeReachesTheCallbackAndNoTimeoutFollows()
        {
            var request = new TaskCompletionSource<BaseJsonResult>();
            var results = new List<BaseJsonResult>();
            // The callback stops and clears App.servertimer before recording, so a timer that
            // fires later finds nothing running.
            void EndLogout(BaseJsonResult result)
            {
                App.servertimer?.Stop();
                App.servertimer = null;
                results.Add(result);
            }
            BeldarioServerCom.Callback(request.Task, EndLogout);
            // The resend throws, so any resend after the answer would fail the test.
            App.servertimer = new MyTimer(wait, EndLogout, () => throw new InvalidOperationException("sent again"));
            App.servertimer.Start();

            FormsHost.Advance(wait / 2);
            request.SetResult(new BaseJsonResult { Ok = true });
            // Four more waits pass after the answer; the single result shows that no timeout
            // followed.
            FormsHost.Advance(wait * 4);

            Assert.True(Assert.Single(results).Ok);
        }

        [Fact]
        public void RequestWithoutAnswerIsSentAgainOnceThenReportedAsTimeout()
        {
            int sent = 0;
            var results = new List<FirmwareJsonResult>();
            var timer = new MyTimer(wait, results.Add, () => sent++);
            timer.Start();

            // Worked sequence: after one wait, one resend and no result; after the second, still
            // none; by five waits, one timeout result and still one resend.
            FormsHost.Advance(wait);
            Assert.Equal((1, 0), (sent, results.Count));
            FormsHost.Advance(wait);
            Assert.Empty(results);
            FormsHost.Advance(wait * 3);

            Assert.Equal(1, sent);
            FirmwareJsonResult timeout = Assert.Single(results);
            Assert.False(timeout.Ok);
            // With translations cleared, the message is the app's own invariant "servertimeout"
            // text.
            Assert.Equal(AppResources.ResourceManager.GetString("servertimeout", CultureInfo.InvariantCulture), timeout.Msg);
            // Checks that text exists, so the equality above is not between two nulls.
            Assert.NotNull(timeout.Msg);
        }
    }
}
