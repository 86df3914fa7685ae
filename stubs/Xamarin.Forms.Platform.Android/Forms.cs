// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init and the registrations of renderers and effects
// ([assembly: ExportRenderer], [assembly: ExportEffect] under the assembly's [assembly: ResolutionGroupName]).
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Button), typeof(ButtonRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(EntryRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Switch), typeof(SwitchRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ImageButton), typeof(ImageButtonRenderer))]

namespace Xamarin.Forms
{
    /// <summary>
    /// Forms.Context is internal here, while Xamarin.Forms exposes it publicly (marked obsolete);
    /// Init stores the activity in it for the renderers.
    /// </summary>
    public static class Forms
    {
        // The activity the renderers' native views belong to.
        internal static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            FormsHost.RuntimePlatform = Device.Android;
            Registrar.RegisterAll();
            Page.Showing = Platform.Android.Platform.OnPageShowing;
            Element.ChildAdded = Platform.Android.Platform.OnChildAdded;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type elementType, Type rendererType)
        {
            ElementType = elementType;
            RendererType = rendererType;
        }

        internal Type ElementType { get; }
        internal Type RendererType { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportEffectAttribute : Attribute
    {
        public ExportEffectAttribute(Type effectType, string uniqueName)
        {
            EffectType = effectType;
            UniqueName = uniqueName;
        }

        internal Type EffectType { get; }
        internal string UniqueName { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResolutionGroupNameAttribute : Attribute
    {
        public ResolutionGroupNameAttribute(string shortName)
        {
            ShortName = shortName;
        }

        internal string ShortName { get; }
    }

    // The renderer of each element type and the platform effect of each effect id ("group.name"), from the loaded
    // assemblies: this platform's own first, so that the app's registrations replace them.
    internal static class Registrar
    {
        static readonly Dictionary<Type, Type> s_renderers = new Dictionary<Type, Type>();
        static readonly Dictionary<string, Type> s_effects = new Dictionary<string, Type>();

        internal static void RegisterAll()
        {
            Assembly platform = typeof(Registrar).Assembly;
            Register(platform);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != platform && !assembly.IsDynamic)
                    Register(assembly);
            }
        }

        static void Register(Assembly assembly)
        {
            foreach (ExportRendererAttribute export in assembly.GetCustomAttributes<ExportRendererAttribute>())
                s_renderers[export.ElementType] = export.RendererType;
            string group = assembly.GetCustomAttribute<ResolutionGroupNameAttribute>()?.ShortName;
            foreach (ExportEffectAttribute export in assembly.GetCustomAttributes<ExportEffectAttribute>())
                s_effects[group == null ? export.UniqueName : group + "." + export.UniqueName] = export.EffectType;
        }

        // The renderer registered for the type or its nearest base type.
        internal static Type GetRenderer(Type elementType)
        {
            for (Type type = elementType; type != null; type = type.BaseType)
            {
                if (s_renderers.TryGetValue(type, out Type renderer))
                    return renderer;
            }
            return null;
        }

        internal static Type GetEffect(string id)
        {
            return id != null && s_effects.TryGetValue(id, out Type effect) ? effect : null;
        }
    }
}
