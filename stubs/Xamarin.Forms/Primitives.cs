// Stand-in for Xamarin.Forms: value types (Color, Thickness, LayoutOptions, GridLength, Rectangle, Font), the enums
// the project and its XAML use, and the type converters that turn XAML attribute strings into them.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ColorTypeConverter))]
    public readonly struct Color : IEquatable<Color>
    {
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color White = new Color(1, 1, 1);
        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color Red = new Color(1, 0, 0);
        /// <summary>
        /// Green and Gray use exactly 0.5 here, while Xamarin.Forms builds them from the byte 128
        /// (about 0.502), so Color.FromHex("#008000") is not equal to Color.Green in this stub but
        /// is in Xamarin.Forms.
        /// </summary>
        public static readonly Color Green = new Color(0, 0.5, 0);
        public static readonly Color Blue = new Color(0, 0, 1);
        public static readonly Color Gray = new Color(0.5, 0.5, 0.5);

        // The "not set" colour: each control keeps its platform colour.
        internal static readonly Color Default = new Color(-1, -1, -1, -1);

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        /// <summary>
        /// Channels are stored as given, so values below 0 or above 1 stay. Xamarin.Forms clamps
        /// each channel of a colour built this way into 0 to 1.
        /// </summary>
        public Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        // #RGB, #ARGB, #RRGGBB or #AARRGGBB.
        public static Color FromHex(string hex)
        {
            string digits = hex.Trim().TrimStart('#');
            if (digits.Length == 3 || digits.Length == 4)
                digits = string.Concat(digits.Select(c => new string(c, 2)));
            if (digits.Length == 6)
                digits = "FF" + digits;
            // A length other than 3, 4, 6 or 8 digits throws here, where Xamarin.Forms returns
            // Color.Default.
            if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
                throw new FormatException("Not a hex colour: " + hex);
            return new Color(((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0, (argb >> 24) / 255.0);
        }

        public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);

        /// <summary>
        /// Gives "#AARRGGBB" or "Default". Xamarin.Forms instead formats "[Color: A=..., R=...,
        /// G=..., B=...]" with hue, saturation and luminosity added.
        /// </summary>
        public override string ToString()
        {
            if (this == Default)
                return "Default";
            int Channel(double value) => (int)Math.Round(value * 255);
            return "#" + Channel(A).ToString("X2") + Channel(R).ToString("X2") + Channel(G).ToString("X2") + Channel(B).ToString("X2");
        }
    }

    public sealed class ColorTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string text = value?.Trim() ?? "";
            if (text.StartsWith("#"))
                return Color.FromHex(text);
            // Only public static fields match, so "Default" (internal here) and "Color.Red" fail,
            // and rgb(), rgba(), hsl() and hsla() are not read. Xamarin.Forms accepts all of
            // these.
            FieldInfo named = typeof(Color).GetField(text, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (named == null)
                throw new InvalidOperationException("Cannot convert \"" + value + "\" into Color");
            return named.GetValue(null);
        }
    }

    [TypeConverter(typeof(ThicknessTypeConverter))]
    public struct Thickness : IEquatable<Thickness>
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);

        public bool Equals(Thickness other) => Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
        public override bool Equals(object obj) => obj is Thickness other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
    }

    // "10" or "left,top,right,bottom".
    public sealed class ThicknessTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            double[] parts = Numbers(value);
            // Two numbers throw here. Xamarin.Forms reads two numbers as horizontal and vertical:
            // left and right take the first, top and bottom the second.
            if (parts.Length == 1)
                return new Thickness(parts[0]);
            if (parts.Length == 4)
                return new Thickness(parts[0], parts[1], parts[2], parts[3]);
            throw new InvalidOperationException("Cannot convert \"" + value + "\" into Thickness");
        }

        internal static double[] Numbers(string value)
        {
            return value.Split(',').Select(part => double.Parse(part.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill
    }

    [TypeConverter(typeof(LayoutOptionsConverter))]
    public readonly struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }

        public bool Equals(LayoutOptions other) => Alignment == other.Alignment && Expands == other.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
    }

    public sealed class LayoutOptionsConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            FieldInfo named = typeof(LayoutOptions).GetField(value?.Trim() ?? "", BindingFlags.Public | BindingFlags.Static);
            if (named == null)
                throw new InvalidOperationException("Cannot convert \"" + value + "\" into LayoutOptions");
            return named.GetValue(null);
        }
    }

    public enum GridUnitType
    {
        Absolute,
        Star,
        Auto
    }

    [TypeConverter(typeof(GridLengthTypeConverter))]
    public readonly struct GridLength : IEquatable<GridLength>
    {
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);

        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            if (value < 0 || double.IsNaN(value))
                throw new ArgumentException("value is less than 0 or is not a number", nameof(value));
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }

        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);

        public bool Equals(GridLength other) => Value == other.Value && GridUnitType == other.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
    }

    // "*", "2*", "1.5*", "Auto" or a number.
    public sealed class GridLengthTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string text = value?.Trim() ?? "";
            if (string.Equals(text, "auto", StringComparison.OrdinalIgnoreCase))
                return GridLength.Auto;
            if (text == "*")
                return GridLength.Star;
            if (text.EndsWith("*"))
                return new GridLength(double.Parse(text.Substring(0, text.Length - 1), NumberStyles.Number, CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(double.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture));
        }
    }

    [TypeConverter(typeof(RectangleTypeConverter))]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Top => Y;

        public bool Equals(Rectangle other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is Rectangle other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
        public static bool operator ==(Rectangle left, Rectangle right) => left.Equals(right);
        public static bool operator !=(Rectangle left, Rectangle right) => !left.Equals(right);
    }

    // "x,y,width,height" (AbsoluteLayout.LayoutBounds).
    public sealed class RectangleTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            double[] parts = ThicknessTypeConverter.Numbers(value);
            if (parts.Length != 4)
                throw new InvalidOperationException("Cannot convert \"" + value + "\" into Rectangle");
            return new Rectangle(parts[0], parts[1], parts[2], parts[3]);
        }
    }

    public struct Font
    {
        public string FontFamily { get; set; }
        public double FontSize { get; set; }
    }

    public enum NamedSize
    {
        Default,
        Micro,
        Small,
        Medium,
        Large
    }

    // A font size in XAML: a number or a named size (the sizes Android gives them).
    public sealed class FontSizeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            string text = value?.Trim() ?? "";
            if (double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out double size))
                return size;
            if (!Enum.TryParse(text, out NamedSize named))
                throw new InvalidOperationException("Cannot convert \"" + value + "\" into a font size");
            // These sizes stay the same whatever Device.RuntimePlatform is. Xamarin.Forms asks the
            // running platform for them.
            switch (named)
            {
                case NamedSize.Micro: return 10d;
                case NamedSize.Small: return 14d;
                case NamedSize.Large: return 22d;
                case NamedSize.Medium: return 17d;
                default: return 14d;
            }
        }
    }

    public enum TextAlignment
    {
        Start,
        Center,
        End
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal
    }

    public enum ScrollBarVisibility
    {
        Default,
        Always,
        Never
    }

    public enum LineBreakMode
    {
        NoWrap,
        WordWrap,
        CharacterWrap,
        HeadTruncation,
        TailTruncation,
        MiddleTruncation
    }

    public enum Aspect
    {
        AspectFit,
        AspectFill,
        Fill
    }

    public enum ReturnType
    {
        Default,
        Done,
        Go,
        Next,
        Search,
        Send
    }

    [Flags]
    public enum AbsoluteLayoutFlags
    {
        None = 0,
        XProportional = 1,
        YProportional = 2,
        WidthProportional = 4,
        HeightProportional = 8,
        PositionProportional = XProportional | YProportional,
        SizeProportional = WidthProportional | HeightProportional,
        All = ~0
    }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public class Keyboard
    {
        Keyboard(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public static Keyboard Default { get; } = new Keyboard(nameof(Default));
        public static Keyboard Numeric { get; } = new Keyboard(nameof(Numeric));
    }

    public sealed class KeyboardTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            // Only Default and Numeric exist, so names such as Email, Text, Telephone, Url or Chat
            // throw here, while Xamarin.Forms knows them.
            PropertyInfo named = typeof(Keyboard).GetProperty(value?.Trim() ?? "", BindingFlags.Public | BindingFlags.Static);
            if (named == null)
                throw new InvalidOperationException("Cannot convert \"" + value + "\" into Keyboard");
            return named.GetValue(null);
        }
    }
}
