// Stand-in for Microsoft.Maui.Controls.Binding / BindingBase / RelativeSource / IValueConverter (no rendering): a small
// binding engine. Dotted paths, Source, RelativeSource (Self, AncestorType as element or as ancestor BindingContext),
// modes (OneWay, TwoWay, OneWayToSource, OneTime, Default from the property), Converter and StringFormat. Every object
// along the path is watched through INotifyPropertyChanged and the binding re-evaluates when one changes; updates raised
// on another thread are applied on the UI thread. x:DataType is ignored.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Controls;

public interface IValueConverter
{
    object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
}

public abstract class BindingBase
{
    public BindingMode Mode { get; set; }
    public string? StringFormat { get; set; }
    // Given to the target when the source's value is null.
    public object? TargetNullValue { get; set; }
}

public sealed class Binding : BindingBase
{
    public string Path { get; set; } = ".";
    public IValueConverter? Converter { get; set; }
    public object? Source { get; set; }
    public string? UpdateSourceEventName { get; set; }
}

/// <summary>
/// Unlike MAUI's enum, this has no TemplatedParent mode.
/// </summary>
public enum RelativeBindingSourceMode { Self, FindAncestor, FindAncestorBindingContext }

[ContentProperty(nameof(Mode))]
public sealed class RelativeSource
{
    RelativeBindingSourceMode? _mode;

    public RelativeBindingSourceMode Mode
    {
        get => _mode ?? (AncestorType is null || typeof(Element).IsAssignableFrom(AncestorType)
            ? RelativeBindingSourceMode.FindAncestor
            : RelativeBindingSourceMode.FindAncestorBindingContext);
        set => _mode = value;
    }

    public Type? AncestorType { get; set; }
}

// One applied binding: target property <- path on the source.
internal sealed class BindingExpression
{
    readonly WeakReference<BindableObject> _target;
    readonly BindableProperty _property;
    readonly Binding _binding;
    readonly string[] _parts;
    readonly Listener _listener;
    bool _attached, _appliedOnce, _updatingSource;

    public BindingMode Mode { get; }
    public bool UsesBindingContext => _binding.Source is null;
    public bool IsTreeSensitive => _binding.Source is RelativeSource;

    public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
    {
        _target = new WeakReference<BindableObject>(target);
        _property = property;
        _binding = binding;
        Mode = binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;
        var path = (binding.Path ?? ".").Trim();
        // Only dots split the path, so an indexer part such as Items[0], which MAUI paths allow,
        // is looked up as a plain property name and not found.
        _parts = path is "" or "." ? [] : path.Split('.', StringSplitOptions.TrimEntries);
        _listener = new Listener(this);
    }

    public void Attach()
    {
        _attached = true;
        if (IsTreeSensitive)
            Interlocked.Increment(ref BindableObject.TreeSensitiveCount);
        Apply();
        if (Mode == BindingMode.OneWayToSource)
            UpdateSource();
    }

    public void Detach()
    {
        if (!_attached)
            return;
        _attached = false;
        if (IsTreeSensitive)
            Interlocked.Decrement(ref BindableObject.TreeSensitiveCount);
        _listener.Clear();
    }

    object? ResolveSource(BindableObject target, out bool found)
    {
        found = true;
        switch (_binding.Source)
        {
            case null:
                return target.BindingContext;
            case RelativeSource rs:
                if (rs.Mode == RelativeBindingSourceMode.Self)
                    return target;
                // Unlike MAUI, which has AncestorLevel to skip matches, this stub has no
                // AncestorLevel and always stops at the nearest matching ancestor.
                for (var e = (target as Element)?.Parent; e is not null; e = e.Parent)
                {
                    if (rs.Mode == RelativeBindingSourceMode.FindAncestor && rs.AncestorType!.IsInstanceOfType(e))
                        return e;
                    if (rs.Mode == RelativeBindingSourceMode.FindAncestorBindingContext && rs.AncestorType!.IsInstanceOfType(e.BindingContext))
                        return e.BindingContext;
                }
                found = false;
                return null;
            default:
                return _binding.Source;
        }
    }

    // Walks the path from the source, watching each object on it; returns the object holding the last part.
    bool Walk(out object? holder, out object? value)
    {
        holder = null;
        value = null;
        _listener.Clear();
        if (!_target.TryGetTarget(out var target))
            return false;
        var current = ResolveSource(target, out var found);
        if (!found)
            return false;
        for (var i = 0; i < _parts.Length; i++)
        {
            if (current is null)
                return false;
            if (Mode != BindingMode.OneTime)
                _listener.Watch(current, _parts[i]);
            holder = current;
            var prop = PropertyOf(current.GetType(), _parts[i]);
            if (prop is null)
            {
                Log($"property '{_parts[i]}' not found on {current.GetType().Name}");
                return false;
            }
            current = prop.GetValue(current);
        }
        value = current;
        return true;
    }

    public void Apply()
    {
        if (!_attached || !_target.TryGetTarget(out var target))
            return;
        if (!UiThread.IsCurrent && UiThread.IsStarted)
        {
            UiThread.Post(Apply);
            return;
        }
        // In MAUI a OneTime binding updates again when the BindingContext changes; here, after the
        // first apply it never updates again.
        if (Mode == BindingMode.OneTime && _appliedOnce)
            return;
        var ok = Walk(out _, out var value);
        if (Mode == BindingMode.OneWayToSource)
            return;
        _appliedOnce = true;
        // Unlike MAUI, BindingBase here has no FallbackValue, so a path that cannot be resolved
        // always gives the property's default.
        object? result = _property.DefaultValue;
        if (ok)
        {
            try
            {
                // The converter always gets a null parameter, because unlike MAUI's Binding this
                // one has no ConverterParameter.
                if (_binding.Converter is { } c)
                    value = c.Convert(value, _property.ReturnType, null, CultureInfo.CurrentCulture);
                value ??= _binding.TargetNullValue;
                if (_binding.StringFormat is { } f && value is not null)
                    value = string.Format(CultureInfo.CurrentCulture, f, value);
                result = TypeConversion.TryConvert(value, _property.ReturnType, out var converted) ? converted : _property.DefaultValue;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }
        target.SetValueCore(_property, result, fromBinding: true);
    }

    public void UpdateSource()
    {
        if (!_attached || _updatingSource || Mode is not (BindingMode.TwoWay or BindingMode.OneWayToSource) || !_target.TryGetTarget(out var target))
            return;
        _updatingSource = true;
        try
        {
            if (_parts.Length == 0 || !Walk(out var holder, out _) || holder is null)
                return;
            var prop = PropertyOf(holder.GetType(), _parts[^1]);
            if (prop is null || !prop.CanWrite)
                return;
            var value = target.GetValue(_property);
            if (_binding.Converter is { } c)
                value = c.ConvertBack(value, prop.PropertyType, null, CultureInfo.CurrentCulture);
            if (TypeConversion.TryConvert(value, prop.PropertyType, out var converted))
                prop.SetValue(holder, converted);
        }
        catch (Exception ex)
        {
            Log(ex.Message);
        }
        finally
        {
            _updatingSource = false;
        }
    }

    void Log(string message) => System.Diagnostics.Debug.WriteLine($"Binding {_binding.Path} -> {_property}: {message}");

    internal static PropertyInfo? PropertyOf(Type type, string name)
    {
        try
        {
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        }
        catch (AmbiguousMatchException)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).First(p => p.Name == name && p.GetIndexParameters().Length == 0);
        }
    }

    // Evaluates a path on an object once (used for Picker.ItemDisplayBinding).
    internal static object? Evaluate(object? source, string? path)
    {
        foreach (var part in (path ?? ".").Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            source = source is null ? null : PropertyOf(source.GetType(), part)?.GetValue(source);
        return source;
    }

    // Subscribes to the objects on the path, holding the expression weakly so that a dropped view can be collected.
    sealed class Listener(BindingExpression owner)
    {
        readonly WeakReference<BindingExpression> _owner = new(owner);
        readonly List<(INotifyPropertyChanged Source, string Name)> _watched = new();

        public void Watch(object source, string name)
        {
            if (source is not INotifyPropertyChanged npc)
                return;
            lock (_watched)
                _watched.Add((npc, name));
            npc.PropertyChanged += OnChanged;
        }

        public void Clear()
        {
            List<(INotifyPropertyChanged Source, string Name)> old;
            lock (_watched)
            {
                old = _watched.ToList();
                _watched.Clear();
            }
            foreach (var (s, _) in old)
                s.PropertyChanged -= OnChanged;
        }

        void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_owner.TryGetTarget(out var owner) || !owner._target.TryGetTarget(out _))
            {
                if (sender is INotifyPropertyChanged npc)
                    npc.PropertyChanged -= OnChanged;
                return;
            }
            bool relevant;
            lock (_watched)
                relevant = _watched.Any(w => ReferenceEquals(w.Source, sender) && (string.IsNullOrEmpty(e.PropertyName) || w.Name == e.PropertyName));
            if (relevant)
                owner.Apply();
        }
    }
}
