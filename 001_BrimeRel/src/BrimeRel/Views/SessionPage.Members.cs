using BrimeRel.Models;

namespace BrimeRel.Views
{
    // The session page's gauge length and drawing scale, for its code-behind (SessionPage.xaml.cs).
    public partial class SessionPage
    {
        /// <summary>The length the gauge turns over once (AngleToSecond, SecondToAngle), in seconds.</summary>
        public enum Duration
        {
            DURATION_01 = 60
        }

        /// <summary>The drawing's scale on this screen, as the other pages that draw with SkiaSharp take it.</summary>
        private static readonly double skiascaling = RefDevice.Scaling;
    }
}
