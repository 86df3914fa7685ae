using System.Windows.Input;
using SkiaSharp.Views.Forms;

namespace BrimeRel.Behaviors
{
    /// <summary>Hands the canvas's paint and touch events to Command (PaintCommand / TouchCommand of the view models,
    /// each a Command of its own event type, which leaves the other type alone).</summary>
    public class ActivityCommandBehavior : BindableBehavior<SKCanvasView>
    {
        public static readonly Xamarin.Forms.BindableProperty CommandProperty = Xamarin.Forms.BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ActivityCommandBehavior), null);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        protected override void OnAttachedTo(SKCanvasView canvas)
        {
            base.OnAttachedTo(canvas);
            canvas.PaintSurface += OnCanvasEvent;
            canvas.Touch += OnCanvasEvent;
        }

        protected override void OnDetachingFrom(SKCanvasView canvas)
        {
            canvas.PaintSurface -= OnCanvasEvent;
            canvas.Touch -= OnCanvasEvent;
            base.OnDetachingFrom(canvas);
        }

        void OnCanvasEvent(object sender, System.EventArgs e)
        {
            if (Command != null && Command.CanExecute(e))
                Command.Execute(e);
        }
    }
}
