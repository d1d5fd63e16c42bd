/*
 * Builds the episode list page as one flat collection in which each date group is a header row
 * followed by its episode rows, with ad placeholder groups mixed in unless ads are removed.
 * InitAsync runs under an async lock. It loads downloaded items, podcasts and episodes, groups the
 * episodes by calendar day, inserts ad groups and flattens the result into FlattenedItems. Sync
 * and Mediator events force a full reload, but only after InitAsync has been asked for at least
 * once. The mark-as-listened methods edit FlattenedItems and the shared group objects in place.
 * Some of them set _setAsPlayedFromHere so the next EpisodePlayed event is skipped once instead of
 * re-reading listened state.
 */
using System.Collections.ObjectModel;
using Podcasts.AsyncHelpers;
using Podcasts.Controls;
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Services;

namespace Podcasts.Pages;

/// <summary>
/// One row of the flattened list. With no Episode it is the header row of Group, and an ad row when
/// that group is flagged IsAd. With an Episode it is an episode row that also keeps a reference to
/// its group, so removals can update the group.
/// </summary>
public class EpisodeListFlattenedItem
{
    public EpisodeListFlattenedItem(PodcastEpisodeViewModel ep, EpisodeGroup group)
    {
        Episode = ep;
        Group = group;
    }
    public EpisodeListFlattenedItem(EpisodeGroup group)
    {
        Group = group;
    }
    public bool IsEpisode => Episode != null;
    public bool IsGroup => Episode == null;
    public bool IsAd => Episode == null && Group is { IsAd: true };
    public PodcastEpisodeViewModel? Episode { get; set; }
    public EpisodeGroup? Group { get; set; }
}

public class EpisodesListViewModel : BaseViewModel, ISelectedEpisodeHolder
{
    public ObservableCollection<EpisodeListFlattenedItem>? FlattenedItems
    {
        get => _flattenedItems;
        set => SetProperty(ref _flattenedItems, value);
    }
    public bool IsEmpty { get => _isEmpty; private set => SetProperty(ref _isEmpty, value); }

    public bool HideListenedEpisodes
    {
        get => _hideListenedEpisodes;
        set
        {
            // SetProperty returns true only when the value really changes, so re-setting the same
            // value neither persists nor reloads.
            if (SetProperty(ref _hideListenedEpisodes, value))
            {
                Preferences.Default.Set("_hideListenedEpisodes", value);
                // The reload is not awaited, so the setter returns before the list is rebuilt.
                InitAsync("HideListenedEpisodes value change", forceRefresh: true);
            }
        }
    }

    /// <summary>
    /// Read from Preferences when the object is created, defaulting to true when nothing is stored.
    /// </summary>
    private bool _hideListenedEpisodes = Preferences.Default.Get("_hideListenedEpisodes", true);
    public PodcastEpisodeViewModel? SelectedEpisode
    {
        get => _selectedEpisode;
        set
        {
            SetProperty(ref _selectedEpisode, value);
        }
    }

    /// <summary>
    /// One-shot flag: the next EpisodePlayed handler consumes it, resets it and returns without
    /// refreshing.
    /// </summary>
    private bool _setAsPlayedFromHere = false;
    private ObservableCollection<EpisodeListFlattenedItem>? _flattenedItems;
    private readonly AsyncLock _initAsyncLock = new();
    private bool _isEmpty = false;
    private PodcastEpisodeViewModel? _selectedEpisode;
    /// <summary>
    /// Event handlers check this flag so nothing is loaded before the page has first requested
    /// InitAsync.
    /// </summary>
    private bool _isInitAskedOnce = false;
    private bool _isInit;

    public EpisodesListViewModel()
    {
        this.IsLoading = true;
        ServiceLocatorPodcast.SynchronizationService.SynchronisationEnded += OnSynchronisationEnded;
        Mediator.PodcastAdded += Mediator_PodcastAdded;
        Mediator.PodcastRemoved += Mediator_PodcastRemoved;
        Mediator.EpisodePlayed += (_, _) =>
        {
            if(_setAsPlayedFromHere)
            {
                _setAsPlayedFromHere = false;
                return;
            }
            // Before the first successful load there is no list to update, so played events are
            // ignored.
            if (_isInit)
            {
                _ = this.RefreshPlayedEpisodeAsync();
            }
        };
        Mediator.RefreshNeeded += Mediator_RefreshNeeded;
    }

    private void Mediator_PodcastRemoved(object? sender, EventArgs e)
    {
        if (_isInitAskedOnce)
        {
            ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeListAction", "InitAsync");
            InitAsync("Mediator_PodcastRemoved", forceRefresh: true);
        }
    }

    private void Mediator_PodcastAdded(object? sender, EventArgs e)
    {
        if (_isInitAskedOnce)
        {
            InitAsync("Mediator_PodcastAdded", forceRefresh: true);
        }
    }

    private void Mediator_RefreshNeeded(object? sender, EventArgs e)
    {
        if (_isInitAskedOnce)
        {
            this.InitAsync("Mediator_RefreshNeeded", forceRefresh: true);
        }
    }

    private void OnSynchronisationEnded(object? sender, bool e)
    {
        if (_isInitAskedOnce)
        {
            InitAsync("OnSynchronisationEnded", forceRefresh: true);
        }
    }

    /// <summary>
    /// Takes the same lock as RefreshPlayedEpisodeAsync, so loads and played-state refreshes never
    /// interleave. The work runs on the thread pool. After a successful load, a call without
    /// forceRefresh only refreshes the existing episode view models.
    /// </summary>
    public async Task InitAsync(string reason, bool forceRefresh = false)
    {
        using var _ = await _initAsyncLock.LockAsync();
        ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeListAction", "InitAsync (reason : " + reason + ")");
        _isInitAskedOnce = true;
        await Task.Run(async () =>
        {
            try
            {
                if (_isInit && !forceRefresh)
                {
                    if (this.FlattenedItems != null)
                    {
                        foreach (var ep in this.FlattenedItems.Where(it => it.IsEpisode))
                        {
                            ep.Episode!.Refresh();
                        }
                    }
                    return;
                }
                // Only the first load shows the spinner and clears the list. A forced reload keeps
                // the old rows visible until FlattenItems swaps in the new collection.
                if (!_isInit)
                {
                    this.IsLoading = true;
                    this.FlattenedItems = new ObservableCollection<EpisodeListFlattenedItem>();
                }
                try
                {
                    await ServiceLocatorPodcast.AudioService.EnsureInitializedAsync();
                    var downloadedItems = (await new GetDownloadedItemsOfPodcast().ExecuteAsync())
                                                                    .ToDictionary(p => p.Guid, p => p);
                    var podcastsList = await new GetAllPodcastLocalQuery().ExecuteAsync();
                    var podcastsDic = podcastsList.ToDictionary(p => p.Id, p => p);
                    // Episodes are grouped by Data.Date.Date, the calendar day. The display flags
                    // are set on each group's first episode before its DateToDisplay is read as
                    // the group's header label.
                    var groups = (await new GetAllEpisodesListLocalQuery(HideListenedEpisodes).ExecuteAsync())
                                    .Select(ep => new PodcastEpisodeViewModel(podcastsDic.GetValueOrDefault(ep.PodcastId), ep, downloadedItems.ContainsKey(ep.Guid), ep.IsListened))
                                    .ToList()
                                    .GroupBy(vm => vm.Data.Date.Date)
                                    .Select(g =>
                                    {
                                        var first = g.First();
                                        first.DoNotDisplayTimeInDate = true;
                                        first.DoNotDisplayDurationInDate = true;
                                        return new EpisodeGroup(g, first.DateToDisplay);
                                    })
                                    .ToList();

                    // Ads are added only when there is at least one date group, so an empty
                    // episode list still ends with IsEmpty true.
                    if (groups.Count >= 1 && !ServiceLocatorPodcast.InAppPurchaseService.ShouldRemoveAds)
                    {
                        //Add ads
                        bool flag = false;
                        // j counts rows (a header plus its episodes) since the last ad, starting
                        // at 2. Before a group is handled, if j exceeds 7, an ad group is inserted
                        // at i and the count restarts. Example with groups of 3 episodes: j goes
                        // 2, 6, 10, so an ad is inserted before the third group. The inserted ad
                        // is itself counted on that pass, and the next pass handles the shifted
                        // group.
                        for (int i = 0, j = 2; i < groups.Count; i++)
                        {
                            if (j > 7)
                            {
                                groups.Insert(i, new EpisodeGroup() { IsAd = true });
                                flag = true;
                                j = 1;
                            }
                            j += 1 + groups[i].Count;
                        }
                        // A list too short to reach the threshold still gets one ad, appended at
                        // the end.
                        if (!flag)
                        {
                            groups.Add(new EpisodeGroup { IsAd = true });
                        }
                    }

                    this.FlattenItems(groups);
                    this.IsEmpty = !this.FlattenedItems.Any();
                    this._isInit = true;
                }
                catch (Exception ex)
                {
                    // Failures are recorded and swallowed, and _isInit keeps its previous value,
                    // so a later call attempts a full load again.
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "EpisodesListViewModel", "InitAsync");
                }
            }
            finally
            {
                // Runs on every path, including the early refresh-only return, so IsLoading always
                // ends false after the pause.
                await Task.Delay(400);
                this.IsLoading = false;
            }
        });
    }



    /// <summary>
    /// Each header row and its episode rows share the same EpisodeGroup instance, which later
    /// removals rely on to find rows by reference. The whole collection is replaced rather than
    /// edited.
    /// </summary>
    private void FlattenItems(IEnumerable<EpisodeGroup> groups)
    {

        var items = new List<EpisodeListFlattenedItem>();

        foreach (EpisodeGroup group in groups)
        {
            items.Add(new EpisodeListFlattenedItem(group));
            items.AddRange(group.Select(ep => new EpisodeListFlattenedItem(ep, group)));
        }

        this.FlattenedItems = new ObservableCollection<EpisodeListFlattenedItem>(items);
    }

    /// <summary>
    /// Updates listened state on the existing rows from a fresh query, without rebuilding the
    /// groups.
    /// </summary>
    private async Task RefreshPlayedEpisodeAsync()
    {
        using var _ = await _initAsyncLock.LockAsync();
        if (!_isInit)
        {
            return;
        }

        var episodes = await new GetAllEpisodesListLocalQuery(HideListenedEpisodes).ExecuteAsync();
        // When listened episodes are hidden, the query already excludes them, so every returned
        // Guid counts as not listened. Otherwise the listened ones are filtered out. The
        // dictionary is used only as a lookup set.
        var notListenedGuids =
            (HideListenedEpisodes ?
                episodes.ToDictionary(ep => ep.Guid, ep => ep.Guid)
                : episodes.Where(ep => !ep.IsListened).ToDictionary(ep => ep.Guid, ep => ep.Guid));

        // Walking backwards keeps RemoveAt from shifting rows that have not been visited yet.
        for (int i = this.FlattenedItems.Count - 1; i >= 0; i--)
        {
            EpisodeListFlattenedItem? item = this.FlattenedItems[i];
            if (item.IsEpisode)
            {
                var isListened = !notListenedGuids.ContainsKey(item.Episode!.Data.Guid);
                if (HideListenedEpisodes && isListened)
                {
                    this.FlattenedItems.RemoveAt(i);
                    item.Group!.Remove(item.Episode);
                }
                item.Episode.IsListened = isListened;
            }
        }
    }

    /// <summary>
    /// The flag is set before the call so the next EpisodePlayed event is skipped once.
    /// </summary>
    internal async Task SetAsNotListenedAsync(PodcastEpisodeViewModel episode)
    {
        ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeListAction", "SetAsNotListenedAsync ep");
        _setAsPlayedFromHere = true;
        await episode.SetAsNotListenedAsync();
    }

    internal async Task SetEpisodeAsListenedAsync(EpisodeListFlattenedItem item)
    {
        ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeListAction", "SetAsListenedAsync ep");
        // When listened episodes are hidden, the row and the group entry are removed first. If the
        // group is then empty, its header row is found by reference and removed too.
        if (HideListenedEpisodes)
        {
            this.FlattenedItems.Remove(item);
            item.Group!.Remove(item.Episode!);
            if (!item.Group.Any())
            {
                var itemGroup = this.FlattenedItems.FirstOrDefault(g => g.IsGroup && g.Group == item.Group);
                this.FlattenedItems.Remove(itemGroup!);
            }
        }
        await item.Episode!.SetAsListenedAsync(ListenedOrigin.Unknown);
    }
    internal async Task SetAsListenedWithPreviousAsync(EpisodeListFlattenedItem item)
    {
        this.IsLoading = true;
        ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeListAction", "SetAsListenedWithPreviousAsync");
        // Every row from item to the end of the list is processed, backwards. If item is not in
        // the list, IndexOf gives -1 and every row is processed.
        int indexOfGroup = this.FlattenedItems.IndexOf(item);
        for (int i = this.FlattenedItems.Count - 1; i >= indexOfGroup && i >= 0; i--)
        {
            EpisodeListFlattenedItem? current = this.FlattenedItems[i];

            // When hiding, header rows in the range are removed as well as episode rows.
            if (HideListenedEpisodes)
            {
                this.FlattenedItems.Remove(current);
            }
            if (current.IsEpisode)
            {
                await current.Episode!.SetAsListenedAsync(ListenedOrigin.Unknown, partOfABatch: false);
            }
        }

        //Update info on Home screen
        await new CreateInfoOnHomeQuery().ExecuteAsync();

        //Raise play
        _setAsPlayedFromHere = true;
        // The flag is set just before raising, so this view model's own handler skips the event it
        // triggers.
        Mediator.RaiseEpisodePlayed();
        this.IsLoading = false;
    }
    /// <summary>
    /// item is a group header row. Its header is removed first, then every episode in the group is
    /// marked listened by iterating a copy of the group.
    /// </summary>
    internal async Task SetGroupAsListenedAsync(EpisodeListFlattenedItem item)
    {

        ServiceLocatorPodcast.AnalyticsService.TrackAction("episodeListAction", "SetAsListenedAsync group");
        if (HideListenedEpisodes)
        {
            this.FlattenedItems.Remove(item);
        }

        //Set ep as listened
        var group = item.Group;
        foreach (var ep in group!.ToList())
        {
            await ep.SetAsListenedAsync(ListenedOrigin.Unknown, partOfABatch: false);
        }

        if (HideListenedEpisodes)
        {
            bool groupFound = false;
            // Scanning backwards, rows of this group are removed as they are met, and the scan
            // stops at the first non-matching row after a match. This relies on a group's episode
            // rows being contiguous.
            for (int i = this.FlattenedItems.Count - 1; i >= 0; i--)
            {
                EpisodeListFlattenedItem? current = this.FlattenedItems[i];
                if (current.Group != item.Group)
                {
                    if(groupFound)
                    {
                        break;
                    }
                    continue;
                }
                groupFound = true;
                this.FlattenedItems.Remove(current);
            }
        }

        //Update info on Home screen
        await new CreateInfoOnHomeQuery().ExecuteAsync();

        //Raise play
        _setAsPlayedFromHere = true;
        Mediator.RaiseEpisodePlayed();
    }

}
