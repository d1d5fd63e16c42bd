/*
 * Event data for foreground changes; the private constructor limits callers to the two shared
 * instances declared below.
 */
namespace Podcasts.Infra;

public class AppForegroundStateChangedEventArgs : EventArgs
{
    private AppForegroundStateChangedEventArgs()
    {
    }

    public bool IsForeground { get; set; }

    internal static readonly AppForegroundStateChangedEventArgs True = new() { IsForeground = true };
    internal static readonly AppForegroundStateChangedEventArgs False = new() { IsForeground = false };

}
