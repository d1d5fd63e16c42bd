/*
 * Static event hub: publishers call the Raise methods and subscribers attach to the matching
 * static events, so neither side references the other. Handlers run synchronously on the raising
 * thread, with a null sender. Because the events are static, each subscriber stays referenced
 * until it detaches.
 */
namespace Podcasts.Infra;

public static class Mediator
{
    public static event EventHandler<EventArgs>? PlayQueueUpdated;
    public static void RaisePlayQueueUpdated()
    {
        // The null-conditional call makes raising with no subscribers a no-op; the same pattern is
        // used by every Raise method here.
        PlayQueueUpdated?.Invoke(null, EventArgs.Empty);
    }


    public static event EventHandler<EventArgs>? EpisodePlayed;
    public static void RaiseEpisodePlayed()
    {
        EpisodePlayed?.Invoke(null, EventArgs.Empty);
    }


    public static event EventHandler<EventArgs>? RefreshNeeded;
    public static void RaiseRefreshNeeded()
    {
        RefreshNeeded?.Invoke(null, EventArgs.Empty);
    }


    public static event EventHandler<EventArgs>? PodcastAdded;
    public static void RaisePodcastAdded()
    {
        PodcastAdded?.Invoke(null, EventArgs.Empty);
    }

    public static event EventHandler<EventArgs>? PodcastRemoved;
    public static void RaisePodcastRemoved()
    {
        PodcastRemoved?.Invoke(null, EventArgs.Empty);
    }

    // string ID
    public static event EventHandler<string>? PodcastRefreshNeeded;
    /// <summary>
    /// The id is passed unchanged as the event argument, and only this assembly can raise it.
    /// </summary>
    internal static void RaisePodcastRefreshNeeded(string id)
    {
        PodcastRefreshNeeded?.Invoke(null, id);
    }

    // string ID
    public static event EventHandler<string>? PodcastSettingsRefreshNeeded;
    internal static void RaisePodcastSettingsRefreshNeeded(string id)
    {
        PodcastSettingsRefreshNeeded?.Invoke(null, id);
    }

    // boolean isAppInForeground
    public static event EventHandler<AppForegroundStateChangedEventArgs>? AppForegroundStateChanged;
    public static void RaiseAppForegroundStateChanged(bool isForeground)
    {
        // The two shared argument objects are reused, so no allocation happens per raise.
        AppForegroundStateChanged?.Invoke(null, isForeground ? AppForegroundStateChangedEventArgs.True : AppForegroundStateChangedEventArgs.False);
    }
}
