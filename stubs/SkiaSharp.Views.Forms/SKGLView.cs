// Stand-in for SkiaSharp.Views.Forms: SKGLView, which the project only creates (new SKGLView()) and never shows or paints on.
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKGLView : View
    {
    }
}
