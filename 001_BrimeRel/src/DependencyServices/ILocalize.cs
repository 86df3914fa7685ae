using System.Globalization;

// In the root namespace: the only one that every caller sees (App, the view models, ServerTraduction in BrimeRel.Models,
// and the Android Localize in BrimeRel.Android).
namespace BrimeRel
{
    /// <summary>The phone's language, as a culture.</summary>
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
        void ResetCultureInfo();
    }
}
