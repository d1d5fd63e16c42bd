using Microsoft.Maui;

namespace Podcasts.Controls;

public class PickerExtended : Picker
{
    public PickerExtended()
        : base()
    {
    }

    /// <summary>
    /// Null unless set; callers must check it before invoking.
    /// </summary>
    public Func<bool> ShowPicker { get; set; } = null;

    /// <summary>
    /// Milliseconds before the picker opens
    /// </summary>
    public int Delay { get; set; }
}
