/*
 * Drives the app on a simulated phone with scripted commands such as "tap", "type", "hold", "back"
 * and "show", and checks the top page, the text "show" returns and what the server stores.
 * SignUpPage, AccountPage and OpenAccount build each test's starting point, and every phone is
 * disposed by its using block. ServerProfiles asks through App.com, so it only works while the app
 * is logged in. The secure-access test seeds preferences with one phone on a fresh data directory,
 * reopens that directory with a second phone, and deletes it in a finally block.
 */
using System.Linq;
using System.Threading.Tasks;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.Views;
using Xamarin.Essentials;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;
using static BrimeRel.Tests.PhoneCommands;

namespace BrimeRel.Tests
{
    /// <summary>Sign-up, the account's view and edit, the patient profiles (list, select, create, edit, delete),
    /// run from the start on a new user's phone, then the rules they rest on.</summary>
    [Collection("Forms")]
    public class AccountJobsTests
    {
        // What the server now holds for the account the app is logged in to, asked with the app's own session.
        static ObviFen.Profil[] ServerProfiles() => Task.Run(() => App.com.ProfilsList()).Result.Profils.ToArray();

        static Phone SignUpPage()
        {
            // Asserting the customer page here means later "type" commands fill the sign-up form.
            Phone phone = OnLoginScreen();
            phone.Run("tap Sign up");
            Assert.IsType<CustomerPage>(phone.TopPage);
            return phone;
        }

        // Logged in to the seeded account, on its account page.
        static Phone AccountPage(string dataDirectory = null)
        {
            // A null dataDirectory is passed on as is; only the secure-access test passes its own
            // directory, to reuse the preferences written there.
            Phone phone = OnLoginScreen(dataDirectory);
            phone.Run("type email " + Email, "type password " + Password, "tap Connect");
            return OpenAccount(phone);
        }

        // From Home to the account page. Home connects to the console first and opens the tapped tile once connected;
        // while the connection hangs, a user taps again, and Home lets the fourth tap through.
        static Phone OpenAccount(Phone phone)
        {
            phone.Run("tap Account");
            // Waits at most six one-second steps and stops as soon as Home is left. The loop below
            // then adds up to three taps, so the last one is the fourth tap in all.
            for (int second = 0; second < 6 && phone.TopPage is RealHomePage; second++)
                phone.Run("wait 1");
            for (int tap = 0; tap < 3 && phone.TopPage is RealHomePage; tap++)
                phone.Run("tap Account");
            // Fails when neither the waiting nor the extra taps got past Home.
            Assert.IsType<CustomerPage>(phone.TopPage);
            return phone;
        }

        [Fact]
        public void SignUpCreatesTheAccountThenCompletesItsMainProfile()
        {
            using (Phone phone = SignUpPage())
            {
                // The two passwords differ (secret12 and secret21), so Save must stay on the form
                // and show the mismatch label.
                phone.Run("type lastname Martin", "type firstname Lucy", "type email lucy@example.org",
                    "type password secret12", "type password2 secret21", "tap savebtn");
                Assert.Contains("Label \"" + Text("pwderrormatching") + "\"", phone.Run("show"));
                phone.Run("type password2 secret12", "tap savebtn");
                // Once the passwords match, Save creates the account and opens the edition of its
                // main profile.
                Assert.IsType<RealProfileEditionPage>(phone.TopPage);
                phone.Run("type height 170", "type weight 60", "tap sex", "tap " + Text("female"), "tap pathology",
                    "tap " + Text("pathology2"), "tap savebtn");

                Assert.IsType<RealHomePage>(phone.TopPage);
                Assert.Equal("Lucy", App.currentUser.FirstName);
                // Sign-up leaves exactly one profile on the server. The test expects Sex 2 after
                // choosing female, and the pathology named "pathology_2" after choosing the item
                // labelled Text("pathology2").
                ObviFen.Profil profile = Assert.Single(ServerProfiles());
                Assert.Equal(("Lucy", "Martin", 2, 170, 60, "pathology_2"),
                    (profile.Firstname, profile.Lastname, profile.Sex, profile.Size, profile.Weight, profile.Pathology.Name));
            }
        }

        [Fact]
        public void AccountEditionSavesOnTheCurrentPassword()
        {
            using (Phone phone = AccountPage())
            {
                // Save asks for the current password in a popup, and "demo" is not it.
                phone.Run("tap Modify", "type firstname Alicia", "tap savebtn", "type popUpEntry demo", "tap OK");
                Assert.Contains("The current password is wrong.", phone.Run("show"));
                // OK closes the error, and the second Save with the real password goes through.
                phone.Run("tap OK", "tap savebtn", "type popUpEntry " + Password, "tap OK");

                // After a successful save the page is read-only again.
                Assert.True(((ViewModels.CustomerViewModel)phone.TopPage.BindingContext).IsInputTransparent);
                Assert.Contains("firstname CustomEntry \"Alicia\"", phone.Run("show"));
                // A fresh login proves the new first name reached the server and is not only on
                // screen.
                Assert.Equal("Alicia", Task.Run(() => App.com.Login(Email, Password)).Result.Customer.Firstname);
                phone.Run("tap Profiles");
                Assert.IsType<ProfileListPage>(phone.TopPage);
            }
        }

        [Fact]
        public void ProfilesAreAddedModifiedDeletedAndLaunched()
        {
            using (Phone phone = AccountPage())
            {
                // The first name is typed in lower case, but later steps tap and query "Bob", so
                // the test expects the saved name to be capitalised.
                phone.Run("tap Profiles", "tap " + Text("newuser"), "type lastname Martin", "type firstname bob",
                    "type height 120", "tap savebtn");
                phone.Run("tap Bob", "tap Modify", "type weight 25", "tap savebtn");
                Assert.Contains("Label \"Bob\"", phone.Run("show"));
                // Editing only the weight keeps the height given at creation: (120, 25).
                Assert.Equal((120, 25), ServerProfiles().Where(profile => profile.Firstname == "Bob").Select(profile => (profile.Size, profile.Weight)).Single());

                // A 3.5-second hold followed by OK deletes the profile. Only the seeded Alice is
                // left on the server.
                phone.Run("hold 3.5 Bob", "tap OK");
                Assert.DoesNotContain("Label \"Bob\"", phone.Run("show"));
                Assert.Equal(new[] { "Alice" }, ServerProfiles().Select(profile => profile.Firstname));

                // Selecting a profile goes back to Home with that profile as the current user.
                phone.Run("tap " + Text("selectprofile"));
                Assert.IsType<RealHomePage>(phone.TopPage);
                Assert.Equal("Alice", App.currentUser.FirstName);
            }
        }

        [Fact]
        public void SelectingAnotherProfileLeavesTheCurrentOneAndTheList()
        {
            // Back from the list to the account page, then in the list again.
            using (Phone phone = AccountPage())
            {
                // Tapping Bob in the list and going back does not change the current user.
                phone.Run("tap Profiles", "tap " + Text("newuser"), "type lastname Martin", "type firstname bob", "tap savebtn",
                    "back", "tap Profiles", "tap Bob", "back");
                Assert.Equal("Alice", App.currentUser.FirstName);
            }
            // Right after the sign-up and its main profile.
            using (Phone phone = SignUpPage())
            {
                // Only the height is filled in for the main profile before saving.
                phone.Run("type lastname Martin", "type firstname Lucy", "type email lucy@example.org", "type password secret12",
                    "type password2 secret12", "tap savebtn", "type height 170", "tap savebtn");
                // OpenAccount is needed here as well, to get past Home's connection wait.
                OpenAccount(phone).Run("tap Profiles", "tap " + Text("newuser"), "type lastname Martin", "type firstname bob",
                    "tap savebtn", "tap Bob");
                // The list keeps the sign-up profile first, and tapping Bob still leaves Lucy as
                // the current user.
                Assert.Equal(new[] { "Lucy", "Bob" }, App.currentAccount.ProfileList.Select(profile => profile.FirstName));
                Assert.Equal("Lucy", App.currentUser.FirstName);
            }
        }

        [Fact]
        public void SignUpChecksEachFieldInTurnBeforeCallingTheServer()
        {
            using (Phone phone = SignUpPage())
            {
                // What the user changes, then the label Save shows.
                (string change, string label)[] steps =
                {
                    ("show", Text("firstnamemissing")), ("type firstname L<ucy", Text("lastnamemissing")),
                    ("type lastname Mar}tin", Text("firstnamenotvalid")), ("type firstname Lucy", Text("lastnamenotvalid")),
                    ("type lastname Martin", Text("emailmissing")),
                    ("type email lucy @example.org", Text("email") + " : " + Text("invalidentry")),
                    ("type email lucy@example.org", Text("pwdmissing")), ("type password secret12", Text("pwdmissing")),
                };
                // Each step applies its change, taps Save and expects one label. The order shows
                // the check sequence: first name missing, last name missing, first name invalid,
                // last name invalid, email missing, email invalid, password missing. With only the
                // first password typed, "pwdmissing" still shows.
                foreach ((string change, string label) in steps)
                    Assert.Contains("Label \"" + label + "\"", phone.Run(change, "tap savebtn"));
                // No step got past validation, so the sign-up page is still on top.
                Assert.IsType<CustomerPage>(phone.TopPage);
            }
        }

        [Fact]
        public void SignUpWithARegisteredEmailSaysSoAndClearsIt()
        {
            using (Phone phone = SignUpPage())
            {
                // Email is the seeded account's address, so the server refuses the sign-up.
                phone.Run("type lastname Martin", "type firstname Lucy", "type email " + Email, "type password secret12",
                    "type password2 secret12", "tap savebtn");
                Assert.Contains(Text("alreadyRegisteredEmail"), phone.Run("show"));
                // After OK, the email field comes back empty.
                Assert.Contains("email CustomEntry \"\"", phone.Run("tap OK"));
            }
        }

        [Fact]
        public void ProfileEditionChecksTheNames()
        {
            using (Phone phone = AccountPage())
            {
                phone.Run("tap Profiles", "tap " + Text("newuser"));
                // The profile form checks names in the same order as sign-up.
                Assert.Contains("Label \"" + Text("firstnamemissing") + "\"", phone.Run("tap savebtn"));
                Assert.Contains("Label \"" + Text("lastnamemissing") + "\"", phone.Run("type firstname B{ob", "tap savebtn"));
                // The invalid-name messages appear in a popup, which the next step closes with
                // "tap OK".
                Assert.Contains(Text("firstnamenotvalid"), phone.Run("type lastname Mar<tin", "tap savebtn"));
                Assert.Contains(Text("lastnamenotvalid"), phone.Run("tap OK", "type firstname Bob", "tap savebtn"));
                Assert.IsType<RealProfileEditionPage>(phone.TopPage);

                // A height that is not a whole number is refused with the error, the form left to correct.
                phone.Run("tap OK", "type lastname Martin", "type height 170.5", "tap savebtn");
                // A non-integer height is refused with a message starting with the network-error
                // text.
                Assert.StartsWith(Text("servernetworkerror"), PopupMessage(phone));
                phone.Run("tap OK", "type height 170");
                // Without network, Cancel on the error gives the form back.
                EssentialsHost.NetworkAccess = NetworkAccess.None;
                phone.Run("tap savebtn");
                // Waits until the popup shows exactly the network-error text.
                Assert.True(Until(phone, () => PopupMessage(phone) == Text("servernetworkerror")));
                phone.Run("tap " + Text("cancel"));
                // After Cancel, the height entry accepts input again.
                Assert.False(phone.Find("height").InputTransparent);
                // Turns the network back on before the remaining checks.
                EssentialsHost.NetworkAccess = NetworkAccess.Internet;
                Assert.IsType<RealProfileEditionPage>(phone.TopPage);
                // Neither failed save created a profile: only the main one is on the server.
                Assert.Single(ServerProfiles());
            }
        }

        [Fact]
        public void SecureAccessAsksTheRememberedPasswordToModifyAnotherProfile()
        {
            // A fresh data directory, which the finally block deletes even if the test fails.
            string data = NewDataDirectory();
            try
            {
                // This first phone only writes the preferences and is disposed before the second
                // phone opens the same directory.
                using (new Phone(data))
                {
                    // An earlier start left secure access on (the settings' switch) and a password remembered.
                    Preferences.Set("secureaccess", true);
                    // The remembered password is stored DES-encrypted with App.secretkey. It
                    // differs from the account's real Password.
                    Preferences.Set("lastUserPwd", Crypto.DESEncrypt("old-password", App.secretkey));
                }
                using (Phone phone = AccountPage(data))
                {
                    // The main profile opens for editing without a password prompt.
                    phone.Run("tap Profiles", "tap Modify");
                    Assert.IsType<RealProfileEditionPage>(phone.TopPage);
                    phone.Run("back", "tap " + Text("newuser"), "type lastname Martin", "type firstname Bob", "tap savebtn");
                    // Editing another profile asks for a password, and the remembered old-password
                    // is refused with errorauthent.
                    phone.Run("tap Bob", "tap Modify", "type popUpEntry old-password", "tap OK");
                    Assert.Contains(Text("errorauthent"), phone.Run("show"));
                    // The account's real password is accepted, and the form opens on Bob.
                    phone.Run("tap OK", "type popUpEntry " + Password, "tap OK");
                    Assert.Contains("firstname CustomEntry \"Bob\"", phone.Run("show"));
                }
            }
            finally
            {
                System.IO.Directory.Delete(data, true);
            }
        }
    }
}
