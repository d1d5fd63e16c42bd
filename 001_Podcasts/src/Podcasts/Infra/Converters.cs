/*
 * Binding converters for the player and list views. They map a playing state to a button glyph; a
 * buffering reason level to a color, a font size and a font weight; and any value to a boolean for
 * nullness or for a threshold. Every ConvertBack throws NotSupportedException, so these converters
 * work only in one-way bindings.
 */
using System.Globalization;
using Podcasts.Services;

namespace Podcasts.Infra;

/// <summary>
/// PlayingState -> the glyph (FontAwesome) of the play/pause button: pause while it plays, else play
/// </summary>
public class PlayingStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Buffering counts as playing, so the button shows pause while the stream fills. Any other
        // value, null included, shows play.
        return value is PlayingState.Playing or PlayingState.Buffering ? "\uf04c" : "\uf04b";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class BufferingReasonLevelToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Important is red; any other level, and also null or a value of another type, is
        // gray.
        return value is BufferingReasonLevel.Important ? Colors.Red : Colors.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class BufferingReasonLevelToFontSizeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returned as doubles, the type a font size binding expects: 16 for Important, 12 for
        // anything else.
        return value is BufferingReasonLevel.Important ? 16d : 12d;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class BufferingReasonLevelToFontAttributeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is BufferingReasonLevel.Important ? FontAttributes.Bold : FontAttributes.None;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class IsNotNullConverter : IValueConverter
{
    /// <summary>
    /// True for any non-null value, an empty string or a zero included.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// A number -> true if it is higher than HowMuch
/// </summary>
public class IsHigherThanXVisibleConverter : IValueConverter
{
    /// <summary>
    /// An integer threshold set in XAML; the bound value is compared to it as a double.
    /// </summary>
    public int HowMuch { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null gives false. Strings are parsed with the invariant culture, so "3.5" needs a dot.
        // The test is strict: with HowMuch 3, a value of 3 gives false and a value of 4 gives
        // true.
        return value != null && System.Convert.ToDouble(value, CultureInfo.InvariantCulture) > HowMuch;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
