// Stand-in for Microsoft.Maui.Controls layouts and content holders (no rendering, no measuring): Layout (Children),
// Grid (+Row/ColumnDefinitions and Grid.Row/Column/RowSpan/ColumnSpan), StackLayout, Vertical/HorizontalStackLayout,
// AbsoluteLayout (LayoutBounds/LayoutFlags), ContentView, ScrollView, Border, Frame, RefreshView and SwipeView.
// They keep their children as a tree whose BindingContext flows down.
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Layouts;

namespace Microsoft.Maui.Controls;

[ContentProperty(nameof(Children))]
public abstract class Layout : View
{
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout));
    public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout));

    readonly ElementCollection<View> _children;

    protected Layout() => _children = new ElementCollection<View>(this);

    public IList<View> Children => _children;
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty)!; set => SetValue(PaddingProperty, value); }
    public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty)!; set => SetValue(IsClippedToBoundsProperty, value); }

    public void Add(View child) => Children.Add(child);

    internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(_children);
}

public sealed class RowDefinition
{
    public GridLength Height { get; set; } = GridLength.Star;
}

public sealed class ColumnDefinition
{
    public GridLength Width { get; set; } = GridLength.Star;
}

public sealed class RowDefinitionCollection : Collection<RowDefinition> { }

public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition> { }

public class Grid : Layout
{
    public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid));
    public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid));
    public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
    public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
    public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid));
    public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid));

    /// <summary>
    /// RowDefinitions and ColumnDefinitions are plain properties in this stub, so a Style setter or
    /// binding cannot reach them, unlike MAUI's Grid, which backs both with bindable properties.
    /// </summary>
    public RowDefinitionCollection RowDefinitions { get; set; } = new();
    public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
    public double RowSpacing { get => (double)GetValue(RowSpacingProperty)!; set => SetValue(RowSpacingProperty, value); }
    public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty)!; set => SetValue(ColumnSpacingProperty, value); }
}

public abstract class StackBase : Layout
{
    public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackBase));

    public double Spacing { get => (double)GetValue(SpacingProperty)!; set => SetValue(SpacingProperty, value); }
}

public class StackLayout : StackBase
{
    public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout));

    public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty)!; set => SetValue(OrientationProperty, value); }
}

public class VerticalStackLayout : StackBase { }

public class HorizontalStackLayout : StackBase { }

public class AbsoluteLayout : Layout
{
    /// <summary>
    /// An unset LayoutBounds reads as an all-zero Rect in this stub, while MAUI defaults it to
    /// position 0,0 with AutoSize (-1) width and height.
    /// </summary>
    public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rect), typeof(AbsoluteLayout));
    public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout));
}

[ContentProperty(nameof(Content))]
public class ContentView : View
{
    public static readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), propertyChanged: AdoptChange);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(ContentView));

    public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty)!; set => SetValue(PaddingProperty, value); }

    internal override IEnumerable<Element> LogicalChildren => Content is { } c ? base.LogicalChildren.Append(c) : base.LogicalChildren;
}

[ContentProperty(nameof(Content))]
public class ScrollView : View
{
    public static readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), propertyChanged: AdoptChange);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(ScrollView));

    public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty)!; set => SetValue(PaddingProperty, value); }

    internal override IEnumerable<Element> LogicalChildren => Content is { } c ? base.LogicalChildren.Append(c) : base.LogicalChildren;
}

[ContentProperty(nameof(Content))]
public class Border : View
{
    public static readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(View), typeof(Border), propertyChanged: AdoptChange);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Border));
    public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(Border), 1.0);

    public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty)!; set => SetValue(PaddingProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty)!; set => SetValue(StrokeThicknessProperty, value); }

    internal override IEnumerable<Element> LogicalChildren => Content is { } c ? base.LogicalChildren.Append(c) : base.LogicalChildren;
}

/// <summary>
/// Padding keeps ContentView's zero default in this stub, whereas MAUI's Frame starts with a
/// padding of 20 on each side.
/// </summary>
public class Frame : ContentView
{
    public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame));

    public Color? BorderColor { get => (Color?)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
}

// Pull to refresh: the host sets IsRefreshing (as the user's pull does), which runs Command and raises Refreshing.
public class RefreshView : ContentView
{
    public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(RefreshView),
        false, BindingMode.TwoWay, (b, _, n) => ((RefreshView)b).OnIsRefreshingChanged((bool)n));
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(RefreshView));

    public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty)!; set => SetValue(IsRefreshingProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public event EventHandler? Refreshing;

    void OnIsRefreshingChanged(bool refreshing)
    {
        if (!refreshing)
            return;
        // The command always gets a null parameter in this stub, whereas MAUI's RefreshView passes
        // its CommandParameter.
        if (Command?.CanExecute(null) ?? false)
            Command.Execute(null);
        Refreshing?.Invoke(this, EventArgs.Empty);
    }
}

public class SwipeItems : Collection<SwipeItem>
{
    internal Element? Owner { get; set; }

    protected override void InsertItem(int index, SwipeItem item)
    {
        base.InsertItem(index, item);
        item.SetParent(Owner);
    }

    protected override void RemoveItem(int index)
    {
        this[index].SetParent(null);
        base.RemoveItem(index);
    }
}

public class SwipeView : ContentView
{
    SwipeItems _left = new(), _right = new();

    public SwipeView()
    {
        _left.Owner = this;
        _right.Owner = this;
    }

    public SwipeItems LeftItems { get => _left; set => _left = Own(_left, value); }
    public SwipeItems RightItems { get => _right; set => _right = Own(_right, value); }

    SwipeItems Own(SwipeItems old, SwipeItems items)
    {
        foreach (var i in old)
            i.SetParent(null);
        items.Owner = this;
        foreach (var i in items)
            i.SetParent(this);
        return items;
    }

    internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(_left).Concat(_right);
}
