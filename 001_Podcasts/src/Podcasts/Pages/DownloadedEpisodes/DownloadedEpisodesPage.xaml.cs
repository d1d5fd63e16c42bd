/*
 * Shows the list of downloaded episodes, either as a tab or as a modal page with its own header,
 * as chosen by a setting read in the constructor. Loading starts through Selected, which the
 * constructor calls in modal mode and OnAppearing calls on every appearance, and a flag turns
 * every call after the first into a no-op. Tapping an item's more icon, or selecting the item,
 * opens an action sheet built from the episode's queue and download state. The tapped label is
 * then matched back to its action. In modal mode, back or the close icon disposes the view model
 * and pops the page.
 */
using Podcasts.Infra;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Services;

namespace Podcasts.Pages.DownloadedEpisodes;

public partial class DownloadedEpisodesPage : ContentPage, IPodcastPage
{
	/// <summary>
	/// Set by Selected so that ViewModel.InitAsync runs at most once for each page instance through
	/// that path.
	/// </summary>
	bool _initDone = false;

	public DownloadedEpisodesPage()
	{
		InitializeComponent();
        BindingContext = ViewModel = new DownloadedEpisodesViewModel();

		//Removing title for backbutton
		NavigationPage.SetBackButtonTitle(this, string.Empty);

		// In tab mode the header row stays hidden and loading waits for OnAppearing. In modal mode
		// the page view is tracked, a 60-unit header row is shown and loading starts at once.
		if (!SettingsService.DisplayDownloadedPageAsATab)
		{
            ViewModel.AnalyticService.TrackPageView("DownloadedEpisodesPage");
            //Display header
            MainGrid.RowDefinitions[0].Height = new GridLength(60);
            PageHeader.IsVisible = true;
            Selected();
		}
    }

    public DownloadedEpisodesViewModel ViewModel { get; private set; } = null!;

    public void Selected()
    {
        if (_initDone)
        {
            return;
        }
        _initDone = true;

        // The task is discarded rather than awaited, so the caller returns before loading
        // finishes.
        _ = ViewModel.InitAsync();
    }

    public void OpeningAppMenu() { }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        Selected();
    }

    private void Handle_MoreActionTapped(object? sender, EventArgs e)
    {
        // The tapped element's BindingContext is the row's episode; any other context is ignored.
        if (((BindableObject)sender!).BindingContext is not PodcastEpisodeViewModel episode)
        {
            return;
        }

        _ = MoreActionForEpisodeAsync(episode);
    }

    private void CollectionView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used; an empty selection gives null and nothing happens.
        var episode = e.CurrentSelection.FirstOrDefault() as PodcastEpisodeViewModel;
        if (episode == null)
        {
            return;
        }
        _ = MoreActionForEpisodeAsync(episode);
    }

    private async Task MoreActionForEpisodeAsync(PodcastEpisodeViewModel episode)
    {
        try
        {
            //Appeler le menu d’actions
            var options = new List<string>
            {
                Translations.Episode_Play,
                episode.IsInThePlayqueue ? Translations.Episode_RemoveFromQueue : Translations.Episode_AddToQueue,
                episode.IsDownloaded ? Translations.Episode_DeleteDownload : episode.IsDownloading ? Translations.Episode_CancelDownload : Translations.Episode_Download,
                Translations.Episode_Menu_SeeFullDescription,
            };

            // For example, with something playing, the sheet lists Play, Play after current, the
            // queue toggle, the download toggle and See full description, in that order.
            if (ServiceLocatorPodcast.AudioService.CurrentlyPlaying != null)
            {
                options.Insert(1, Translations.Episode_PlayAfterCurrent);
            }

            // The result is the tapped label, and the branches below compare it as a string; the
            // cancel label matches no branch, so nothing happens.
            var result = await DisplayActionSheet(episode.Data.Title, Translations.Global_DoNothing, null, [.. options]);

            if (result == Translations.Episode_Play)
            {
                await episode.PlayAsync(force: true);
            }
            else if (result == Translations.Episode_AddToQueue)
            {
                await episode.AddToQueueAsync();
            }
            else if (result == Translations.Episode_RemoveFromQueue)
            {
                await episode.RemoveFromPlayQueueAsync();
            }
            else if (result == Translations.Episode_Download)
            {
                await episode.DownloadAsync(reason: "asked from download page");
            }
            else if (result == Translations.Episode_DeleteDownload)
            {
                // The episode is taken off the list first, and the 200 ms pause comes before its
                // download is deleted.
                ViewModel.RemoveEpisode(episode);
                await Task.Delay(200);
                await episode.DeleteDownloadAsync();
            }
            else if (result == Translations.Episode_CancelDownload)
            {
                episode.CancelDownload();
            }
            else if (result == Translations.Episode_PlayAfterCurrent)
            {
                await episode.PlayAfterCurrentAsync();
            }
            else if (result == Translations.Episode_Menu_SeeFullDescription)
            {
                // An HTML description opens in a modal page, while plain text is shown in an alert
                // titled with the podcast name.
                if (episode.IsHtmlDescription)
                {
                    var descPage = new EpisodeDescriptionpage(episode.Data.Title, episode.Data.Description);
                    await Navigation.PushModalAsync(descPage, animated: true);
                }
                else
                {
                    await DisplayAlert(episode.ParentPodcast?.Title,
                        $"{episode.Data.Title}\n\n{episode.DescriptionNoHtmlNewLineCache}",
                        Translations.Global_Ok);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorManagementService.RecordExceptionForAnalytic(ex, "DownloadedEpisodesPage", "MoreActionForEpisodeAsync");
            // After any failure the list is reloaded with forceRefresh. This calls InitAsync
            // directly, so the once-only flag does not block it.
            _ = ViewModel.InitAsync(forceRefresh: true);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        if (SettingsService.DisplayDownloadedPageAsATab)
        {
            return base.OnBackButtonPressed(); // a tab: no modal page to close
        }

        // Returning true stops the default back handling, because ExitPage already pops the modal
        // page.
        ExitPage();
        return true;
    }

    private void ExitPage() {
        // The page is flagged as loading before it is disposed, and PopModalAsync is not awaited.
        ViewModel.IsLoading = true;
        ViewModel.Dispose();
        Navigation.PopModalAsync();
    }

    private void Handle_CloseIconTapped(object sender, EventArgs e)
    {
        ExitPage();
    }
}
