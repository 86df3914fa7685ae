/*
 * Builds the Mask resource dictionary by loading its compiled XAML resources when it is
 * constructed.
 */
using BrimeRel.Themes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Themes
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Mask : ResourceDictionary
	{
		public Mask()
		{
			InitializeComponent();
		}
	}
}
