// Stand-in for Xamarin.Essentials: Permissions. The project imports it (using static) and calls none of its members.
namespace Xamarin.Essentials
{
    public static class Permissions
    {
    }
}
