/*
 * Code-behind of the player page. It builds and binds its view model, and refreshes it when the
 * tab is selected or the page appears. Each button, slider, picker or queue-row event becomes a
 * call on the audio service held by the view model. Async calls are not awaited;
 * FireAndForgetSafeAsync records their exceptions instead.
 */
using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.Models;
using Podcasts.Services;

namespace Podcasts.Pages.CurrentlyPlaying;

/// <summary>
/// The Player tab: the episode being played, its controls, and the play queue
/// </summary>
public partial class CurrentlyPlayingPage : ContentPage, IPodcastPage
{
    public CurrentlyPlayingViewModel ViewModel { get; }

    public CurrentlyPlayingPage()
    {
        // The view model is initialized and set as the binding context before InitializeComponent,
        // so the XAML bindings resolve against a model that is already ready.
        ViewModel = new CurrentlyPlayingViewModel();
        ViewModel.InitViewModel();
        BindingContext = ViewModel;
        InitializeComponent();
        // An empty title for the back button shown on pages pushed on top of this one.
        NavigationPage.SetBackButtonTitle(this, string.Empty);
    }

    private IAudioService AudioService => ViewModel.AudioService;

    public void Selected()
    {
        ViewModel.AnalyticService.TrackPageView(nameof(CurrentlyPlayingPage));
        ViewModel.Refresh();
        // Selecting the tab also starts the audio service's initialization, without waiting for it
        // to finish.
        AudioService.EnsureInitializedAsync().FireAndForgetSafeAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ViewModel.Refresh();
    }

    public void OpeningAppMenu()
    {
    }

    private void Handle_PlayPauseTapped(object sender, EventArgs e)
    {
        // Pauses when the service reports that it can; in any other state, tries to resume.
        if (AudioService.CanBePaused)
        {
            AudioService.Pause();
        }
        else
        {
            AudioService.ResumeAsync().FireAndForgetSafeAsync();
        }
    }

    /// <summary>
    /// Clamped at zero: at position 10 with a step of 30, the seek goes to 0 and not to -20.
    /// </summary>
    private void Handle_BackwardClicked(object sender, EventArgs e)
        => AudioService.SeekToAsync(Math.Max(0, AudioService.CurrentlyPlayingPosition - SettingsService.FastBackwardStepInSeconds)).FireAndForgetSafeAsync();

    /// <summary>
    /// Not capped at the episode's length.
    /// </summary>
    private void Handle_ForwardClicked(object sender, EventArgs e)
        => AudioService.SeekToAsync(AudioService.CurrentlyPlayingPosition + SettingsService.FastForwardStepInSeconds).FireAndForgetSafeAsync();

    private void Handle_NextClicked(object sender, EventArgs e) => AudioService.FinishedPlayingAsync().FireAndForgetSafeAsync();

    private void Handle_StopClicked(object sender, EventArgs e) => AudioService.Stop();

    /// <summary>
    /// Seeks when the thumb is released, not on each change of value; the slider's double value is
    /// truncated to an int.
    /// </summary>
    private void Handle_PositionDragCompleted(object sender, EventArgs e)
        => AudioService.SeekToAsync((int)((Slider)sender).Value).FireAndForgetSafeAsync();

    private void Handle_AutomaticStopChanged(object sender, EventArgs e)
    {
        // Clearing the selection afterwards lets the same option fire again. The reset itself
        // raises this handler with no selected item, which the pattern check ignores.
        if (((Picker)sender).SelectedItem is AvailableValue<AutomaticShutdown> selected)
        {
            AudioService.SelectAutoShutdown(selected.Value);
            ((Picker)sender).SelectedIndex = -1;
        }
    }

    private void Handle_VolumeChanged(object sender, EventArgs e)
    {
        if (((Picker)sender).SelectedItem is AvailableValue<float> selected)
        {
            SettingsService.VolumeIncreaseMultiplicationFactor = selected.Value;
            AudioService.SetVolumeAmplificationAsync().FireAndForgetSafeAsync();
            // The options are rebuilt after the new factor is saved to settings and sent to the
            // audio service.
            ViewModel.BuildAvailableVolumeAmplifications();
        }
    }

    private void Handle_ClearPlayqueueClicked(object sender, EventArgs e) => AudioService.ClearPlayQueueAsync().FireAndForgetSafeAsync();

    private void Handle_QueueItemTapped(object sender, EventArgs e)
    {
        // Queue rows carry their PlayQueueItemViewModel as binding context; any other context
        // makes the tap do nothing.
        if (((Element)sender).BindingContext is PlayQueueItemViewModel item)
        {
            AudioService.PlayAsync(item.Data).FireAndForgetSafeAsync();
        }
    }

    private void Handle_UpClicked(object sender, EventArgs e)
    {
        if (((Element)sender).BindingContext is PlayQueueItemViewModel item)
        {
            // Up and down pass the row's view model itself, whereas play and remove pass its Data.
            AudioService.UpEpisodeAsync(item).FireAndForgetSafeAsync();
        }
    }

    private void Handle_DownClicked(object sender, EventArgs e)
    {
        if (((Element)sender).BindingContext is PlayQueueItemViewModel item)
        {
            AudioService.DownEpisodeAsync(item).FireAndForgetSafeAsync();
        }
    }

    private void Handle_RemoveClicked(object sender, EventArgs e)
    {
        if (((Element)sender).BindingContext is PlayQueueItemViewModel item)
        {
            AudioService.RemoveAsync(item.Data).FireAndForgetSafeAsync();
        }
    }

    /// <summary>
    /// The history page opens modally and is given a task that has already completed.
    /// </summary>
    private void Handle_PlayHistoryClicked(object sender, EventArgs e)
        => Navigation.PushModalAsync(new PlayHistoryPage(Task.FromResult(true))).FireAndForgetSafeAsync();
}
