/*
 * Code-behind for a page that lists podcast search results for one genre, given as an id/name
 * pair, with a GenreViewModel taken from BindingContext. The genre constructor starts loading in
 * the background: after a short delay it passes the genre to the view model's InitAsync. Tapping a
 * row opens PodcastDetailsPage for that result, swipes go to the handler shared with SearchPage,
 * and the load-more control asks the view model for the next results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Podcasts.Pages;

namespace Podcasts;

public partial class GenrePage : ContentPage
{
    public GenreViewModel? ViewModel => BindingContext as GenreViewModel;

    public GenrePage()
    {
        InitializeComponent();
    }

    public GenrePage(KeyValuePair<int, string> genre) : this()
    {
        TaskUtilities.FireAndForgetSafeAsync(InitAfterADelayAsync(genre), null);
    }

    private async Task InitAfterADelayAsync(KeyValuePair<int, string> genre)
    {
        // ViewModel is read only after this delay, so BindingContext must already hold a
        // GenreViewModel by then, or the null-forgiving access throws.
        await Task.Delay(300);
        TaskUtilities.FireAndForgetSafeAsync(ViewModel!.InitAsync(genre), null);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ViewModel!.AnalyticService.TrackPageView("GenrePage");
    }

    private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        // Here the tapped row comes from the event arguments, while Handle_ItemTappedInside reads
        // it from the sender's BindingContext.
        if (e.Item is not SearchResultViewModel viewModel)
        {
            return;
        }

        Navigation.PushAsync(new PodcastDetailsPage(viewModel?.Data, viewModel!.Data.Id));
    }

    private void Handle_SwipeActionTriggered(object sender, object e)
    {
        if (((Element)sender).BindingContext is not SearchResultViewModel item)
        {
            return;
        }

        TaskUtilities.FireAndForgetSafeAsync(SearchPage.HandleSwipeActionAsync(item, ViewModel!), null);
    }

    private void Handle_LoadMoreItemsTapped(object sender, EventArgs e)
    {
        // The task is discarded, so exceptions from LoadMoreAsync are not observed here.
        _ = ViewModel!.LoadMoreAsync();
    }

    private void Handle_ItemTappedInside(object sender, object e)
    {
        if (((Element)sender).BindingContext is not SearchResultViewModel viewModel)
        {
            return;
        }

        Navigation.PushAsync(new PodcastDetailsPage(viewModel?.Data, viewModel!.Data.Id));
    }
}
