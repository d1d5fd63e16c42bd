/*
 * Loads a podcast's episodes into memory once and filters them as the user types. The constructor
 * starts InitAsync, which builds _allEpisodes while holding _initAsyncLock. Each change to
 * SearchedText starts PerformSearchAsync, which waits for that load and debounces for 300 ms
 * through a shared CancellationTokenSource. It then puts the episodes whose title or description
 * contains the term, ignoring case, into CurrentResults. IsLoading and IsInError expose the view's
 * state.
 */
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Infra;
using Podcasts.Services;
using Podcasts.i18n;

namespace Podcasts.Pages.SearchInPodcast;

public class SearchInPodcastViewModel : BaseViewModel
{
    /// <summary>
    /// InitAsync holds this for the whole load, while PerformSearchAsync holds it only while
    /// checking whether _allEpisodes exists.
    /// </summary>
    private readonly AsyncLock _initAsyncLock = new AsyncLock();
    private List<PodcastEpisodeViewModel> _allEpisodes;
    private bool _isInError;
    private string _searchedText;
    private List<PodcastEpisodeViewModel> _currentResults;
    /// <summary>
    /// Belongs to the pending search's debounce; a newer search cancels it so that only the latest
    /// term runs.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    public SearchInPodcastViewModel(Podcast podcast)
    {
        Podcast = podcast;

        InitAsync();
    }

    public Podcast Podcast { get; }

    public bool IsInError
    {
        get => _isInError;
        set
        {
            // IsNotInError is derived, so it is announced only when SetProperty reports a change
            // to IsInError.
            if (SetProperty(ref _isInError, value)) RaisePropertyChanged(nameof(IsNotInError));
        }
    }

    public bool IsNotInError => !IsInError;

    public string SearchedText
    {
        get => _searchedText;
        set
        {
            // Only a real change starts a search, which is not awaited here; PerformSearchAsync
            // catches its own errors.
            if (SetProperty(ref _searchedText, value))
                PerformSearchAsync(value).FireAndForgetSafeAsync();
        }
    }

    public List<PodcastEpisodeViewModel> CurrentResults
    {
        get => _currentResults;
        private set => SetProperty(ref _currentResults, value);
    }


    internal async Task InitAsync()
    {
        using (await _initAsyncLock.LockAsync())
        {
            try
            {
                var podcast = Podcast;

                IsLoading = true;

                // This is started before the fetch and awaited after it, so the loading state
                // lasts at least 300 ms.
                var delayForSimulatingLoadingState = Task.Delay(300);

                var episodes = await Task.Run(async () =>
                {
                    var podcastSettings = await new GetOrCreatePodcastSettingsLocalQuery(podcast.Id).ExecuteAsync();

                    var listenedEpisodes = await new GetListenedEpisodesOfPodcastQuery(podcast.Id).ExecuteAsync();

                    var downloadedItems = await new GetDownloadedItemsOfPodcast(podcast.Id).ExecuteAsync();

                    // Here we want to fetch more results than what the user will only see the first (most recentish) episodes.
                    // because the search  will be then performed on this in memory data in this class
                    // We set data to up-to-1000
                    var eps = await new GetEpisodesListQuery(podcast, podcastSettings.SortChoice, 0, 1000)
                    {
                        DisableReadFromCache = false, 
                        DisableWriteToPersistentCache = true
                    }.ExecuteAsync();

                    // An episode is flagged as downloaded or listened when its Guid appears in the
                    // matching list.
                    return eps.Select(ep => new PodcastEpisodeViewModel(podcast, ep, downloadedItems.Any(d => d.Guid == ep.Guid))
                    {
                        IsListened = listenedEpisodes.Any(le => ep.Guid == le.Guid)
                    }).ToList();
                });

                await delayForSimulatingLoadingState;
                
                // Both fields refer to the same list, so clearing the search later shows the full
                // set again.
                CurrentResults = _allEpisodes = episodes;
            }
            catch (Exception ex)
            {
                // A failed load leaves _allEpisodes null on first use, so the next search tries
                // the load again.
                ErrorManagementService.DisplayErrorAsync(ex);
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SearchInPodcastViewModel), nameof(InitAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    private async Task PerformSearchAsync(string? toSearch)
    {
        toSearch = toSearch?.Trim(); // We trim whitespaces at the beginning and at the end of the search term
        Task toWait = Task.CompletedTask;
        // InitAsync is only started inside the lock and is awaited after the lock is released,
        // because InitAsync takes this same lock itself.
        using (await _initAsyncLock.LockAsync())
        {
            if (_allEpisodes == null)
            {
                // We also can force the initialisation of the current VM from here, it would just take more time
                toWait = InitAsync();
            }
        }

        await toWait;

        CancellationTokenSource? cancellationTokenSource = null;
        try
        {
            IsInError = false;
            // A term that is null or empty after trimming, e.g. "   ", shows the full list at
            // once, with no debounce and no analytics.
            if (string.IsNullOrEmpty(toSearch))
            {
                CurrentResults = _allEpisodes;
                return;
            }

            // Cancelling the previous source makes its pending delay throw
            // OperationCanceledException, so typing "ab" then "abc" within 300 ms filters only for
            // "abc".
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            
            // To not multiply searches if user is writing fast
            // We wait that the user is not updating the query anymore
            await Task.Delay(TimeSpan.FromMilliseconds(300), token);
            
            if (token.IsCancellationRequested)
                return;
            
            // If SearchedText changed after this call started, this call stops and a newer call
            // handles the term.
            if (toSearch != _searchedText?.Trim())
                return;
            
            IsLoading = true;
            AnalyticService.TrackAction(nameof(SearchInPodcastViewModel), "searchPerformed");
            
            if (string.IsNullOrWhiteSpace(toSearch))
            {
                CurrentResults = _allEpisodes;
            }
            else 
            {
                // Filtering runs on the thread pool over the in-memory list and skips null entries
                // and entries without Data.
                CurrentResults = await Task.Run(() => _allEpisodes
                        .Where(ep => ep != null && ep.Data != null)
                        .Where(ep => IsTitleMatchingSearch(toSearch, ep) ||
                                     IsDescriptionMatchingSearch(toSearch, ep)
                        ).ToList());
            }

            IsLoading = false;
        }
        catch (OperationCanceledException)
        {
            // Do nothing, it's normal
        }
        catch (Exception ex)
        {
            // An exception that comes after this search's own token was cancelled is ignored; any
            // other exception is shown and recorded, and it sets the error state.
            if (cancellationTokenSource == null || !cancellationTokenSource.IsCancellationRequested)
            {
                ErrorManagementService.DisplayErrorAsync(ex, toastMessage: Translations.Global_Toast_GenericContent);
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SearchInPodcastViewModel), nameof(PerformSearchAsync));
                IsLoading = false;
                IsInError = true;
            }
        }
        finally
        {
            cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    private static bool IsDescriptionMatchingSearch(string toSearch, PodcastEpisodeViewModel ep)
    {
        // A null Description makes the lifted comparison null >= 0, which is false; so "News"
        // matches "weekly news" but never a missing description.
        return ep.Data?.Description?.IndexOf(toSearch, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsTitleMatchingSearch(string toSearch, PodcastEpisodeViewModel ep)
    {
        return ep.Data?.Title?.IndexOf(toSearch, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
