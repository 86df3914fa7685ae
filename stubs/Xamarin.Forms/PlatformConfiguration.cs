// Stand-in for Xamarin.Forms.PlatformConfiguration (+ .iOSSpecific, .AndroidSpecific): Page.On<iOS>().SafeAreaInsets().
using Xamarin.Forms.PlatformConfiguration;

namespace Xamarin.Forms
{
    public interface IConfigPlatform
    {
    }

    public interface IConfigElement<out T> where T : Element
    {
        T Element { get; }
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement> : IConfigElement<TElement>
        where TPlatform : IConfigPlatform
        where TElement : Element
    {
    }

    internal sealed class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform
        where TElement : Element
    {
        public PlatformElementConfiguration(TElement element)
        {
            Element = element;
        }

        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class iOS : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    using FormsElement = Xamarin.Forms.Page;

    public static class Page
    {
        // The insets iOS keeps for the notch and bars; set by an iOS platform, so none on this one.
        public static readonly BindableProperty SafeAreaInsetsProperty = BindableProperty.Create("SafeAreaInsets", typeof(Thickness), typeof(Page), default(Thickness));

        public static Thickness SafeAreaInsets(this IPlatformElementConfiguration<iOS, FormsElement> config)
        {
            return (Thickness)config.Element.GetValue(SafeAreaInsetsProperty);
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    // Imported by the project, nothing used from it; a namespace exists only through a type. (No Application type
    // here: it would make Application ambiguous in the importing file.)
    public enum WindowSoftInputModeAdjust
    {
        Pan,
        Resize
    }
}
