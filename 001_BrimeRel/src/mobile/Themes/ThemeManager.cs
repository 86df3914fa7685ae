/*
 * Picks the app's theme, saves it in preferences under "LastTheme" and applies it. ChangeTheme
 * empties the application's merged dictionaries and then uses the shared static flag firstload_m
 * to choose a path. When the flag is set, it merges the matching dictionary directly and clears
 * the flag. Otherwise it hands the theme number to App.MyThemeUtils and sets the flag again, and
 * on iOS the flag is always forced on. LoadTheme reapplies the saved theme, and the other helpers
 * map the saved value or a model string to a theme.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BrimeRel.Themes
{
    public class ThemeManager
    {
        /// <summary>
        /// Because the flag flips on each non-iOS call that gets past the null check, calls in a
        /// row switch between direct merging and the platform utilities.
        /// </summary>
        public static Boolean firstload_m = true;

        public enum Themes {BeldarioV1 = 0, Mask = 1};

        public static void ChangeTheme(Themes theme)
        {
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

            if (mergedDictionaries != null)
            {
                // The clear runs before either branch, so on the delegated path this method adds
                // no dictionary.
                mergedDictionaries.Clear();

                Preferences.Set("LastTheme", (int)theme);  // Store the selected theme

                // On iOS the resource dictionaries are always merged directly
                if (Xamarin.Forms.Device.RuntimePlatform == "iOS") {
                      firstload_m = true;
                }

                // The first load merges the dictionaries directly; later changes
                // are handed to the platform theme utilities.
                if (firstload_m)
                {
                    switch (theme)
                    {
                        case Themes.BeldarioV1:
                            mergedDictionaries.Add(new BeldarioV1());
                            break;
                        case Themes.Mask:
                            mergedDictionaries.Add(new Mask());
                            break;
                        // This case is reached only by integers outside the enum, such as a saved
                        // 7 cast back in CurrentTheme, and it falls back to BeldarioV1.
                        default:
                            theme = Themes.BeldarioV1;
                            mergedDictionaries.Add(new BeldarioV1());
                            break;
                    }

                    firstload_m = false;
                } else {
                    App.MyThemeUtils.ChangeToTheme((int)theme);
                    firstload_m = true;
                }
            }
        }
      
        public static void LoadTheme() {
            ChangeTheme(ThemeManager.CurrentTheme());
        }

        public static Themes CurrentTheme()
        {
            return (Themes)Preferences.Get("LastTheme", (int)Themes.BeldarioV1);
        }

        public static string CurrentThemeFile()
        {
            var current = Preferences.Get("LastTheme", (int)Themes.BeldarioV1);

            string themefile = "";
            switch (current)
            {
                case (int)Themes.BeldarioV1:
                    themefile = "beldarioV1";
                    break;
                case (int)Themes.Mask:
                    themefile = "mask";
                    break;
                default:
                    themefile = "beldarioV1";
                    break;
            }

            return themefile;
        }

        public static Themes ThemesFromDeviceModel(string model)
        {
            // The key value "mask" in the model determines if we need
            // to switch to the Mask theme.
            if (model.Contains("mask"))
            {
                return ThemeManager.Themes.Mask;
            }
            else
            {
                return ThemeManager.Themes.BeldarioV1;
            }
        }
    }
}
