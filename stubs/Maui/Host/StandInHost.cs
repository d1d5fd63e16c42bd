// Host side of the MAUI stand-in (not a MAUI type): what a device and its user do, for tests and the console example.
// Start the app, see the visible page and walk its element tree, act on elements (tap, type, toggle, pick, slide, pull
// to refresh, follow a link, change tab, back key), answer alerts/action sheets/prompts, send the app to the background
// and back, open an app link, and read what left the device (browser, launcher and share requests). Every action runs
// on the UI thread.
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.StandIn;

public enum DialogKind { Alert, ActionSheet, Prompt }

// A DisplayAlert/DisplayActionSheet/DisplayPromptAsync waiting for the user.
public sealed class DialogRequest
{
    readonly TaskCompletionSource<string?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal DialogRequest(Page page, DialogKind kind, string? title, string? message, string? accept, string? cancel, string? destruction, string[] buttons)
    {
        Page = page;
        Kind = kind;
        Title = title;
        Message = message;
        Accept = accept;
        Cancel = cancel;
        Destruction = destruction;
        Buttons = buttons;
    }

    public Page Page { get; }
    public DialogKind Kind { get; }
    public string? Title { get; }
    public string? Message { get; }
    public string? Accept { get; }
    public string? Cancel { get; }
    public string? Destruction { get; }
    public IReadOnlyList<string> Buttons { get; }
    public bool IsAnswered => _answer.Task.IsCompleted;
    internal Task<string?> Task => _answer.Task;

    // The user's choice: for an alert Accept or Cancel; for an action sheet one of Buttons, Cancel or Destruction; for a
    // prompt the typed text (null = Cancel). Null dismisses an alert or action sheet.
    public void Answer(string? choice)
    {
        var allowed = Kind switch
        {
            DialogKind.Alert => choice is null || choice == Accept || choice == Cancel,
            DialogKind.ActionSheet => choice is null || choice == Cancel || choice == Destruction || Buttons.Contains(choice),
            _ => true,
        };
        if (!allowed)
            throw new ArgumentException($"'{choice}' is not a choice of this {Kind}: {this}");
        StandInHost.Remove(this);
        _answer.TrySetResult(choice);
    }

    public override string ToString()
    {
        var choices = Buttons.Concat(new[] { Destruction, Accept, Cancel }.OfType<string>());
        return $"{Kind} \"{Title}\"{(Message is null ? "" : $" \"{Message}\"")} [{string.Join(" | ", choices)}]";
    }
}

// Something the app sent out of the device: Kind is Browser, Launcher, ShareText or ShareFile.
public sealed record SentRequest(string Kind, string? Uri, string? Text, string? Title, string? File);

public static class StandInHost
{
    static readonly List<DialogRequest> s_dialogs = new();
    static readonly List<SentRequest> s_outbox = new();

    public static double ScreenWidth { get; set; } = 411;
    public static double ScreenHeight { get; set; } = 891;

    public static Application? App { get; private set; }
    public static Window? Window { get; private set; }

    // What Clipboard.GetTextAsync returns.
    public static string? ClipboardText { get; set; }

    public static event Action<DialogRequest>? DialogRequested;
    public static event Action<SentRequest>? Sent;

    // ---- life cycle ----

    // Creates the application from the built MauiApp, opens its window (CreateWindow), raises OnStart, then the shown page's Appearing.
    public static Application Start(MauiApp mauiApp) => Start(mauiApp.CreateApplication);

    public static Application Start(Func<Application> createApplication) => UiThread.Invoke(() =>
    {
        var app = createApplication();
        var window = app.OpenWindow();
        App = app;
        Window = window;
        app.SendStart();
        window.Open();
        return app;
    });

    public static void Sleep() => UiThread.Invoke(() => RequireApp.SendSleep());
    public static void Resume() => UiThread.Invoke(() => RequireApp.SendResume());
    public static void OpenAppLink(Uri uri) => UiThread.Invoke(() => RequireApp.SendOnAppLinkRequestReceived(uri));

    // Android's back key. False: nothing handled it, the device would leave the app.
    public static bool Back() => UiThread.Invoke(() => RequireWindow.SendBackButtonPressed());

    // Forgets the started app, dialogs, outbox, clipboard and recorded UI errors (between tests).
    public static void Reset()
    {
        UiThread.ClearErrors();
        UiThread.Invoke(() =>
        {
            App = null;
            Window = null;
            Application.Current = null;
        });
        lock (s_dialogs)
            s_dialogs.Clear();
        lock (s_outbox)
            s_outbox.Clear();
        ClipboardText = null;
    }

    static Application RequireApp => App ?? throw new InvalidOperationException("The app is not started.");
    static Window RequireWindow => Window ?? throw new InvalidOperationException("The app is not started.");

    public static void Run(Action action) => UiThread.Invoke(action);
    public static T Run<T>(Func<T> func) => UiThread.Invoke(func);
    public static bool WaitIdle(TimeSpan? timeout = null) => UiThread.WaitIdle(timeout);
    public static bool WaitUntil(Func<bool> condition, TimeSpan? timeout = null) => UiThread.WaitUntil(condition, timeout);

    // ---- what is shown ----

    // The pages on screen from the top level down: the top modal page or the window's page, then the current tab, the top
    // of a navigation stack, a flyout's detail...
    public static IReadOnlyList<Page> VisiblePages => UiThread.Invoke(() =>
    {
        var pages = new List<Page>();
        for (var page = Window?.TopPage; page is not null; page = page.ShownChildren.FirstOrDefault())
            pages.Add(page);
        return pages;
    });

    public static Page? VisiblePage => VisiblePages.LastOrDefault();

    // All children of an element (content, layout children, items, toolbar items, gestures...).
    public static IReadOnlyList<Element> Children(Element element) => UiThread.Invoke(() => element.LogicalChildren.ToList());

    // The realised rows of a ListView/CollectionView: the item (null for a group header) and the view made for it.
    public static IReadOnlyList<(object? Item, Element View)> ItemViews(ItemsView view)
        => UiThread.Invoke(() => view.Realized.Select(r => (r.Item, r.View)).ToList());

    // The element tree with depths; visibleOnly keeps what is on screen (visible elements, the shown page of containers, no gestures).
    public static IReadOnlyList<(Element Element, int Depth)> Walk(Element? root = null, bool visibleOnly = true) => UiThread.Invoke(() =>
    {
        var list = new List<(Element, int)>();
        void Visit(Element e, int depth)
        {
            if (visibleOnly && e is VisualElement { IsVisible: false })
                return;
            list.Add((e, depth));
            IEnumerable<Element> children = visibleOnly && e is Page { } p && p.ShownChildren.Any()
                ? p.LogicalChildren.Where(c => c is not Page || p.ShownChildren.Contains(c))
                : e is Window w && visibleOnly ? new[] { w.TopPage }.OfType<Element>() : e.LogicalChildren;
            foreach (var child in children)
                if (!(visibleOnly && child is GestureRecognizer))
                    Visit(child, depth + 1);
        }
        if ((root ?? Window) is { } start)
            Visit(start, 0);
        return list;
    });

    // One line for an element: type, #x:Name, its text and state.
    public static string Describe(Element element) => UiThread.Invoke(() =>
    {
        var sb = new StringBuilder(element.GetType().Name);
        if (element.XName is { } name)
            sb.Append(" #").Append(name);
        var text = element switch
        {
            Label l => l.FormattedText?.ToString() ?? l.Text,
            Button b => b.Text,
            InputView i => i.Text,
            MenuItem m => m.Text,
            Page p => p.Title,
            Span s => s.Text,
            _ => null,
        };
        if (text is not null)
            sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
        switch (element)
        {
            case InputView { Placeholder: { } placeholder }:
                sb.Append(" placeholder=\"").Append(placeholder).Append('"');
                break;
            case Switch s:
                sb.Append(s.IsToggled ? " [on]" : " [off]");
                break;
            case Picker p:
                sb.Append(" selected=").Append(p.SelectedIndex < 0 ? "none" : $"\"{p.DisplayedItems.ElementAtOrDefault(p.SelectedIndex)}\"")
                  .Append($" ({p.DisplayedItems.Count} choices)");
                break;
            case Image { Source: { } source }:
                sb.Append(" source=").Append(source);
                break;
            case Label { MaxLines: > 0 } l:
                sb.Append($" ({l.MaxLines} lines at most)");
                break;
            case ActivityIndicator a:
                sb.Append(a.IsRunning ? " [running]" : " [stopped]");
                break;
            case ProgressBar pb:
                sb.Append($" {pb.Progress:P0}");
                break;
            case Slider sl:
                sb.Append($" {sl.Value} in [{sl.Minimum}, {sl.Maximum}]");
                break;
            case ItemsView iv:
                sb.Append($" ({iv.Realized.Count(r => r.Item is not null)} items)");
                break;
            case WebView { Source: HtmlWebViewSource html }:
                sb.Append($" html ({html.Html?.Length ?? 0} chars)");
                break;
            case TabbedPage tp:
                sb.Append(" tabs: ").Append(string.Join(" | ", tp.Children.Select(c => ReferenceEquals(c, tp.CurrentPage) ? $"[{c.Title}]" : c.Title)));
                break;
        }
        if (element is VisualElement ve)
        {
            if (!ve.IsVisible)
                sb.Append(" (hidden)");
            if (!ve.IsEnabled)
                sb.Append(" (disabled)");
        }
        if (element is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            sb.Append(" (tappable)");
        return sb.ToString();
    });

    // The screen as indented text (the window by default).
    public static string Dump(Element? root = null, bool visibleOnly = true)
        => string.Join(Environment.NewLine, Walk(root, visibleOnly).Select(x => new string(' ', 2 * x.Depth) + Describe(x.Element)));

    public static T? Find<T>(Func<T, bool>? predicate = null, Element? root = null) where T : Element
        => Walk(root ?? VisiblePage).Select(x => x.Element).OfType<T>().FirstOrDefault(e => predicate is null || UiThread.Invoke(() => predicate(e)));

    // An element on the visible page whose x:Name is given.
    public static Element? FindByName(string name, Element? root = null) => Find<Element>(e => e.XName == name, root);

    // An element on the visible page showing this text (label, button, entry, toolbar or menu item, span's label).
    public static Element? FindByText(string text, Element? root = null) => Find<Element>(e => e switch
    {
        Label l => (l.FormattedText?.ToString() ?? l.Text) == text,
        Button b => b.Text == text,
        InputView i => i.Text == text,
        MenuItem m => m.Text == text,
        _ => false,
    }, root);

    // ---- user actions ----

    // A tap: a menu/toolbar/swipe item is clicked, a switch toggles, an input gets the focus; else the nearest button,
    // tap gesture (with that number of taps) or list item from the element up receives it. False: nothing took it
    // (hidden, disabled or not tappable).
    public static bool Tap(Element element, int taps = 1) => UiThread.Invoke(() =>
    {
        for (var e = element; e is not null; e = e.Parent)
            if (e is VisualElement { IsVisible: false } or VisualElement { IsEnabled: false })
                return false;
        switch (element)
        {
            case MenuItem item:
                item.SendClicked();
                return true;
            case Switch s:
                s.IsToggled = !s.IsToggled;
                return true;
            case InputView input:
                return input.Focus();
            case { Handler: Microsoft.Maui.Controls.Compatibility.Platform.Android.IRenderer { NativeControl: { } control } } when control.PerformClick():
                return true; // a native control drawn by a renderer
        }
        for (var e = element; e is not null and not Page; e = e.Parent)
        {
            if (e is Button button)
            {
                button.SendClicked();
                return true;
            }
            if (e is View { InputTransparent: false } view
                && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault(g => g.NumberOfTapsRequired == taps) is { } tap)
            {
                tap.SendTapped(view);
                return true;
            }
            if (e.Parent is ItemsView items && ItemOf(items, e) is { } entry)
            {
                if (entry.Item is null)
                    return false;
                items.SendItemTapped(entry.Group, entry.Item, entry.Index);
                return true;
            }
        }
        return false;
    });

    // A swipe of the finger on an element: the nearest view from it up with a swipe gesture of that direction receives it.
    public static bool Swipe(Element element, SwipeDirection direction) => UiThread.Invoke(() =>
    {
        for (var e = element; e is not null and not Page; e = e.Parent)
            if (e is View view && view.GestureRecognizers.OfType<SwipeGestureRecognizer>().FirstOrDefault(g => g.Direction == direction) is { } swipe)
            {
                swipe.SendSwiped(view);
                return true;
            }
        return false;
    });

    // A tap on the index-th item (group headers not counted) of a ListView or CollectionView.
    public static void TapItem(ItemsView view, int index) => UiThread.Invoke(() =>
    {
        var entry = view.Realized.Where(r => r.Item is not null).ElementAt(index);
        view.SendItemTapped(entry.Group, entry.Item, ItemOf(view, entry.View)!.Value.Index);
    });

    static (object? Group, object? Item, int Index)? ItemOf(ItemsView view, Element child)
    {
        var position = -1;
        object? group = null;
        foreach (var r in view.Realized)
        {
            if (!ReferenceEquals(r.Group, group))
            {
                group = r.Group;
                position = -1;
            }
            if (r.Item is not null)
                position++;
            if (ReferenceEquals(r.View, child))
                return (r.Group, r.Item, position);
        }
        return null;
    }

    // Typing: the input gets the focus and the text (TextChanged follows).
    public static void EnterText(InputView input, string? text) => UiThread.Invoke(() =>
    {
        input.Focus();
        input.Text = text;
    });

    // The keyboard's action key: Entry.Completed, SearchBar.SearchButtonPressed.
    public static void Submit(InputView input) => UiThread.Invoke(input.SendSubmitted);

    public static void SetToggled(Switch toggle, bool value) => UiThread.Invoke(() => toggle.IsToggled = value);

    // The rows the picker shows when opened (ItemDisplayBinding applied).
    public static IReadOnlyList<string> PickerItems(Picker picker) => UiThread.Invoke(() => picker.DisplayedItems);

    public static void SelectPickerItem(Picker picker, int index) => UiThread.Invoke(() => picker.SelectedIndex = index);

    // A drag of the thumb to this value (DragStarted, ValueChanged, DragCompleted).
    public static void SetSliderValue(Slider slider, double value) => UiThread.Invoke(() => slider.SendDrag(value));

    // A pull on the RefreshView or ListView holding the element. False: none there or pull to refresh is off.
    public static bool PullToRefresh(Element element) => UiThread.Invoke(() =>
    {
        for (var e = element; e is not null; e = e.Parent)
        {
            if (e is RefreshView { IsEnabled: true } refresh)
            {
                refresh.IsRefreshing = true;
                return true;
            }
            if (e is ListView list)
                return list.SendRefreshing();
        }
        return false;
    });

    // A link followed in a WebView; true when the app cancelled the navigation.
    public static bool FollowLink(WebView webView, string url) => UiThread.Invoke(() => webView.SendNavigating(url));

    // A tap on a bottom tab of the window's TabbedPage.
    public static void SelectTab(int index) => UiThread.Invoke(() =>
    {
        var tabs = VisiblePages.OfType<TabbedPage>().FirstOrDefault() ?? throw new InvalidOperationException("No tabbed page is shown.");
        tabs.TapTab(index);
    });

    // Raises an event of an element by name (e.g. an app control's own event); args default to EventArgs.Empty.
    public static void RaiseEvent(object target, string eventName, EventArgs? args = null) => UiThread.Invoke(() =>
    {
        FieldInfo? field = null;
        for (var t = target.GetType(); t is not null && field is null; t = t.BaseType)
            field = t.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (field is null)
            throw new ArgumentException($"{target.GetType().Name} has no event {eventName} backed by a field.");
        (field.GetValue(target) as Delegate)?.DynamicInvoke(target, args ?? EventArgs.Empty);
    });

    // ---- dialogs ----

    public static IReadOnlyList<DialogRequest> PendingDialogs
    {
        get
        {
            lock (s_dialogs)
                return s_dialogs.ToList();
        }
    }

    // Waits for a dialog to be pending and returns the oldest one (null after the timeout).
    public static DialogRequest? WaitForDialog(TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        do
        {
            if (PendingDialogs.FirstOrDefault() is { } dialog)
                return dialog;
            Thread.Sleep(20);
        }
        while (DateTime.UtcNow < deadline);
        return null;
    }

    internal static Task<string?> RequestDialog(Page page, DialogKind kind, string? title, string? message, string? accept, string? cancel,
        string? destruction, string[] buttons)
    {
        var request = new DialogRequest(page, kind, title, message, accept, cancel, destruction, buttons);
        lock (s_dialogs)
            s_dialogs.Add(request);
        DialogRequested?.Invoke(request);
        return request.Task;
    }

    internal static void Remove(DialogRequest request)
    {
        lock (s_dialogs)
            s_dialogs.Remove(request);
    }

    // ---- what left the device ----

    public static IReadOnlyList<SentRequest> Outbox
    {
        get
        {
            lock (s_outbox)
                return s_outbox.ToList();
        }
    }

    internal static void Send(SentRequest request)
    {
        lock (s_outbox)
            s_outbox.Add(request);
        Sent?.Invoke(request);
    }
}
