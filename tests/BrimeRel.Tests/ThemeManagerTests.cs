using System.Collections.Generic;
using System.IO;
using BrimeRel.DependencyServices;
using BrimeRel.Themes;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>ThemeManager: the first load merges the chosen theme into the app's resources; a later change goes to the platform.</summary>
    [Collection("Forms")]
    public class ThemeManagerTests
    {
        private sealed class ThemeUtils : IThemeUtils
        {
            public readonly List<int> Changes = new List<int>();
            public void ChangeToTheme(int theme) => Changes.Add(theme);
        }

        public ThemeManagerTests()
        {
            EssentialsHost.AppDataDirectory = Directory.CreateTempSubdirectory().FullName;
            FormsHost.RunPending();
            new Application();
            ThemeManager.firstload_m = true;
        }

        [Fact]
        public void FirstLoadMergesTheThemeWhoseValuesAndImagesTheCodeReads()
        {
            ThemeManager.ChangeTheme(ThemeManager.Themes.Mask);

            Assert.Equal(new Mask()["BackgroundColor"], (Color)Application.Current.Resources["BackgroundColor"]);
            Assert.Equal(20d, (double)Application.Current.Resources["size55Pts"]);
            Assert.IsType<Style>(Application.Current.Resources["valveNA"]);
            Assert.Equal("mask", ThemeManager.CurrentThemeFile());
            using (Stream stream = typeof(ThemeManager).Assembly.GetManifestResourceStream("BrimeRel.Images." + ThemeManager.CurrentThemeFile() + ".love.png"))
                Assert.NotNull(SKBitmap.Decode(stream));
        }

        [Fact]
        public void LaterChangeIsHandedToThePlatformAndStored()
        {
            var platform = new ThemeUtils();
            App.MyThemeUtils = platform;

            ThemeManager.ChangeTheme(ThemeManager.Themes.BeldarioV1);
            ThemeManager.ChangeTheme(ThemeManager.Themes.Mask);

            Assert.Equal(new[] { (int)ThemeManager.Themes.Mask }, platform.Changes);
            Assert.Equal(ThemeManager.Themes.Mask, ThemeManager.CurrentTheme());
            Assert.True(ThemeManager.firstload_m);
        }
    }
}
