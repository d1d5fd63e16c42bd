// Stand-in for Microsoft.Maui.Controls.Page / ContentPage / NavigationPage / TabbedPage / FlyoutPage and INavigation
// (no rendering): navigation and modal stacks, Appearing/Disappearing (OnAppearing/OnDisappearing) when a page is shown
// or hidden by navigation or tab selection, the back button, toolbar items, the NavigationPage attached properties,
// and DisplayAlert/DisplayActionSheet/DisplayPromptAsync, which wait for the host's answer. A TabbedPage loaded in a window
// gets a handler holding its Android bottom navigation view (an item per tab), where MAUI's handler keeps it.
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

public class Page : VisualElement
{
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page));
    public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page));

    readonly ElementCollection<ToolbarItem> _toolbarItems;
    bool _appeared;

    public Page() => _toolbarItems = new ElementCollection<ToolbarItem>(this);

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public ImageSource? IconImageSource { get => (ImageSource?)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }
    public IList<ToolbarItem> ToolbarItems => _toolbarItems;

    public event EventHandler? Appearing;
    public event EventHandler? Disappearing;

    protected virtual void OnAppearing() { }
    protected virtual void OnDisappearing() { }
    protected virtual bool OnBackButtonPressed() => false;

    public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => new PlatformElementConfiguration<T, Page>(this);

    public Task DisplayAlert(string title, string message, string cancel)
        => StandInHost.RequestDialog(this, DialogKind.Alert, title, message, null, cancel, null, []);

    public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        => await StandInHost.RequestDialog(this, DialogKind.Alert, title, message, accept, cancel, null, []) == accept;

    public Task<string?> DisplayActionSheet(string title, string cancel, string? destruction, params string[] buttons)
        => StandInHost.RequestDialog(this, DialogKind.ActionSheet, title, null, null, cancel, destruction, buttons);

    public Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel")
        => StandInHost.RequestDialog(this, DialogKind.Prompt, title, message, accept, cancel, null, []);

    internal bool HasAppeared => _appeared;

    // The pages shown inside this one (the current tab, the top of a navigation stack...).
    internal virtual IEnumerable<Page> ShownChildren => [];

    internal void SendAppearing()
    {
        if (_appeared)
            return;
        _appeared = true;
        OnAppearing();
        Appearing?.Invoke(this, EventArgs.Empty);
        foreach (var child in ShownChildren.ToList())
            child.SendAppearing();
    }

    internal void SendDisappearing()
    {
        if (!_appeared)
            return;
        _appeared = false;
        foreach (var child in ShownChildren.ToList())
            child.SendDisappearing();
        OnDisappearing();
        Disappearing?.Invoke(this, EventArgs.Empty);
    }

    internal virtual bool SendBackButtonPressed() => OnBackButtonPressed();

    internal override IEnumerable<Element> LogicalChildren
    {
        get
        {
            if (NavigationPage.GetTitleView(this) is { } titleView)
                yield return titleView;
            foreach (var item in _toolbarItems)
                yield return item;
        }
    }
}

[ContentProperty(nameof(Content))]
public class ContentPage : Page
{
    public static readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), propertyChanged: AdoptChange);

    public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

    internal override IEnumerable<Element> LogicalChildren => Content is { } c ? base.LogicalChildren.Append(c) : base.LogicalChildren;
}

public class NavigationPage : Page
{
    public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(NavigationPage));
    public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
    public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), propertyChanged: AdoptChange);
    public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage));

    readonly List<Page> _stack = new();

    public NavigationPage() { }

    public NavigationPage(Page root) => PushCore(root);

    public Color? BarTextColor { get => (Color?)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }
    public Page? CurrentPage => _stack.Count > 0 ? _stack[^1] : null;
    public Page? RootPage => _stack.Count > 0 ? _stack[0] : null;
    internal IReadOnlyList<Page> Stack => _stack;

    public static void SetBackButtonTitle(BindableObject page, string? value) => page.SetValue(BackButtonTitleProperty, value);
    public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
    public static void SetTitleView(BindableObject bindable, View? value) => bindable.SetValue(TitleViewProperty, value);
    internal static View? GetTitleView(BindableObject bindable) => (View?)bindable.GetValue(TitleViewProperty);

    public Task PushAsync(Page page) => PushAsync(page, true);

    /// <summary>
    /// The animated flag is ignored in this stub and the push takes effect at once, whereas MAUI
    /// animates the transition when it is true. PopAsync ignores the flag in the same way.
    /// </summary>
    public Task PushAsync(Page page, bool animated) => UiThread.Run(() => PushCore(page));

    public Task<Page?> PopAsync() => PopAsync(true);

    public Task<Page?> PopAsync(bool animated) => UiThread.Run(PopCore);

    void PushCore(Page page)
    {
        // Only this stack is checked, so a page parented elsewhere is re-parented here, whereas
        // MAUI refuses to push any page that already has a parent.
        if (_stack.Contains(page))
            throw new InvalidOperationException("Page must not already belong to a navigation stack.");
        var previous = CurrentPage;
        _stack.Add(page);
        page.SetParent(this);
        if (HasAppeared)
        {
            previous?.SendDisappearing();
            page.SendAppearing();
        }
    }

    Page? PopCore()
    {
        if (_stack.Count <= 1)
            return null;
        var page = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        page.SetParent(null);
        page.SendDisappearing();
        if (HasAppeared)
            CurrentPage?.SendAppearing();
        return page;
    }

    internal override IEnumerable<Page> ShownChildren => CurrentPage is { } p ? [p] : [];

    internal override bool SendBackButtonPressed()
    {
        if (CurrentPage?.SendBackButtonPressed() == true)
            return true;
        if (_stack.Count > 1)
        {
            PopCore();
            return true;
        }
        return OnBackButtonPressed();
    }

    internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(_stack);
}

public class TabbedPage : Page
{
    readonly ElementCollection<Page> _children;
    Page? _current;

    public TabbedPage() => _children = new ElementCollection<Page>(this, OnChildrenChanged);

    public IList<Page> Children => _children;

    public Page? CurrentPage
    {
        get => _current;
        set
        {
            if (ReferenceEquals(_current, value))
                return;
            var previous = _current;
            _current = value;
            if (HasAppeared)
            {
                previous?.SendDisappearing();
                value?.SendAppearing();
            }
            OnPropertyChanged(nameof(CurrentPage));
            OnCurrentPageChanged();
        }
    }

    public object? SelectedItem
    {
        get => CurrentPage;
        set => CurrentPage = value as Page;
    }

    /// <summary>
    /// These three colors are plain properties in this stub, so styles and bindings cannot set
    /// them, unlike MAUI's TabbedPage, which makes them bindable.
    /// </summary>
    public Color? BarBackgroundColor { get; set; }
    public Color? SelectedTabColor { get; set; }
    public Color? UnselectedTabColor { get; set; }

    public event EventHandler? CurrentPageChanged;

    protected virtual void OnCurrentPageChanged() => CurrentPageChanged?.Invoke(this, EventArgs.Empty);

    public new IPlatformElementConfiguration<T, TabbedPage> On<T>() where T : IConfigPlatform => new PlatformElementConfiguration<T, TabbedPage>(this);

    void OnChildrenChanged()
    {
        if (_current is null || !_children.Contains(_current))
            CurrentPage = _children.FirstOrDefault();
    }

    internal override IEnumerable<Page> ShownChildren => CurrentPage is { } p ? [p] : [];

    internal override bool SendBackButtonPressed() => CurrentPage?.SendBackButtonPressed() == true || OnBackButtonPressed();

    internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(_children);

    // The field MAUI's Android handler sets, which apps read by reflection
    TabbedPageManager? _tabbedPageManager;

    internal void AttachBottomNavigation() => Handler = _tabbedPageManager = new TabbedPageManager(this);

    // A tap on a tab of the bottom bar: a click listener the app set on the item replaces the selection
    internal void TapTab(int index)
    {
        if (_tabbedPageManager?.Item(index)?.PerformClick() != true)
            CurrentPage = Children[index];
    }

    sealed class TabbedPageManager : IElementHandler
    {
        readonly TabbedPage _page;
        readonly global::Google.Android.Material.Navigation.NavigationBarMenuView _items;

        internal TabbedPageManager(TabbedPage page)
        {
            _page = page;
            var context = global::Android.App.Application.Context;
            BottomNavigationView = new global::Google.Android.Material.BottomNavigation.BottomNavigationView(context);
            _items = new global::Google.Android.Material.Navigation.NavigationBarMenuView(context);
            BottomNavigationView.AddView(_items);
            foreach (var child in page.Children)
            {
                BottomNavigationView.Menu.Add(child.Title ?? "");
                _items.AddView(new global::Google.Android.Material.BottomNavigation.BottomNavigationItemView(context));
            }
        }

        global::Google.Android.Material.Navigation.NavigationBarView BottomNavigationView { get; }

        internal global::Android.Views.View? Item(int index) => _items.GetChildAt(index);

        public IElement? VirtualView => _page;
        public object? PlatformView => BottomNavigationView;
        public void DisconnectHandler() { }
    }
}

public class FlyoutPage : Page
{
    Page? _flyout, _detail;

    public Page? Flyout
    {
        get => _flyout;
        set
        {
            // Any page is accepted here, while MAUI's FlyoutPage throws InvalidOperationException
            // when the flyout page's Title is null.
            var old = _flyout;
            _flyout = value;
            Adopt(old, value);
        }
    }

    public Page? Detail
    {
        get => _detail;
        set
        {
            var previous = _detail;
            _detail = value;
            Adopt(previous, value);
            if (HasAppeared)
            {
                previous?.SendDisappearing();
                value?.SendAppearing();
            }
        }
    }

    /// <summary>
    /// Setting IsPresented changes nothing else in this stub and raises no change notification,
    /// unlike MAUI, where it is bindable and shows or hides the flyout.
    /// </summary>
    public bool IsPresented { get; set; }

    internal override IEnumerable<Page> ShownChildren => Detail is { } d ? [d] : [];

    internal override bool SendBackButtonPressed() => Detail?.SendBackButtonPressed() == true || OnBackButtonPressed();

    internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(new[] { _flyout, _detail }.OfType<Element>());
}

public interface INavigation
{
    IReadOnlyList<Page> NavigationStack { get; }
    IReadOnlyList<Page> ModalStack { get; }
    Task PushAsync(Page page);
    Task PushAsync(Page page, bool animated);
    Task<Page?> PopAsync();
    Task<Page?> PopAsync(bool animated);
    Task PushModalAsync(Page page);
    Task PushModalAsync(Page page, bool animated);
    Task<Page?> PopModalAsync();
    Task<Page?> PopModalAsync(bool animated);
}

// Page.Navigation: push/pop go to the nearest NavigationPage above the element, modal ones to its window (the last
// window it was in when it has left the tree, as a popped modal page's Navigation still reaches its window).
internal sealed class NavigationProxy(Element owner) : INavigation
{
    Window? _lastWindow;

    NavigationPage? NavigationPage
    {
        get
        {
            for (var e = owner; e is not null; e = e.Parent)
                if (e is NavigationPage np)
                    return np;
            return null;
        }
    }

    Window? Window
    {
        get
        {
            for (var e = owner; e is not null; e = e.Parent)
                if (e is Window w)
                    return _lastWindow = w;
            return _lastWindow ?? Application.Current?.Windows.FirstOrDefault();
        }
    }

    NavigationPage RequireNavigationPage
        => NavigationPage ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

    Window RequireWindow => Window ?? throw new InvalidOperationException("The page is not in a window: modal navigation is not possible.");

    public IReadOnlyList<Page> NavigationStack => NavigationPage?.Stack.ToList() ?? [];
    public IReadOnlyList<Page> ModalStack => Window?.Modals.ToList() ?? [];
    public Task PushAsync(Page page) => PushAsync(page, true);
    public Task PushAsync(Page page, bool animated) => RequireNavigationPage.PushAsync(page, animated);
    public Task<Page?> PopAsync() => PopAsync(true);
    public Task<Page?> PopAsync(bool animated) => RequireNavigationPage.PopAsync(animated);
    public Task PushModalAsync(Page page) => PushModalAsync(page, true);
    /// <summary>
    /// Modal pushes and pops ignore the animated flag in this stub, whereas MAUI animates them when
    /// it is true.
    /// </summary>
    public Task PushModalAsync(Page page, bool animated) => RequireWindow.PushModalAsync(page);
    public Task<Page?> PopModalAsync() => PopModalAsync(true);
    public Task<Page?> PopModalAsync(bool animated) => RequireWindow.PopModalAsync();
}

public interface IConfigPlatform { }

// Platform-specific settings have no effect without a platform: the configuration only carries the element.
public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform where TElement : Element { }

internal sealed class PlatformElementConfiguration<TPlatform, TElement>(TElement element) : IPlatformElementConfiguration<TPlatform, TElement>
    where TPlatform : IConfigPlatform where TElement : Element
{
    public TElement Element { get; } = element;
}
