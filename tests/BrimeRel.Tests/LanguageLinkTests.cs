using BrimeRel.Resources;
using BrimeRel.Start;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>The app opened from the link nordatra-open://setlanguage?language=XX takes that language.</summary>
    [Collection("Forms")]
    public class LanguageLinkTests
    {
        const string Link = "nordatra-open://setlanguage?language=";

        [Fact]
        public void FrenchLinkSetsTheCultureAndTheServersTexts()
        {
            using (var phone = new Phone())
            {
                phone.Launch(Link + "fr");
                // Run returns what the last screen shows, and that is checked for the French
                // label.
                string home = phone.Run("tap Accept", "type email " + PhoneCommands.Email, "type password " + PhoneCommands.Password, "tap connectbtn");

                Assert.Equal("fr", App.appParam.Langue);
                Assert.Equal("fr", AppResources.Culture.Name);
                // The server answered the registration check in the language sent: its French texts are on Home.
                Assert.Contains("SoundButton \"Soins\"", home);
            }
        }

        [Fact]
        public void UnknownLanguageKeepsThePhonesLanguage()
        {
            using (var phone = new Phone())
            {
                phone.Launch(Link + "de");
                // "de" is not taken, so the phone's language "en" stays.
                Assert.Equal("en", App.appParam.Langue);
            }
        }
    }
}
