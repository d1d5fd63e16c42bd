// Stand-in for Microsoft.Maui.Controls.BindableObject / BindableProperty (no rendering): a per-object store of
// property values with defaults, propertyChanged callbacks, INotifyPropertyChanged, bindings, an inherited
// BindingContext and {DynamicResource} references.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

public sealed class BindableProperty
{
    internal string PropertyName { get; }
    internal Type ReturnType { get; }
    internal Type DeclaringType { get; }
    internal object? DefaultValue { get; }
    internal BindingMode DefaultBindingMode { get; }
    internal BindingPropertyChangedDelegate? Changed { get; }

    BindableProperty(string name, Type returnType, Type declaringType, object? defaultValue, BindingMode mode, BindingPropertyChangedDelegate? changed)
    {
        PropertyName = name;
        ReturnType = returnType;
        DeclaringType = declaringType;
        DefaultValue = defaultValue ?? (returnType.IsValueType && Nullable.GetUnderlyingType(returnType) is null ? Activator.CreateInstance(returnType) : null);
        DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
        Changed = changed;
    }

    /// <summary>
    /// Unlike MAUI's Create, this takes no validateValue, propertyChanging, coerceValue or
    /// defaultValueCreator argument, so values are stored without validation or coercion.
    /// </summary>
    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);

    public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue = null,
        BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate? propertyChanged = null)
        => new(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);

    public override string ToString() => DeclaringType.Name + "." + PropertyName;
}

public class BindableObject : INotifyPropertyChanged
{
    public static readonly BindableProperty BindingContextProperty =
        BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
            propertyChanged: (b, _, _) => b.OnBindingContextChangedCore());

    internal sealed class Slot
    {
        public object? Value;
        public bool HasValue;      // a value was stored (else the default applies)
        public bool IsSetLocally;  // set by code/XAML/binding, not inherited
        public BindingExpression? Binding;
        public string? DynamicKey;
    }

    readonly Dictionary<BindableProperty, Slot> _slots = new();
    bool _applying;

    // Number of bindings/dynamic resources whose value depends on the position in the tree (RelativeSource, DynamicResource).
    internal static int TreeSensitiveCount;

    public event PropertyChangedEventHandler? PropertyChanged;

    public object? BindingContext
    {
        get => GetValue(BindingContextProperty);
        set => SetValue(BindingContextProperty, value);
    }

    public object? GetValue(BindableProperty property)
    {
        lock (_slots)
            return _slots.TryGetValue(property, out var s) && s.HasValue ? s.Value : property.DefaultValue;
    }

    public void SetValue(BindableProperty property, object? value) => SetValueCore(property, value, fromBinding: false);

    public void SetBinding(BindableProperty targetProperty, BindingBase binding)
    {
        // Unlike MAUI, which also accepts other BindingBase kinds such as MultiBinding, this stub
        // throws for anything that is not a Binding.
        if (binding is not Binding b)
            throw new ArgumentException("Only Binding is supported by the stand-in.", nameof(binding));
        var expression = new BindingExpression(this, targetProperty, b);
        Slot slot;
        lock (_slots)
            slot = GetSlot(targetProperty);
        slot.Binding?.Detach();
        slot.Binding = expression;
        expression.Attach();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    Slot GetSlot(BindableProperty p)
    {
        if (!_slots.TryGetValue(p, out var s))
            _slots[p] = s = new Slot();
        return s;
    }

    internal bool IsSetLocally(BindableProperty p)
    {
        lock (_slots)
            return _slots.TryGetValue(p, out var s) && s.IsSetLocally;
    }

    // fromPlatform: what the user did on the platform view (a drag) keeps a one-way binding, as handlers set it
    internal void SetValueCore(BindableProperty property, object? value, bool fromBinding, bool inherited = false, bool fromPlatform = false)
    {
        value = TypeConversion.ToPropertyType(value, property);
        Slot slot;
        object? old;
        BindingExpression? binding;
        var currentlyApplying = _applying;
        lock (_slots)
        {
            slot = GetSlot(property);
            if (!fromBinding && !inherited && !fromPlatform && slot.Binding is { Mode: BindingMode.OneWay or BindingMode.OneTime } b)
            {
                b.Detach();
                slot.Binding = null;
            }
            if (!inherited && !fromBinding && slot.DynamicKey is not null)
            {
                slot.DynamicKey = null;
                Interlocked.Decrement(ref TreeSensitiveCount);
            }
            old = slot.HasValue ? slot.Value : property.DefaultValue;
            slot.Value = value;
            slot.HasValue = true;
            if (!inherited)
                slot.IsSetLocally = true;
            binding = inherited ? null : slot.Binding;
        }
        if (!Equals(old, value))
        {
            // as MAUI: a change, the binding's own included, goes back to a two-way source unless this object is applying one
            if (binding is not null && !currentlyApplying)
            {
                _applying = true;
                binding.UpdateSource();
                _applying = false;
            }
            OnPropertyChanged(property.PropertyName);
            property.Changed?.Invoke(this, old!, value!);
        }
    }

    internal void SetInheritedBindingContext(object? context)
    {
        if (IsSetLocally(BindingContextProperty))
            return;
        SetValueCore(BindingContextProperty, context, fromBinding: false, inherited: true);
    }

    /// <summary>
    /// Unlike MAUI, this raises no BindingContextChanged event and calls no protected
    /// OnBindingContextChanged; it only re-applies the bindings that read the context.
    /// </summary>
    void OnBindingContextChangedCore()
    {
        foreach (var b in Bindings())
            if (b.UsesBindingContext)
                b.Apply();
        OnBindingContextChangedInternal();
    }

    internal virtual void OnBindingContextChangedInternal() { }

    internal List<BindingExpression> Bindings()
    {
        lock (_slots)
            return _slots.Values.Where(s => s.Binding is not null).Select(s => s.Binding!).ToList();
    }

    // {DynamicResource key}: the value follows the resource dictionaries from this element up to the application.
    internal void SetDynamicResource(BindableProperty property, string key)
    {
        lock (_slots)
        {
            var slot = GetSlot(property);
            if (slot.DynamicKey is null)
                Interlocked.Increment(ref TreeSensitiveCount);
            slot.DynamicKey = key;
        }
        ResourceDictionary.TrackDynamic(this);
        RefreshDynamicResources();
    }

    internal void RefreshDynamicResources()
    {
        List<(BindableProperty, string)> keys;
        lock (_slots)
            keys = _slots.Where(kv => kv.Value.DynamicKey is not null).Select(kv => (kv.Key, kv.Value.DynamicKey!)).ToList();
        foreach (var (p, key) in keys)
            if (ResourceDictionary.TryFindFrom(this as Element, key, out var value))
                SetValueCore(p, value, fromBinding: true);
    }

    internal bool HasTreeSensitiveValues()
    {
        lock (_slots)
            return _slots.Values.Any(s => s.DynamicKey is not null || s.Binding?.IsTreeSensitive == true);
    }
}
