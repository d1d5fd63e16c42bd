using System.Globalization;

namespace Podcasts.Infra.Converters;

/// <summary>
/// The "E" badge of an explicit episode: IsExplicit is the letter to show, empty when not explicit
/// </summary>
public class ExplicitEpisodeImage : Label
{
    /// <summary>
    /// The string itself becomes the label text. Null, empty or whitespace hides the badge, and any
    /// other value shows it.
    /// </summary>
    public static readonly BindableProperty IsExplicitProperty = BindableProperty.Create(nameof(IsExplicit), typeof(string), typeof(ExplicitEpisodeImage), null,
        propertyChanged: (bindable, _, newValue) =>
        {
            var badge = (ExplicitEpisodeImage)bindable;
            badge.Text = newValue as string;
            badge.IsVisible = !string.IsNullOrWhiteSpace(newValue as string);
        });

    public string IsExplicit
    {
        get => (string)GetValue(IsExplicitProperty);
        set => SetValue(IsExplicitProperty, value);
    }
}

/// <summary>
/// A download progress (0 to 100) -> a ProgressBar's progress (0 to 1)
/// </summary>
public class ProgressToDoubleConverter : IValueConverter, IMarkupExtension
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null gives an empty bar. Invariant culture makes a string like "12.5" parse the same in
        // every locale: 12.5 -> 0.125.
        return value == null ? 0d : System.Convert.ToDouble(value, CultureInfo.InvariantCulture) / 100d;
    }

    /// <summary>
    /// One-way only: a binding that writes back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

    /// <summary>
    /// Returning itself lets XAML use the converter inline, without a resource entry.
    /// </summary>
    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
