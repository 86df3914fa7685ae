using BrimeRel.Models;

namespace BrimeRel.Views
{
    // Members of the session page that its code-behind (SessionPage.xaml.cs) uses and no file declares.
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
