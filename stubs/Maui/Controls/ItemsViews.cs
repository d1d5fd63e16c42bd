// Stand-in for Microsoft.Maui.Controls.DataTemplate/DataTemplateSelector, ViewCell, ListView and CollectionView
// (no rendering, no virtualisation): every item of ItemsSource is realised from ItemTemplate (or the selector's
// choice) into a child element whose BindingContext is the item; collection changes re-realise; Header/Footer are
// children too; grouping realises a group header then the group's items. Taps on items raise ItemTapped (ListView)
// or select the item and raise SelectionChanged (CollectionView).
using System.Collections;
using System.Collections.Specialized;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

public class DataTemplate
{
    readonly Func<object>? _load;

    public DataTemplate() { }

    public DataTemplate(Func<object> loadTemplate) => _load = loadTemplate;

    // Builds a new element tree each time (names inside belong to that instance).
    public object CreateContent()
        => (_load ?? throw new InvalidOperationException("This DataTemplate has no content."))();
}

public abstract class DataTemplateSelector : DataTemplate
{
    protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);

    public DataTemplate SelectTemplate(object item, BindableObject container)
        => OnSelectTemplate(item, container) is var t && t is DataTemplateSelector
            ? throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector")
            : t;
}

public abstract class Cell : Element { }

[ContentProperty(nameof(View))]
public class ViewCell : Cell
{
    View? _view;

    public View? View
    {
        get => _view;
        set
        {
            var old = _view;
            _view = value;
            Adopt(old, value);
        }
    }

    internal override IEnumerable<Element> LogicalChildren => _view is null ? [] : [_view];
}

public sealed class LinearItemsLayout(ItemsLayoutOrientation orientation)
{
    public ItemsLayoutOrientation Orientation { get; } = orientation;
}

public class ItemTappedEventArgs : EventArgs
{
    internal ItemTappedEventArgs(object? group, object? item, int itemIndex)
    {
        Group = group;
        Item = item;
        ItemIndex = itemIndex;
    }

    public object? Group { get; }
    public object? Item { get; }
    public int ItemIndex { get; }
}

public class SelectionChangedEventArgs : EventArgs
{
    internal SelectionChangedEventArgs(IReadOnlyList<object> previous, IReadOnlyList<object> current)
    {
        PreviousSelection = previous;
        CurrentSelection = current;
    }

    public IReadOnlyList<object> PreviousSelection { get; }
    public IReadOnlyList<object> CurrentSelection { get; }
}

// What ListView and CollectionView share: realisation of the items.
public abstract class ItemsView : View
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView),
        propertyChanged: (b, _, _) => ((ItemsView)b).Realize());
    public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView),
        propertyChanged: (b, _, _) => ((ItemsView)b).Realize());
    public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ItemsView), propertyChanged: AdoptChange);
    public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ItemsView), propertyChanged: AdoptChange);

    readonly List<(object? Group, object? Item, Element View)> _realized = new();
    readonly List<INotifyCollectionChanged> _watched = new();
    readonly CollectionRelay _relay;

    protected ItemsView() => _relay = new CollectionRelay(this);

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public DataTemplate? ItemTemplate { get => (DataTemplate?)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

    internal virtual bool IsGroupedCore => false;
    internal virtual DataTemplate? GroupHeaderTemplateCore => null;

    // The realised items, in order (group headers carry Item == null and the group as Group).
    internal IReadOnlyList<(object? Group, object? Item, Element View)> Realized => _realized;

    internal override IEnumerable<Element> LogicalChildren
    {
        get
        {
            var list = base.LogicalChildren.ToList();
            if (Header is Element h)
                list.Add(h);
            list.AddRange(_realized.Select(r => r.View));
            if (Footer is Element f)
                list.Add(f);
            return list;
        }
    }

    internal void Realize()
    {
        if (!UiThread.IsCurrent && UiThread.IsStarted)
        {
            UiThread.Post(Realize);
            return;
        }
        foreach (var w in _watched)
            w.CollectionChanged -= _relay.OnChanged;
        _watched.Clear();
        foreach (var r in _realized)
            r.View.SetParent(null);
        _realized.Clear();

        var source = ItemsSource;
        if (source is null)
            return;
        Watch(source);
        foreach (var entry in source.Cast<object?>().ToList())
        {
            if (IsGroupedCore && entry is IEnumerable group && entry is not string)
            {
                if (GroupHeaderTemplateCore is { } headerTemplate)
                    _realized.Add((entry, null, Create(headerTemplate, entry)));
                Watch(group);
                foreach (var item in group.Cast<object?>().ToList())
                    _realized.Add((entry, item, CreateFor(item)));
            }
            else
            {
                _realized.Add((null, entry, CreateFor(entry)));
            }
        }
    }

    void Watch(IEnumerable source)
    {
        if (source is INotifyCollectionChanged incc)
        {
            incc.CollectionChanged += _relay.OnChanged;
            _watched.Add(incc);
        }
    }

    Element CreateFor(object? item)
    {
        var template = ItemTemplate;
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item!, this);
        return template is null ? Create(null, item) : Create(template, item);
    }

    Element Create(DataTemplate? template, object? context)
    {
        // With no template, this stub makes a Label from the item's ToString for both views.
        // MAUI's ListView makes a TextCell with that text instead.
        var content = template?.CreateContent() ?? new Label { Text = context?.ToString() };
        if (content is not Element element)
            throw new InvalidOperationException($"The item template produced a {content.GetType().Name}, not an element.");
        element.BindingContext = context;
        element.SetParent(this);
        return element;
    }

    void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!UiThread.IsCurrent && UiThread.IsStarted)
        {
            UiThread.Post(Realize);
            return;
        }
        if (!IsGroupedCore && ReferenceEquals(sender, ItemsSource) && e.Action == NotifyCollectionChangedAction.Add
            && e.NewItems is not null && e.NewStartingIndex >= 0 && e.NewStartingIndex <= _realized.Count)
        {
            var index = e.NewStartingIndex;
            foreach (var item in e.NewItems)
                _realized.Insert(index++, (null, item, CreateFor(item)));
            return;
        }
        if (!IsGroupedCore && ReferenceEquals(sender, ItemsSource) && e.Action == NotifyCollectionChangedAction.Remove
            && e.OldItems is not null && e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= _realized.Count)
        {
            for (var i = 0; i < e.OldItems.Count; i++)
            {
                _realized[e.OldStartingIndex].View.SetParent(null);
                _realized.RemoveAt(e.OldStartingIndex);
            }
            return;
        }
        Realize();
    }

    // A tap on a realised item (the host finds which one).
    internal abstract void SendItemTapped(object? group, object? item, int index);

    // Holds the view weakly so that a collection outliving its page does not keep the page's views.
    sealed class CollectionRelay(ItemsView owner)
    {
        readonly WeakReference<ItemsView> _owner = new(owner);

        public void OnChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_owner.TryGetTarget(out var o))
                o.OnCollectionChanged(sender, e);
            else if (sender is INotifyCollectionChanged incc)
                incc.CollectionChanged -= OnChanged;
        }
    }
}

public class ListView : ItemsView
{
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource);
    public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
    public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView));
    public static readonly BindableProperty IsGroupingEnabledProperty = BindableProperty.Create(nameof(IsGroupingEnabled), typeof(bool), typeof(ListView),
        propertyChanged: (b, _, _) => ((ListView)b).Realize());
    public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
    public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView));
    public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView));

    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty)!; set => SetValue(IsRefreshingProperty, value); }
    public bool IsPullToRefreshEnabled { get => (bool)GetValue(IsPullToRefreshEnabledProperty)!; set => SetValue(IsPullToRefreshEnabledProperty, value); }
    public bool IsGroupingEnabled { get => (bool)GetValue(IsGroupingEnabledProperty)!; set => SetValue(IsGroupingEnabledProperty, value); }
    public int RowHeight { get => (int)GetValue(RowHeightProperty)!; set => SetValue(RowHeightProperty, value); }
    public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty)!; set => SetValue(HasUnevenRowsProperty, value); }
    public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty)!; set => SetValue(SeparatorVisibilityProperty, value); }
    public ListViewCachingStrategy CachingStrategy { get; set; }

    public event EventHandler<ItemTappedEventArgs>? ItemTapped;
    public event EventHandler? Refreshing;

    /// <summary>
    /// ListView keeps the base GroupHeaderTemplateCore of null, so its groups realise only their
    /// items and no header element. MAUI's ListView can give each group a header through
    /// GroupHeaderTemplate or GroupDisplayBinding.
    /// </summary>
    internal override bool IsGroupedCore => IsGroupingEnabled;

    internal override void SendItemTapped(object? group, object? item, int index)
    {
        // The selection is set here, but this stub has no ItemSelected event. MAUI's ListView
        // raises ItemSelected when a tap changes SelectedItem, and then raises ItemTapped.
        SelectedItem = item;
        ItemTapped?.Invoke(this, new ItemTappedEventArgs(group, item, index));
    }

    // The user's pull: only when pull to refresh is enabled, as on the device.
    internal bool SendRefreshing()
    {
        if (!IsPullToRefreshEnabled || !IsEnabled)
            return false;
        IsRefreshing = true;
        Refreshing?.Invoke(this, EventArgs.Empty);
        return true;
    }
}

public class CollectionView : ItemsView
{
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CollectionView), null, BindingMode.TwoWay,
        (b, o, n) => ((CollectionView)b).SelectionChanged?.Invoke(b, new SelectionChangedEventArgs(o is null ? [] : [o], n is null ? [] : [n])));
    public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(nameof(SelectionMode), typeof(SelectionMode), typeof(CollectionView));
    public static readonly BindableProperty IsGroupedProperty = BindableProperty.Create(nameof(IsGrouped), typeof(bool), typeof(CollectionView),
        propertyChanged: (b, _, _) => ((CollectionView)b).Realize());
    public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(CollectionView),
        propertyChanged: (b, _, _) => ((CollectionView)b).Realize());
    public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(CollectionView));

    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty)!; set => SetValue(SelectionModeProperty, value); }
    public bool IsGrouped { get => (bool)GetValue(IsGroupedProperty)!; set => SetValue(IsGroupedProperty, value); }
    public DataTemplate? GroupHeaderTemplate { get => (DataTemplate?)GetValue(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
    public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty)!; set => SetValue(VerticalScrollBarVisibilityProperty, value); }
    public LinearItemsLayout ItemsLayout { get; set; } = new(ItemsLayoutOrientation.Vertical);

    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    internal override bool IsGroupedCore => IsGrouped;
    internal override DataTemplate? GroupHeaderTemplateCore => GroupHeaderTemplate;

    internal override void SendItemTapped(object? group, object? item, int index)
    {
        // Multiple mode also sets SelectedItem in this stub, replacing the previous item. MAUI's
        // CollectionView in Multiple mode toggles the tapped item in SelectedItems instead.
        if (SelectionMode != SelectionMode.None && item is not null)
            SelectedItem = item;
    }
}
