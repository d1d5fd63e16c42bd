using Microsoft.Maui;

namespace Podcasts.Controls;

public class PickerExtended : Picker
{
    public PickerExtended()
        : base()
    {
    }

    public Func<bool> ShowPicker { get; set; } = null;
}
