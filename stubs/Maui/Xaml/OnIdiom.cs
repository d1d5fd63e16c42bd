// Stand-in for Microsoft.Maui.Controls.ContentPropertyAttribute and OnIdiom<T> (no rendering): what the XAML loader reads
// for content children, and per-device values (the device is a phone).

namespace Microsoft.Maui.Controls;

[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class ContentPropertyAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

// The device is a phone: the value is Phone when given, else Default.
public class OnIdiom<T> : IOnIdiom
{
    T? _phone;
    bool _hasPhone;

    public T? Phone
    {
        get => _phone;
        set
        {
            _phone = value;
            _hasPhone = true;
        }
    }

    /// <summary>
    /// Unlike MAUI, there is no Desktop, TV or Watch value.
    /// </summary>
    public T? Tablet { get; set; }
    public T? Default { get; set; }

    object? IOnIdiom.Value => _hasPhone ? Phone : Default;
}

internal interface IOnIdiom
{
    object? Value { get; }
}
