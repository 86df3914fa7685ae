// Stand-in for Xamarin.AndroidX.Core: the namespace AndroidX.Core.Content, which MainActivity imports; nothing in it is called.
namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
    }
}
