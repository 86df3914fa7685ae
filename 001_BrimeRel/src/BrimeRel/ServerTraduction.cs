/*
 * XAML markup extension and static helper that look a key up first in the server translations held
 * in Current, then in the app's resource strings for the current culture, and finally fall back to
 * the key itself.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LanguageResource;
using System.Resources;
using System.Collections.Generic;

namespace BrimeRel.Models
{
	[ContentProperty("Text")] 
	public class ServerTraduction : IMarkupExtension
	{
		public string Text { get; set; }
		public static Dictionary<string, string> Current;
		public object ProvideValue(IServiceProvider serviceProvider)
		{
			string val = null;
            if (Text == null)
            {
                return string.Empty;
               
            }
			// Any lookup exception, such as a missing key or Current still being null, switches to
			// the resource fallback.
			try
			{	
				val = Current[Text];

                
			}
			catch (Exception ex)
			{
                val = TranslateExtension.ResMgr.Value.GetString(Text, DependencyService.Get<ILocalize>().GetCurrentCultureInfo());

                if (val == null)
                {
                    val = Text;
                }
		


			}

 			// Carriage returns are stripped here only; GetValue returns its text unchanged.
 			val = val?.Replace("\r","");
                
			
			return val; 

		}
		public static string GetValue(string key)
		{
			string val = null;
			if (key == null) {
				return string.Empty;

			}
			try
			{
				val = Current[key];


			}
			catch (Exception ex)
			{
				val = TranslateExtension.ResMgr.Value.GetString(key, DependencyService.Get<ILocalize>().GetCurrentCultureInfo());
				if (val == null)
				{
					val = key;
				}


			}

			return val;
		}
}
}
