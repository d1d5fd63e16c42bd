// Stand-in for Microsoft.Maui.Controls.Element / NavigableElement / VisualElement / View and the x:Name scope
// (no rendering): the parent/child tree, BindingContext inherited by children, names found with FindByName,
// IsLoaded/Loaded when the element is in an opened window, and the visual properties the app reads and sets.
using System.Collections.ObjectModel;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

public abstract class Element : BindableObject, IElement
{
    Element? _parent;
    IElementHandler? _handler;
    bool _loaded;

    internal NameScope? NameScope { get; set; }
    internal string? XName { get; set; }

    public Element? Parent
    {
        get => _parent;
        set => SetParent(value);
    }

    public IElementHandler? Handler
    {
        get => _handler;
        set
        {
            _handler = value;
            OnHandlerChanged();
            HandlerChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? HandlerChanged;

    protected virtual void OnHandlerChanged() { }

    public object? FindByName(string name)
    {
        for (Element? e = this; e is not null; e = e.Parent)
            if (e.NameScope is { } scope)
                return scope.Find(name);
        return null;
    }

    readonly List<Element> _addedChildren = new();

    // A child an app's own control holds besides the ones its base type knows (e.g. an overlay view).
    public void AddLogicalChild(Element element)
    {
        _addedChildren.Add(element);
        element.SetParent(this);
    }

    public void RemoveLogicalChild(Element element)
    {
        if (_addedChildren.Remove(element))
            element.SetParent(null);
    }

    // The children that inherit this element's BindingContext, in display order.
    internal virtual IEnumerable<Element> LogicalChildren => _addedChildren;

    internal void SetParent(Element? parent)
    {
        if (ReferenceEquals(_parent, parent))
            return;
        _parent = parent;
        SetInheritedBindingContext(parent?.BindingContext);
        if (TreeSensitiveCount > 0)
            RefreshTreeSensitive(this);
        UpdateLoaded();
    }

    internal override void OnBindingContextChangedInternal()
    {
        var context = BindingContext;
        foreach (var child in LogicalChildren.ToList())
            child.SetInheritedBindingContext(context);
    }

    static void RefreshTreeSensitive(Element element)
    {
        if (element.HasTreeSensitiveValues())
        {
            foreach (var b in element.Bindings())
                if (b.IsTreeSensitive)
                    b.Apply();
            element.RefreshDynamicResources();
        }
        foreach (var child in element.LogicalChildren.ToList())
            RefreshTreeSensitive(child);
    }

    internal bool IsLoadedCore => _loaded;

    internal void UpdateLoaded()
    {
        var loaded = false;
        for (var e = this; e is not null; e = e.Parent)
            if (e is Window w)
            {
                loaded = w.IsOpen;
                break;
            }
        if (loaded != _loaded)
            SetLoaded(this, loaded);
    }

    static void SetLoaded(Element element, bool loaded)
    {
        if (element._loaded == loaded)
            return;
        element._loaded = loaded;
        foreach (var child in element.LogicalChildren.ToList())
            SetLoaded(child, loaded);
        if (element is VisualElement ve)
            ve.RaiseLoaded(loaded);
    }

    // Helpers for containers: keep the child's parent in step with the property holding it.
    internal void Adopt(Element? oldChild, Element? newChild)
    {
        if (oldChild is not null && ReferenceEquals(oldChild.Parent, this))
            oldChild.SetParent(null);
        newChild?.SetParent(this);
    }

    internal static void AdoptChange(BindableObject owner, object? oldValue, object? newValue)
        => ((Element)owner).Adopt(oldValue as Element, newValue as Element);
}

internal sealed class NameScope
{
    readonly Dictionary<string, object> _names = new();

    public void Register(string name, object item)
    {
        if (!_names.TryAdd(name, item))
            throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
    }

    public object? Find(string name) => _names.TryGetValue(name, out var o) ? o : null;
}

public static class NameScopeExtensions
{
    public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name)!;
}

// A list whose items get the owner as parent (children of layouts, pages, gesture recognizers...).
internal sealed class ElementCollection<T>(Element owner, Action? changed = null) : Collection<T> where T : class
{
    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        (item as Element)?.SetParent(owner);
        changed?.Invoke();
    }

    protected override void SetItem(int index, T item)
    {
        var old = this[index];
        base.SetItem(index, item);
        owner.Adopt(old as Element, item as Element);
        changed?.Invoke();
    }

    protected override void RemoveItem(int index)
    {
        var old = this[index];
        base.RemoveItem(index);
        owner.Adopt(old as Element, null);
        changed?.Invoke();
    }

    protected override void ClearItems()
    {
        var old = this.ToList();
        base.ClearItems();
        foreach (var o in old)
            owner.Adopt(o as Element, null);
        changed?.Invoke();
    }
}

public abstract class NavigableElement : Element
{
    INavigation? _navigation;

    public INavigation Navigation => _navigation ??= new NavigationProxy(this);
}

public class FocusEventArgs : EventArgs
{
    internal FocusEventArgs(VisualElement visualElement, bool isFocused)
    {
        VisualElement = visualElement;
        IsFocused = isFocused;
    }

    public bool IsFocused { get; }
    public VisualElement VisualElement { get; }
}

public class VisualElement : NavigableElement, IAnimatable
{
    public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
    public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
    public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1.0);
    public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement));
    public static readonly BindableProperty BackgroundProperty = BindableProperty.Create(nameof(Background), typeof(Brush), typeof(VisualElement));
    public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1.0);
    public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1.0);
    public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1.0);
    public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement));
    public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement));
    public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1.0);
    public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement));
    public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement));
    public static readonly BindableProperty ZIndexProperty = BindableProperty.Create(nameof(ZIndex), typeof(int), typeof(VisualElement));

    ResourceDictionary? _resources;

    public bool IsVisible { get => (bool)GetValue(IsVisibleProperty)!; set => SetValue(IsVisibleProperty, value); }
    public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty)!; set => SetValue(IsEnabledProperty, value); }
    public double Opacity { get => (double)GetValue(OpacityProperty)!; set => SetValue(OpacityProperty, value); }
    public Color? BackgroundColor { get => (Color?)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public Brush? Background { get => (Brush?)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public double WidthRequest { get => (double)GetValue(WidthRequestProperty)!; set => SetValue(WidthRequestProperty, value); }
    public double HeightRequest { get => (double)GetValue(HeightRequestProperty)!; set => SetValue(HeightRequestProperty, value); }
    public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty)!; set => SetValue(MinimumHeightRequestProperty, value); }
    public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty)!; set => SetValue(InputTransparentProperty, value); }
    public double Rotation { get => (double)GetValue(RotationProperty)!; set => SetValue(RotationProperty, value); }
    public double Scale { get => (double)GetValue(ScaleProperty)!; set => SetValue(ScaleProperty, value); }
    public double TranslationX { get => (double)GetValue(TranslationXProperty)!; set => SetValue(TranslationXProperty, value); }
    public double TranslationY { get => (double)GetValue(TranslationYProperty)!; set => SetValue(TranslationYProperty, value); }
    public int ZIndex { get => (int)GetValue(ZIndexProperty)!; set => SetValue(ZIndexProperty, value); }

    public ResourceDictionary Resources
    {
        get => _resources ??= new ResourceDictionary();
        set => _resources = value;
    }

    internal ResourceDictionary? ResourcesIfAny => _resources;

    // No layout pass: a size is the requested one, a page has the screen's size, else -1 (not laid out).
    public double Width => this is Page ? StandInHost.ScreenWidth : WidthRequest;
    public double Height => this is Page ? StandInHost.ScreenHeight : HeightRequest;
    /// <summary>
    /// X and Y are fixed at 0 in this stub, as no layout runs, unlike MAUI, where they give the
    /// element's position from its last layout.
    /// </summary>
    public double X => 0;
    public double Y => 0;

    public bool IsLoaded => IsLoadedCore;
    public bool IsFocused { get; private set; }

    public event EventHandler? Loaded;
    public event EventHandler<FocusEventArgs>? Focused;

    /// <summary>
    /// Only loading raises an event in this stub; when IsLoaded turns false, just the property
    /// change is raised, whereas MAUI's VisualElement also has an Unloaded event.
    /// </summary>
    internal void RaiseLoaded(bool loaded)
    {
        if (loaded)
        {
            Compatibility.Platform.Android.Renderers.Attach(this);
            Loaded?.Invoke(this, EventArgs.Empty);
        }
        OnPropertyChanged(nameof(IsLoaded));
    }

    /// <summary>
    /// This stub grants focus at once when the element is enabled and visible, with no platform
    /// involved. Only this method sets IsFocused, so it stays true, unlike MAUI, where focus moving
    /// elsewhere clears it and raises Unfocused.
    /// </summary>
    public bool Focus()
    {
        if (!IsEnabled || !IsVisible)
            return false;
        if (IsFocused)
            return true;
        IsFocused = true;
        Focused?.Invoke(this, new FocusEventArgs(this, true));
        return true;
    }

    /// <summary>
    /// This has an empty body in the stub; in MAUI it invalidates the element's measure so that
    /// layout runs again.
    /// </summary>
    public void InvalidateMeasure() { }
}

public class View : VisualElement
{
    public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View));
    public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
    public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);

    readonly ElementCollection<GestureRecognizer> _gestures;

    public View() => _gestures = new ElementCollection<GestureRecognizer>(this);

    public Thickness Margin { get => (Thickness)GetValue(MarginProperty)!; set => SetValue(MarginProperty, value); }
    public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty)!; set => SetValue(HorizontalOptionsProperty, value); }
    public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty)!; set => SetValue(VerticalOptionsProperty, value); }

    public IList<GestureRecognizer> GestureRecognizers => _gestures;
    public IList<Effect> Effects { get; } = new List<Effect>();

    internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(_gestures);
}
