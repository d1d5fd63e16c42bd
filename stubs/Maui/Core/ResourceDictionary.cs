// Stand-in for Microsoft.Maui.Controls.ResourceDictionary (no rendering): keyed values of a page, an element or the
// application; lookups go from an element up its parents to Application.Current.Resources, and a change of any
// dictionary refreshes the {DynamicResource} values that use it.
using System.Collections;

namespace Microsoft.Maui.Controls;

public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
{
    readonly Dictionary<string, object> _values = new();
    static readonly List<WeakReference<BindableObject>> s_dynamicUsers = new();

    public object this[string key]
    {
        get => _values.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
        set
        {
            _values[key] = value;
            RefreshDynamicUsers();
        }
    }

    public int Count => _values.Count;

    public void Add(string key, object value)
    {
        _values.Add(key, value);
        RefreshDynamicUsers();
    }

    public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value!);

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // Lookup from an element up the tree, then the application's resources.
    internal static bool TryFindFrom(Element? element, string key, out object value)
    {
        for (var e = element; e is not null; e = e.Parent)
        {
            var dictionary = e switch
            {
                VisualElement ve => ve.ResourcesIfAny,
                Application app => app.Resources,
                _ => null,
            };
            if (dictionary is not null && dictionary.TryGetValue(key, out value))
                return true;
        }
        if (Application.Current?.Resources is { } appResources && appResources.TryGetValue(key, out value))
            return true;
        value = null!;
        return false;
    }

    internal static void TrackDynamic(BindableObject user)
    {
        lock (s_dynamicUsers)
            if (!s_dynamicUsers.Any(w => w.TryGetTarget(out var t) && ReferenceEquals(t, user)))
                s_dynamicUsers.Add(new WeakReference<BindableObject>(user));
    }

    /// <summary>
    /// Any change to any dictionary refreshes every tracked DynamicResource user in the process,
    /// whereas MAUI passes a change only to the elements under the dictionary's owner.
    /// </summary>
    static void RefreshDynamicUsers()
    {
        List<BindableObject> users;
        lock (s_dynamicUsers)
        {
            s_dynamicUsers.RemoveAll(w => !w.TryGetTarget(out _));
            if (s_dynamicUsers.Count == 0)
                return;
            users = s_dynamicUsers.Select(w => w.TryGetTarget(out var t) ? t : null).OfType<BindableObject>().ToList();
        }
        foreach (var user in users)
            user.RefreshDynamicResources();
    }
}
