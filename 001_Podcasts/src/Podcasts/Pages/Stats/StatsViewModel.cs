/*
 * Loads listening statistics from a local query and exposes them as bindable properties and
 * formatted labels for a stats page. InitAsync runs under an async lock and sets the loading and
 * error flags. It fills Stats, builds a ranked TopPodcasts list and sets IsEmpty, while the Stats
 * setter raises change notifications for every dependent label. After the first InitAsync call,
 * each end of synchronisation starts a reload through the same path.
 */
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Services;

namespace Podcasts.Pages.Stats;

public class StatsViewModel : BaseViewModel
{
    /// <summary>
    /// Serialises InitAsync, so a reload triggered by synchronisation and a load requested by the
    /// page never write the properties at the same time.
    /// </summary>
    readonly AsyncHelpers.AsyncLock _initAsyncLock = new();

    /// <summary>
    /// Set by the first InitAsync call; until then, synchronisation events are ignored.
    /// </summary>
    bool _initAskedOnce;
    bool _isEmpty;
    bool _isInError;
    List<TopPodcastViewModel>? _topPodcasts;
    StatsDto? _stats;

    public StatsViewModel()
    {
        // Subscribed here so that reloads follow synchronisations; the _initAskedOnce check
        // decides whether they run.
        ServiceLocatorPodcast.SynchronizationService.SynchronisationEnded += OnSynchronisationEnded;
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set
        {
            // IsNotEmpty is derived, so it is notified only when IsEmpty actually changes.
            if (SetProperty(ref _isEmpty, value))
            {
                RaisePropertyChanged(nameof(IsNotEmpty));
            }
        }
    }

    public bool IsNotEmpty => !IsEmpty;

    public bool IsInError
    {
        get => _isInError;
        private set => SetProperty(ref _isInError, value);
    }

    public List<TopPodcastViewModel>? TopPodcasts
    {
        get => _topPodcasts;
        set => SetProperty(ref _topPodcasts, value);
    }

    public StatsDto? Stats
    {
        get => _stats;
        private set
        {
            // Each label is computed from Stats, so it must be re-raised here or bound views would
            // keep the old text.
            if (SetProperty(ref _stats, value))
            {
                RaisePropertyChanged(nameof(Stats_Item_EpisodeListenedCountLabel));
                RaisePropertyChanged(nameof(Stats_Item_EpisodeToListenCountLabel));

                RaisePropertyChanged(nameof(Stats_Item_EpisodeListenedThisMonthCountLabel));
                RaisePropertyChanged(nameof(Stats_Item_EpisodeListenedLastMonthCountLabel));
                RaisePropertyChanged(nameof(Stats_Item_EpisodeListenedLast30DaysCountLabel));
                RaisePropertyChanged(nameof(Stats_Item_EpisodeListenedThisYearCountLabel));

                RaisePropertyChanged(nameof(Stats_Item_PodcastCountLabel));
                RaisePropertyChanged(nameof(Stats_Item_PodcastFullyListenedLabel));
                RaisePropertyChanged(nameof(Stats_Item_PodcastNotFullyListenedLabel));
            }
        }
    }

    /// <summary>
    /// Placeholder 0 gets the count and placeholder 1 the plural suffix. A count of 3 gives "s",
    /// while 1 or 0 gives "". A null Stats leaves both empty, because the lifted comparison with
    /// null is false.
    /// </summary>
    public string Stats_Item_EpisodeListenedCountLabel => string.Format(i18n.Translations.Stats_Item_EpisodeListenedCount, Stats?.EpisodeListenedCount, Stats?.EpisodeListenedCount > 1 ? "s" : "");
    public string Stats_Item_EpisodeToListenCountLabel => string.Format(i18n.Translations.Stats_Item_EpisodeToListenCount, Stats?.EpisodeToListenCount, Stats?.EpisodeToListenCount > 1 ? "s" : "");

    public string Stats_Item_EpisodeListenedThisMonthCountLabel => string.Format(i18n.Translations.Stats_Item_EpisodeListenedThisMonthCount, Stats?.EpisodeListenedThisMonthCount, Stats?.EpisodeListenedThisMonthCount > 1 ? "s" : "");
    public string Stats_Item_EpisodeListenedLastMonthCountLabel => string.Format(i18n.Translations.Stats_Item_EpisodeListenedLastMonthCount, Stats?.EpisodeListenedLastMonthCount, Stats?.EpisodeListenedLastMonthCount > 1 ? "s" : "");
    public string Stats_Item_EpisodeListenedLast30DaysCountLabel => string.Format(i18n.Translations.Stats_Item_EpisodeListenedLast30DaysCount, Stats?.EpisodeListenedLast30DaysCount, Stats?.EpisodeListenedLast30DaysCount > 1 ? "s" : "");
    public string Stats_Item_EpisodeListenedThisYearCountLabel => string.Format(i18n.Translations.Stats_Item_EpisodeListenedThisYearCount, Stats?.EpisodeListenedThisYearCount, Stats?.EpisodeListenedThisYearCount > 1 ? "s" : "");

    public string Stats_Item_PodcastCountLabel => string.Format(i18n.Translations.Stats_Item_PodcastCount, Stats?.PodcastCount, Stats?.PodcastCount > 1 ? "s" : "");
    public string Stats_Item_PodcastFullyListenedLabel => string.Format(i18n.Translations.Stats_Item_PodcastFullyListened, Stats?.PodcastFullyListened, Stats?.PodcastFullyListened > 1 ? "s" : "");
    public string Stats_Item_PodcastNotFullyListenedLabel => string.Format(i18n.Translations.Stats_Item_PodcastNotFullyListened, Stats?.PodcastNotFullyListened, Stats?.PodcastNotFullyListened > 1 ? "s" : "");

    void OnSynchronisationEnded(object? sender, bool e)
    {
        // The call is not awaited, so the handler returns before the reload finishes.
        if (_initAskedOnce)
            InitAsync(true);
    }

    internal async Task InitAsync(bool force = false)
    {
        // Set before waiting on the lock, so a synchronisation that ends while the first load is
        // waiting already queues a reload.
        _initAskedOnce = true;

        using var releaser = await _initAsyncLock.LockAsync();
        try
        {
            IsLoading = true;
            IsInError = false;

            await ServiceLocatorPodcast.AudioService.EnsureInitializedAsync();

            StatsDto stats = await new GetStatsLocalQuery().ExecuteAsync();
            Stats = stats;

            // The position of each group gives its 1-based rank and its element count gives the
            // listen count, so a third group with 5 items becomes rank 3 with 5 listens. Ranks are
            // assigned before entries whose podcast is not in InfoOnHome are dropped, so gaps can
            // appear.
            TopPodcasts = stats.TopListenedEpisodesLast30Days
                .Select((g, i) => new TopPodcastViewModel(stats.InfoOnHome.FirstOrDefault(p => p.PodcastId == g.Key)!, i + 1, g.Count()))
                .Where(t => t.Data != null)
                .ToList();

            // A podcast count of zero or below shows the empty state.
            IsEmpty = stats.PodcastCount <= 0;
        }
        catch (Exception ex)
        {
            // Properties already set inside the try keep their values; only IsInError is raised.
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(StatsViewModel), nameof(InitAsync));
            IsInError = true;
        }
        finally
        {
            // The lock is still held during this 400 ms delay, so a queued reload starts only
            // after it.
            await Task.Delay(400);
            IsLoading = false;
        }
    }
}
