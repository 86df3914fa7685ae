// Stand-in for Xamarin.Essentials: Connectivity, answering the network access that the host sets
// (EssentialsHost.NetworkAccess, Internet by default).
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Two values only; Xamarin.Essentials also has Unknown, Local and ConstrainedInternet, so the
    /// numbers differ.
    /// </summary>
    public enum NetworkAccess
    {
        None,
        Internet
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => EssentialsHost.NetworkAccess;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void OnConnectivityChanged(NetworkAccess access)
        {
            var args = new ConnectivityChangedEventArgs(access);
            if (FormsHost.IsMainThread)
                ConnectivityChanged?.Invoke(null, args);
            else
                Device.BeginInvokeOnMainThread(() => ConnectivityChanged?.Invoke(null, args));
        }
    }
}
