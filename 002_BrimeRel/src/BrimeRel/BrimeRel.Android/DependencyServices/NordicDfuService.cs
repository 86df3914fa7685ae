/*
 * Android service for Nordic DFU firmware updates; its notification target is the class of the
 * application context.
 */
using Android.App;
using Xamarin.Nordic.DFU.Android;
using Java.Lang;
using Application = Android.App.Application;

namespace BrimeRel.Droid.DependencyServices
{
    [Service]
    public class NordicDfuService : DfuBaseService
    {
        protected override bool IsDebug => base.IsDebug;

        protected override Class NotificationTarget => Class.FromType(Android.App.Application.Context.GetType());
    }
}
