/*
 * Builds the podcast library list: it loads per-podcast home info and the play queue, turns each
 * podcast into a row view model, sorts and groups the rows according to settings, and may insert
 * an ad placeholder group. InitAsync is the single rebuild path, and an async lock serialises it;
 * Mediator events, synchronisation events and the menu actions below call it, mostly without
 * awaiting it. The _isInit flag keeps most event-driven rebuilds from running before the first
 * successful load. A lighter path updates only play-queue counts on the existing rows.
 * PodcastViewModel holds one row and builds its description text from the number of episodes left
 * and the play-queue count.
 */
using Microsoft.Maui.Storage;
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Enumerables;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.MVVM;
using Podcasts.Services;

namespace Podcasts.Pages.PodcastsList;

public class PodcastListViewModel : BaseViewModel
{
    /// <summary>
    /// Shared with the UI. Background code locks on this instance both when taking a snapshot and
    /// when replacing its contents, so the two never interleave.
    /// </summary>
    private readonly FastObservableCollection<PodcastGroup> _podcasts = [];
    /// <summary>
    /// Makes overlapping InitAsync calls from several events run one after another instead of
    /// concurrently.
    /// </summary>
    private readonly AsyncLock _initAsyncLock = new();

    private bool _isRateAppDisplayed;
    private bool _shouldDisplayAdsAtBottom;
    private bool _isSynchronizing;
    private bool _isEmpty;
    /// <summary>
    /// Set only after InitAsync completes without an exception. It gates the play-queue, add,
    /// remove and episode-played handlers so they do not rebuild before the first load.
    /// </summary>
    private bool _isInit;

    public string HowMuchProgressSync
    {
        // For example, a progress of 42 gives "(42%)", and a null service gives "(0%)".
        // OnSynchronisationProgress raises the change notification that makes bindings re-read it.
        get => $"({SynchronizationService?.CurrentSyncProgress ?? 0}%)";
    }

    public FastObservableCollection<PodcastGroup> Podcasts
    {
        get
        {
            return _podcasts;
        }
    }

    public bool IsRateAppDisplayed
    {
        get { return _isRateAppDisplayed; }
        set { SetProperty(ref _isRateAppDisplayed, value); }
    }

    public bool ShouldDisplayAdsAtBottom
    {
        get { return _shouldDisplayAdsAtBottom; }
        set
        {
            // ComputeGroupToDisplayAsync assigns this from inside Task.Run, so the store and its
            // notification are posted to the main thread. A read made right after the set may
            // still return the old value.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                SetProperty(ref _shouldDisplayAdsAtBottom, value);
            });
        }
    }

    public SynchronizationService SynchronizationService { get; }

    public bool IsSynchronizing
    {
        get { return _isSynchronizing; }
        set { SetProperty(ref _isSynchronizing, value); }
    }

    public bool IsEmpty
    {
        get { return _isEmpty; }
        set { SetProperty(ref _isEmpty, value); }
    }
    
    public PodcastListViewModel()
    {
        IsRateAppDisplayed = RateAppManager.ShouldDisplayRateApp();

        SynchronizationService = ServiceLocatorPodcast.SynchronizationService;
        // Any status other than None counts as synchronising, so a page opened mid-sync shows the
        // indicator at once.
        IsSynchronizing = SynchronizationService.Status != SynchronizationStatus.None;
        SynchronizationService.SynchronisationEnded += OnSynchronisationEnded;
        SynchronizationService.SynchronisationStarted += OnSynchronisationStarted;
        SynchronizationService.SynchronisationProgress += OnSynchronisationProgress;
        Mediator.PodcastAdded += Mediator_PodcastAdded;
        Mediator.PodcastRemoved += Mediator_PodcastRemoved;
        Mediator.EpisodePlayed += (_, _) =>
        {
            // Rebuilds from freshly computed home info, but only once the page has loaded.
            if (_isInit)
                InitAsync(forceRefresh: true);
        };
        Mediator.RefreshNeeded += Mediator_RefreshNeeded;
        Mediator.PlayQueueUpdated += Mediator_PlayQueueUpdated;
    }

    private void Mediator_PlayQueueUpdated(object sender, EventArgs e)
    {
        if (!_isInit)
            return;

        RefreshHowMuchPodcastInPlayqueueAsync(Podcasts);
    }

    /// <summary>
    /// Updates only HowMuchInPlayqueue on the rows already shown, without regrouping or re-sorting.
    /// The counting runs on a worker thread, and the results are applied after the await returns.
    /// </summary>
    private static async Task RefreshHowMuchPodcastInPlayqueueAsync(FastObservableCollection<PodcastGroup> podcasts)
    {
        try
        {
            var howMuchInPlayQueueResults = new Dictionary<PodcastViewModel, int>();
            // The audio service's in-memory queue is used when it has items; if it is null or
            // empty, the stored queue is read through GetPlayQueueQuery instead.
            await Task.Run(async () =>
            {
                PodcastGroup[] groups;
                // Snapshot taken under the same lock InitAsync holds while calling ReplaceBy.
                lock (podcasts)
                {
                    groups = podcasts?.ToArray();
                }

                //we get the playqueue
                IEnumerable<PlayQueueItem> playQueue = ServiceLocatorPodcast.AudioService?.PlayQueueReadOnly == null ||
                                       ServiceLocatorPodcast.AudioService.PlayQueueReadOnly.Count == 0
                    ? await new GetPlayQueueQuery().ExecuteAsync()
                    : ServiceLocatorPodcast.AudioService.PlayQueueReadOnly.Select(pqi => pqi.Data);

                //now, for each podcast, we see how many episode this podcasts has in the playqueue..
                foreach (var group in groups)
                {
                    if (group == null)
                        continue;
                    foreach (var podcast in group)
                    {
                        // Ad rows have null Data and therefore no PodcastId to match.
                        if (podcast == null || podcast.IsAd)
                            continue;
                        
                        // For example, three queue items carrying this podcast's id give 3. The
                        // play queue is re-enumerated for every podcast.
                        howMuchInPlayQueueResults[podcast] = playQueue.Count(pqi => pqi.PodcastId == podcast.Data.PodcastId);
                    }
                }
            });

            foreach (var result in howMuchInPlayQueueResults)
            {
                result.Key.HowMuchInPlayqueue = result.Value;
            }
        }
        catch (Exception ex)
        {
            // Failures here are only recorded for analytics; no error is shown to the user.
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(RefreshHowMuchPodcastInPlayqueueAsync));
        }
    }

    private void Mediator_PodcastRemoved(object sender, EventArgs e)
    {
        if (_isInit)
            InitAsync(forceRefresh: true);
    }

    private void Mediator_PodcastAdded(object sender, EventArgs e)
    {
        if (_isInit)
            InitAsync(forceRefresh: true);
    }

    private void Mediator_RefreshNeeded(object sender, EventArgs e)
    {
        // Unlike the other Mediator handlers, this one is not gated by _isInit, so it can trigger
        // the first load.
        InitAsync(true);
    }

    private void OnSynchronisationProgress(object sender, EventArgs e)
    {
        RaisePropertyChanged(nameof(HowMuchProgressSync));
    }

    private void OnSynchronisationStarted(object sender, EventArgs e)
    {
        IsSynchronizing = true;
    }

    private void OnSynchronisationEnded(object sender, bool e)
    {
        // Not awaited, so IsSynchronizing becomes false before the rebuild finishes. The bool
        // event argument is ignored.
        InitAsync(forceRefresh: true);
        IsSynchronizing = false;
    }

    /// <summary>
    /// When forceRefresh is true, home info is recomputed; when false, the stored copy is read.
    /// Callers that do not await still get serialised by the lock.
    /// </summary>
    public async Task InitAsync(bool forceRefresh)
    {
        using (await _initAsyncLock.LockAsync())
        {
            try
            {
                // The loading indicator appears only when the list is empty, so refreshes of a
                // populated list stay silent.
                IsLoading = this.Podcasts == null || !this.Podcasts.Any();
                await Task.Run(async () =>
                {
                    var groupToDisplay = await ComputeGroupToDisplayAsync(forceRefresh);
                    lock (this.Podcasts)
                    {
                        this.Podcasts.ReplaceBy(groupToDisplay);
                    }
                });
                // ComputeGroupToDisplayAsync catches its own errors and returns an empty list. A
                // failure there therefore still ends with an empty list, IsEmpty true and _isInit
                // true.
                IsEmpty = !this.Podcasts.Any();
                _isInit = true;
            }
            catch (Exception ex)
            {
                ErrorManagementService.DisplayErrorAsync(ex);
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(InitAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Pipeline: load home info, load the queue, map each podcast to a row with its queue count,
    /// sort by the saved choice, group, label the groups, order them, then optionally insert the ad
    /// group.
    /// </summary>
    private async Task<List<PodcastGroup>> ComputeGroupToDisplayAsync(bool forceRefresh)
    {
        List<PodcastGroup> groupToDisplay;
        try
        {
            //get the podcasts
            List<InfoOnHome> podcasts;
            if (forceRefresh)
            {
                podcasts = await new CreateInfoOnHomeQuery().ExecuteAsync();
            }
            else
            {
                podcasts = await new GetInfoOnHomeLocalQuery().ExecuteAsync();
            }

            //get the playqueue
            var playQueue = await new GetPlayQueueQuery().ExecuteAsync();

            // Records how many podcasts the library holds, whatever the later grouping does.
            SettingsService.HowMuchPodcast = podcasts.Count;
            //map to podcastgroupviewmodel
            var podcastWithGroup = podcasts.Select(p => new PodcastViewModel(p, playQueue.Count(pi => pi.PodcastId == p.PodcastId)));

            //sort them
            var sortedResult = SettingsService.SelectedPodcastsSortChoice switch
            {
                PodcastsSortChoice.LastListenedEpisodeAsc => podcastWithGroup.OrderBy(vm => vm.Data.LastSeenEpisodeTime),
                PodcastsSortChoice.LastListenedEpisodeDsc => podcastWithGroup.OrderByDescending(vm => vm.Data.LastSeenEpisodeTime),
                PodcastsSortChoice.DateAsc => podcastWithGroup.OrderBy(vm => vm.Data.Date),
                PodcastsSortChoice.EpisodeLeftAsc => podcastWithGroup.OrderBy(vm => vm.Data.EpisodeLeft),
                PodcastsSortChoice.EpisodeLeftDsc => podcastWithGroup.OrderByDescending(vm => vm.Data.EpisodeLeft),
                PodcastsSortChoice.NameAsc => podcastWithGroup.OrderBy(vm => vm.Data.PodcastTitleForSort),
                PodcastsSortChoice.NameDsc => podcastWithGroup.OrderByDescending(vm => vm.Data.PodcastTitleForSort),
                _ => podcastWithGroup.OrderByDescending(vm => vm.Data.Date)
            };

            //group them
            var sortedResultsList = sortedResult.ToList();
            // With the separate-paused setting off, the key depends only on HasNextEpisode, giving
            // at most two groups. With it on, every paused podcast lands in one group whether or
            // not it has a next episode. Groups are then ordered with next-episode groups first,
            // and among those with equal HasNextEpisode, non-paused before paused.
            groupToDisplay = sortedResultsList.GroupBy(vm => 
                    SettingsService.PutPausedPodcastsInASeparateGroup == false ? $"HasNextEpisode={vm.Data.HasNextEpisode}" : vm.Data.IsSynchronizationPaused ? "IsSynchronizationPaused" : $"HasNextEpisode={vm.Data.HasNextEpisode}")
                .Select(g =>
                {
                    // All members share the key, so the first one decides the label.
                    var first = g.First();
                    var count = g.Count();
                    string labelFormat;
                    if (first.Data.IsSynchronizationPaused && SettingsService.PutPausedPodcastsInASeparateGroup)
                    {
                        labelFormat = count > 1 ? Translations.PodcastList_PausedLabelFormatPLURAL : Translations.PodcastList_PausedLabelFormat;
                    }
                    else if (first.Data.HasNextEpisode == false)
                    {
                        labelFormat = count > 1 ? Translations.PodcastList_NoNextEpisodeGroupLabelFormatPlural : Translations.PodcastList_NoNextEpisodeGroupLabelFormat;
                    }
                    else
                    {
                        labelFormat =  count > 1 ? Translations.PodcastList_WithNextEpisodeGroupLabelFormatlural : Translations.PodcastList_WithNextEpisodeGroupLabelFormat;
                    }
                    // The format receives the count and a plural suffix; for example, 4 podcasts
                    // pass (4, "S") and 1 passes (1, "").
                    return new PodcastGroup(g) { Heading = string.Format(labelFormat, count, count > 1 ? "S" : string.Empty) };
            }).OrderByDescending(v => v.First().Data.HasNextEpisode).ThenByDescending(v => v.First().Data.IsSynchronizationPaused == false).ToList();
            // Flags every group except the one at index 0.
            groupToDisplay.ForEach(g => g.IsNotFirstGroup = g != groupToDisplay[0]);

            //this is the moment where we deal with the ad group
            var displayAd = groupToDisplay.Count >= 1 && sortedResultsList.Count >= 3 && ServiceLocatorPodcast.InAppPurchaseService.ShouldRemoveAds == false;
            if (displayAd)
            {
                var group = new PodcastGroup() { IsAd = true };
                groupToDisplay.Insert(index: 1, item: group);
            }

            // The same decision drives the bottom-ad display.
            ShouldDisplayAdsAtBottom = displayAd;
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(ComputeGroupToDisplayAsync));
            // The caller then replaces the shown list with this empty list.
            groupToDisplay = new List<PodcastGroup>();
        }

        return groupToDisplay;
    }

    #region TAP

    internal async Task ApplySortAsync(PodcastsSortChoice sortChoice)
    {
        // The last-listened sorts recompute home info; the other sorts reuse the stored data and
        // only re-sort.
        var doWeForceRefresh = sortChoice is PodcastsSortChoice.LastListenedEpisodeAsc  or PodcastsSortChoice.LastListenedEpisodeDsc;
        // Saved before InitAsync, because ComputeGroupToDisplayAsync reads the choice from
        // settings.
        SettingsService.SelectedPodcastsSortChoice = sortChoice;

        await InitAsync(forceRefresh: doWeForceRefresh);
    }

    internal async Task RemoveFromLibraryAsync(PodcastViewModel target)
    {
        try
        {
            AnalyticService.TrackAction("podcastAction", "removeFromLibrary");
            await new RemovePodcastFromLibraryQuery(target.Data.PodcastId).ExecuteAsync();
            //to force the recomputation of the info on home
            await new CreateInfoOnHomeQuery().ExecuteAsync();
            // Not awaited. The PodcastRemoved broadcast below also reaches this instance's own
            // handler, which queues a second forced rebuild behind the lock once the page is
            // initialised.
            InitAsync(forceRefresh: true);
            ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Podcast_ToastUnsubscribeSuccess);
            Mediator.RaisePodcastRemoved();
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(RemoveFromLibraryAsync));
        }
    }

    internal async Task ShareAsync(PodcastViewModel target)
    {
        try
        {
            AnalyticService.TrackAction("podcastAction", "Share");
            var podcast = await new GetPodcastLocalQuery(target.Data.PodcastId).ExecuteAsync();
            // The shared text has the form "title, author : description uri". The share request is
            // not awaited.
            Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync($"{podcast.Title}, {podcast.Author} : {target.Data.Description} {podcast.Uri}", Translations.Podcast_Menu_ShareShort);
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(ShareAsync));
        }
    }

    internal async Task SetAsFullyListenedAsync(PodcastViewModel target)
    {
        try
        {
            AnalyticService.TrackAction("podcastAction", "SetAsFullyListened");
            var podcast = await new GetPodcastLocalQuery(target.Data.PodcastId).ExecuteAsync();
            // The setting is inverted here: when it is true, the episode already in the play queue
            // is left unmarked.
            await new SetAllEpisodesOfPodcastAsListenedQuery(podcast.Id, includeTheOneInThePlayQueue: !SettingsService.WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue).ExecuteAsync();
            await new CreateInfoOnHomeQuery().ExecuteAsync();
            // This also fires this instance's EpisodePlayed handler. Together with the explicit
            // call below, that can queue two forced rebuilds.
            Mediator.RaiseEpisodePlayed();
            InitAsync(forceRefresh: true);
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(SetAsFullyListenedAsync));
        }
    }

    internal async Task ManualSynchronisationAsync(PodcastViewModel target)
    {
        try
        {
            AnalyticService.TrackAction("podcastAction", "ManualSynchronisation");
            var podcast = await new GetPodcastLocalQuery(target.Data.PodcastId).ExecuteAsync();

            // Requests the first page of the 50 newest episodes, and the next line skips the cache
            // on read.
            var query = new GetEpisodesListQuery(podcast: podcast, sortType: EpisodesSortChoice.DateDsc, pageNumber: 0, pageSize: 50);
            query.DisableReadFromCache = true;
            query.DisableWriteToPersistentCache = false; //this one is very important so we limit the requests
            await query.ExecuteAsync();
            //to force the recomputation of the info on home.
            await new CreateInfoOnHomeQuery().ExecuteAsync();
            InitAsync(forceRefresh: true);
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastListViewModel), nameof(ManualSynchronisationAsync));
        }
    }
    #endregion
}

/// <summary>
/// Row view model for one podcast. A null InfoOnHome represents the ad placeholder row.
/// </summary>
public class PodcastViewModel : BindableBase
{
    private readonly string _howMuchToSeeLabel;
    private int _howMuchInPlayqueue;
    private string _descriptionLabel;

    public InfoOnHome Data { get; set; }

    public bool IsSeen
    {
        get
        {
            // True only when Data is non-null and EpisodeLeft is 0 or less, so an ad row returns
            // false.
            return Data is { EpisodeLeft: <= 0 };
        }
    }
    public bool IsAd
    {
        get
        {
            return Data == null;
        }
    }

    public string IsExplicitLetter
    {
        get
        {
            // The leading space lets the letter sit directly after the title text.
            return Data?.IsExplicit == true ? " E" : string.Empty;
        }
    }


    public PodcastViewModel(InfoOnHome infoOnHome, int howMuchInPlayQueue)
    {
        Data = infoOnHome;

        // Ad rows keep a null description and a zero queue count.
        if (infoOnHome == null) 
            return;
 
        // For example, EpisodeLeft 1 uses the singular format with (1, ""), and 3 uses the plural
        // format with (3, "s"). A value of 0 or below uses the no-episode text.
        var howMuchToSeeLabel = infoOnHome.EpisodeLeft > 0 ? string.Format(infoOnHome.EpisodeLeft == 1 ? Translations.Podcast_Home_HowMuchToSeeFormat : Translations.Podcast_Home_HowMuchToSeeFormatPlural, infoOnHome.EpisodeLeft, infoOnHome.EpisodeLeft > 1 ? "s" : string.Empty) : Translations.Podcast_Home_NoEpisodeToListen;
        _howMuchToSeeLabel = howMuchToSeeLabel;
        this.DescriptionLabel = howMuchToSeeLabel; 
        
        // For a count of 0, SetProperty sees no change from the default, so the label stays as set
        // on the line above.
        this.HowMuchInPlayqueue = howMuchInPlayQueue;
    }

    internal int HowMuchInPlayqueue
    {
        get
        {
            return _howMuchInPlayqueue;
        }
        set
        {
            // The label is rebuilt only on a real change, from the stored episodes-left label plus
            // the queue text. A value of 2 appends the formatted queue label, and 0 or less
            // appends nothing.
            if (SetProperty(ref _howMuchInPlayqueue, value))
            {
                var howMuchInPlayqueueLabel = value <= 0 ? string.Empty : string.Format(Translations.Podcast_Home_HowMuchInPlayqueueFormat, value);
                DescriptionLabel = $"{_howMuchToSeeLabel}{howMuchInPlayqueueLabel}";
            }
        }
    }

    public string DescriptionLabel
    {
        get
        {
            return _descriptionLabel;
        }
        set
        {
            SetProperty(ref _descriptionLabel, value);
        }
    }
}
