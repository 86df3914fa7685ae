/*
 * Calls ObviFen's BeldarioServerCom the way the app does, against a BeldarioServer.Server started
 * for each test. xUnit builds a new instance per test, so the constructor and Dispose give each
 * test its own server. The constructor must set the static UrlBase before GetInstance(true), and
 * the "Server" collection keeps these tests from running in parallel while that static is shared.
 * The seeded account (Email, Password) owns profile 1 and the device with this Mac, and several
 * tests log in to it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ObviFen;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>ObviFen's calls, as the app makes them, against the server stand-in started afresh for each test.</summary>
    [Collection("Server")]
    public class BeldarioServerComTests : IDisposable
    {
        /// <summary>
        /// These values must match the account, profile and device that the server seeds.
        /// </summary>
        private const string Mac = "c0:ff:ee:00:00:01";
        private const string Email = "demo@example.org";
        private const string Password = "demo1234";
        private const int ProfilId = 1;
        private readonly BeldarioServer.Server server = BeldarioServer.Server.Start();
        private readonly BeldarioServerCom com;

        public BeldarioServerComTests()
        {
            // Must run before GetInstance, so the instance talks to this test's server.
            BeldarioServerCom.UrlBase = server.Url;
            com = BeldarioServerCom.GetInstance(true);
        }

        public void Dispose()
        {
            // Stops the server, so the next test starts from freshly seeded data.
            server.Dispose();
        }

        /// <summary>
        /// Logs in and returns the seeded device's id, which the device-scoped calls take.
        /// </summary>
        private async Task<int> LoginAndCheckDevice()
        {
            Assert.True((await com.Login(Email, Password)).Ok);
            return (await com.DeviceCheck(Mac)).Device.Id.Value;
        }

        [Fact]
        public async Task AccountCreationLoginEditionAndLogout()
        {
            CustomerJsonResult created = await com.AccountCreation("bob@example.org", "Bob", "Stone", true, "first-pass", "first-pass");
            Assert.True(created.Ok);
            // A new account comes with exactly one profile and is logged in right away.
            Assert.Single((await com.ProfilsList()).Profils);
            // The e-mail check ignores case: "BOB@" is refused as a duplicate of "bob@".
            Assert.Equal("Un compte existe déjà avec cet email.", (await com.AccountCreation("BOB@example.org", "Bob", "Stone", false, "x", "x")).Msg);

            // Editing needs the current password. The passing call gives it together with the new
            // one twice.
            Assert.False((await com.AccountEdition("bob@example.org", "Bob", "Stone", true, "wrong-pass")).Ok);
            Assert.True((await com.AccountEdition("bob@example.org", "Robert", "Stone", true, "first-pass", "second-pass", "second-pass")).Ok);
            Assert.True((await com.Logout()).Ok);
            // After logout, calls that need a session fail.
            Assert.False((await com.ProfilsList()).Ok);

            Assert.False((await com.Login("bob@example.org", "first-pass")).Ok);
            CustomerJsonResult login = await com.Login("bob@example.org", "second-pass");
            Assert.True(login.Ok && login.IsLogged);
            Assert.Equal(created.Customer.Id, login.Customer.Id);
            Assert.Equal("Robert", login.Customer.Firstname);
        }

        [Fact]
        public async Task PasswordResetSendsACodeThatValidationChecks()
        {
            Assert.False((await com.PasswordReset("nobody@example.org")).Ok);
            Assert.True((await com.PasswordReset(Email)).Ok);
            // The reset code is the first run of six digits in the latest mail.
            string code = Regex.Match(server.Mails().Last().Text, @"\d{6}").Value;

            Assert.False((await com.PasswordResetValidation(Email, "wrong")).Ok);
            Assert.True((await com.PasswordResetValidation(Email, code)).Ok);
            // Validation mails a new password, read as the text after ": ". The old password stops
            // working.
            string newPassword = server.Mails().Last().Text.Split(": ")[1];
            Assert.False((await com.Login(Email, Password)).Ok);
            Assert.True((await com.Login(Email, newPassword)).Ok);
        }

        [Fact]
        public async Task ProfilesAreCreatedListedEditedAndDeleted()
        {
            await com.Login(Email, Password);
            // A null id creates the profile. The seeded one makes the count 2.
            ProfilJsonResult created = await com.ProfilEdition("Tom", "Martin", null, new DateTime(2010, 5, 3), 1, 140, 35, 3);
            int id = created.Profil.Id.Value;
            Assert.Equal(2, (await com.ProfilsList()).Profils.Count);

            // Nulls leave the other fields as they were, so the birthday survives the edit, and
            // pathology 4 names end in "_4".
            ProfilJsonResult edited = await com.ProfilEdition("Thomas", "Martin", id, null, null, null, null, 4);
            Assert.Equal("Thomas", edited.Profil.Firstname);
            Assert.Equal(new DateTime(2010, 5, 3), edited.Profil.Birthday);
            Assert.EndsWith("_4", edited.Profil.Pathology.Name);

            Assert.True((await com.ProfilDeletion(id)).Ok);
            // A second deletion of the same id fails.
            Assert.False((await com.ProfilDeletion(id)).Ok);
            Assert.Equal(ProfilId, (await com.ProfilsList()).Profils.Single().Id);
        }

        [Fact]
        public async Task DeviceIsCheckedSetAndHasNoCreditByDefault()
        {
            await com.Login(Email, Password);
            Assert.False((await com.DeviceCheck("00:11:22:33:44:55")).Ok);
            DeviceJsonResult check = await com.DeviceCheck(Mac);
            // The seeded device is pants on a credit plan that does not allow offline use, and it
            // starts with no credit.
            Assert.Equal("pants", check.Device.Model.SpareType);
            Assert.False(check.Device.Contract.AllowOffline);
            Assert.Equal("credit", check.Device.Contract.BusinessPlan);
            Assert.Equal(0, check.Device.StayCredits);

            int device = check.Device.Id.Value;
            Assert.True((await com.DeviceSetParams(device, new Dictionary<string, string> { { "ledstate", "50" } })).Ok);
            Assert.Equal("50", (await com.DeviceCheck(Mac)).Device.Params["ledstate"]);
            // With no credit, creating an activity is refused and no activity is returned.
            ActivityJsonResult refused = await com.ActivityCreation(ProfilId, 11, device, 10);
            Assert.False(refused.Ok);
            Assert.Null(refused.Activity);
        }

        [Fact]
        public async Task CareCategoriesPassTheAppsValidation()
        {
            int device = await LoginAndCheckDevice();
            CareCategoryListJsonResult result = await com.CareCategoryList(device);
            Assert.NotEmpty(result.CareCategories);
            foreach (var category in result.CareCategories)
            {
                Assert.NotEmpty(category.Cares);
                foreach (Care care in category.Cares)
                {
                    Assert.True(care.CarePoints.Count >= 2);
                    Assert.NotEmpty(care.Times);
                    Assert.Equal(category.Id, care.CareCategory.Id);
                    // Refzone below 3 keeps every point to the zones of the seeded pants device.
                    // Img2 must decode as non-empty base64.
                    Assert.All(care.CarePoints, point => Assert.True(point.Id != null && point.SpareZone.Refzone < 3));
                    Assert.NotEmpty(Convert.FromBase64String(care.Img2));
                }
            }
        }

        [Fact]
        public async Task ActivitiesAreCreatedFollowedEvaluatedListedAndDeleted()
        {
            int device = await LoginAndCheckDevice();
            // Three credits granted. The first two creations succeed and the third is refused.
            server.GrantCredits(Mac, 3);
            // The first activity is played back with 600 s and a start date in March 2024. The
            // second is live, with 0.
            ActivityJsonResult replayed = await com.ActivityCreation(ProfilId, 11, device, 10, null, 600, new DateTime(2024, 3, 1, 9, 0, 0));
            ActivityJsonResult live = await com.ActivityCreation(ProfilId, 21, device, 20, null, 0);
            Assert.True(replayed.Ok && live.Ok);
            Assert.False((await com.ActivityCreation(ProfilId, 11, device, 10)).Ok);

            int id = live.Activity.Id.Value;
            Assert.True((await com.ActivityState(id, Activity.STATE_TYPE_PLAY, "start")).Ok);
            Assert.True((await com.ActivityState(id, Activity.STATE_TYPE_STOP, "end", 1200)).Ok);
            // An unknown state type or a rating of 9 is refused.
            Assert.False((await com.ActivityState(id, "JUMP", "")).Ok);
            Assert.False((await com.ActivityEvaluate(id, 9)).Ok);
            Assert.True((await com.ActivityEvaluate(id, 4)).Ok);
            Activity last = (await com.ActivityLast(ProfilId, device)).Activity;
            Assert.Equal((id, 4, 1200), (last.Id.Value, last.Rating.Value, last.RealDuration));
            // 1800 s of usage is the played-back 600 plus the live 1200 given at stop.
            Assert.Equal(1800, (await com.DeviceCheck(Mac)).Device.RealTimeUsageInSeconds);

            // Descending date_start puts the live activity, started now, before the March one.
            ActivitiesListJsonResult all = await com.ActivitiesList(ProfilId, device, new DateTime(2024, 1, 1), DateTime.Now.AddDays(1), "date_start", "desc");
            Assert.Equal(new[] { id, replayed.Activity.Id.Value }, all.Activities.Select(activity => activity.Id.Value));
            // The March window holds only the played-back activity, care 11.
            ActivitiesListJsonResult march = await com.ActivitiesList(ProfilId, device, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), "date_start", "asc");
            Assert.Equal(11, march.Activities.Single().Care.Id);

            Assert.True((await com.ActivitiesDeleteAll(ProfilId)).Ok);
            Assert.Null((await com.ActivityLast(ProfilId, device)).Activity);
        }

        [Fact]
        public async Task FirmwareIsOfferedAndDownloadedWithItsMd5()
        {
            int device = await LoginAndCheckDevice();
            // From 1.2 the server offers 2.0. Each build file downloads with its md5, and
            // CheckFile accepts the bytes.
            Firmware firmware = (await com.FirmwareCheck(device, "1.2")).Firmware;
            Assert.Equal("2.0", firmware.Version);
            foreach (FirmwareBuildFile file in firmware.FirmwareBuildFiles)
            {
                byte[] bytes = await com.BuildFileDownload(file.Id.Value, file.Md5);
                Assert.NotEmpty(bytes);
                Assert.True(com.CheckFile(bytes, file.Md5));
            }
            // A wrong md5 yields an empty download. At 2.0 no firmware is offered.
            Assert.Empty(await com.BuildFileDownload(firmware.FirmwareBuildFiles[0].Id.Value, "0"));
            Assert.Null((await com.FirmwareCheck(device, "2.0")).Firmware);
        }

        [Fact]
        public async Task RemainingCallsAreAnswered()
        {
            // This check needs no login and returns the translations and the URLs the app uses.
            AppInstallCheckJsonResult install = await com.AppInstallCheck("guid", "maker", "android", "phone", "1920", "1080", "myBelvivex_v1.0.0", "en");
            Assert.True(install.Ok && !install.MustUpgrade);
            Assert.Contains("password", install.Translations.Keys);
            Assert.All(new[] { "sav_phone", "user_manual", "buy" }, key => Assert.Contains(key, install.Urls.Keys));
            Assert.NotNull((await com.LanguageSet("gb")).Translations);
            Assert.Equal("gb", (await com.LanguageGet()).Isolang);
            Assert.True((await com.AppLogCreation(2, "test", "message", "context")).Ok);
            Assert.Equal(6, (await com.PathologiesList()).Pathologies.Count);
            // Listing devices needs a login. After DeviceCheck, the device is the only one listed.
            Assert.False((await com.DevicesList()).Ok);

            int device = await LoginAndCheckDevice();
            Assert.Equal(device, (await com.DevicesList()).Devices.Single().Id);
            Assert.Equal(4, (await com.CaresList(device)).Cares.Count);
            Assert.Equal(2, (await com.CaresListImgs(new List<int> { 11, 21 })).Cares.Count(care => care.Img2 != null));

            Assert.False((await com.SpareCheck("unknown")).Ok);
            // Checking a known spare serial attaches it, so it appears in the list until it is
            // deleted.
            SpareJsonResult spare = await com.SpareCheck("beldario-spare-000001");
            Assert.Equal(spare.Spare.Id, (await com.SparesList()).Spares.Single().Id);
            Assert.True((await com.SpareDeletion(spare.Spare.Id.Value)).Ok);
            Assert.Empty((await com.SparesList()).Spares);

            CsRequest request = (await com.CsRequestCreation()).CsRequest;
            Assert.Equal(CsRequest.STATE_REQUESTED, request.State);
            // A support request is checked by its id and token. A wrong token fails.
            Assert.True((await com.CsRequestCheck(request.Id.Value, request.Token)).Ok);
            Assert.False((await com.CsRequestCheck(request.Id.Value, "bad")).Ok);

            Assert.True((await com.DeviceDeletion(device)).Ok);
            Assert.Empty((await com.DevicesList()).Devices);
        }
    }
}
