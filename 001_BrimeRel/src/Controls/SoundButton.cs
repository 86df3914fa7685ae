using System;
using Xamarin.Forms;

namespace BrimeRel.DependencyServices
{
    /// <summary>The APP's button: its Android renderer plays the click sound, aligns the text (MyTextAlign: 0 centre,
    /// 1 left, else right) and takes the accessibility focus when asked (MyTextFocus = 1, or MySetFocus).</summary>
    public class SoundButton : Button
    {
        public static readonly BindableProperty MyTextAlignProperty = BindableProperty.Create(nameof(MyTextAlign), typeof(int), typeof(SoundButton), 0);
        public static readonly BindableProperty MyTextFocusProperty = BindableProperty.Create(nameof(MyTextFocus), typeof(int), typeof(SoundButton), 0);

        public int MyTextAlign
        {
            get { return (int)GetValue(MyTextAlignProperty); }
            set { SetValue(MyTextAlignProperty, value); }
        }

        public int MyTextFocus
        {
            get { return (int)GetValue(MyTextFocusProperty); }
            set { SetValue(MyTextFocusProperty, value); }
        }

        public event EventHandler MyFocusRequested;

        public void MySetFocus()
        {
            MyFocusRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
