using Microsoft.Maui;

namespace Podcasts.Controls;

public class SwipeWrapperStartedEventArgs : EventArgs
{
    public SwipeDirection Direction { get; set; }
}
