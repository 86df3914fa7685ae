using System;

namespace BrimeRel.i18n
{
    /// <summary>A platform's culture name ("gsw_CH", "zh-Hant-TW") and its language code, the part before the first dash.</summary>
    public class PlatformCulture
    {
        /// <summary>
        /// "gsw_CH" gives "gsw" and "zh-Hant-TW" gives "zh". With no dash, or a dash at index 0,
        /// the whole string is returned.
        /// </summary>
        public PlatformCulture(string platformCultureString)
        {
            string platformString = platformCultureString.Replace("_", "-");
            int dashIndex = platformString.IndexOf("-", StringComparison.Ordinal);
            LanguageCode = dashIndex > 0 ? platformString.Substring(0, dashIndex) : platformString;
        }

        public string LanguageCode { get; private set; }
    }
}
