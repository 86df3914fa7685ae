// Stand-in for Xamarin.Essentials: DeviceInfo, DeviceDisplay and MainThread. The values are the platform's, set by the
// host (EssentialsHost); the main thread is the Forms stand-in's (FormsHost), the thread that runs the app.
using System;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform
    {
        readonly string _name;

        DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => _name ?? string.Empty;
    }

    public static class DeviceInfo
    {
        public static string Manufacturer => EssentialsHost.Manufacturer;

        public static string Model => EssentialsHost.Model;

        public static DevicePlatform Platform => EssentialsHost.Platform;

        public static Version Version => EssentialsHost.Version;
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }
        public double Height { get; }
        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => EssentialsHost.MainDisplayInfo;

        // The host reads it to know whether the app keeps the screen on.
        public static bool KeepScreenOn { get; set; }
    }

    public static class MainThread
    {
        public static bool IsMainThread => FormsHost.IsMainThread;
    }
}
