// Stand-in for Xamarin.Forms.Xaml (and .Xaml.Internals, .Xaml.Diagnostics): the markup-extension interfaces, the
// XamlCompilation attribute, the service provider the project's hand-written XAMLC code builds, and XamlResourceId
// (emitted by the XAML generator; ResourceDictionary.SetAndLoadSource finds a dictionary's class through it).
using System;
using System.Collections.Generic;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public interface IProvideValueTarget
    {
        object TargetObject { get; }
        object TargetProperty { get; }
    }

    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type type)
        {
            ResourceId = resourceId;
            Path = path;
            Type = type;
        }

        public string ResourceId { get; }
        public string Path { get; }
        public Type Type { get; }
    }
}

namespace Xamarin.Forms.Xaml.Internals
{
    public class XamlServiceProvider : IServiceProvider
    {
        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Add(Type type, object service)
        {
            _services[type] = service;
        }

        public object GetService(Type serviceType)
        {
            return _services.TryGetValue(serviceType, out object service) ? service : null;
        }
    }

    public class SimpleValueTargetProvider : IProvideValueTarget
    {
        readonly object[] _objectAndParents;

        public SimpleValueTargetProvider(object[] objectAndParents, object targetProperty, INameScope scope)
        {
            if (objectAndParents == null || objectAndParents.Length == 0)
                throw new ArgumentException("objectAndParents must not be empty", nameof(objectAndParents));
            _objectAndParents = objectAndParents;
            TargetProperty = targetProperty;
            Scope = scope;
        }

        public object TargetObject => _objectAndParents[0];
        public object TargetProperty { get; }
        internal INameScope Scope { get; }
    }
}

namespace Xamarin.Forms.Xaml.Diagnostics
{
    // The project imports this namespace without using anything from it; a namespace exists only through a type.
    public static class VisualDiagnostics
    {
    }
}

namespace Xamarin.Forms.StyleSheets
{
    // Imported by the project, nothing used from it; a namespace exists only through a type.
    public sealed class StyleSheet
    {
    }
}
