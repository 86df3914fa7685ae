// Stand-in for Mono.Android: the Java types 002 uses (Java.Lang, Java.IO, Java.Util).
using System;
using System.Globalization;

namespace Java.Lang
{
    // The base of every bound Java object.
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    // A Java class: here, the .NET type that stands for it.
    public sealed class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }
    }

    public interface ICharSequence
    {
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value;
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;

        internal File(string path)
        {
            this.path = path;
        }

        public string AbsolutePath => System.IO.Path.GetFullPath(path);
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        readonly string name;

        Locale(string name)
        {
            this.name = name;
        }

        // The phone's language, written as Java writes it ("fr_FR"): this machine's UI culture; its invariant culture
        // stands for English (United States), as a phone always has a language.
        public static Locale Default
        {
            get
            {
                string culture = CultureInfo.CurrentUICulture.Name;
                return new Locale(culture.Length == 0 ? "en_US" : culture.Replace('-', '_'));
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
