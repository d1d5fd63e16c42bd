/*
 * Holds the Discover tab's state: a top list fetched with a growing size, the search results, and
 * the genre list, with IsSearchDisplayed switching between the top list and the results. Both
 * lists are filled by FillAsync, which ranks each result and marks whether the library already has
 * it. Failures are shown and recorded, not rethrown.
 */
using System.Collections.ObjectModel;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Services;

namespace Podcasts.Pages;

/// <summary>
/// The Discover tab: the top podcasts of the store's country, the genres, and the search by keywords
/// </summary>
public class SearchViewModel : BaseViewModel
{
    private const int TopPageSize = 30;

    /// <summary>
    /// Each LoadMoreTopAsync adds 30, and InitAsync fetches the whole list again at that size:
    /// after two calls it asks for 90 and replaces the 60 rows.
    /// </summary>
    private int _howMuchTop = TopPageSize;
    private bool _isSearchDisplayed;
    private bool _isInError;

    public ObservableCollection<SearchResultViewModel> TopPodcasts { get; } = new();

    public ObservableCollection<SearchResultViewModel> SearchResults { get; } = new();

    /// <summary>
    /// The genres of the store's top lists, named from the Genres resources
    /// </summary>
    public List<KeyValuePair<int, string>> Genres { get; } = GetTopPodcastInGenreQuery.KnownTopGenresIdsList
        .Select(g => new KeyValuePair<int, string>(g.Key, i18n.Genres.ResourceManager.GetString(g.Value.Replace(" & ", "_")) ?? g.Value))
        .ToList();

    public bool IsSearchDisplayed
    {
        get => _isSearchDisplayed;
        private set
        {
            // IsDiscoverDisplayed is derived from this flag, so its change is raised only when
            // SetProperty reports a change here.
            if (SetProperty(ref _isSearchDisplayed, value))
                RaisePropertyChanged(nameof(IsDiscoverDisplayed));
        }
    }

    public bool IsDiscoverDisplayed => !IsSearchDisplayed;

    public bool IsInError
    {
        get => _isInError;
        private set => SetProperty(ref _isInError, value);
    }

    public async Task InitAsync()
    {
        try
        {
            IsLoading = true;
            // Cleared on each attempt, so a successful retry hides the error.
            IsInError = false;
            var top = await new GetTopPodcastInGenreQuery(string.Empty, LanguageCodeToUse, _howMuchTop).ExecuteAsync();
            await FillAsync(TopPodcasts, top);
        }
        catch (Exception ex)
        {
            // FillAsync did not finish, so TopPodcasts keeps its previous rows.
            IsInError = true;
            ErrorManagementService.DisplayErrorAsync(ex, false, Translations.Discover_ErrorWhileSearching, false);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SearchViewModel), nameof(InitAsync));
        }
        finally
        {
            IsLoading = false;
        }
    }

    public Task LoadMoreTopAsync()
    {
        _howMuchTop += TopPageSize;
        return InitAsync();
    }

    /// <summary>
    /// An empty text goes back to the top podcasts
    /// </summary>
    public async Task SearchAsync(string keywords)
    {
        // Null, empty or whitespace-only keywords all end up empty here, which clears the results
        // and shows the top list again.
        keywords = keywords?.Trim();
        if (string.IsNullOrEmpty(keywords))
        {
            SearchResults.Clear();
            IsSearchDisplayed = false;
            return;
        }

        try
        {
            IsLoading = true;
            // Switched before the query, so the search view shows during loading, still with any
            // earlier results until FillAsync replaces them.
            IsSearchDisplayed = true;
            AnalyticService.TrackAction("search", keywords);
            var results = await new SearchForPodcastQuery(keywords, LanguageCodeToUse).ExecuteAsync();
            await FillAsync(SearchResults, results);
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex, false, Translations.Discover_ErrorWhileSearching, false);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SearchViewModel), nameof(SearchAsync));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A result is in the library when a podcast of the library has its feed, its iTunes id or its title
    /// </summary>
    private static async Task FillAsync(ObservableCollection<SearchResultViewModel> target, List<Podcast> podcasts)
    {
        // The whole library is read once per fill and matched against every result in memory.
        var library = await new GetAllPodcastLocalQuery().ExecuteAsync();
        // Ranks start at 1. A title with " - " plus the author removed still matches: "Morning
        // News - Host" by "Host" becomes "Morning News" and matches a library title "morning news"
        // in any case.
        var results = podcasts.Select((p, i) => new SearchResultViewModel(p, library.Any(l =>
            l.FeedUrl == p.FeedUrl
            || (p.ItunesId != null && l.ItunesId == p.ItunesId)
            || string.Equals(l.Title, p.Title?.Replace(" - " + p.Author, string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)), i + 1)).ToList();

        // Cleared only after the results are computed, so the list is not emptied while the
        // library query runs.
        target.Clear();
        foreach (var result in results)
        {
            target.Add(result);
        }
    }
}
