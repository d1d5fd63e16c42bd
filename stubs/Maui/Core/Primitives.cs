// Stand-in for Microsoft.Maui.Controls value types and enums (LayoutOptions, Brush, ImageSource, layout/list enums),
// Effect/RoutingEffect and the SemanticProperties/AutomationProperties attached properties (no rendering: plain
// values the views store and the XAML loader converts from strings).

namespace Microsoft.Maui.Controls;

[Flags]
public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
public enum StackOrientation { Vertical, Horizontal }
public enum SeparatorVisibility { Default, None }
public enum ListViewCachingStrategy { RetainElement, RecycleElement, RecycleElementAndDataTemplate }
public enum SelectionMode { None, Single, Multiple }
public enum ItemsLayoutOrientation { Vertical, Horizontal }

public enum LayoutAlignment { Start, Center, End, Fill }

public readonly struct LayoutOptions : IEquatable<LayoutOptions>
{
    public static readonly LayoutOptions Start = new(LayoutAlignment.Start, false);
    public static readonly LayoutOptions Center = new(LayoutAlignment.Center, false);
    public static readonly LayoutOptions End = new(LayoutAlignment.End, false);
    public static readonly LayoutOptions Fill = new(LayoutAlignment.Fill, false);
    public static readonly LayoutOptions StartAndExpand = new(LayoutAlignment.Start, true);
    public static readonly LayoutOptions CenterAndExpand = new(LayoutAlignment.Center, true);
    public static readonly LayoutOptions EndAndExpand = new(LayoutAlignment.End, true);
    public static readonly LayoutOptions FillAndExpand = new(LayoutAlignment.Fill, true);

    public LayoutOptions(LayoutAlignment alignment, bool expands)
    {
        Alignment = alignment;
        Expands = expands;
    }

    public LayoutAlignment Alignment { get; }
    public bool Expands { get; }

    public bool Equals(LayoutOptions other) => Alignment == other.Alignment && Expands == other.Expands;
    public override bool Equals(object? obj) => obj is LayoutOptions o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
    public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
}

public abstract class Brush
{
}

public class SolidColorBrush : Brush
{
    public SolidColorBrush(Color? color) => Color = color;
    public Color? Color { get; }
    public override bool Equals(object? obj) => obj is SolidColorBrush b && Equals(b.Color, Color);
    public override int GetHashCode() => Color?.GetHashCode() ?? 0;
}

public abstract class ImageSource
{
    public static ImageSource FromFile(string file) => new FileImageSource { File = file };
    public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };

    public static implicit operator ImageSource(string source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? FromUri(uri) : FromFile(source);
}

public sealed class FileImageSource : ImageSource
{
    public string? File { get; set; }
    public override string ToString() => File ?? "";
    public override bool Equals(object? obj) => obj is FileImageSource f && f.File == File;
    public override int GetHashCode() => File?.GetHashCode() ?? 0;
}

public sealed class UriImageSource : ImageSource
{
    public Uri? Uri { get; set; }
    public override string ToString() => Uri?.ToString() ?? "";
    public override bool Equals(object? obj) => obj is UriImageSource u && u.Uri == Uri;
    public override int GetHashCode() => Uri?.GetHashCode() ?? 0;
}

public class Effect
{
    internal Effect() { }
}

// Effects need a platform: the id is not resolved here.
public class RoutingEffect : Effect
{
    protected RoutingEffect(string effectId) { }
}

public static class SemanticProperties
{
    public static readonly BindableProperty DescriptionProperty =
        BindableProperty.CreateAttached("Description", typeof(string), typeof(SemanticProperties));
}

public static class AutomationProperties
{
    public static readonly BindableProperty IsInAccessibleTreeProperty =
        BindableProperty.CreateAttached("IsInAccessibleTree", typeof(bool?), typeof(AutomationProperties));
}
