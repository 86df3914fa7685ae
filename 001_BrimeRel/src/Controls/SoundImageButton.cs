using System;
using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>The APP's image button: its Android renderer plays the click sound, darkens the image while pressed,
    /// aligns it (MyImgAlign: 0 centre, 1 left, else right), redraws it when IntImg changes and takes the accessibility
    /// focus when asked (MySetFocus).</summary>
    public class SoundImageButton : ImageButton
    {
        public static readonly BindableProperty IntImgProperty = BindableProperty.Create(nameof(IntImg), typeof(int), typeof(SoundImageButton), 0);

        public int IntImg
        {
            get { return (int)GetValue(IntImgProperty); }
            set { SetValue(IntImgProperty, value); }
        }

        public int MyImgAlign { get; set; }

        public event EventHandler MyFocusRequested;

        public void MySetFocus()
        {
            MyFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
