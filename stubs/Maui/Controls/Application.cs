// Stand-in for Microsoft.Maui.Controls.Application and Window (no rendering): Application.Current, its Resources and
// Windows, CreateWindow called when the host opens the app, OnStart/OnSleep/OnResume and app links; a Window holds
// the root page and the modal stack.
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

public class Application : Element
{
    readonly List<Window> _windows = new();
    ResourceDictionary? _resources;

    public Application() => Current = this;

    public static Application? Current { get; set; }

    public ResourceDictionary Resources
    {
        get => _resources ??= new ResourceDictionary();
        set => _resources = value;
    }

    public IReadOnlyList<Window> Windows => _windows;

    protected virtual Window CreateWindow(IActivationState? activationState)
        => throw new NotImplementedException("Override CreateWindow to give the application its window.");

    protected virtual void OnStart() { }
    protected virtual void OnSleep() { }
    protected virtual void OnResume() { }
    protected virtual void OnAppLinkRequestReceived(Uri uri) { }

    public void SendOnAppLinkRequestReceived(Uri uri) => OnAppLinkRequestReceived(uri);

    internal Window OpenWindow()
    {
        var window = CreateWindow(null);
        _windows.Add(window);
        window.SetParent(this);
        return window;
    }

    internal void SendStart() => OnStart();
    internal void SendSleep() => OnSleep();
    internal void SendResume() => OnResume();

    internal override IEnumerable<Element> LogicalChildren => _windows;
}

public class Window : NavigableElement
{
    readonly List<Page> _modals = new();
    Page? _page;

    public Window() { }

    public Window(Page page) => Page = page;

    public Page? Page
    {
        get => _page;
        set => UiThread.Run(() => SetPage(value));
    }

    internal bool IsOpen { get; private set; }
    internal IReadOnlyList<Page> Modals => _modals;

    // The page the user sees at the top level: the top modal page, else the root page.
    internal Page? TopPage => _modals.Count > 0 ? _modals[^1] : _page;

    void SetPage(Page? page)
    {
        if (ReferenceEquals(page, _page))
            return;
        // A new root page replaces the modal pages shown over the old one.
        TopPage?.SendDisappearing();
        foreach (var modal in _modals.ToList())
            modal.SetParent(null);
        _modals.Clear();
        _page?.SetParent(null);
        _page = page;
        page?.SetParent(this);
        if (IsOpen)
            page?.SendAppearing();
    }

    internal void Open()
    {
        IsOpen = true;
        UpdateLoaded();
        TopPage?.SendAppearing();
    }

    internal Task PushModalAsync(Page page) => UiThread.Run(() =>
    {
        var previous = TopPage;
        _modals.Add(page);
        page.SetParent(this);
        if (IsOpen)
        {
            previous?.SendDisappearing();
            page.SendAppearing();
        }
    });

    internal Task<Page?> PopModalAsync() => UiThread.Run<Page?>(() =>
    {
        if (_modals.Count == 0)
            throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
        var page = _modals[^1];
        _modals.RemoveAt(_modals.Count - 1);
        page.SetParent(null);
        page.SendDisappearing();
        if (IsOpen)
            TopPage?.SendAppearing();
        return page;
    });

    // Android's back key: the top modal page handles it or is closed; else the root page handles it or the app leaves.
    internal bool SendBackButtonPressed()
    {
        if (_modals.Count > 0)
        {
            if (!_modals[^1].SendBackButtonPressed())
                _ = PopModalAsync();
            return true;
        }
        return _page?.SendBackButtonPressed() == true;
    }

    internal override IEnumerable<Element> LogicalChildren => _page is null ? _modals : _modals.Prepend(_page);
}
