// Stand-in for Xamarin.Forms.Platform.Android: the platform that gives each element of a shown page its renderer (the
// registered one, or the default) and attaches the element's registered platform effects; also PlatformEffect and
// Context.GetActivity().
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public static class Platform
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> s_renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        public static IVisualElementRenderer GetRenderer(VisualElement bindable)
        {
            return s_renderers.TryGetValue(bindable, out IVisualElementRenderer renderer) ? renderer : null;
        }

        // A page shows: its elements get their renderers (before its Appearing).
        internal static void OnPageShowing(Page page)
        {
            RenderTree(page, page);
        }

        // An element joins the tree of a shown page: it and its children get their renderers.
        internal static void OnChildAdded(Element child)
        {
            Element element = child;
            while (element != null && !(element is Page))
                element = element.Parent;
            if (element is Page page && page.HasAppeared)
                RenderTree(child, page);
        }

        // Another page than the one shown is left to its own showing.
        static void RenderTree(Element element, Page shown)
        {
            if (element is Page page && page != shown)
                return;
            if (element is VisualElement visual)
                Render(visual);
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                RenderTree(child, shown);
        }

        static void Render(VisualElement element)
        {
            if (s_renderers.TryGetValue(element, out _))
                return;
            Type type = Registrar.GetRenderer(element.GetType());
            var renderer = type == null ? new DefaultRenderer(Forms.Context) : (IVisualElementRenderer)Activator.CreateInstance(type, Forms.Context);
            s_renderers.Add(element, renderer);
            var platformRenderer = (IPlatformRenderer)renderer;
            platformRenderer.SetElement(element);
            ((AView)renderer).DispatchAttachedToWindow();
            foreach (RoutingEffect effect in element.Effects.OfType<RoutingEffect>().ToList())
            {
                Type effectType = Registrar.GetEffect(effect.EffectId);
                if (effectType != null)
                    ((PlatformEffect)Activator.CreateInstance(effectType)).Attach(element, platformRenderer.Container, platformRenderer.Control);
            }
        }
    }

    public abstract class PlatformEffect : PlatformEffect<AViewGroup, AView>
    {
        internal void Attach(Element element, AViewGroup container, AView control)
        {
            Element = element;
            Container = container;
            Control = control;
            OnAttached();
        }
    }

    public static class ContextExtensions
    {
        // The activity a context belongs to: an activity is its own; the application's context belongs to none.
        public static Activity GetActivity(this Context context)
        {
            return context as Activity;
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    // ThemeUtils imports this namespace; nothing in it is called.
    public static class FormsAppCompat
    {
    }
}
