// Stand-in for SkiaSharp.Views.Forms: SKCanvasView, a Forms view that paints on a real raster SKSurface.
// InvalidateSurface() asks for a paint, which runs on the main thread (as the platform's draw pass does) and raises
// PaintSurface with a surface of the view's size (Width/Height: its requested size, or the size the host laid out;
// DefaultSize when it has none); the surface keeps what was drawn until the next paint.
// Touches come from the host (SendTouch) when EnableTouchEvents is set; the host reads what it shows with Snapshot.
using System;
using System.Threading;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        // The size in pixels of a surface for a view that has no size.
        static readonly SKSizeI DefaultSize = new SKSizeI(720, 720);

        SKSurface _surface;
        SKImageInfo _info;
        int _paintRequested;

        public bool EnableTouchEvents { get; set; }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public event EventHandler<SKTouchEventArgs> Touch;

        public void InvalidateSurface()
        {
            if (Interlocked.Exchange(ref _paintRequested, 1) == 0)
                Device.BeginInvokeOnMainThread(Paint);
        }

        // Host-facing: a touch of the user on the view; answers whether a handler handled it.
        public bool SendTouch(SKTouchAction actionType, SKPoint location)
        {
            if (!EnableTouchEvents)
                return false;
            var args = new SKTouchEventArgs(actionType, location);
            Touch?.Invoke(this, args);
            return args.Handled;
        }

        // Host-facing: what the view shows, as last painted (null before its first paint).
        public SKImage Snapshot()
        {
            return _surface?.Snapshot();
        }

        void Paint()
        {
            Volatile.Write(ref _paintRequested, 0);
            var size = Width > 0 && Height > 0 ? new SKSizeI((int)Math.Round(Width), (int)Math.Round(Height)) : DefaultSize;
            if (_surface == null || _info.Width != size.Width || _info.Height != size.Height)
            {
                _surface?.Dispose();
                _info = new SKImageInfo(size.Width, size.Height);
                _surface = SKSurface.Create(_info);
            }
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(_surface, _info));
            _surface.Canvas.Flush();
        }
    }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    // A tap is Pressed, then Released.
    public enum SKTouchAction
    {
        Pressed,
        Released
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(SKTouchAction actionType, SKPoint location)
        {
            ActionType = actionType;
            Location = location;
        }

        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }
}
