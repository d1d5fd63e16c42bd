/*
 * Modal page for searching one podcast's episodes, bound to its own view model built from that
 * podcast. Taps on an episode row or its more-action icon open the same episode actions as the
 * details page, using the parent page's screenshotable view.
 */
using System;
using CommunityToolkit.Maui.Core.Platform;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Podcasts.Controls;

namespace Podcasts.Pages.SearchInPodcast;

public partial class SearchInPodcastPage : ContentPage
{
    private readonly PodcastDetailsViewModel _podcastDetailsViewModel;

    private readonly PodcastDetailsPage _parentPage;

    private SearchInPodcastViewModel ViewModel { get; set; }

    public SearchInPodcastPage(PodcastDetailsViewModel podcastDetailsViewModel, PodcastDetailsPage parentPage)
    {
        // The binding context is set before InitializeComponent so XAML bindings resolve against
        // the view model as the page loads.
        BindingContext = ViewModel = new SearchInPodcastViewModel(podcastDetailsViewModel.Podcast);

        InitializeComponent();

        _podcastDetailsViewModel = podcastDetailsViewModel;

        _parentPage = parentPage;
    }

    private void ExitPage()
    {
        ViewModel.IsLoading = true;

        // Neither the pop nor the keyboard hide is awaited, so both start without waiting on each
        // other.
        Navigation.PopModalAsync();

        SearchBar.HideKeyboardAsync();
    }

    private void Handle_CloseIconTapped(object sender, EventArgs e)
    {
        ExitPage();
    }

    private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item is not PodcastEpisodeViewModel episodeViewModel)
            return;

        PodcastDetailsPage.MoreActionForEpisodeAsync(_podcastDetailsViewModel, episodeViewModel, this, _parentPage.ScreenshotableView);
    }

    private void Handle_MoreActionTapped(object sender, EventArgs e)
    {
        // The sender is an element inside the episode's item template, so its inherited
        // BindingContext is the episode; any other sender is ignored.
        if ((sender as Element)?.BindingContext is not PodcastEpisodeViewModel episodeViewModel)
            return;

        PodcastDetailsPage.MoreActionForEpisodeAsync(_podcastDetailsViewModel, episodeViewModel, this, _parentPage.ScreenshotableView);
    }
}
