/*
 * Shows a modal list of played episodes, and loads its view model only after the task passed in by
 * the caller has completed. Tapping an episode clears the selection and opens an action sheet
 * whose options depend on the episode's queue, download and playback state. The chosen text is
 * matched back against the same translated strings to pick the action. Ad controls add themselves
 * to a list when loaded and are disconnected when the page disappears. The close icon and the back
 * button both set the loading flag and pop the modal.
 */
using Microsoft.Maui.Controls.Xaml;
using Podcasts.Controls;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Models;
using Podcasts.Pages;
using Podcasts.Pages.PlayHistory;
using Podcasts.Services;

namespace Podcasts;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PlayHistoryPage : ContentPage
{
    private readonly List<PodcastAdControlWithPlaceholder> _adControls = [];
    /// <summary>
    /// Awaited on every appearance, so the view model's loading never starts before this task
    /// completes.
    /// </summary>
    private readonly Task<bool> _displayedTask;
    public PlayHistoryViewModel ViewModel { get; private set; }

    public PlayHistoryPage(Task<bool> displayTask)
    {
        InitializeComponent();
        _displayedTask = displayTask;
        BindingContext = ViewModel = new PlayHistoryViewModel();
        NavigationPage.SetBackButtonTitle(this, string.Empty);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        ViewModel.AnalyticService.TrackPageView("PlayHistoryPage");
        await _displayedTask;
        ViewModel.InitAsync(forceRefresh: false);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The null check is needed because OnAdControlLoaded stores the result of an as-cast,
        // which is null for a sender of another type.
        _adControls.ForEach(con => con?.DisconnectHandler());
    }

    private async Task MoreActionForEpisodeAsync(PodcastEpisodeViewModel episode)
    {
        try
        {
            if (episode is null)
                return;

            var options = new List<string>{
                Translations.Episode_Play,
                episode.IsInThePlayqueue ? Translations.Episode_RemoveFromQueue : Translations.Episode_AddToQueue,
                episode.IsDownloaded ? Translations.Episode_DeleteDownload : Translations.Episode_Download,
                Translations.Episode_Menu_SeeFullDescription,
            };
            if (ServiceLocatorPodcast.AudioService.CurrentlyPlaying is not null)
                options.Insert(1, Translations.Episode_PlayAfterCurrent);

            // Cancelling returns the DoNothing text or null, and neither matches a branch below,
            // so nothing happens.
            var choice = await DisplayActionSheet(episode.Data.Title, Translations.Global_DoNothing, null, [.. options]);

            if (choice == Translations.Episode_Play)
                await episode.PlayAsync(true);
            else if (choice == Translations.Episode_AddToQueue)
                episode.AddToQueueAsync(fromDownload: false);
            else if (choice == Translations.Episode_RemoveFromQueue)
                episode.RemoveFromPlayQueueAsync();
            else if (choice == Translations.Episode_Download)
                episode.DownloadAsync(reason: "asked from play history page", false);
            else if (choice == Translations.Episode_DeleteDownload)
                episode.DeleteDownloadAsync();
            else if (choice == Translations.Episode_PlayAfterCurrent)
                episode.PlayAfterCurrentAsync();
            else if (choice == Translations.Episode_Menu_SeeFullDescription)
                DisplayAlert(episode.ParentPodcast.Title, episode.Data.Title + "\n" + "\n" + episode.DescriptionNoHtmlNewLineCache, Translations.Global_Ok);
        }
        catch (Exception e)
        {
            ErrorManagementService.DisplayErrorAsync(e);
            ErrorManagementService.RecordExceptionForAnalytic(e, "PlayHistoryPage", "MoreActionForEpisodeAsync");
        }
    }

    protected override bool OnBackButtonPressed()
    {
        ExitPage();
        // Returning true suppresses the default back navigation, so ExitPage's modal pop is the
        // only one.
        return true;
    }

    private void ExitPage()
    {
        ViewModel.IsLoading = true;
        Navigation.PopModalAsync();
    }

    private void Handle_CloseIconTapped(object sender, EventArgs e) => ExitPage();

    public void Handle_ChangeListenedOriginClicked(object sender, EventArgs e)
    {
        PickerListeningOrigin.ShowPicker();
    }

    public void Handle_SelectedListenedOriginChanged(object sender, EventArgs e)
    {
        // Either cast can yield null, and that null is assigned to the view model as is.
        var origin = (sender as Microsoft.Maui.Controls.Picker)?.SelectedItem as AvailableValue<ListenedOrigin?>;
        ViewModel.SelectedListenedOrigin = origin;
    }

    void OnAdControlLoaded(object sender, System.EventArgs e) => _adControls.Add(sender as PodcastAdControlWithPlaceholder);

    private void CollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ((CollectionView)sender).SelectedItem = null;
        // Clearing the selection raises this handler again with an empty selection, which gives
        // null, and MoreActionForEpisodeAsync returns early on null.
        MoreActionForEpisodeAsync(e.CurrentSelection.FirstOrDefault() as PodcastEpisodeViewModel);
    }
}
