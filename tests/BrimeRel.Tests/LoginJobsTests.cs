/*
 * Runs the login screen's jobs on a Phone driven by text commands (tap, type, back, show) against
 * the test server, then checks the page on top, App's fields, Preferences and the server's mails.
 * Two tests reuse one data directory across two Phone instances to check what lasts from one start
 * to the next, and delete it in finally even when an assertion fails. The second half checks the
 * rules: refusing the policy, no network, a required upgrade (run in a child process because the
 * app ends its own process there), entry checks, several profiles, a kept password and a wrong
 * reset code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;
using Xunit;
using static BrimeRel.Tests.PhoneCommands;

namespace BrimeRel.Tests
{
    /// <summary>The privacy policy, the app's registration, login, the forgotten password, logout and quit,
    /// run from the start on a new user's phone, then the rules they rest on.</summary>
    [Collection("Forms")]
    public class LoginJobsTests
    {
        [Fact]
        public void FirstRunAsksToAcceptThePrivacyPolicyOnce()
        {
            // One directory for both starts, so the second start sees the acceptance the first one
            // stored.
            string data = NewDataDirectory();
            try
            {
                using (var phone = new Phone(data))
                {
                    phone.Launch();
                    // The app's server client is pointed at this phone's test server.
                    Assert.Equal(phone.ServerUrl, ObviFen.BeldarioServerCom.UrlBase);
                    phone.Run("tap Read the privacy policy");
                    Assert.IsType<PrivacyPolicyPage>(phone.TopPage);
                    // Back from the policy page returns to the question, where Accept opens the
                    // login screen.
                    phone.Run("back", "tap Accept");
                    Assert.IsType<LoginScreen>(phone.TopPage);
                    Assert.True(App.HasAcceptPP);
                }
                using (var phone = new Phone(data))
                {
                    phone.Launch();
                    // The second start on the same data skips the question; the policy stays
                    // reachable from the login screen's link.
                    Assert.IsType<LoginScreen>(phone.TopPage);
                    phone.Run("tap Privacy policy");
                    Assert.IsType<PrivacyPolicyPage>(phone.TopPage);
                }
            }
            finally
            {
                // Deleted recursively here, so a failed assertion leaves no folder behind.
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void LoginScreenRegistersTheAppAndKeepsTheServersUrls()
        {
            using (Phone phone = OnLoginScreen())
            {
                // These values come from the test server's answer to the app's registration, made
                // while the login screen opens.
                Assert.True(App.appParam.IsAppChecked);
                Assert.Equal("+44 20 7946 0000", App.appParam.SAVPhone);
                Assert.Equal("https://manual.example/beldario", App.appParam.UserGuideUrl);
                Assert.Equal("https://shop.example/beldario", App.appParam.ShopUrl);
                // "show" prints the screen; no running indicator may be left once registration is
                // done.
                Assert.DoesNotContain("ActivityIndicator \"running\"", phone.Run("show"));
            }
        }

        [Fact]
        public void LoginOpensHomeOnTheAccountsOnlyProfile()
        {
            using (Phone phone = OnLoginScreen())
            {
                phone.Run("type email " + Email, "type password " + Password, "tap Connect");
                Assert.IsType<RealHomePage>(phone.TopPage);
                Assert.Equal("Alice", App.currentUser.FirstName);
                // The email used is kept under "lastUserEmail".
                Assert.Equal(Email, Preferences.Get("lastUserEmail", ""));
            }
        }

        [Fact]
        public void ForgottenPasswordMailsACodeThatGetsANewPassword()
        {
            using (Phone phone = OnLoginScreen())
            {
                phone.Run("type email " + Email, "tap Forgotten password?");
                // The code is the first run of six digits in the latest mail.
                string code = Regex.Match(phone.Server.Mails().Last().Text, @"\d{6}").Value;
                Assert.Contains(ServerTraduction.GetValue("newpwdsent"), phone.Run("type popUpEntry " + code, "tap OK"));
                // The new password is taken from the next mail, as the text after its first ": ".
                string newPassword = phone.Server.Mails().Last().Text.Split(": ")[1];
                phone.Run("tap OK", "type password " + newPassword, "tap Connect");
                Assert.IsType<RealHomePage>(phone.TopPage);
            }
        }

        [Fact]
        public void BackFromHomeLogsOutAndBackFromLoginQuits()
        {
            // The console is off, so after login the console search finds nothing.
            using (Phone phone = OnLoginScreen(consoleOn: false))
            {
                phone.Run("type email " + Email, "type password " + Password, "tap Connect");
                // Advancing the Forms clock 7 seconds ends the search; Cancel closes its popup and
                // back leaves Home.
                FormsHost.Advance(TimeSpan.FromSeconds(7)); // the console search ends: none found
                phone.Run("tap Cancel", "back");
                Assert.IsType<LoginScreen>(phone.TopPage);
                // The server confirms the session is closed, not just the page.
                Assert.False(App.com.ProfilsList().Result.IsLogged);
                phone.Run("back");
                // Back from the login screen ends the app.
                Assert.False(phone.Running);
            }
        }

        // ---- The rules ----

        [Fact]
        public void RefusingThePrivacyPolicyEndsTheApp()
        {
            using (var phone = new Phone())
            {
                phone.Launch();
                phone.Run("tap Refuse");
                Assert.True(phone.Ended);
                Assert.False(App.HasAcceptPP);
            }
        }

        [Fact]
        public void RegistrationReportsNoNetworkAndARequiredUpgrade()
        {
            // With the network off, registration fails at Accept, and again on Retry after
            // Connect.
            using (var phone = new Phone(networkOn: false))
            {
                phone.Launch();
                Assert.Contains(ServerTraduction.GetValue("servernetworkerror"), phone.Run("tap Accept"));
                // Retry after Connect: the server still cannot be reached, and the app says so again.
                phone.Run("tap Cancel", "type email " + Email, "type password " + Password, "tap Connect", "tap " + ServerTraduction.GetValue("retry"));
                // The retry answers later, so the test polls until the popup's OK button appears.
                Assert.True(ConnectDeviceTests.Until(phone, () => phone.Find(ServerTraduction.GetValue("ok")) != null));
                Assert.Equal(ServerTraduction.GetValue("servernetworkerror"), ConnectDeviceTests.PopupMessage(phone));
                Assert.True(phone.Running);
            }
            using (var phone = new Phone())
            {
                // With the server's minimum version raised to 2.0, the registration answer makes
                // the app require an upgrade.
                phone.Server.MinAppVersion = "2.0";
                phone.Launch();
                Assert.Contains(ServerTraduction.GetValue("appupgradereq"), phone.Run("tap Accept"));
                Assert.Equal(AppParam.UpgradeState.YES, App.appParam.IsUpdateRequired);

                // OK opens the store's page and ends the app's process (System.Environment.Exit): the start, run apart, shows it.
                var start = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll"))
                    { RedirectStandardInput = true, RedirectStandardOutput = true };
                // The child host is pointed at the same test server through its setting.
                start.Environment[Phone.ServerUrlSetting] = phone.ServerUrl;
                using (var host = System.Diagnostics.Process.Start(start))
                {
                    host.StandardInput.Write("tap Accept\ntap OK\n");
                    // Closing input lets the child read both commands and stop.
                    host.StandardInput.Close();
                    // The output tail shows the app ending its process after OK and opening the
                    // store page.
                    Assert.EndsWith("> tap OK\n(the app ended its process)\nopened elsewhere: android.intent.action.VIEW market://details?id=com.beldario.mybelvivex\n",
                        host.StandardOutput.ReadToEnd());
                }
            }
        }

        [Fact]
        public void LoginChecksEachEntryThenThePassword()
        {
            using (Phone phone = OnLoginScreen())
            {
                // Order of checks: missing email, then an email without an at sign, then a missing
                // password, then the server's refusal of a wrong password.
                Assert.Contains(ServerTraduction.GetValue("emailmissing"), phone.Run("tap Connect"));
                Assert.Contains(ServerTraduction.GetValue("invalidentry"), phone.Run("type email demo.example.org", "tap Connect"));
                Assert.Contains(ServerTraduction.GetValue("pwdmissing"), phone.Run("type email " + Email, "tap Connect"));
                Assert.Contains("\"Wrong email or password.\"", phone.Run("type password wrong", "tap Connect"));
                Assert.IsType<LoginScreen>(phone.TopPage);
            }
        }

        [Fact]
        public void LoginWithSeveralProfilesOpensTheProfileList()
        {
            using (Phone phone = OnLoginScreen())
            {
                // A separate client logs in and adds a second profile, Tom Martin, before the app
                // logs in.
                var com = ObviFen.BeldarioServerCom.GetInstance(true);
                Assert.True(com.Login(Email, Password).Result.Ok);
                Assert.True(com.ProfilEdition("Tom", "Martin").Result.Ok);
                phone.Run("type email " + Email, "type password " + Password, "tap Connect");
                Assert.IsType<ProfileListPage>(phone.TopPage);
                Assert.Equal(2, App.currentAccount.ProfileList.Count);
            }
        }

        [Fact]
        public void KeptPasswordIsRenewedAtLoginAndFilledInAtTheNextStart()
        {
            string data = NewDataDirectory();
            try
            {
                using (Phone phone = OnLoginScreen(data))
                {
                    // An old password is stored DES-encrypted with App.secretkey; after login it
                    // must hold the password just typed.
                    Preferences.Set("lastUserPwd", Crypto.DESEncrypt("an-old-password", App.secretkey));
                    phone.Run("type email " + Email, "type password " + Password, "tap Connect");
                    Assert.Equal(Password, Crypto.DESDecrypt(Preferences.Get("lastUserPwd", ""), App.secretkey));
                }
                using (var phone = new Phone(data))
                {
                    phone.Launch();
                    // The next start fills the password entry from the kept value, so Connect
                    // alone logs in.
                    Assert.Contains("password CustomEntry \"" + Password + "\"", phone.Run("show"));
                    phone.Run("tap Connect");
                    Assert.IsType<RealHomePage>(phone.TopPage);
                }
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void PasswordResetRefusesAnEmptyOrWrongCode()
        {
            using (Phone phone = OnLoginScreen())
            {
                phone.Run("type email " + Email, "tap Forgotten password?");
                // OK with no code is refused; a wrong code is refused too and the entry is
                // cleared.
                Assert.Contains(ServerTraduction.GetValue("saventryerror"), phone.Run("tap OK"));
                string screen = phone.Run("type popUpEntry 000000", "tap OK");
                Assert.Contains("popUpEntry CustomEntry \"\"", screen);
                Assert.Contains(ServerTraduction.GetValue("saventryerror"), screen);

                // Given up, the reset leaves Sign up to open the sign-up page.
                phone.Run("tap Cancel", "tap Sign up");
                // After Cancel, Sign up opens the sign-up page.
                Assert.IsType<CustomerPage>(phone.TopPage);
            }
        }
    }
}
