using System;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Models
{
    /// <summary>Names the APP's assembly, where ImageSource.FromResource finds the embedded images;
    /// in XAML (the themes), {local:ImageResource BrimeRel.Images.theme.name.png} gives that embedded image.</summary>
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                return null;
            }
            return ImageSource.FromResource(Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
    }
}
