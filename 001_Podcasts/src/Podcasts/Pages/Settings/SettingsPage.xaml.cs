/*
 * Code-behind for the settings screen. It creates a SettingsViewModel as the binding context and
 * records the language, theme and two page-display flags at construction. On leaving, it uses
 * those values to choose between replacing the main window's page with a fresh HomePage and simply
 * popping the modal. Most settings use a pair of handlers: a "Clicked" handler that opens a picker
 * through its ShowPicker delegate, and an "IndexChanged" handler that copies the chosen
 * AvailableValue into the view model. A shared _openingPicker flag, cleared after a 1200 ms delay,
 * debounces row taps, and the forward and backward step rows share one picker, told apart by
 * _fastForwardSetting. Backup export and import handlers wrap service calls with the view model's
 * IsLoading flag.
 */
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Services;
using Podcasts.Services.Background;

namespace Podcasts;

public partial class SettingsPage
{
    //At Start Value for settings that can change the UI
    private readonly string _atStartLanguage;
    private readonly AvailableTheme _atStartTheme;
    private readonly bool _atStartDisplayStatsPage;
    private readonly bool _atStartDisplayDownloadedPage;

    /// <summary>
    /// Set by the forward and backward step row handlers just before they open the shared step
    /// picker (true for forward, false for backward). It is read when that picker reports a choice,
    /// to decide which view model property receives it.
    /// </summary>
    private bool _fastForwardSetting;
    /// <summary>
    /// Debounce flag: true from a guarded row tap until the EnablePickerOpeningAsync delay ends.
    /// While it is true, row taps that check it return without opening any picker.
    /// </summary>
    private bool _openingPicker;
    private readonly SettingsViewModel _viewModel;

    public SettingsViewModel ViewModel => _viewModel;

    public SettingsPage()
    {
        InitializeComponent();
        // The view model must exist before the at-start snapshot below, which reads its current
        // values; ExitPage later compares against those values.
        BindingContext = _viewModel = new SettingsViewModel();
        NavigationPage.SetBackButtonTitle(this, string.Empty);
        _atStartLanguage = ViewModel.SelectedLanguage.Value;
        _atStartTheme = ViewModel.SelectedTheme.Value;
        _atStartDisplayStatsPage = ViewModel.DisplayStatsPage;
        _atStartDisplayDownloadedPage = ViewModel.DisplayDownloadedPageAsATab;

        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(), true);

        // Exactly one of the two download location views is made visible, chosen by whether the
        // file service reports that external storage can be used.
        var canUseExternalStorage = ServiceLocatorPodcast.FilesService.CanUseExternalStorage;
        DownloadLocationNoExternalStorage.IsVisible = !canUseExternalStorage;
        DownloadLocationPickerPlaceHolder.IsVisible = canUseExternalStorage;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning to this page records another page view under the
        // class name.
        ViewModel.AnalyticService.TrackPageView(nameof(SettingsPage));
    }

    protected override bool OnBackButtonPressed()
    {
        ExitPage();
        return true; //Cancel event to prevent double Navigation.PopModalAsync on anroid
    }

    /// <summary>
    /// Compares the four at-start values with the view model's current ones. If any differs, it
    /// refreshes the theme when the theme changed and then rebuilds the main page, so screens built
    /// from those settings are recreated. Otherwise it shows the loading state and either pops this
    /// page, when the modal stack is non-empty, or rebuilds the main page. Example: a stats page
    /// flag of false at start and true now makes statsPageConfigChanged true, so
    /// ReassignMainWindowPage runs and ThemeHelper.UpdateTheme is skipped.
    /// </summary>
    private void ExitPage()
    {
        var themeChanged = _atStartTheme != ViewModel.SelectedTheme.Value;
        var languageChanged = _atStartLanguage != ViewModel.SelectedLanguage.Value;
        var statsPageConfigChanged = _atStartDisplayStatsPage != ViewModel.DisplayStatsPage;
        var downloadedPageConfigChanged = _atStartDisplayDownloadedPage != ViewModel.DisplayDownloadedPageAsATab;

        if (languageChanged || themeChanged || statsPageConfigChanged || downloadedPageConfigChanged)
        {
            if (themeChanged)
            {
                // Runs before the page swap, so the new HomePage is created after the theme
                // update.
                ThemeHelper.UpdateTheme();
            }

            ReassignMainWindowPage();
        }
        else
        {
            ViewModel.IsLoading = true;

            // The settings page may be on the modal stack or be the window's root. Popping applies
            // only to the first case, and the root case falls back to rebuilding the home page.
            if (Navigation.ModalStack.Count > 0)
            {
                // The returned task is not awaited, so ExitPage returns while the pop is still
                // running.
                Navigation.PopModalAsync();
            }
            else
            {
                ReassignMainWindowPage();
            }
        }
    }

    /// <summary>
    /// Replaces the first window's root page with a new HomePage, posted to the main thread so it
    /// runs on the UI thread even when called from elsewhere. This discards the current page tree,
    /// including this settings page.
    /// </summary>
    private static void ReassignMainWindowPage()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Application.Current.Windows[0].Page = new HomePage();
        });
    }

    #region Handler

    private void Handle_CloseIconTapped(object sender, EventArgs e)
    {
        ExitPage();
    }

    /// <summary>
    /// Sets the debounce flag, opens the language picker, and starts the delay that clears the
    /// flag. The delay task is not awaited, so the handler returns at once.
    /// </summary>
    private void Handle_LanguageClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerLanguage.ShowPicker.Invoke();
        EnablePickerOpeningAsync();
    }

    /// <summary>
    /// Clears the debounce flag 1.2 seconds after a picker is opened, so repeated taps in that
    /// window are ignored by the guarded rows. Callers do not await it; some pass the task to
    /// FireAndForgetSafeAsync.
    /// </summary>
    async Task EnablePickerOpeningAsync()
    {
        await Task.Delay(1200);
        _openingPicker = false;
    }

    private void Handle_NotificationsReactionClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        PickerNotificationsReactions.ShowPicker.Invoke();
        EnablePickerOpeningAsync();
    }

    private void Handle_FastForwardStepInSecondsClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        // Marks the shared step picker as serving the forward step before showing it; the backward
        // handler below sets false for the same picker.
        _fastForwardSetting = true;
        PickerFastForwardOrBackwardStepInSeconds.ShowPicker.Invoke();
        EnablePickerOpeningAsync();
    }

    private void Handle_FastBackwardStepInSecondsClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _fastForwardSetting = false;
        PickerFastForwardOrBackwardStepInSeconds.ShowPicker.Invoke();
        EnablePickerOpeningAsync();
    }

    /// <summary>
    /// Routes the chosen step value to the forward or backward property according to
    /// _fastForwardSetting. It then sets SelectedItem to null, so choosing the same entry next time
    /// still registers as a selection change. The reset raises this handler again, but the type
    /// test fails on null, so nothing more is written.
    /// </summary>
    private void Handle_FastForwardOrBackwardStepInSecondsIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<int> selectedPickerValue)
        {
            if (_fastForwardSetting)
            {
                ViewModel.SelectedFastForwardStepInSecondsSteps = selectedPickerValue;
            }
            else
            {
                ViewModel.SelectedFastBackwardStepInSecondsSteps = selectedPickerValue;
            }
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_NotificationsReactionsIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<NotificationReaction> selectedPickerValue)
        {
            if (_fastForwardSetting)
            {
                ViewModel.SelectedNotificationReaction = selectedPickerValue;
            }
            else
            {
                ViewModel.SelectedNotificationReaction = selectedPickerValue;
            }
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_HowMuchErrorBeforeSynchronizationIsPausedClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        PickerHowMuchErrorBeforeSynchronizationIsPaused.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_HowMuchErrorBeforeSynchronizationIsPausedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<int> selectedPickerValue)
        {
            ViewModel.SelectedHowMuchErrorBeforeSynchronizationIsPaused = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_MaxLineForPodcastEpisodeDescriptionsClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        PickerMaxLineForPodcastEpisodeDescriptions.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_MaxLineForPodcastEpisodeDescriptionsIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<int> selectedPickerValue)
        {
            ViewModel.SelectedMaxLineForPodcastEpisodeDescriptions = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_DurationBetween2AutomaticSynchronizationsClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        PickerDurationBetween2AutomaticSynchronizations.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_DurationBetween2AutomaticSynchronizationsIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<int> selectedPickerValue)
        {
            ViewModel.SelectedDurationBetween2AutomaticSynchronizations = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_PlayingEngineSelectedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<PlayingEngine> selectedPickerValue)
        {
            ViewModel.SelectedPlayingEngine = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_DurationBetween2BackgroundSynchronizationsClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        PickerDurationBetween2BackgroundSynchronizations.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_DurationBetween2BackgroundSynchronizationsIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<BackgroundSyncFrequency> selectedPickerValue)
        {
            ViewModel.SelectedDurationBetween2BackgroundSynchronizations = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_ThemeClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerTheme.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_PlayingEngineClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerPlayingEngine.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    /// <summary>
    /// After storing the theme and clearing the picker, it builds a new settings page, replaces the
    /// window root with a new HomePage, and pushes the new settings page modally without animation.
    /// The user therefore stays on settings while both pages are rebuilt under the new theme.
    /// </summary>
    private void Handle_ThemeSelectedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<AvailableTheme> selectedPickerValue)
        {
            ViewModel.SelectedTheme = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }

        // Constructed before the window swap; its constructor creates its own view model and takes
        // its own at-start snapshot at this moment.
        var settingsPage = new SettingsPage();
        Application.Current.Windows[0].Page = new HomePage();

        HomePage.Instance.Navigation.PushModalAsync(settingsPage, false);
    }

    /// <summary>
    /// Follows the same rebuild-and-re-push sequence as the theme handler, so both the home page
    /// and the settings page are recreated after a language change.
    /// </summary>
    private void Handle_LanguageSelectedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<string> selectedPickerValue)
        {
            ViewModel.SelectedLanguage = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }

        var settingsPage = new SettingsPage();
        Application.Current.Windows[0].Page = new HomePage();

        HomePage.Instance.Navigation.PushModalAsync(settingsPage, false);
    }

    private void Handle_StartPageClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerStartPage.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_StartPageSelectedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<StartPage> selectedPickerValue)
        {
            ViewModel.SelectedStartPage = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_LeftSwipeActionClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerLeftSwipeAction.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    /// <summary>
    /// Unlike most index handlers here, it returns early when the sender is not a Picker, and it
    /// leaves the picker's SelectedItem in place after storing the value.
    /// </summary>
    private void Handle_LeftSwipeActionSelectedIndexChanged(object sender, EventArgs e)
    {
        if (sender is not Picker pickerExtended)
        {
            return;
        }

        if (pickerExtended.SelectedItem is AvailableValue<SwipeAction> selectedPickerValue)
        {
            ViewModel.SelectedLeftSwipeAction = selectedPickerValue;
        }
    }

    /// <summary>
    /// Follows the same pattern as the left swipe handler: a type check on the sender, then the
    /// value is stored, with no reset of the picker's selection.
    /// </summary>
    private void Handle_StreamingModeSelectedIndexChanged(object sender, EventArgs e)
    {
        if (sender is not Picker pickerExtended)
        {
            return;
        }

        if (pickerExtended.SelectedItem is AvailableValue<StreamingModes> selectedPickerValue)
        {
            ViewModel.SelectedAllowedStreamingMode = selectedPickerValue;
        }
    }

    private void Handle_DownloadAllowedOnClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerDownloadAllowedOn.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_StreamingAllowedOnClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerStreamingMode.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    private void Handle_DownloadAllowedOnSelectedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<bool> selectedPickerValue)
        {
            ViewModel.SelectedDownloadAllowedOn = selectedPickerValue;
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    private void Handle_DownloadLocationClicked(object sender, EventArgs e)
    {
        if (_openingPicker)
        {
            return;
        }

        _openingPicker = true;
        PickerDownloadLocation.ShowPicker.Invoke();
        EnablePickerOpeningAsync().FireAndForgetSafeAsync();
    }

    /// <summary>
    /// Passes the chosen location to the view model's SelectDownloadLocation method instead of
    /// assigning a property, as the other index handlers do.
    /// </summary>
    private void Handle_DownloadLocationSelectedIndexChanged(object sender, EventArgs e)
    {
        var pickerExtended = sender as Picker;
        if (pickerExtended?.SelectedItem is AvailableValue<DownloadLocation> selectedPickerValue)
        {
            ViewModel.SelectDownloadLocation(selectedPickerValue);
        }

        if (pickerExtended != null)
        {
            pickerExtended.SelectedItem = null;
        }
    }

    /// <summary>
    /// An async void event handler: the catch block keeps a failed export from escaping the
    /// handler, and finally clears IsLoading on both the success and failure paths. The error
    /// display is started without being awaited.
    /// </summary>
    private async void Handle_ExportOpmlClicked(object? sender, EventArgs e)
    {
        try
        {
            ViewModel.IsLoading = true;
            await ServiceLocatorPodcast.BackupAndRestoreService.ExportOpmlAsync();
        }
        catch (Exception ex)
        {
            ErrorManagementService.DisplayErrorAsync(ex);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SettingsPage), nameof(Handle_ExportOpmlClicked));
        }
        finally
        {
            ViewModel.IsLoading = false;
        }
    }

    /// <summary>
    /// Any exception here, whatever its cause, is shown to the user as the file picker failing to
    /// open, through a localized alert, and is recorded for analytics. IsLoading is still reset in
    /// finally.
    /// </summary>
    private async void Handle_ImportOpmlClicked(object? sender, EventArgs e)
    {
        try
        {
            //On some device the user close the file picking UI after opening it : the loading is then never cancelled
            ViewModel.IsLoading = true;
            await ServiceLocatorPodcast.BackupAndRestoreService.ImportOpmlBackupAsync();
        }
        catch (Exception ex)
        {
            DisplayAlert(Translations.Import_CannotOpenFilePickerTitle, Translations.Import_CannotOpenFilePicker, Translations.Global_Ok);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SettingsPage), nameof(Handle_ImportOpmlClicked));
        }
        finally
        {
            ViewModel.IsLoading = false;
        }
    }

    private async void Handle_ExportFullClicked(object? sender, EventArgs e)
    {
        try
        {
            ViewModel.IsLoading = true;
            await ServiceLocatorPodcast.BackupAndRestoreService.ExportFullBackupAsync();
        }
        catch (Exception ex)
        {
            // Records the exception before starting the error display, the reverse of the order
            // used for the OPML export.
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SettingsPage), nameof(Handle_ExportFullClicked));
            ErrorManagementService.DisplayErrorAsync(ex);
        }
        finally
        {
            ViewModel.IsLoading = false;
        }
    }

    /// <summary>
    /// Works like the OPML import handler: any exception from the full backup import shows the same
    /// cannot-open-file-picker alert.
    /// </summary>
    private async void Handle_ImportFullClicked(object? sender, EventArgs e)
    {
        try
        {
            //On some device the user close the file picking UI after opening it : the loading is then never cancelled
            ViewModel.IsLoading = true;
            await ServiceLocatorPodcast.BackupAndRestoreService.ImportFullBackupAsync();
        }
        catch (Exception ex)
        {
            DisplayAlert(Translations.Import_CannotOpenFilePickerTitle, Translations.Import_CannotOpenFilePicker, Translations.Global_Ok);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SettingsPage), nameof(Handle_ImportFullClicked));
        }
        finally
        {
            ViewModel.IsLoading = false;
        }
    }

    private void Handle_EnableNotifications(object? sender, EventArgs e)
    {
        ServiceLocatorPodcast.MessageService.AskForNotificationPermissionOnce(true);
    }

    /// <summary>
    /// Flips the static debug synchronization flag on SettingsService and shows a toast with the
    /// new value. For example, a flag of false becomes true, and the toast message ends with
    /// "True", since the bool is formatted with its default string form.
    /// </summary>
    private void ToggleIsDebugSynchroEnabled(object sender, EventArgs e)
    {
        SettingsService.IsDebugSynchroEnabled = !SettingsService.IsDebugSynchroEnabled;
        ServiceLocatorPodcast.MessageService.DisplayToastAsync($"IsDebugSynchroEnabled mode toggled to {SettingsService.IsDebugSynchroEnabled}", string.Empty, false);
    }

    #endregion
}
