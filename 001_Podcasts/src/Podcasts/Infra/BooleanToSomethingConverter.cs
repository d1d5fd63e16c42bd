/*
 * Binding converter that reads the bound value as a boolean and returns one of two objects set in
 * XAML.
 */
using System.Globalization;

namespace Podcasts.Infra;

public class BooleanToSomethingConverter : IValueConverter
{
    public object IfTrue { get; set; }
    public object IfFalse { get; set; }

    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Null is handled first because the parse below calls ToString on the value.
        if (value == null)
            return IfFalse;

        // Parsing the text accepts true, "True" and "true" (whitespace ignored); other text makes
        // Convert.ToBoolean throw FormatException.
        if (!System.Convert.ToBoolean(value.ToString()))
        {
            return IfFalse;
        }

        return IfTrue;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Reverse binding yields true whatever the input.
        return true;
    }
}
