/*
 * Lets the user edit one podcast's settings on a modal page. The page wraps the given
 * PodcastSettings in a view model and binds to it, and each bound property writes straight into
 * that same object and logs an analytics action. Three switches are nullable overrides whose
 * getters fall back to the global SettingsService value while unset. Leaving by the back button or
 * the close icon saves the object locally, raises refresh notifications and pops the modal. Reset
 * clears the edited fields, returns the overrides to the global values and saves at once.
 */
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Infra;
using Podcasts.Services;

namespace Podcasts;

public partial class PodcastSettingsPage
{
    public PodcastSettingsViewModel ViewModel { get; }

    public PodcastSettingsPage(PodcastSettings podcastSettings)
    {
        InitializeComponent();

        // The view model is kept in ViewModel as well as in the binding context, because
        // Handle_ResetTapped briefly sets BindingContext to null and needs it back.
        BindingContext = ViewModel = new PodcastSettingsViewModel(podcastSettings);

        NavigationPage.SetBackButtonTitle(this, string.Empty);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        ViewModel.AnalyticService.TrackPageView(nameof(PodcastSettingsPage));

        // Removing before adding keeps a single subscription when the page appears more than once,
        // so the handler never runs twice per keystroke.
        AutoSkipSecondsAtStartEntry.TextChanged -= OnAutoSkipSecondsAtStartEntryTextChanged;
        AutoSkipSecondsAtStartEntry.TextChanged += OnAutoSkipSecondsAtStartEntryTextChanged;
    }

    void OnAutoSkipSecondsAtStartEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only the color signals invalid input here. Text such as "12" keeps the theme color,
        // while "" or "1.5" fails int.TryParse and turns red.
        AutoSkipSecondsAtStartEntry.TextColor = int.TryParse(e.NewTextValue, out int _) ? ThemeHelper.ForegroundColor : Colors.Red;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the default back navigation, since ExitPageAsync pops the modal
        // itself after saving. The callback passed to FireAndForgetSafeAsync clears IsLoading.
        ExitPageAsync().FireAndForgetSafeAsync(_ => ViewModel.IsLoading = false);

        return true;
    }

    /// <summary>
    /// Shared by the back button and the close icon. The local save is awaited before both Mediator
    /// notifications are raised, so they fire only after the write completes, and the modal is
    /// popped last.
    /// </summary>
    async Task ExitPageAsync()
    {
        ViewModel.IsLoading = true;

        await new SavePodcastSettingsLocalQuery(ViewModel.PodcastSettings).ExecuteAsync();

        Mediator.RaiseRefreshNeeded();
        Mediator.RaisePodcastSettingsRefreshNeeded(ViewModel.PodcastSettings.Id);

        Navigation.PopModalAsync();
    }

    void Handle_CloseIconTapped(object sender, EventArgs e)
    {
        ExitPageAsync().FireAndForgetSafeAsync(_ => ViewModel.IsLoading = false);
    }

    void Handle_ResetTapped(object sender, EventArgs e)
    {
        // ResetAsync is not awaited, but everything before its first await runs synchronously
        // before BindingContext is restored. That covers all the field resets and change
        // notifications. Reattaching then makes the bindings read the reset values afresh.
        var bindingContext = ViewModel;

        BindingContext = null;

        ViewModel.ResetAsync();

        BindingContext = bindingContext;
    }
}

public class PodcastSettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Each flag arms a one-time skip: the constructor sets it to the inverse of the property's
    /// starting value. If the property starts true, the flag is false, and the first setter call
    /// only sets the flag and returns, storing and logging nothing whatever value it carries; later
    /// calls apply. If it starts false, every call applies.
    /// </summary>
    bool _IsSynchronizationPausedSetOnce;
    bool _IsAutoDownloadOfNewEpisodesEnabledSetOnce;
    bool _IsNotificationsForNewEpisodesFoundEnabledSetOnce;
    bool _IsAutoAddToPlayqueueOfNewEpisodesEnabledSetOnce;

    public PodcastSettings PodcastSettings { get; }

    public PodcastSettingsViewModel(PodcastSettings podcastSettings)
    {
        PodcastSettings = podcastSettings;

        // These read the getters, so for the three overridable switches a null override that
        // inherits true from SettingsService also arms the skip.
        _IsSynchronizationPausedSetOnce = !IsSynchronizationPaused;
        _IsAutoDownloadOfNewEpisodesEnabledSetOnce = !IsAutoDownloadOfNewEpisodesEnabled;
        _IsNotificationsForNewEpisodesFoundEnabledSetOnce = !IsNotificationsForNewEpisodesFoundEnabled;
        _IsAutoAddToPlayqueueOfNewEpisodesEnabledSetOnce = !IsAutoAddToPlayqueueOfNewEpisodesEnabled;
    }

    public bool IsSynchronizationPaused { get => PodcastSettings.IsSynchronizationPaused; set { if (!_IsSynchronizationPausedSetOnce) { _IsSynchronizationPausedSetOnce = true; return; } PodcastSettings.IsSynchronizationPaused = value; RaisePropertyChanged(); AnalyticService.TrackAction($"{nameof(PodcastSettings)} {nameof(IsSynchronizationPaused)}", value.ToString()); } }

    /// <summary>
    /// True while this podcast has no value of its own, so the shown value comes from
    /// SettingsService. Any setter call that passes the skip writes a concrete value and turns this
    /// false, hence the extra notification in the setter.
    /// </summary>
    public bool IsAutoDownloadOfNewEpisodesEnabledNotOverridden => PodcastSettings.IsAutoDownloadOfNewEpisodesEnabled == null;

    public bool IsAutoDownloadOfNewEpisodesEnabled { get => PodcastSettings.IsAutoDownloadOfNewEpisodesEnabled ?? SettingsService.IsAutoDownloadOfNewEpisodesEnabled; set { if (!_IsAutoDownloadOfNewEpisodesEnabledSetOnce) { _IsAutoDownloadOfNewEpisodesEnabledSetOnce = true; return; } PodcastSettings.IsAutoDownloadOfNewEpisodesEnabled = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsAutoDownloadOfNewEpisodesEnabledNotOverridden)); AnalyticService.TrackAction($"Ps {nameof(IsAutoDownloadOfNewEpisodesEnabled)}", value.ToString()); } }

    public bool IsNotificationsForNewEpisodesFoundEnabledNotOverridden => PodcastSettings.IsNotificationsForNewEpisodesFoundEnabled == null;

    public bool IsNotificationsForNewEpisodesFoundEnabled { get => PodcastSettings.IsNotificationsForNewEpisodesFoundEnabled ?? SettingsService.NotificationsForNewEpisodesFound; set { if (!_IsNotificationsForNewEpisodesFoundEnabledSetOnce) { _IsNotificationsForNewEpisodesFoundEnabledSetOnce = true; return; } PodcastSettings.IsNotificationsForNewEpisodesFoundEnabled = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsNotificationsForNewEpisodesFoundEnabledNotOverridden)); AnalyticService.TrackAction($"Ps {nameof(IsNotificationsForNewEpisodesFoundEnabled)}", value.ToString()); } }

    public bool IsAutoAddToPlayqueueOfNewEpisodesEnabledNotOverridden => PodcastSettings.IsAutoAddToPlayqueueOfNewEpisodesEnabled == null;

    public bool IsAutoAddToPlayqueueOfNewEpisodesEnabled { get => PodcastSettings.IsAutoAddToPlayqueueOfNewEpisodesEnabled ?? SettingsService.IsAutoAddToPlayqueueOfNewEpisodesEnabled; set { if (!_IsAutoAddToPlayqueueOfNewEpisodesEnabledSetOnce) { _IsAutoAddToPlayqueueOfNewEpisodesEnabledSetOnce = true; return; } PodcastSettings.IsAutoAddToPlayqueueOfNewEpisodesEnabled = value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsAutoAddToPlayqueueOfNewEpisodesEnabledNotOverridden)); AnalyticService.TrackAction($"Ps {nameof(IsAutoAddToPlayqueueOfNewEpisodesEnabled)}", value.ToString()); } }

    public string AutoSetAsListenedIfTitleContains { get => PodcastSettings.AutoSetAsListenedIfTitleContains; set { PodcastSettings.AutoSetAsListenedIfTitleContains = value; RaisePropertyChanged(); AnalyticService.TrackAction($"Ps {nameof(AutoSetAsListenedIfTitleContains)}", value); } }

    public int AutoSkipSecondsAtStart { get => PodcastSettings.AutoSkipSecondsAtStart; set { PodcastSettings.AutoSkipSecondsAtStart = value; RaisePropertyChanged(); AnalyticService.TrackAction($"Ps {nameof(AutoSkipSecondsAtStart)}", value.ToString()); } }

    /// <summary>
    /// Writes PodcastSettings directly rather than through the setters, so the skip flags and
    /// analytics are left untouched. Setting an override to null changes both its getter's result,
    /// now the global value, and its NotOverridden flag, so both are notified.
    /// </summary>
    internal async Task ResetAsync()
    {
        try
        {
            PodcastSettings.IsSynchronizationPaused = false;
            RaisePropertyChanged(nameof(IsSynchronizationPaused));

            PodcastSettings.AutoSetAsListenedIfTitleContains = string.Empty;
            RaisePropertyChanged(nameof(AutoSetAsListenedIfTitleContains));

            PodcastSettings.AutoSkipSecondsAtStart = 0;
            RaisePropertyChanged(nameof(AutoSkipSecondsAtStart));

            PodcastSettings.IsAutoDownloadOfNewEpisodesEnabled = null;
            RaisePropertyChanged(nameof(IsAutoDownloadOfNewEpisodesEnabled));
            RaisePropertyChanged(nameof(IsAutoDownloadOfNewEpisodesEnabledNotOverridden));

            PodcastSettings.IsAutoAddToPlayqueueOfNewEpisodesEnabled = null;
            RaisePropertyChanged(nameof(IsAutoAddToPlayqueueOfNewEpisodesEnabled));
            RaisePropertyChanged(nameof(IsAutoAddToPlayqueueOfNewEpisodesEnabledNotOverridden));

            PodcastSettings.IsNotificationsForNewEpisodesFoundEnabled = null;
            RaisePropertyChanged(nameof(IsNotificationsForNewEpisodesFoundEnabled));
            RaisePropertyChanged(nameof(IsNotificationsForNewEpisodesFoundEnabledNotOverridden));

            // Nothing after this await touches bindings, so the continuation need not return to
            // the original context. A failed save lands in the catch below and is passed to
            // ErrorManagementService.
            await new SavePodcastSettingsLocalQuery(PodcastSettings).ExecuteAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            ErrorManagementService.DisplayErrorAsync(e);
        }
    }
}
