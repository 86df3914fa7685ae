// Stand-in for Xamarin.Forms.Xaml: the markup extensions of the XAML loader ({Binding}, {TemplateBinding},
// {StaticResource}, {DynamicResource}, {x:Reference}, {x:Static}, {x:Null}, {x:Type} and any IMarkupExtension of the app),
// in attribute or element syntax, and how XAML names types (xmlns) and turns attribute text into values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml.Internals;

namespace Xamarin.Forms.Xaml
{
    internal sealed partial class XamlLoader
    {
        /// <summary>
        /// Parses markup-extension text into a name and a list of keyed or positional arguments.
        /// The built-in Forms and x: extensions are evaluated directly; any other name resolves
        /// through its xmlns to a type, trying the name plus "Extension" first, which gets its
        /// arguments set and ProvideValue called. The target object handed to ProvideValue comes
        /// first in the object list, followed by the enclosing frame objects. Type lookups are
        /// cached per xmlns and CLR name in _types, misses included. In this stub the x: namespace
        /// names only these six primitives, whereas Xamarin.Forms also accepts others such as
        /// x:Byte, x:Char, x:Int16, x:Int64, x:Decimal, x:TimeSpan and x:DateTime; here those
        /// resolve to null and ResolveType throws "not found".
        /// </summary>
        static readonly Dictionary<string, Type> s_xamlTypes = new Dictionary<string, Type>
        {
            ["Boolean"] = typeof(bool),
            ["Double"] = typeof(double),
            ["Int32"] = typeof(int),
            ["Object"] = typeof(object),
            ["Single"] = typeof(float),
            ["String"] = typeof(string)
        };

        static readonly string[] s_formsExtensions = { "Binding", "TemplateBinding", "StaticResource", "DynamicResource" };
        /// <summary>
        /// This stub has no x:Array, unlike Xamarin.Forms. {x:Array} therefore falls through to
        /// TryResolveType, which looks for "ArrayExtension" and then "Array" in the x: namespace.
        /// Neither is in s_xamlTypes, so the markup fails with a XamlParseException.
        /// </summary>
        static readonly string[] s_xamlExtensions = { "Reference", "Static", "Null", "Type" };

        readonly Dictionary<(string, string), Type> _types = new Dictionary<(string, string), Type>();

        static bool IsMarkup(string value) => value.StartsWith("{") && !value.StartsWith("{}");

        static string Unescape(string value) => value.StartsWith("{}") ? value.Substring(2) : value;

        static string BuiltInExtension(XName name)
        {
            if (name.NamespaceName == FormsNamespace && s_formsExtensions.Contains(name.LocalName))
                return name.LocalName;
            if (name.NamespaceName == XamlNamespace && s_xamlExtensions.Contains(name.LocalName))
                return name.LocalName;
            return null;
        }

        // "{Name positional, Key=value, Other={Nested ...}}": blanks inside the braces are allowed.
        object EvaluateMarkup(string text, XElement context, Frame frame, Pass pass, object targetObject, Member targetMember, IXmlLineInfo at)
        {
            string inner = text.Trim();
            if (!inner.EndsWith("}"))
                throw new XamlParseException("Markup extension not closed: " + text, at);
            inner = inner.Substring(1, inner.Length - 2).Trim();
            int index = 0;
            while (index < inner.Length && !char.IsWhiteSpace(inner[index]) && inner[index] != ',')
                index++;
            string name = inner.Substring(0, index);
            var arguments = new List<KeyValuePair<string, string>>();
            int start = index;
            string key = null;
            int depth = 0;
            char quote = '\0';
            for (; index < inner.Length; index++)
            {
                char c = inner[index];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                    quote = c;
                else if (c == '{')
                    depth++;
                else if (c == '}')
                    depth--;
                else if (depth == 0 && c == '=' && key == null)
                {
                    key = inner.Substring(start, index - start).Trim();
                    start = index + 1;
                }
                else if (depth == 0 && c == ',')
                {
                    arguments.Add(new KeyValuePair<string, string>(key, inner.Substring(start, index - start).Trim()));
                    key = null;
                    start = index + 1;
                }
            }
            string last = inner.Substring(start).Trim();
            if (last.Length > 0 || key != null)
                arguments.Add(new KeyValuePair<string, string>(key, last));

            int colon = name.IndexOf(':');
            XNamespace xmlNamespace = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(name.Substring(0, colon))
                ?? throw new XamlParseException("Undeclared xmlns prefix in " + name, at);
            XName extensionName = xmlNamespace + name.Substring(colon + 1);
            string builtIn = BuiltInExtension(extensionName);
            if (builtIn != null)
                return EvaluateBuiltIn(builtIn, arguments, context, frame, pass, targetObject, targetMember, at);

            Type type = TryResolveType(extensionName.NamespaceName, extensionName.LocalName + "Extension", null)
                ?? ResolveType(extensionName.Namespace, extensionName.LocalName, null, at);
            object extension = Activator.CreateInstance(type);
            SetArguments(extension, ContentPropertyName(type), arguments, context, frame, pass, at);
            if (!(extension is IMarkupExtension markupExtension))
                throw new XamlParseException(type.FullName + " is not a markup extension", at);
            return markupExtension.ProvideValue(ServiceProvider(targetObject, targetMember, frame, pass));
        }

        object EvaluateBuiltIn(string name, List<KeyValuePair<string, string>> arguments, XElement context, Frame frame, Pass pass,
            object targetObject, Member targetMember, IXmlLineInfo at)
        {
            switch (name)
            {
                case "Binding":
                    var binding = new Binding(".");
                    SetArguments(binding, nameof(Binding.Path), arguments, context, frame, pass, at);
                    return binding;
                case "TemplateBinding":
                    var templateBinding = new TemplateBinding(".");
                    SetArguments(templateBinding, nameof(TemplateBinding.Path), arguments, context, frame, pass, at);
                    return templateBinding;
                case "StaticResource":
                    return FindStaticResource(Argument(arguments, "Key", at), frame, at);
                case "DynamicResource":
                    return new DynamicResource(Argument(arguments, "Key", at));
                case "Reference":
                    string referenced = Argument(arguments, "Name", at);
                    return pass.Scope.Find(referenced) ?? throw new XamlParseException("Can not find the object referenced by `" + referenced + "`", at);
                case "Static":
                    return StaticMember(Argument(arguments, "Member", at), context, at);
                case "Type":
                    return ResolveTypeName(Argument(arguments, "TypeName", at), context);
                default:
                    return null;
            }
        }

        static string Argument(List<KeyValuePair<string, string>> arguments, string name, IXmlLineInfo at)
        {
            foreach (KeyValuePair<string, string> argument in arguments)
            {
                if (argument.Key == null || argument.Key == name)
                    return Unquote(argument.Value);
            }
            throw new XamlParseException("Missing " + name, at);
        }

        static string Unquote(string value)
        {
            if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }

        // Named arguments set the extension's properties; the positional one sets its content property.
        void SetArguments(object extension, string positionalProperty, List<KeyValuePair<string, string>> arguments, XElement context, Frame frame,
            Pass pass, IXmlLineInfo at)
        {
            foreach (KeyValuePair<string, string> argument in arguments)
            {
                string name = argument.Key ?? positionalProperty
                    ?? throw new XamlParseException(extension.GetType().FullName + " takes no positional argument", at);
                Member member = ResolveMember(extension.GetType(), null, name, at);
                object value = IsMarkup(argument.Value) ? EvaluateMarkup(argument.Value, context, frame, pass, extension, member, at) : Unquote(argument.Value);
                SetValue(at, extension, member, value, pass);
            }
        }

        // The enclosing objects' resources, innermost first, then the application's.
        static object FindStaticResource(string key, Frame frame, IXmlLineInfo at)
        {
            foreach (object instance in frame.Objects())
            {
                if (instance is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out object value))
                    return value;
                if (instance is ResourceDictionary dictionary && dictionary.TryGetValue(key, out value))
                    return value;
            }
            if (Application.Current is IResourcesProvider application && application.IsResourcesCreated && application.Resources.TryGetValue(key, out object applicationValue))
                return applicationValue;
            throw new XamlParseException("StaticResource not found for key " + key, at);
        }

        object StaticMember(string text, XElement context, IXmlLineInfo at)
        {
            int dot = text.LastIndexOf('.');
            if (dot < 0)
                throw new XamlParseException("x:Static takes Type.Member, not " + text, at);
            Type type = ResolveTypeName(text.Substring(0, dot), context);
            string name = text.Substring(dot + 1);
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field != null)
                return field.GetValue(null);
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (property != null)
                return property.GetValue(null);
            throw new XamlParseException("No static member " + name + " on " + type.FullName, at);
        }

        static IServiceProvider ServiceProvider(object targetObject, Member targetMember, Frame frame, Pass pass)
        {
            var objects = new List<object>();
            if (targetObject != null && targetObject != frame.Instance)
                objects.Add(targetObject);
            objects.AddRange(frame.Objects());
            var provider = new XamlServiceProvider();
            provider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(objects.ToArray(), targetMember?.TargetProperty, pass.Scope.Names));
            return provider;
        }

        Type ResolveElementType(XElement element)
        {
            Type[] typeArguments = null;
            string arguments = (string)element.Attribute(XName.Get("TypeArguments", XamlNamespace));
            if (arguments != null)
                typeArguments = arguments.Split(',').Select(argument => ResolveTypeName(argument.Trim(), element)).ToArray();
            return ResolveType(element.Name.Namespace, element.Name.LocalName, typeArguments, element);
        }

        // "prefix:Name" or "Name" (default xmlns), as in TargetType, x:TypeArguments, x:Static.
        Type ResolveTypeName(string text, XElement context)
        {
            int colon = text.IndexOf(':');
            XNamespace xmlNamespace = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(text.Substring(0, colon))
                ?? throw new XamlParseException("Undeclared xmlns prefix in " + text, context);
            return ResolveType(xmlNamespace, text.Substring(colon + 1), null, context);
        }

        Type ResolveType(XNamespace xmlNamespace, string name, Type[] typeArguments, IXmlLineInfo at)
        {
            return TryResolveType(xmlNamespace.NamespaceName, name, typeArguments)
                ?? throw new XamlParseException("Type " + name + " not found in xmlns " + xmlNamespace.NamespaceName, at);
        }

        // The Forms xmlns names this assembly's Xamarin.Forms types; clr-namespace:N[;assembly=A] resolves in A, else in the
        // app's assembly and then every loaded one.
        Type TryResolveType(string xmlNamespace, string name, Type[] typeArguments)
        {
            string clrName = typeArguments == null ? name : name + "`" + typeArguments.Length;
            if (!_types.TryGetValue((xmlNamespace, clrName), out Type type))
            {
                type = FindType(xmlNamespace, clrName);
                _types[(xmlNamespace, clrName)] = type;
            }
            return type != null && typeArguments != null ? type.MakeGenericType(typeArguments) : type;
        }

        Type FindType(string xmlNamespace, string clrName)
        {
            if (xmlNamespace == FormsNamespace)
                return typeof(Element).Assembly.GetType("Xamarin.Forms." + clrName);
            if (xmlNamespace == XamlNamespace)
                return s_xamlTypes.TryGetValue(clrName, out Type primitive) ? primitive : null;
            string declaration = xmlNamespace.StartsWith("clr-namespace:") ? xmlNamespace.Substring("clr-namespace:".Length)
                : xmlNamespace.StartsWith("using:") ? xmlNamespace.Substring("using:".Length) : null;
            if (declaration == null)
                return null;
            string[] parts = declaration.Split(';');
            string fullName = parts[0].Trim() + "." + clrName;
            string assemblyName = parts.Skip(1).Select(part => part.Trim()).Where(part => part.StartsWith("assembly=")).Select(part => part.Substring("assembly=".Length)).FirstOrDefault();
            if (assemblyName != null)
            {
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == assemblyName);
                if (assembly == null)
                {
                    try
                    {
                        assembly = Assembly.Load(assemblyName);
                    }
                    catch (System.IO.IOException)
                    {
                        return null;
                    }
                }
                return assembly.GetType(fullName);
            }
            return _assembly.GetType(fullName)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(loaded => loaded.GetType(fullName)).FirstOrDefault(found => found != null);
        }

        // Attribute text into a value of the property's type: its [TypeConverter], a type name, a comma list, or the
        // conversions of bindable properties (enums and flag lists, type converters of the type, numbers and booleans).
        object ConvertText(string text, Type type, Type converter, IXmlLineInfo at)
        {
            try
            {
                if (converter != null)
                    return ((TypeConverter)Activator.CreateInstance(converter)).ConvertFromInvariantString(text);
                if (type == typeof(Type) && at is XObject node)
                    return ResolveTypeName(text.Trim(), node as XElement ?? node.Parent);
                if (type == typeof(IList<string>))
                    return text.Split(',').Select(part => part.Trim()).ToList();
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidOperationException)
            {
                throw new XamlParseException("Cannot convert \"" + text + "\" into " + type.FullName, at, exception);
            }
            return Convert(text, type, at);
        }

        static object Convert(object value, Type type, IXmlLineInfo at)
        {
            object converted = value;
            if (!ValueConverter.TryConvert(ref converted, type))
                throw new XamlParseException("Cannot convert \"" + value + "\" into " + type.FullName, at);
            return converted;
        }
    }
}
