using System;
using System.Globalization;
using Android.Util;
using BrimeRel.Droid;
using BrimeRel.i18n;
using Java.Util;

[assembly: Xamarin.Forms.Dependency(typeof(Localize))]
namespace BrimeRel.Droid
{
	/// <summary>
	/// Registered for Xamarin.Forms DependencyService. The culture is worked out from the Android
	/// locale once and cached in m_ci until ResetCultureInfo is called.
	/// </summary>
	public class Localize : ILocalize
	{
		/// <summary>
		/// Set from a setlanguage link in MainActivity. It is only read by ResetCultureInfo, so it
		/// has no effect on an m_ci that is already cached.
		/// </summary>
		public static CultureInfo ForcedLanguage = null;
		private CultureInfo m_ci = null;
		private const string LTAG = "Beldario>>> LocalizeClass";
        /// <summary>
        /// This changes only the calling thread's cultures. Other threads keep their own.
        /// </summary>
        public void SetLocale(CultureInfo ci)
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = ci;
			System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
		}


		public CultureInfo GetCurrentCultureInfo()
		{
			// The locale is read only while nothing is cached. That happens on the first call, or
			// after ResetCultureInfo stored a null ForcedLanguage.
			if (m_ci == null)
			{
				string netLanguage = "en";
				Java.Util.Locale androidLanguage = Java.Util.Locale.Default;
				// Java's Locale.ToString uses underscores, so "zh_TW" becomes "zh-TW" before the
				// table lookup.
				netLanguage = AndroidToDotnetLanguage(androidLanguage.ToString().Replace("_", "-"));
				try
				{
					m_ci = new System.Globalization.CultureInfo(netLanguage);
				}
				catch (CultureNotFoundException)
				{
					Log.Debug(LTAG, "culture catch1");
					// A full tag that .NET rejects falls back to its language part. For example,
					// "pt-XX" gives "pt".
					try
					{
						string fallback = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
						Log.Debug(LTAG, "culture catch1 fallback:" + fallback);
						m_ci = new System.Globalization.CultureInfo(fallback);
					}
					catch (CultureNotFoundException exc)
					{
						Log.Debug(LTAG, "culture catch2 => en " + exc.ToString());
						// Last resort, so the result is never null when the only failures are
						// CultureNotFoundException.
						m_ci = new System.Globalization.CultureInfo("en");
					}
				}
			}
			return m_ci;
		}

		public void ResetCultureInfo()
		{
			// With ForcedLanguage null, the next GetCurrentCultureInfo reads the device locale
			// again.
			m_ci = ForcedLanguage;
		}


		/// <summary>
		/// Script tags are checked before the table. Any tag containing "Hans" gives "zh", and any
		/// containing "Hant" gives "zh-TW".
		/// </summary>
		string AndroidToDotnetLanguage(String androidLanguage)
		{
			String netLanguage = androidLanguage;
			Log.Debug(LTAG, "AndroidToDotnetLanguage  return: " + netLanguage);
			//certain languages need to be converted to CultureInfo equivalent
			if (androidLanguage.Contains("Hans")) netLanguage = "zh";
			else if (androidLanguage.Contains("Hant")) netLanguage = "zh-TW";
			else
			{
				switch (androidLanguage)
				{
					case "ms-BN":               // "Malaysian (Brunei)" not supported .NET culture
					case "ms-MY":               // "Malaysian (Malaysia)" not supported .NET culture
					case "ms-SG":               // "Malaysian (Singapore)" not supported .NET culture
						netLanguage = "ms"; // closest supported
						break;
					case "in-ID":				// "Indonesian (Indonesia)" has different code in  .NET
						netLanguage = "id-ID"; // correct code for .NET
						break;
					case "gsw-CH":				// "Schwiizertüütsch (Swiss German)" not supported .NET culture
						netLanguage = "de-CH"; // closest supported
						break;
					case "zh-TW-#Hans":			// "Chinese (Traditional, Hansified)" not supported .NET culture
						netLanguage = "zh";     // closest supported
						break;
					case "zh-GB-#Hans":         // "Chinese (Simplified, Hansified)" not supported .NET culture
						// same as above
						netLanguage = "zh";
						break;
					case "zh-TW":               // "Chinese (Taiwan)" not supported .NET culture
					case "zh-tw":               // "Chinese (Taiwan)" not supported .NET culture // capitalized incorrectly in Android 2.3
					case "zh-TW-#Hant":         // "Chinese (Traditional, Hantified)" not supported .NET culture
					case "zh-GB-#Hant":         // "Chinese (Simplified, Hantified)" not supported .NET culture
						// same as above
						netLanguage = "zh-TW";
						break;
				}
			}
			Log.Debug(LTAG, "AndroidToDotnetLanguage  return: " + netLanguage);
			return netLanguage;
		}

		/// <summary>
		/// Works on the language part only. "gsw" gives "de-CH"; any other code is returned
		/// unchanged.
		/// </summary>
		string ToDotnetFallbackLanguage(PlatformCulture platCulture)
		{
			String netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two chars, usually);
			Log.Debug(LTAG, "AndroidToDotnetLanguage  return: " + netLanguage);

			if (platCulture.LanguageCode.Contains("Hans")) netLanguage = "zh";
			else if (platCulture.LanguageCode.Contains("Hant")) netLanguage = "zh-TW";
			else
			{
				switch (platCulture.LanguageCode)
				{
					case "gsw": netLanguage = "de-CH"; break;       // equivalent to German (Switzerland) for this app
					case "zh-TW-#Hans": netLanguage = "zh"; break;   // equivalent to "zh" for this app
					case "zh-GB-#Hans": netLanguage = "zh"; break;   // equivalent to "zh" for this app
					case "zh-TW": netLanguage = "zh-TW"; break;   // equivalent to "zh-TW" for this app
					case "zh-tw": netLanguage = "zh-TW"; break;      // equivalent to "zh-TW" for this app
					case "zh-TW-#Hant": netLanguage = "zh-TW"; break;   // equivalent to "zh-TW" for this app
					case "zh-GB-#Hant": netLanguage = "zh-TW"; break;   // equivalent to "zh-TW" for this app
				}
			}
			
			Log.Debug(LTAG, "ToDotnetFallbackLanguage  return: " + netLanguage);
			return netLanguage;
		}
	}
}
