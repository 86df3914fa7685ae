// Stand-in for Xamarin.Forms: ResourceDictionary (with merged dictionaries), Style/Setter, OnPlatform/On,
// and the attributes and TypeConverter base that a XAML loader reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;

namespace Xamarin.Forms
{
    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        static readonly ConditionalWeakTable<Type, ResourceDictionary> s_instances = new ConditionalWeakTable<Type, ResourceDictionary>();

        readonly Dictionary<string, object> _inner = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> _mergedDictionaries = new ObservableCollection<ResourceDictionary>();
        ResourceDictionary _mergedInstance;

        public ResourceDictionary()
        {
            _mergedDictionaries.CollectionChanged += OnMergedDictionariesChanged;
        }

        public ICollection<ResourceDictionary> MergedDictionaries => _mergedDictionaries;

        internal event EventHandler ValuesChanged;

        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out object value))
                    return value;
                throw new KeyNotFoundException("The resource '" + index + "' is not present in the dictionary.");
            }
            set
            {
                _inner[index] = value;
                OnValuesChanged();
            }
        }

        public void Add(string key, object value)
        {
            if (_inner.ContainsKey(key))
                throw new ArgumentException("A resource with the key '" + key + "' is already present in the ResourceDictionary.");
            _inner.Add(key, value);
            OnValuesChanged();
        }

        // An implicit style: keyed by the full name of its target type.
        public void Add(Style style)
        {
            Add(style.TargetType.FullName, style);
        }

        public bool TryGetValue(string key, out object value)
        {
            if (_inner.TryGetValue(key, out value))
                return true;
            if (_mergedInstance != null && _mergedInstance.TryGetValue(key, out value))
                return true;
            for (int i = _mergedDictionaries.Count - 1; i >= 0; i--)
            {
                if (_mergedDictionaries[i].TryGetValue(key, out value))
                    return true;
            }
            value = null;
            return false;
        }

        // Loads the dictionary of a XAML resource: the class generated for that resource path (XamlResourceId), one instance per class.
        public void SetAndLoadSource(Uri value, string resourcePath, Assembly assembly, System.Xml.IXmlLineInfo lineInfo)
        {
            XamlResourceIdAttribute resource = assembly.GetCustomAttributes<XamlResourceIdAttribute>()
                .FirstOrDefault(attribute => attribute.Path == resourcePath);
            if (resource == null || !typeof(ResourceDictionary).IsAssignableFrom(resource.Type))
                throw new InvalidOperationException("No ResourceDictionary is compiled for " + resourcePath + " in " + assembly.GetName().Name);
            if (_mergedInstance != null)
                _mergedInstance.ValuesChanged -= OnMergedValuesChanged;
            _mergedInstance = s_instances.GetValue(resource.Type, type => (ResourceDictionary)Activator.CreateInstance(type));
            _mergedInstance.ValuesChanged += OnMergedValuesChanged;
            OnValuesChanged();
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _inner.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void OnMergedDictionariesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Clear() gives no old items: listen again to what is left.
                foreach (ResourceDictionary dictionary in _listenedMerged)
                    dictionary.ValuesChanged -= OnMergedValuesChanged;
                _listenedMerged.Clear();
            }
            if (e.OldItems != null)
                foreach (ResourceDictionary dictionary in e.OldItems)
                {
                    dictionary.ValuesChanged -= OnMergedValuesChanged;
                    _listenedMerged.Remove(dictionary);
                }
            if (e.NewItems != null)
                foreach (ResourceDictionary dictionary in e.NewItems)
                {
                    dictionary.ValuesChanged += OnMergedValuesChanged;
                    _listenedMerged.Add(dictionary);
                }
            OnValuesChanged();
        }

        readonly List<ResourceDictionary> _listenedMerged = new List<ResourceDictionary>();

        void OnMergedValuesChanged(object sender, EventArgs e)
        {
            OnValuesChanged();
        }

        void OnValuesChanged()
        {
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType));
        }

        public Type TargetType { get; }
        public bool ApplyToDerivedTypes { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        internal void Apply(BindableObject bindable)
        {
            if (!TargetType.IsInstanceOfType(bindable))
                throw new InvalidOperationException("Style TargetType " + TargetType.FullName + " is not compatible with element target type " + bindable.GetType().FullName);
            foreach (Setter setter in Setters)
                bindable.SetValueFromStyle(setter.Property, setter.Value);
        }

        internal void UnApply(BindableObject bindable)
        {
            foreach (Setter setter in Setters)
                bindable.ClearStyleValue(setter.Property);
        }
    }

    [ContentProperty(nameof(Value))]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty(nameof(Platforms))]
    public class OnPlatform<T>
    {
        bool _hasAndroid;
        bool _hasiOS;
        T _android;
        T _iOS;

        public IList<On> Platforms { get; } = new List<On>();

        public T Android
        {
            get => _android;
            set
            {
                _hasAndroid = true;
                _android = value;
            }
        }

        public T iOS
        {
            get => _iOS;
            set
            {
                _hasiOS = true;
                _iOS = value;
            }
        }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            string platform = Device.RuntimePlatform;
            foreach (On on in onPlatform.Platforms)
            {
                if (on.Platform == null || !on.Platform.Contains(platform))
                    continue;
                object value = on.Value;
                if (ValueConverter.TryConvert(ref value, typeof(T)))
                    return (T)value;
            }
            if (platform == Device.Android && onPlatform._hasAndroid)
                return onPlatform._android;
            if (platform == Device.iOS && onPlatform._hasiOS)
                return onPlatform._iOS;
            // With no matching On and no Android or iOS value this gives default(T). Xamarin.Forms
            // first returns its Default property, which this stub does not have.
            return default(T);
        }
    }

    [ContentProperty(nameof(Value))]
    public sealed class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    // Turns an attribute string of XAML into a value of the type (or property) that names the converter.
    public abstract class TypeConverter
    {
        /// <summary>
        /// This method is abstract here, so each converter must override it. In Xamarin.Forms it is
        /// virtual, and the class also offers ConvertFrom and CanConvertFrom.
        /// </summary>
        public abstract object ConvertFromInvariantString(string value);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property)]
    public sealed class TypeConverterAttribute : Attribute
    {
        public TypeConverterAttribute(Type type)
        {
            ConverterType = type;
        }

        public Type ConverterType { get; }
    }
}
