using System;
using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>A grid that its Android renderer makes focusable; the renderer gives it the focus on MyFocusRequested.</summary>
    public class CustomGrid : Grid
    {
        public event EventHandler MyFocusRequested;
    }
}
