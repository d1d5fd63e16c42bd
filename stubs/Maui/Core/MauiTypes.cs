// Stand-in for the Microsoft.Maui namespace types the app uses (no rendering): IElement/IElementHandler, IActivationState,
// Thickness, GridLength, text and image enums, Keyboard and Easing.

namespace Microsoft.Maui;

public interface IElement { }

public interface IElementHandler
{
    IElement? VirtualView { get; }
    object? PlatformView { get; }
    void DisconnectHandler();
}

public readonly struct Thickness : IEquatable<Thickness>
{
    public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
    public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }

    public Thickness(double left, double top, double right, double bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public double Left { get; }
    public double Top { get; }
    public double Right { get; }
    public double Bottom { get; }

    public bool Equals(Thickness other) => Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
    public override bool Equals(object? obj) => obj is Thickness t && Equals(t);
    public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
    public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
}

public enum GridUnitType { Absolute, Star, Auto }

public readonly struct GridLength : IEquatable<GridLength>
{
    public static readonly GridLength Auto = new(1, GridUnitType.Auto);
    public static readonly GridLength Star = new(1, GridUnitType.Star);

    public GridLength(double value) : this(value, GridUnitType.Absolute) { }

    public GridLength(double value, GridUnitType type)
    {
        Value = value;
        GridUnitType = type;
    }

    public double Value { get; }
    public GridUnitType GridUnitType { get; }

    public bool Equals(GridLength other) => Value == other.Value && GridUnitType == other.GridUnitType;
    public override bool Equals(object? obj) => obj is GridLength g && Equals(g);
    public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
    public override string ToString() => GridUnitType switch { GridUnitType.Auto => "Auto", GridUnitType.Star => Value == 1 ? "*" : $"{Value}*", _ => $"{Value}" };
}

public enum TextAlignment { Start, Center, End, Justify }
public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
public enum Aspect { AspectFit, AspectFill, Fill, Center }
public enum ScrollBarVisibility { Default, Always, Never }
public enum SwipeDirection { Right, Left, Up, Down }

public class Keyboard
{
    internal Keyboard(string name) => Name = name;
    internal string Name { get; }
    public static Keyboard Default { get; } = new(nameof(Default));
    public static Keyboard Numeric { get; } = new(nameof(Numeric));
    public static Keyboard Url { get; } = new(nameof(Url));
    public override string ToString() => Name;
}

public interface IActivationState { }

public class Easing
{
    readonly Func<double, double> _ease;

    /// <summary>
    /// The constructor and Ease are internal in this stub. MAUI's Easing has a public constructor
    /// taking the function and a public Ease, so an app cannot build its own easing against this
    /// stub.
    /// </summary>
    internal Easing(Func<double, double> ease) => _ease = ease;

    public static readonly Easing Linear = new(x => x);
    public static readonly Easing CubicIn = new(x => x * x * x);
    public static readonly Easing CubicOut = new(x => Math.Pow(x - 1.0, 3.0) + 1.0);

    internal double Ease(double v) => _ease(v);
}
