using BrimeRel.DependencyServices;
using BrimeRel.Resources;
using BrimeRel.Start;
using BrimeRel.Views;
using Xamarin.Forms;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>The start: the app launched from SplashActivity on a fresh phone, as the start program launches it.</summary>
    [Collection("Forms")]
    public class StartTests
    {
        [Fact]
        public void FreshPhoneShowsTheLoginPageUnderThePrivacyPolicyDialog()
        {
            using (var phone = new Phone())
            {
                phone.Launch();

                Assert.Equal("MainActivity", Android.App.AndroidHost.CurrentActivity.GetType().Name);
                var login = Assert.IsType<LoginScreen>(phone.Pages[0]);
                Assert.IsType<PrivacyPolicyDialogPage>(phone.TopPage);
                Assert.Equal(phone.ServerUrl, ObviFen.BeldarioServerCom.UrlBase);
                Assert.IsType<CustomEntry>(login.FindByName("email"));
                Assert.True(login.FindByName<Entry>("password").IsPassword);
                Assert.Equal(AppResources.connect, login.FindByName<Button>("connectbtn").Text);
                Assert.Equal(AppResources.signUp, login.FindByName<Button>("newbtn").Text);
                Assert.Equal((Color)Application.Current.Resources["PassiveColor"], login.FindByName<Button>("newbtn").TextColor);
            }
        }
    }
}
