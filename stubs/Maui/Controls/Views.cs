// Stand-in for Microsoft.Maui.Controls views (no rendering): Label (+FormattedString/Span), Button, InputView/Entry/
// SearchBar, Switch, Image, BoxView, ActivityIndicator, ProgressBar, Slider, WebView, Picker, GraphicsView, menu/toolbar
// and swipe items, tap gestures and Command. Each keeps its properties and raises its events when the host acts
// (tap, type text, toggle, pick an item, move a slider, follow a link).
using System.Collections;
using System.Windows.Input;

namespace Microsoft.Maui.Controls;

[ContentProperty(nameof(Text))]
public class Label : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label));
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Label), 14.0);
    public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(Label));
    public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(Label));
    public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(Label));
    public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(Label));
    public static readonly BindableProperty LineBreakModeProperty = BindableProperty.Create(nameof(LineBreakMode), typeof(LineBreakMode), typeof(Label), LineBreakMode.WordWrap);
    public static readonly BindableProperty MaxLinesProperty = BindableProperty.Create(nameof(MaxLines), typeof(int), typeof(Label), -1);
    public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Label));
    public static readonly BindableProperty FormattedTextProperty =
        BindableProperty.Create(nameof(FormattedText), typeof(FormattedString), typeof(Label), propertyChanged: AdoptChange);

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty)!; set => SetValue(FontSizeProperty, value); }
    public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty)!; set => SetValue(FontAttributesProperty, value); }
    public string? FontFamily { get => (string?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty)!; set => SetValue(HorizontalTextAlignmentProperty, value); }
    public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty)!; set => SetValue(VerticalTextAlignmentProperty, value); }
    public LineBreakMode LineBreakMode { get => (LineBreakMode)GetValue(LineBreakModeProperty)!; set => SetValue(LineBreakModeProperty, value); }
    public int MaxLines { get => (int)GetValue(MaxLinesProperty)!; set => SetValue(MaxLinesProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty)!; set => SetValue(PaddingProperty, value); }
    public FormattedString? FormattedText { get => (FormattedString?)GetValue(FormattedTextProperty); set => SetValue(FormattedTextProperty, value); }

    internal override IEnumerable<Element> LogicalChildren => FormattedText is { } f ? base.LogicalChildren.Append(f) : base.LogicalChildren;
}

[ContentProperty(nameof(Spans))]
public class FormattedString : Element
{
    readonly ElementCollection<Span> _spans;

    public FormattedString() => _spans = new ElementCollection<Span>(this);

    public IList<Span> Spans => _spans;

    internal override IEnumerable<Element> LogicalChildren => _spans;

    public override string ToString() => string.Concat(_spans.Select(s => s.Text));
}

[ContentProperty(nameof(Text))]
public class Span : Element
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Span));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Span));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
}

public class Button : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Button));
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(Button), 14.0);
    public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(Button));
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty)!; set => SetValue(FontSizeProperty, value); }
    public ImageSource? ImageSource { get => (ImageSource?)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public event EventHandler? Clicked;

    /// <summary>
    /// The command always runs with a null parameter in this stub, whereas MAUI's Button passes its
    /// CommandParameter.
    /// </summary>
    internal void SendClicked()
    {
        if (Command?.CanExecute(null) ?? false)
            Command.Execute(null);
        Clicked?.Invoke(this, EventArgs.Empty);
    }

    // Only kept as a resource by the app: no layout here.
    public sealed class ButtonContentLayout
    {
        public enum ImagePosition { Left, Top, Right, Bottom }

        /// <summary>
        /// Both arguments are dropped in this stub, whereas MAUI's ButtonContentLayout keeps them
        /// as its Position and Spacing properties.
        /// </summary>
        public ButtonContentLayout(ImagePosition position, double spacing) { }
    }
}

public class TextChangedEventArgs : EventArgs
{
    public TextChangedEventArgs(string? oldTextValue, string? newTextValue)
    {
        OldTextValue = oldTextValue;
        NewTextValue = newTextValue;
    }

    public string? OldTextValue { get; }
    public string? NewTextValue { get; }
}

public abstract class InputView : View
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView), null, BindingMode.TwoWay,
        (b, o, n) => ((InputView)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string?)o, (string?)n)));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(InputView));
    public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(InputView));
    public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(InputView));
    public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(InputView), 14.0);
    public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(InputView), Keyboard.Default);

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public string? Placeholder { get => (string?)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public Color? PlaceholderColor { get => (Color?)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty)!; set => SetValue(FontSizeProperty, value); }
    public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty)!; set => SetValue(KeyboardProperty, value); }

    public event EventHandler<TextChangedEventArgs>? TextChanged;

    // The user pressed the keyboard's action key.
    internal virtual void SendSubmitted() { }
}

public class Entry : InputView
{
    public event EventHandler? Completed;

    /// <summary>
    /// Only Completed is raised here, while MAUI's Entry also executes its ReturnCommand with
    /// ReturnCommandParameter.
    /// </summary>
    internal override void SendSubmitted() => Completed?.Invoke(this, EventArgs.Empty);
}

public class SearchBar : InputView
{
    public event EventHandler? SearchButtonPressed;

    /// <summary>
    /// Only the event is raised here, while MAUI's SearchBar also executes its SearchCommand with
    /// SearchCommandParameter.
    /// </summary>
    internal override void SendSubmitted() => SearchButtonPressed?.Invoke(this, EventArgs.Empty);
}

public class ToggledEventArgs(bool value) : EventArgs
{
    public bool Value { get; } = value;
}

public class Switch : View
{
    public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay,
        (b, _, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));
    public static readonly BindableProperty OnColorProperty = BindableProperty.Create(nameof(OnColor), typeof(Color), typeof(Switch));

    public bool IsToggled { get => (bool)GetValue(IsToggledProperty)!; set => SetValue(IsToggledProperty, value); }
    public Color? OnColor { get => (Color?)GetValue(OnColorProperty); set => SetValue(OnColorProperty, value); }

    public event EventHandler<ToggledEventArgs>? Toggled;
}

public class Image : View
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));
    public static readonly BindableProperty AspectProperty = BindableProperty.Create(nameof(Aspect), typeof(Aspect), typeof(Image));

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public Aspect Aspect { get => (Aspect)GetValue(AspectProperty)!; set => SetValue(AspectProperty, value); }
}

public class BoxView : View
{
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(BoxView));

    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
}

public class ActivityIndicator : View
{
    public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(ActivityIndicator));
    public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(ActivityIndicator));

    public bool IsRunning { get => (bool)GetValue(IsRunningProperty)!; set => SetValue(IsRunningProperty, value); }
    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
}

public class ProgressBar : View
{
    public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(ProgressBar));
    public static readonly BindableProperty ProgressColorProperty = BindableProperty.Create(nameof(ProgressColor), typeof(Color), typeof(ProgressBar));

    /// <summary>
    /// Only this getter clamps, so GetValue(ProgressProperty) still returns the stored, unclamped
    /// number, whereas MAUI coerces the value when it is set.
    /// </summary>
    public double Progress { get => Math.Clamp((double)GetValue(ProgressProperty)!, 0, 1); set => SetValue(ProgressProperty, value); } // coerced to 0-1, as MAUI
    public Color? ProgressColor { get => (Color?)GetValue(ProgressColorProperty); set => SetValue(ProgressColorProperty, value); }
}

public class ValueChangedEventArgs(double oldValue, double newValue) : EventArgs
{
    public double OldValue { get; } = oldValue;
    public double NewValue { get; } = newValue;
}

public class Slider : View
{
    public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double), typeof(Slider));
    public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(Slider), 1.0);
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(Slider), 0.0, BindingMode.TwoWay,
        (b, o, n) => ((Slider)b).ValueChanged?.Invoke(b, new ValueChangedEventArgs((double)o, (double)n)));

    public double Minimum { get => (double)GetValue(MinimumProperty)!; set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty)!; set => SetValue(MaximumProperty, value); }
    /// <summary>
    /// Only this setter clamps, so SetValue, bindings and SendDrag store values outside the Minimum
    /// to Maximum range as given, whereas MAUI's Slider coerces every write into that range.
    /// </summary>
    public double Value { get => (double)GetValue(ValueProperty)!; set => SetValue(ValueProperty, Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum))); }

    public event EventHandler<ValueChangedEventArgs>? ValueChanged;
    public event EventHandler? DragStarted;
    public event EventHandler? DragCompleted;

    internal void SendDrag(double value)
    {
        DragStarted?.Invoke(this, EventArgs.Empty);
        SetValueCore(ValueProperty, value, fromBinding: false, fromPlatform: true);
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }
}

public abstract class WebViewSource { }

public class HtmlWebViewSource : WebViewSource
{
    public string? Html { get; set; }
}

public class WebNavigatingEventArgs : EventArgs
{
    internal WebNavigatingEventArgs(string url) => Url = url;
    public string Url { get; }
    public bool Cancel { get; set; }
}

public class WebView : View
{
    public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(WebViewSource), typeof(WebView));

    public WebViewSource? Source { get => (WebViewSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    public event EventHandler<WebNavigatingEventArgs>? Navigating;

    // The user follows a link: returns whether the app cancelled the navigation.
    internal bool SendNavigating(string url)
    {
        var args = new WebNavigatingEventArgs(url);
        Navigating?.Invoke(this, args);
        return args.Cancel;
    }
}

public class Picker : View
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(Picker),
        propertyChanged: (b, _, _) => ((Picker)b).SyncIndexFromItem());
    /// <summary>
    /// SelectedIndex is not coerced here, so an out-of-range index is kept while SelectedItem
    /// becomes null, whereas MAUI clamps it to between -1 and the last item's index.
    /// </summary>
    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
        (b, _, _) => ((Picker)b).OnSelectedIndexChanged());
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(Picker), null, BindingMode.TwoWay,
        (b, _, _) => ((Picker)b).SyncIndexFromItem());
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Picker));
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Picker));

    public IList? ItemsSource { get => (IList?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public IList<string> Items { get; } = new List<string>();
    public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty)!; set => SetValue(SelectedIndexProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public BindingBase? ItemDisplayBinding { get; set; }

    public event EventHandler? SelectedIndexChanged;

    IList CurrentItems => ItemsSource ?? (IList)Items;

    void SyncIndexFromItem()
    {
        var item = SelectedItem;
        SelectedIndex = item is null ? -1 : CurrentItems.IndexOf(item);
    }

    void OnSelectedIndexChanged()
    {
        var index = SelectedIndex;
        var item = index >= 0 && index < CurrentItems.Count ? CurrentItems[index] : null;
        if (!Equals(item, SelectedItem))
            SelectedItem = item;
        SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
    }

    // The text a row of the opened picker shows.
    internal IReadOnlyList<string> DisplayedItems
        => CurrentItems.Cast<object?>()
            .Select(i => (ItemDisplayBinding is Binding b ? BindingExpression.Evaluate(i, b.Path) : i)?.ToString() ?? "")
            .ToList();
}

public class GraphicsView : View
{
    public static readonly BindableProperty DrawableProperty = BindableProperty.Create(nameof(Drawable), typeof(IDrawable), typeof(GraphicsView));

    public IDrawable? Drawable { get => (IDrawable?)GetValue(DrawableProperty); set => SetValue(DrawableProperty, value); }
}

public class MenuItem : Element
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem));
    public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem));
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem));

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public ImageSource? IconImageSource { get => (ImageSource?)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public event EventHandler? Clicked;

    /// <summary>
    /// The command gets a null parameter in this stub, whereas MAUI's MenuItem passes its
    /// CommandParameter.
    /// </summary>
    internal virtual void SendClicked()
    {
        if (Command?.CanExecute(null) ?? false)
            Command.Execute(null);
        Clicked?.Invoke(this, EventArgs.Empty);
    }
}

public class ToolbarItem : MenuItem { }

public class SwipeItem : MenuItem
{
    public event EventHandler<EventArgs>? Invoked;

    internal override void SendClicked()
    {
        base.SendClicked();
        Invoked?.Invoke(this, EventArgs.Empty);
    }
}

public abstract class GestureRecognizer : Element { }

public class TappedEventArgs(object? parameter) : EventArgs
{
    public object? Parameter { get; } = parameter;
}

public class TapGestureRecognizer : GestureRecognizer
{
    public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer));
    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer));
    public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);

    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty)!; set => SetValue(NumberOfTapsRequiredProperty, value); }

    // The sender of Tapped is the view that carries the recognizer.
    public event EventHandler<TappedEventArgs>? Tapped;

    internal void SendTapped(View view)
    {
        if (Command?.CanExecute(CommandParameter) ?? false)
            Command.Execute(CommandParameter);
        Tapped?.Invoke(view, new TappedEventArgs(CommandParameter));
    }
}

public class SwipedEventArgs(object? parameter, SwipeDirection direction) : EventArgs
{
    public object? Parameter { get; } = parameter;
    public SwipeDirection Direction { get; } = direction;
}

public class SwipeGestureRecognizer : GestureRecognizer
{
    public SwipeDirection Direction { get; set; }

    // The sender of Swiped is the view that carries the recognizer.
    public event EventHandler<SwipedEventArgs>? Swiped;

    /// <summary>
    /// The parameter is always null and no command runs in this stub, whereas MAUI's
    /// SwipeGestureRecognizer also executes its Command and passes its CommandParameter in the
    /// event.
    /// </summary>
    internal void SendSwiped(View view) => Swiped?.Invoke(view, new SwipedEventArgs(null, Direction));
}

public class Command : ICommand
{
    readonly Action<object?> _execute;
    readonly Func<object?, bool>? _canExecute;

    public Command(Action execute) : this(_ => execute()) { }
    /// <summary>
    /// A null execute is accepted here and fails only when Execute is called, whereas MAUI's
    /// Command throws ArgumentNullException in the constructor.
    /// </summary>
    public Command(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Handlers are discarded and there is no ChangeCanExecute, so CanExecuteChanged never fires,
    /// unlike MAUI's Command, whose ChangeCanExecute raises it.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// A parameter that is not a T makes the cast throw here, and so does null when T is a value type,
/// whereas MAUI's Command&lt;T&gt; skips the call for such a parameter.
/// </summary>
public sealed class Command<T>(Action<T> execute) : Command(o => execute((T)o!));
