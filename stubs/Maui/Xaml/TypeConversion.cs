// Stand-in for MAUI's XAML type converters (no rendering): strings of the .xaml files (enums, numbers, bool, Color names
// and #hex, Thickness "1,2,3,4" or "1 2 3 4", GridLength and "Auto,*,2*" definitions, LayoutOptions, Rect, Keyboard,
// ImageSource, Brush, named font sizes) and the value conversions bindings need (int -> double, object -> string...).
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.StandIn;

internal static class TypeConversion
{
    static readonly Dictionary<string, double> s_namedFontSizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Default"] = 14, ["Micro"] = 10, ["Small"] = 14, ["Medium"] = 17, ["Large"] = 22,
        ["Body"] = 16, ["Header"] = 14, ["Title"] = 24, ["Subtitle"] = 16, ["Caption"] = 12,
    };

    public static object? ToPropertyType(object? value, BindableProperty property)
    {
        if (value is null)
            return property.ReturnType.IsValueType && Nullable.GetUnderlyingType(property.ReturnType) is null ? property.DefaultValue : null;
        if (property.ReturnType.IsInstanceOfType(value))
            return value;
        return TryConvert(value, property.ReturnType, out var result)
            ? result
            : throw new ArgumentException($"Value '{value}' of type {value.GetType().Name} is not assignable to {property} ({property.ReturnType.Name}).");
    }

    public static bool TryConvert(object? value, Type type, out object? result)
    {
        result = null;
        if (value is null)
        {
            if (type.IsValueType && Nullable.GetUnderlyingType(type) is null)
                result = Activator.CreateInstance(type);
            return true;
        }
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsInstanceOfType(value))
        {
            result = value;
            return true;
        }
        try
        {
            if (value is string s)
            {
                result = FromString(s.Trim(), type);
                return true;
            }
            if (type == typeof(string))
            {
                result = Convert.ToString(value, CultureInfo.CurrentCulture);
                return true;
            }
            if (type.IsEnum && value is IConvertible)
            {
                result = Enum.ToObject(type, value);
                return true;
            }
            if (value is IConvertible && (type.IsPrimitive || type == typeof(decimal)))
            {
                result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return true;
            }
            if (type == typeof(Brush) && value is Color c)
            {
                result = new SolidColorBrush(c);
                return true;
            }
            if (Implicit(value.GetType(), type, value.GetType()) is { } op)
            {
                result = op.Invoke(null, [value]);
                return true;
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
        }
        return false;
    }

    public static object? FromString(string s, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(string) || type == typeof(object))
            return s;
        if (type.IsEnum)
            return Enum.Parse(type, s, ignoreCase: true);
        if (type == typeof(bool))
            return bool.Parse(s);
        // Here any double target takes a named size when the text is not a number, such as "Large"
        // giving 22. In MAUI only properties with a font-size converter accept these names, so a
        // named size given for a Width would fail there.
        if (type == typeof(double) && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && s_namedFontSizes.TryGetValue(s, out var named))
            return named;
        if (type.IsPrimitive || type == typeof(decimal))
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        if (type == typeof(Color))
            return Color.Parse(s) ?? throw new FormatException($"'{s}' is not a color");
        if (type == typeof(Brush))
            return new SolidColorBrush(Color.Parse(s));
        if (type == typeof(Thickness))
        {
            var n = Numbers(s);
            return n.Length switch
            {
                1 => new Thickness(n[0]),
                2 => new Thickness(n[0], n[1]),
                4 => new Thickness(n[0], n[1], n[2], n[3]),
                _ => throw new FormatException($"'{s}' is not a Thickness"),
            };
        }
        if (type == typeof(GridLength))
            return ParseGridLength(s);
        if (type == typeof(RowDefinitionCollection))
        {
            var rows = new RowDefinitionCollection();
            foreach (var part in s.Split(','))
                rows.Add(new RowDefinition { Height = ParseGridLength(part) });
            return rows;
        }
        if (type == typeof(ColumnDefinitionCollection))
        {
            var columns = new ColumnDefinitionCollection();
            foreach (var part in s.Split(','))
                columns.Add(new ColumnDefinition { Width = ParseGridLength(part) });
            return columns;
        }
        if (type == typeof(LayoutOptions) || type == typeof(Keyboard))
            return type.GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null)
                ?? type.GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null)
                ?? throw new FormatException($"'{s}' is not a {type.Name}");
        if (type == typeof(Rect))
            return Rect.TryParse(s, out var rect) ? rect : throw new FormatException($"'{s}' is not a Rect");
        if (type == typeof(Uri))
            return new Uri(s, UriKind.RelativeOrAbsolute);
        if (type == typeof(TimeSpan))
            return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
        if (Implicit(typeof(string), type, type) is { } op)
            return op.Invoke(null, [s]);
        throw new FormatException($"Cannot convert '{s}' to {type.Name}");
    }

    static double[] Numbers(string s)
        => s.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();

    static GridLength ParseGridLength(string s)
    {
        s = s.Trim();
        if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            return GridLength.Auto;
        if (s.EndsWith('*'))
            return new GridLength(s.Length == 1 ? 1 : double.Parse(s[..^1], CultureInfo.InvariantCulture), GridUnitType.Star);
        return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
    }

    static MethodInfo? Implicit(Type from, Type to, Type declaring)
    {
        foreach (var candidate in new[] { declaring, to, from }.Distinct())
            foreach (var m in candidate.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == "op_Implicit" && to.IsAssignableFrom(m.ReturnType) && m.GetParameters() is [var p] && p.ParameterType.IsAssignableFrom(from))
                    return m;
        return null;
    }
}
