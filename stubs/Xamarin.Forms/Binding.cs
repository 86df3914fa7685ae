// Stand-in for Xamarin.Forms: Binding, TemplateBinding, IValueConverter and the expression that keeps a bound
// property and its source in step through INotifyPropertyChanged (dotted paths, modes, converters, StringFormat).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        /// <summary>
        /// Mode and StringFormat can be set at any time in this stub, whereas Xamarin.Forms throws
        /// InvalidOperationException once the binding has been applied.
        /// </summary>
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }

        internal abstract string BindingPath { get; }
        internal abstract IValueConverter BindingConverter { get; }
        internal abstract object BindingConverterParameter { get; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null, object source = null)
        {
            // Only null is refused here: an empty or blank path is accepted and later read as the
            // source itself, whereas Xamarin.Forms throws ArgumentException for it.
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        /// <summary>
        /// Path, Converter, ConverterParameter and Source stay settable after the binding is
        /// applied, which Xamarin.Forms refuses with InvalidOperationException.
        /// </summary>
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        internal override string BindingPath => Path;
        internal override IValueConverter BindingConverter => Converter;
        internal override object BindingConverterParameter => ConverterParameter;
    }

    // Binds to the element whose ControlTemplate holds the target.
    public sealed class TemplateBinding : BindingBase
    {
        public TemplateBinding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }

        internal override string BindingPath => Path;
        internal override IValueConverter BindingConverter => Converter;
        internal override object BindingConverterParameter => ConverterParameter;
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
            IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
        }
    }

    // One applied binding: target property <- path on the source, listening to every object along the path.
    internal sealed class BindingExpression
    {
        readonly BindingBase _binding;
        readonly BindableObject _target;
        readonly BindableProperty _property;
        readonly string[] _parts;
        readonly List<INotifyPropertyChanged> _listened = new List<INotifyPropertyChanged>();
        object _context;
        object _leafObject;
        PropertyInfo _leafProperty;
        bool _active;

        public BindingExpression(BindingBase binding, BindableObject target, BindableProperty property)
        {
            _binding = binding;
            _target = target;
            _property = property;
            string path = (binding.BindingPath ?? "").Trim();
            // Only dots split the path here, whereas Xamarin.Forms also reads indexer steps such
            // as Items[0].
            _parts = path.Length == 0 || path == "." ? Array.Empty<string>() : path.Split('.');
            Mode = binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;
        }

        public BindingMode Mode { get; }
        public bool IsTemplateBinding => _binding is TemplateBinding;

        public void Apply(object context)
        {
            _active = true;
            _context = context;
            Evaluate();
        }

        public void Unapply()
        {
            _active = false;
            Unsubscribe();
            _leafObject = null;
            _leafProperty = null;
        }

        object FindSource()
        {
            if (_binding is TemplateBinding)
            {
                for (Element element = _target as Element; element != null; element = element.Parent)
                {
                    if (element.TemplatedParentOfRoot != null)
                        return element.TemplatedParentOfRoot;
                }
                return null;
            }
            return ((Binding)_binding).Source ?? _context;
        }

        void Evaluate()
        {
            if (!_active)
                return;
            Unsubscribe();
            _leafObject = null;
            _leafProperty = null;

            object current = FindSource();
            bool resolved = current != null;
            for (int i = 0; i < _parts.Length && resolved; i++)
            {
                string name = _parts[i].Trim();
                Subscribe(current);
                PropertyInfo property = FindProperty(current.GetType(), name);
                if (property == null || property.GetMethod == null)
                {
                    resolved = false;
                    break;
                }
                if (i == _parts.Length - 1)
                {
                    _leafObject = current;
                    _leafProperty = property;
                }
                current = property.GetValue(current);
                if (current == null && i < _parts.Length - 1)
                    resolved = false;
            }

            if (Mode == BindingMode.OneWayToSource)
            {
                UpdateSource();
                return;
            }
            object value = resolved ? current : null;
            if (resolved)
            {
                IValueConverter converter = _binding.BindingConverter;
                if (converter != null)
                    value = converter.Convert(value, _property.ReturnType, _binding.BindingConverterParameter, CultureInfo.CurrentUICulture);
                if (_binding.StringFormat != null)
                    value = string.Format(_binding.StringFormat, value);
            }
            else
            {
                // This stub has no FallbackValue or TargetNullValue, so a path that does not
                // resolve gives the property's default. Xamarin.Forms uses FallbackValue here when
                // one is set.
                value = _property.GetDefaultValue(_target);
            }
            if (ValueConverter.TryConvert(ref value, _property.ReturnType))
                _target.SetValueCore(_property, value, BindableObject.Origin.Binding);
        }

        // The target changed: write it back to the source (TwoWay, OneWayToSource).
        public void UpdateSource()
        {
            if (!_active || (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource))
                return;
            if (_leafObject == null || _leafProperty == null || _leafProperty.SetMethod == null || !_leafProperty.SetMethod.IsPublic)
                return;
            object value = _target.GetValue(_property);
            IValueConverter converter = _binding.BindingConverter;
            if (converter != null)
                value = converter.ConvertBack(value, _leafProperty.PropertyType, _binding.BindingConverterParameter, CultureInfo.CurrentUICulture);
            if (!ValueConverter.TryConvert(ref value, _leafProperty.PropertyType))
                return;
            _leafProperty.SetValue(_leafObject, value);
        }

        void Subscribe(object source)
        {
            if (source is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += OnSourcePropertyChanged;
                _listened.Add(notifier);
            }
        }

        void Unsubscribe()
        {
            foreach (INotifyPropertyChanged notifier in _listened)
                notifier.PropertyChanged -= OnSourcePropertyChanged;
            _listened.Clear();
        }

        void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Mode == BindingMode.OneTime)
                return;
            if (!string.IsNullOrEmpty(e.PropertyName) && Array.FindIndex(_parts, part => part.Trim() == e.PropertyName) < 0)
                return;
            // One way to source: the source's own value is not read, so its change is not pushed back (as in Xamarin.Forms).
            if (Mode == BindingMode.OneWayToSource && sender == _leafObject && e.PropertyName == _leafProperty?.Name)
                return;
            if (Internals.FormsHost.IsMainThread)
                Evaluate();
            else
                Device.BeginInvokeOnMainThread(Evaluate);
        }

        static readonly Dictionary<(Type, string), PropertyInfo> s_properties = new Dictionary<(Type, string), PropertyInfo>();

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            lock (s_properties)
            {
                if (s_properties.TryGetValue((type, name), out PropertyInfo found))
                    return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                {
                    found = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    // Indexed properties count as not found, so no step can bind to an indexer,
                    // unlike in Xamarin.Forms.
                    if (found != null && found.GetIndexParameters().Length > 0)
                        found = null;
                }
                s_properties[(type, name)] = found;
                return found;
            }
        }
    }
}
