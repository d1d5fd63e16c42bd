/*
 * Code-behind of the Discover tab. The constructor adds one button per view-model genre, each
 * opening a GenrePage. The first selection of the tab loads the top podcasts, and later selections
 * only record a page view. Search bar, result, swipe, load-more and add-from-RSS events go to the
 * view model or to navigation, and their async work is started with FireAndForgetSafeAsync so the
 * handlers return at once.
 */
using Podcasts.Controls;
using Podcasts.Domain;
using Podcasts.Infra;
using Podcasts.Pages.AskRssUrl;

namespace Podcasts.Pages;

public partial class SearchPage : ContentPage, IPodcastPage
{
    /// <summary>
    /// Makes InitAsync run on the first Selected call only; it is set before the load starts, so a
    /// selection during loading does not start a second one.
    /// </summary>
    private bool _initDone;

    public SearchViewModel ViewModel { get; }

    public SearchPage()
    {
        BindingContext = ViewModel = new SearchViewModel();
        InitializeComponent();
        NavigationPage.SetBackButtonTitle(this, string.Empty);

        // GenresContainer exists only after InitializeComponent, so the genre buttons must be
        // added after it.
        foreach (var genre in ViewModel.Genres)
        {
            var button = new GenreButton { Label = genre.Value, Icon = "\uf001" };
            // The foreach variable is new on each iteration, so each button's handler captures its
            // own genre.
            button.ItemTapped += (_, _) => Navigation.PushAsync(new GenrePage(genre));
            GenresContainer.Add(button);
        }
    }

    public void Selected()
    {
        // Tracked on every selection, before the one-time guard.
        ViewModel.AnalyticService.TrackPageView(nameof(SearchPage));
        if (_initDone)
        {
            return;
        }

        _initDone = true;
        ViewModel.InitAsync().FireAndForgetSafeAsync();
    }

    public void OpeningAppMenu()
    {
    }

    /// <summary>
    /// Subscribes to the podcast of a result, or unsubscribes from it
    /// </summary>
    public static async Task HandleSwipeActionAsync(SearchResultViewModel item, BaseViewModel viewModel)
    {
        // Shared by any page through its BaseViewModel argument; the finally resets IsLoading on
        // every exit, including the early return and an exception.
        viewModel.IsLoading = true;
        try
        {
            var details = new PodcastDetailsViewModel();
            await details.InitFromItunesIdAsync(item.Data, item.Data.Id);
            // Without a feed url nothing can be added or removed, so the row is left as it was.
            if (details.Podcast?.FeedUrl is null)
            {
                return;
            }

            if (item.IsInLibrary)
            {
                await details.RemoveFromLibraryAsync();
            }
            else
            {
                await details.AddToLibraryAsync();
            }

            // Reads back the details' state instead of negating the old flag, so the row shows
            // what the add or remove actually left.
            item.IsInLibrary = details.IsInLibrary;
        }
        finally
        {
            viewModel.IsLoading = false;
        }
    }

    /// <summary>
    /// Text may be null or blank; SearchAsync then goes back to the top podcasts.
    /// </summary>
    private void Handle_SearchButtonPressed(object sender, EventArgs e) => ViewModel.SearchAsync(((SearchBar)sender).Text).FireAndForgetSafeAsync();

    private void Handle_SearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Typing does not search; only clearing the bar acts here, by returning to the discover
        // view.
        if (string.IsNullOrWhiteSpace(e.NewTextValue))
        {
            ViewModel.SearchAsync(null).FireAndForgetSafeAsync();
        }
    }

    private void Handle_ResultTapped(object sender, EventArgs e)
    {
        // The tapped element's BindingContext is its row; any other context is ignored.
        if (((Element)sender).BindingContext is SearchResultViewModel result)
        {
            Navigation.PushAsync(new PodcastDetailsPage(result.Data, result.Data.Id));
        }
    }

    private void Handle_SwipeActionTriggered(object sender, EventArgs e)
    {
        if (((Element)sender).BindingContext is SearchResultViewModel result)
        {
            HandleSwipeActionAsync(result, ViewModel).FireAndForgetSafeAsync();
        }
    }

    private void Handle_LoadMoreTopTapped(object sender, EventArgs e) => ViewModel.LoadMoreTopAsync().FireAndForgetSafeAsync();

    private void Handle_AddFromRssTapped(object sender, EventArgs e) => AddFromRssAsync().FireAndForgetSafeAsync();

    private async Task AddFromRssAsync()
    {
        // AskRssUrlPage completes this source with the url; the method waits on it after the modal
        // is pushed, then opens details for a Podcast holding only that feed url. If the source
        // never completes, the method never resumes.
        var urlCompletionSource = new TaskCompletionSource<string>();
        await Navigation.PushModalAsync(new AskRssUrlPage(urlCompletionSource));
        var feedUrl = await urlCompletionSource.Task;
        await Navigation.PushAsync(new PodcastDetailsPage(new Podcast { FeedUrl = feedUrl }));
    }
}
