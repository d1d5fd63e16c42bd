/*
 * Keeps a display list of episode view models for finished downloads and for downloads still known
 * to the download service, each with a file size, plus a formatted total size. InitAsync loads
 * downloaded episodes and local podcasts on the thread pool, adds pending downloads, orders the
 * list, then calls ComputeSizesAndSortDisplayedItemsAsync, which fills sizes from a cache and
 * re-sorts by size. Download service events trigger a full reload or a removal followed by a size
 * pass. InitAsync and RefreshSizesAsync take the same async lock and share one cancellation
 * source, so their passes never overlap. The constructor subscribes to the events and Dispose
 * unsubscribes.
 */
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Enumerables;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Services;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace Podcasts.Pages.DownloadedEpisodes
{
    public class DownloadedEpisodesViewModel : BaseViewModel, IDisposable
    {
        #region Properties

        public FastObservableCollection<PodcastEpisodeViewModel> DownloadedEpisodes => _downloadedEpisodes;
        public bool IsEmpty { get => _isEmpty; private set => SetProperty(ref _isEmpty, value); }
        public bool IsRefreshing { get => _isRefreshing; private set => SetProperty(ref _isRefreshing, value); }
        /// <summary>
        /// Set to empty at the start of each size pass, then rebuilt as each episode's size is
        /// added.
        /// </summary>
        public string TotalDownloadSize { get => _totalDownloadSize; private set => SetProperty(ref _totalDownloadSize, value); }

        #endregion Properties

        #region Fields

        private readonly FastObservableCollection<PodcastEpisodeViewModel> _downloadedEpisodes = new();
        private readonly AsyncLock _initAsyncLock = new();
        /// <summary>
        /// Keyed by episode Guid; nothing in this class removes entries, so a file is measured once
        /// and later passes reuse that size.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _sizeCache = new();

        private bool _isEmpty;
        private bool _isRefreshing;
        private string _totalDownloadSize;
        /// <summary>
        /// False until the first load finishes; until then InitAsync shows the loading state and
        /// clears the list first.
        /// </summary>
        private bool _isInit;
        private CancellationTokenSource _initCancellationTokenSource;

        #endregion Fields

        #region Constructor, destructor

        public DownloadedEpisodesViewModel()
        {
            EpisodeDownloadService.Instance.DownloadDeleted += Instance_DownloadDeleted;
            EpisodeDownloadService.Instance.DownloadCompleted += Instance_DownloadCompleted;
            // A failed download goes to the same handler as a completed one, so it also reloads
            // the list.
            EpisodeDownloadService.Instance.DownloadFailed += Instance_DownloadCompleted;
        }

        private void Instance_DownloadCompleted(object sender, Download e)
        {
            // The returned task is not awaited, so the handler returns before the reload runs
            // under the lock.
            InitAsync(false);
        }

        private void Instance_DownloadDeleted(object sender, string episodeId)
        {
            // Remove from ViewModel
            var found = DownloadedEpisodes.FirstOrDefault(d => d.Data.Guid == episodeId);
            // A deletion for an episode not in the list finds null, which RemoveEpisode ignores.
            RemoveEpisode(found);

            // Recompute the total  size
            RefreshSizesAsync();
        }

        #endregion Constructor, destructor

        #region Methods

        internal void RemoveEpisode(PodcastEpisodeViewModel toRemove)
        {
            if (toRemove != null)
                DownloadedEpisodes.Remove(toRemove);
        }

        private async Task RefreshSizesAsync()
        {
            using (await _initAsyncLock.LockAsync())
            {
                _initCancellationTokenSource?.Cancel();
                // A fresh source shared with InitAsync gives this size pass its own token.
                _initCancellationTokenSource = new CancellationTokenSource();
                // We don't refresh all episodes, just their size and the total size
                await ComputeSizesAndSortDisplayedItemsAsync(DownloadedEpisodes, _initCancellationTokenSource.Token);
            }
        }

        public async Task InitAsync(bool forceRefresh = false)
        {
            using (await _initAsyncLock.LockAsync())
            {
                _initCancellationTokenSource?.Cancel();
                _initCancellationTokenSource = new CancellationTokenSource();

                try
                {
                    IsRefreshing = true;

                    // Only the first load pauses 500 ms with IsLoading set and empties the list;
                    // later reloads replace the contents in place.
                    if (!_isInit)
                    {
                        IsLoading = true;
                        await Task.Delay(500);
                        DownloadedEpisodes.Clear();
                    }

                    await ServiceLocatorPodcast.AudioService.EnsureInitializedAsync();

                    // The token is read inside this closure, after the new source has been
                    // assigned above.
                    await Task.Run(async () =>
                    {
                        var query = new GetDownloadedEpisodesQuery { NoNeedToDeserializeOnASeparateThread = true };
                        var episodes = await query.ExecuteAsync();

                        var queryLocalPodcast = new GetAllPodcastLocalQuery { NoNeedToDeserializeOnASeparateThread = true };
                        var podcasts = await queryLocalPodcast.ExecuteAsync();

                        // Get all current and remaining downloads without their equivalent downloaded episodes in database
                        var remainingDownloaded = EpisodeDownloadService.Instance.Downloads
                                .Where(dld => episodes.All(ep => ep.Guid != dld.TargetEpisode.Guid))
                                .ToList();

                        // The podcast is null when no local podcast has the episode's PodcastId;
                        // Union drops items that the view models' equality treats as duplicates.
                        var episodeViewModels = episodes
                            .Select(ep =>
                                new PodcastEpisodeViewModel(
                                    podcasts.FirstOrDefault(po => po.Id == ep.PodcastId),
                                    ep,
                                    isDownloaded: true,
                                    isListened: null)
                                { DoNotDisplayDurationInDate = true })
                            .Union(remainingDownloaded
                                    .Select(ep =>
                                        new PodcastEpisodeViewModel(podcasts.FirstOrDefault(po => po.Id == ep.TargetEpisode.PodcastId),
                                                                    ep.TargetEpisode,
                                                                    isDownloaded: false,
                                                                    isListened: null)));

                        // Newest date first, then title; this order lasts only until the size pass
                        // re-sorts.
                        DownloadedEpisodes.ReplaceBy(episodeViewModels.OrderByDescending(ep => ep.Data.Date).ThenBy(ep => ep.Data.Title));
                        IsEmpty = DownloadedEpisodes == null || !DownloadedEpisodes.Any();

                        await ComputeSizesAndSortDisplayedItemsAsync(DownloadedEpisodes, _initCancellationTokenSource.Token);
                        _isInit = true;
                    });
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(DownloadedEpisodesViewModel), nameof(InitAsync));
                    ErrorManagementService.DisplayErrorAsync(ex);
                }
                finally
                {
                    await Task.Delay(400);
                    // The 400 ms pause runs on success and error alike, and both flags are always
                    // cleared.
                    IsRefreshing = IsLoading = false;
                }
            }
        }

        private async Task ComputeSizesAndSortDisplayedItemsAsync(ObservableCollection<PodcastEpisodeViewModel> viewModels, CancellationToken token)
        {
            var query = new GetDownloadedItemsOfPodcast();
            var downloadedItems = await query.ExecuteAsync();
            // A cancelled pass returns before the total is cleared, so the previous total stays
            // shown.
            if (token.IsCancellationRequested)
                return;

            TotalDownloadSize = string.Empty;

            await Task.Run(() =>
            {
                var fileService = ServiceLocatorPodcast.FilesService;

                long currentTotalSize = 0;
                foreach (var podcastEpisode in viewModels)
                {
                    var dld = downloadedItems.FirstOrDefault(dl => dl.Guid == podcastEpisode.Data.Guid);
                    // Episodes without a downloaded item, such as pending downloads, get size 0
                    // and add nothing to the total.
                    if (dld == null)
                    {
                        podcastEpisode.Size = 0;
                        continue;
                    }
                    // The value is added if it's not cached
                    var fileSize = _sizeCache.GetOrAdd(podcastEpisode.Data.Guid, ep =>
                    {
                        // The file at LocalPath is measured only the first time this Guid is asked
                        // for.
                        return dld != null ? fileService.GetFileSize(dld.LocalPath) : 0;
                    });
                    // This return exits only the lambda; the final sort below still runs on
                    // whatever sizes were set.
                    if (token.IsCancellationRequested)
                        return;

                    currentTotalSize += fileSize;

                    podcastEpisode.Size = fileSize;
                    // Updated after every episode, so the total text grows as the loop runs; for
                    // example, two files of 600 Ko each read 600 Ko, then 1 Mo.
                    TotalDownloadSize = string.Format(Translations.DownloadedEpisode_TotalSizeFormat, FormatSize(currentTotalSize));
                }
            });

            // Sorts the shown collection, which is the same instance both callers pass in: largest
            // first, then oldest date, then title.
            var finalDisplaySort = DownloadedEpisodes.OrderByDescending(ep => ep.Size)
                                            .ThenBy(ep => ep.Data.Date)
                                            .ThenBy(ep => ep.Data.Title)
                                            .ToArray();
            DownloadedEpisodes.ReplaceBy(finalDisplaySort);
        }

        // Formats a size in bytes (Oc, Ko, Mo and Go)
        internal static string FormatSize(long currentTotalSize)
        {
            // Units are 1024-based and integer division truncates, so 1,599 bytes gives 1 Ko.
            var ko = currentTotalSize / 1024L;
            if (ko <= 0)
            {
                // Up to 10 bytes, including 0, yields an empty string, so the total format shows
                // no size.
                if (currentTotalSize > 10)
                    return currentTotalSize + Translations.Global_Oc;
                else
                    return string.Empty;
            }

            var mo = currentTotalSize / 1048576L;
            if (mo <= 0)
                return ko + Translations.Global_Ko;

            var go = currentTotalSize / 1073741824L;
            if (go <= 0)
                return mo + Translations.Global_Mo;

            // The remainder after whole Go, in Mo; for example, 3,745,513,472 bytes gives go 3 and
            // mo 500, returned as 3 Go, 500 Mo.
            mo = (currentTotalSize - (go * 1073741824L)) / 1048576;

            return go + Translations.Global_Go + ", " + mo + Translations.Global_Mo;
        }

        #endregion Methods

        /// <summary>
        /// Removes the same three handlers added in the constructor; otherwise the shared service
        /// instance keeps this view model reachable and its handlers keep firing.
        /// </summary>
        public void Dispose()
        {
            EpisodeDownloadService.Instance.DownloadDeleted -= Instance_DownloadDeleted;
            EpisodeDownloadService.Instance.DownloadCompleted -= Instance_DownloadCompleted;
            EpisodeDownloadService.Instance.DownloadFailed -= Instance_DownloadCompleted;
        }
    }
}
