// Stand-in for Xamarin.Forms: BindableObject, the value store behind every bindable property.
// Each property keeps one value with where it came from (local, style, binding, dynamic resource, inherited
// binding context), so that local values win over styles and a style can be taken back.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object),
            typeof(BindableObject), null, propertyChanged: (bindable, oldValue, newValue) => bindable.ApplyBindingsAfterContextChange());

        internal enum Origin { Local, Renderer, Binding, Style, DynamicResource, Inherited }

        internal sealed class Slot
        {
            public object Value;
            public bool IsSet;
            public bool FromStyle;
            public bool Inherited;
            public BindingExpression Binding;
            public string DynamicKey;
            public bool DynamicFromStyle;
        }

        readonly Dictionary<BindableProperty, Slot> _slots = new Dictionary<BindableProperty, Slot>();
        object _inheritedContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set => SetValue(BindingContextProperty, value);
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (_slots.TryGetValue(property, out Slot slot) && slot.IsSet)
                return slot.Value;
            if (property.DefaultValueCreator == null)
                return property.DefaultValue;
            slot = GetSlot(property);
            slot.Value = property.DefaultValueCreator(this);
            slot.IsSet = true;
            slot.FromStyle = true;
            return slot.Value;
        }

        public void SetValue(BindableProperty property, object value)
        {
            SetValueCore(property, value, Origin.Local);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null)
                throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));
            Slot slot = GetSlot(targetProperty);
            slot.Binding?.Unapply();
            slot.DynamicKey = null;
            slot.Binding = new BindingExpression(binding, this, targetProperty);
            slot.Binding.Apply(targetProperty == BindingContextProperty ? _inheritedContext : BindingContext);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        internal Slot GetSlot(BindableProperty property)
        {
            if (!_slots.TryGetValue(property, out Slot slot))
            {
                slot = new Slot { Value = property.DefaultValue };
                _slots.Add(property, slot);
            }
            return slot;
        }

        internal Slot FindSlot(BindableProperty property)
        {
            _slots.TryGetValue(property, out Slot slot);
            return slot;
        }

        internal List<KeyValuePair<BindableProperty, Slot>> DynamicSlots()
        {
            return _slots.Where(pair => pair.Value.DynamicKey != null).ToList();
        }

        // Every value of a bindable property goes through here; origin says who sets it and what it replaces.
        internal void SetValueCore(BindableProperty property, object value, Origin origin)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            if (!ValueConverter.TryConvert(ref value, property.ReturnType))
            {
                // A local or renderer value that cannot be converted throws here, unlike
                // Xamarin.Forms, which logs a warning and leaves the property unchanged.
                if (origin == Origin.Local || origin == Origin.Renderer)
                    throw new ArgumentException("Value of type " + (value?.GetType().ToString() ?? "null") + ", which cannot be converted to " + property.ReturnType + " for " + property.PropertyName, nameof(value));
                return;
            }
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException("Value was an invalid value for " + property.PropertyName, nameof(value));
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);

            Slot slot = GetSlot(property);
            if (origin == Origin.Local)
            {
                if (slot.Binding != null && (slot.Binding.Mode == BindingMode.OneWay || slot.Binding.Mode == BindingMode.OneTime))
                {
                    slot.Binding.Unapply();
                    slot.Binding = null;
                }
                slot.DynamicKey = null;
            }

            object oldValue = slot.IsSet ? slot.Value : property.DefaultValue;
            slot.FromStyle = origin == Origin.Style || (origin == Origin.DynamicResource && slot.DynamicFromStyle);
            slot.Inherited = origin == Origin.Inherited;
            bool same = slot.IsSet ? Equals(oldValue, value) : Equals(property.DefaultValue, value);
            if (same)
            {
                slot.Value = value;
                slot.IsSet = true;
                return;
            }

            property.PropertyChanging?.Invoke(this, oldValue, value);
            OnPropertyChanging(property.PropertyName);
            slot.Value = value;
            slot.IsSet = true;
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, oldValue, value);

            if (origin != Origin.Binding && slot.Binding != null)
                slot.Binding.UpdateSource();
        }

        // Takes a value back to the default (a style that no longer applies).
        internal void ClearValueCore(BindableProperty property)
        {
            Slot slot = FindSlot(property);
            if (slot == null || !slot.IsSet)
                return;
            object oldValue = slot.Value;
            object newValue = property.GetDefaultValue(this);
            slot.IsSet = false;
            slot.FromStyle = false;
            slot.Inherited = false;
            slot.Value = newValue;
            if (Equals(oldValue, newValue))
                return;
            property.PropertyChanging?.Invoke(this, oldValue, newValue);
            OnPropertyChanging(property.PropertyName);
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, oldValue, newValue);
        }

        internal bool HasLocalSource(Slot slot)
        {
            return slot != null && ((slot.IsSet && !slot.FromStyle && !slot.Inherited) || slot.Binding != null
                || (slot.DynamicKey != null && !slot.DynamicFromStyle));
        }

        // A style setter: only where no local value, binding or own dynamic resource is set.
        internal void SetValueFromStyle(BindableProperty property, object value)
        {
            Slot slot = FindSlot(property);
            if (HasLocalSource(slot))
                return;
            if (value is Internals.DynamicResource dynamicResource)
            {
                slot = GetSlot(property);
                slot.DynamicKey = dynamicResource.Key;
                slot.DynamicFromStyle = true;
                (this as Element)?.ResolveDynamicResource(property, slot);
                return;
            }
            SetValueCore(property, value, Origin.Style);
        }

        internal void ClearStyleValue(BindableProperty property)
        {
            Slot slot = FindSlot(property);
            if (slot == null)
                return;
            if (slot.DynamicFromStyle)
            {
                slot.DynamicKey = null;
                slot.DynamicFromStyle = false;
            }
            if (slot.FromStyle)
                ClearValueCore(property);
        }

        internal static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            bindable._inheritedContext = value;
            Slot slot = bindable.FindSlot(BindingContextProperty);
            if (slot != null && slot.Binding != null)
            {
                slot.Binding.Apply(value);
                return;
            }
            if (slot != null && slot.IsSet && !slot.Inherited)
                return;
            bindable.SetValueCore(BindingContextProperty, value, Origin.Inherited);
        }

        void ApplyBindingsAfterContextChange()
        {
            object context = BindingContext;
            foreach (KeyValuePair<BindableProperty, Slot> pair in _slots.ToList())
            {
                if (pair.Key != BindingContextProperty && pair.Value.Binding != null)
                    pair.Value.Binding.Apply(context);
            }
            OnBindingContextChanged();
        }

        // Template bindings depend on where the element sits: applied again when an ancestor changes.
        internal void ReapplyTemplateBindings()
        {
            foreach (Slot slot in _slots.Values.ToList())
            {
                if (slot.Binding != null && slot.Binding.IsTemplateBinding)
                    slot.Binding.Apply(null);
            }
        }
    }

    // Conversions between a value and a property type: assignable, implicit operators, numbers, enums, type converters.
    internal static class ValueConverter
    {
        /// <summary>
        /// Converts more than Xamarin.Forms' bindable properties do. Here strings parse to enums
        /// and through a type's [TypeConverter], numbers become enums, and any IConvertible goes
        /// through Convert.ChangeType. Xamarin.Forms converts only between a fixed set of numeric
        /// types, by implicit operators and through a few known converters, so such values fail
        /// there.
        /// </summary>
        public static bool TryConvert(ref object value, Type targetType)
        {
            if (targetType == typeof(object))
                return true;
            Type underlying = Nullable.GetUnderlyingType(targetType);
            if (value == null)
                return !targetType.IsValueType || underlying != null;
            Type valueType = value.GetType();
            if (targetType.IsAssignableFrom(valueType))
                return true;
            if (underlying != null)
                targetType = underlying;

            MethodInfo cast = FindImplicitOperator(valueType, valueType, targetType) ?? FindImplicitOperator(targetType, valueType, targetType);
            if (cast != null)
            {
                value = cast.Invoke(null, new[] { value });
                return true;
            }
            if (value is string text)
            {
                if (targetType.IsEnum)
                {
                    if (!Enum.TryParse(targetType, text, true, out object parsed))
                        return false;
                    value = parsed;
                    return true;
                }
                var converterAttribute = targetType.GetCustomAttribute<TypeConverterAttribute>();
                if (converterAttribute != null)
                {
                    var converter = (TypeConverter)Activator.CreateInstance(converterAttribute.ConverterType);
                    try
                    {
                        value = converter.ConvertFromInvariantString(text);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    return value != null && targetType.IsInstanceOfType(value);
                }
            }
            if (targetType.IsEnum && value is IConvertible && !(value is string))
            {
                value = Enum.ToObject(targetType, value);
                return true;
            }
            if (value is IConvertible && (targetType.IsPrimitive || targetType == typeof(string) || targetType == typeof(decimal)))
            {
                try
                {
                    value = Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        static MethodInfo FindImplicitOperator(Type owner, Type from, Type to)
        {
            foreach (MethodInfo method in owner.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name != "op_Implicit" || method.ReturnType != to)
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(from))
                    return method;
            }
            return null;
        }
    }
}
