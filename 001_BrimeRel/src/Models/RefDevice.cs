/*
 * Derives a UI scaling factor by comparing the screen size with a 720×1440 reference and keeping
 * the larger of the two ratios. For example, 1080×1920 gives 1.5 against 1.33, so Scaling becomes
 * 1.5.
 */
using Xamarin.Essentials;

namespace BrimeRel.Models {
	public class RefDevice {
		private static double refwidth_m = 720.0;
		private static double refheight_m = 1440.0;
		private static double scaling_m = 1.0;
		public static double Width {
			get { 
				return refwidth_m; }
		}
		public static double Height { get { return refheight_m; } }
		public static double Scaling {
			get { return scaling_m; }
			private set { scaling_m = value;}
		}

		public static void SetScalingFactor(double newwidth,double newheight) {
			double scaling_w = newwidth / Width;
			double scaling_h = newheight / Height;
			if(scaling_w > scaling_h) {
				Scaling = scaling_w;
			} else {
				Scaling = scaling_h;
			}
		}
	}
}
