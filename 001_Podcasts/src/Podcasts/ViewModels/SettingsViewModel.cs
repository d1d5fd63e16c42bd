/*
 * Exposes the app's user settings to a settings screen as bindable properties. The constructor
 * builds a list of value/label options for each multiple-choice setting. From each list it picks
 * the entry that matches the stored setting, in most cases falling back to the first entry.
 * Boolean settings have no backing field and read and write SettingsService directly, while choice
 * settings keep the selected option in a field and copy its Value into SettingsService (or
 * ThemeHelper for the theme). Most setters then raise a property change and record an analytics
 * action; some also restart background sync, request a refresh or audio focus, or show toasts. The
 * stats and downloaded tabs are kept mutually exclusive, and a download location is only accepted
 * through SelectDownloadLocation after a reachability check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Services;
using Podcasts.Services.Background;

namespace Podcasts;

public class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Starts false for each instance. The IsBackgroundSynchronizationEnabled setter sets it true
    /// at the end of every call, and also before its check when sync is stored as disabled. It
    /// decides whether a call reaches the sync service, the battery alert and analytics.
    /// </summary>
    private bool _IsBackgroundSynchronizationEnabledCalledOnce;

    /// <summary>
    /// Cached selections, each pointing at one entry of the matching Available list (or null when
    /// the lookup found nothing). The constructor sets them and the Selected setters replace them,
    /// while SettingsService holds the persisted value.
    /// </summary>
    private AvailableValue<int> _SelectedFastForwardStepInSecondsSteps;
    private AvailableValue<int> _SelectedFastBackwardStepInSecondsSteps;
    private AvailableValue<int> _SelectedDurationBetween2AutomaticSynchronizations;
    private AvailableValue<BackgroundSyncFrequency> _SelectedDurationBetween2BackgroundSynchronizations;
    private AvailableValue<StreamingModes> _SelectedAllowedStreamingMode;
    private AvailableValue<int> _SelectedMaxLineForPodcastEpisodeDescriptions;
    private AvailableValue<int> _SelectedHowMuchErrorBeforeSynchronizationIsPaused;
    private AvailableValue<NotificationReaction> _SelectedNotificationReaction;
    private AvailableValue<PlayingEngine> _selectedPlayingEngine;
    private AvailableValue<string> _SelectedLanguage;
    private AvailableValue<StartPage> _SelectedStartPage;
    private AvailableValue<SwipeAction> _SelectedLeftSwipeAction;
    private AvailableValue<DownloadLocation> _SelectedDownloadLocation;
    private AvailableValue<bool> _SelectedDownloadAllowedOn;
    /// <summary>
    /// Unlike the other selections, this one mirrors ThemeHelper.SavedSelectedTheme rather than
    /// SettingsService.
    /// </summary>
    private AvailableValue<AvailableTheme> _SelectedTheme;

    /// <summary>
    /// Option lists are assigned once in the constructor. Every selection field is taken from the
    /// same list objects, so a selected option is one of these very entries rather than an equal
    /// copy.
    /// </summary>
    public List<AvailableValue<PlayingEngine>> AvailablePlayingEngines { get; set; }
    public List<AvailableValue<string>> AvailableAppLanguages { get; set; }
    public List<AvailableValue<StartPage>> AvailableStartPages { get; set; }
    public List<AvailableValue<SwipeAction>> AvailableLeftSwipeActions { get; set; }
    public List<AvailableValue<bool>> AvailableDownloadAllowedOns { get; set; }
    public List<AvailableValue<AvailableTheme>> AvailableThemes { get; set; }
    public List<AvailableValue<int>> AvailableDurationBetween2AutomaticSynchronizations { get; set; }
    public List<AvailableValue<int>> AvailableMaxLineForPodcastEpisodeDescriptions { get; set; }
    public List<AvailableValue<DownloadLocation>> AvailableDownloadLocations { get; set; }
    public List<AvailableValue<BackgroundSyncFrequency>> AvailableBackgroundSyncFrequencies { get; set; }
    public List<AvailableValue<int>> AvailableHowMuchErrorBeforeSynchronizationIsPauseds { get; set; }
    public List<AvailableValue<int>> AvailableFastForwardOrBackwardStepInSecondsSteps { get; set; }
    public List<AvailableValue<NotificationReaction>> AvailableNotificationReactions { get; set; }
    public List<AvailableValue<StreamingModes>> AvailableStreamingModes { get; set; }
    /// <summary>
    /// Each list must be built before its selection is looked up, because the lookup searches that
    /// list. Where a `??` fallback is present, a stored value that no entry matches selects the
    /// first entry instead. SettingsService keeps the unmatched value until the matching setter
    /// runs.
    /// </summary>
    public SettingsViewModel()
    {
        AvailablePlayingEngines =
        [
            new(PlayingEngine.Android, Translations.PlayingEngine_Android),
            new(PlayingEngine.ExoPlayer, Translations.PlayingEngine_ExoPlayer)
        ];
        // Example: if the stored engine matches neither option, FirstOrDefault returns null and
        // the `??` picks the Android entry, the first in the list.
        _selectedPlayingEngine = AvailablePlayingEngines.FirstOrDefault(av => av.Value == SettingsService.SelectedPlayingEngine)
                                                        ?? AvailablePlayingEngines.FirstOrDefault();

        // These labels are fixed names written in each language, not Translations entries, so they
        // read the same whatever the current UI language.
        AvailableAppLanguages =
        [
            new("en", "English"),
            new("fr", "Français"),
            new("ar", "العربية"),
        ];
        // String `==` is ordinal and case-sensitive, so a stored "EN" matches nothing and falls
        // back to the "en" entry.
        _SelectedLanguage = AvailableAppLanguages.FirstOrDefault(av => av.Value == SettingsService.SelectedLanguage)
                            ?? AvailableAppLanguages.FirstOrDefault();

        AvailableNotificationReactions =
        [
            new(NotificationReaction.Duck, Translations.NotificationReaction_Duck),
            new(NotificationReaction.Pause, Translations.NotificationReaction_Pause)
        ];
        _SelectedNotificationReaction = AvailableNotificationReactions.FirstOrDefault(av => av.Value == SettingsService.SelectedNotificationReaction)
                                        ?? AvailableNotificationReactions.FirstOrDefault();

        // The first label is fixed text. The others come from tab titles lower-cased with the
        // invariant culture before Capitalize runs, so the label's casing does not follow the
        // casing of the translated tab title.
        AvailableStartPages =
        [
            new(StartPage.PodcastsList, "Podcasts"),
            new(StartPage.EpisodeList, Translations.EpisodesList_TabTitle.ToLowerInvariant().Capitalize()),
            new(StartPage.Discover, Translations.Discover_TabTitle.ToLowerInvariant().Capitalize()),
            new(StartPage.Player, Translations.CurrentlyPlaying_TabTitle.ToLowerInvariant().Capitalize()),
        ];
        _SelectedStartPage = AvailableStartPages.FirstOrDefault(av => av.Value == SettingsService.SelectedStartPage)
                             ?? AvailableStartPages.FirstOrDefault();

        AvailableLeftSwipeActions =
        [
            new(SwipeAction.AddToPlayqueue, Translations.Episode_AddToQueue),
            new(SwipeAction.AfterCurrent, Translations.Episode_PlayAfterCurrent),
        ];
        _SelectedLeftSwipeAction = AvailableLeftSwipeActions.FirstOrDefault(av => av.Value == SettingsService.SelectedLeftSwipeAction)
                                   ?? AvailableLeftSwipeActions.FirstOrDefault();

        AvailableDownloadLocations =
        [
            new(DownloadLocation.AppInternalStorage, Translations.Settings_Label_DownloadLocation_InternalStorage),
            new(DownloadLocation.AppExternalStorage, Translations.Settings_Label_DownloadLocation_ExternalStorage),
        ];
        _SelectedDownloadLocation = AvailableDownloadLocations.FirstOrDefault(av => av.Value == SettingsService.SelectedDownloadLocation)
                                    ?? AvailableDownloadLocations.FirstOrDefault();

        // true means downloads are allowed on mobile data and Wifi, false means Wifi only. The
        // value maps directly onto SettingsService.IsDownloadAllowedOverMobile.
        AvailableDownloadAllowedOns =
        [
            new(true, "Mobile + Wifi"),
            new(false, "Wifi"),
        ];
        _SelectedDownloadAllowedOn = AvailableDownloadAllowedOns.FirstOrDefault(av => av.Value == SettingsService.IsDownloadAllowedOverMobile)
                                     ?? AvailableDownloadAllowedOns.FirstOrDefault();

        AvailableThemes =
        [
            new(AvailableTheme.FollowOsTheme, Translations.Settings_Label_Theme_FollowOsTheme),
            new(AvailableTheme.Light, Translations.Settings_Label_Theme_Light),
            new(AvailableTheme.Dark, Translations.Settings_Label_Theme_Dark),
        ];
        // The stored theme is read from ThemeHelper, the same place the SelectedTheme setter
        // writes it.
        _SelectedTheme = AvailableThemes.FirstOrDefault(av => av.Value == ThemeHelper.SavedSelectedTheme)
                         ?? AvailableThemes.FirstOrDefault();

        // Hour values are not contiguous: 7, 9, 11 and the values between 12 and 24 are absent, so
        // a stored value such as 7 matches no entry.
        AvailableDurationBetween2AutomaticSynchronizations =
        [
            new(0, "0h"),
            new(1, "1h"),
            new(2, "2h"),
            new(3, "3h"),
            new(4, "4h"),
            new(5, "5h"),
            new(6, "6h"),
            new(8, "8h"),
            new(10, "10h"),
            new(12, "12h"),
            new(24, "24h"),
            new(36, "36h"),
            new(48, "48h"),
        ];
        // This lookup has no `??` fallback. A stored value outside the list (for example 7) leaves
        // the field null.
        _SelectedDurationBetween2AutomaticSynchronizations = AvailableDurationBetween2AutomaticSynchronizations.FirstOrDefault(av => av.Value == SettingsService.DurationBetween2AutomaticSynchronizations);

        // One list serves both the fast-forward and the fast-backward settings. Each label is the
        // number followed by the translated seconds word, e.g. 15 becomes "15 " + Global_Seconds.
        AvailableFastForwardOrBackwardStepInSecondsSteps =
        [
            new(2, "2 " + Translations.Global_Seconds),
            new(5, "5 " + Translations.Global_Seconds),
            new(10, "10 " + Translations.Global_Seconds),
            new(15, "15 " + Translations.Global_Seconds),
            new(20, "20 " + Translations.Global_Seconds),
            new(25, "25 " + Translations.Global_Seconds),
            new(30, "30 " + Translations.Global_Seconds),
            new(45, "45 " + Translations.Global_Seconds),
            new(60, "60 " + Translations.Global_Seconds),
            new(90, "90 " + Translations.Global_Seconds),
            new(120, "120 " + Translations.Global_Seconds),
        ];
        // The forward and backward lookups run independently. When both stored values are equal,
        // say 30, both fields reference the same list entry.
        _SelectedFastForwardStepInSecondsSteps = AvailableFastForwardOrBackwardStepInSecondsSteps.FirstOrDefault(av => av.Value == SettingsService.FastForwardStepInSeconds)
                                                 ?? AvailableFastForwardOrBackwardStepInSecondsSteps.FirstOrDefault();
        _SelectedFastBackwardStepInSecondsSteps = AvailableFastForwardOrBackwardStepInSecondsSteps.FirstOrDefault(av => av.Value == SettingsService.FastBackwardStepInSeconds)
                                                  ?? AvailableFastForwardOrBackwardStepInSecondsSteps.FirstOrDefault();

        // Enumerable.Range(1, 20) yields 1 through 20 inclusive, giving twenty entries labelled
        // with their number.
        AvailableHowMuchErrorBeforeSynchronizationIsPauseds = Enumerable.Range(1, 20).Select(i => new AvailableValue<int>(i, i.ToString())).ToList();
        // Appended after the range, so the list has 21 entries with the Never option last. That
        // option carries the value -1, which is what gets stored when it is chosen.
        AvailableHowMuchErrorBeforeSynchronizationIsPauseds.Add(new(-1, Translations.Global_Never));
        // No `??` fallback here. A stored count outside 1–20 and other than -1 leaves the
        // selection null.
        _SelectedHowMuchErrorBeforeSynchronizationIsPaused = AvailableHowMuchErrorBeforeSynchronizationIsPauseds.FirstOrDefault(av => av.Value == SettingsService.HowMuchErrorBeforeSynchronizationIsPaused);

        // For each count from 1 to 20, i > 1 picks the plural format and passes "s" as the second
        // argument, while i == 1 uses the singular format with an empty string. Example: i = 4
        // gives string.Format(plural, 4, "s"); i = 1 gives string.Format(singular, 1, ""). The
        // translated format decides which arguments appear.
        AvailableMaxLineForPodcastEpisodeDescriptions = Enumerable.Range(1, 20)
                                                                  .Select(i =>
                                                                      new AvailableValue<int>(i,
                                                                                              string.Format(i > 1
                                                                                                                ? Translations.Settings_MaxLineForPodcastEpisodeDescriptionsFormatPlural
                                                                                                                : Translations
                                                                                                                      .Settings_MaxLineForPodcastEpisodeDescriptionsFormat, i,
                                                                                                            i > 1 ? "s" : string.Empty)))
                                                                  .ToList();

        // No `??` fallback. A stored line count outside 1–20 leaves the selection null.
        _SelectedMaxLineForPodcastEpisodeDescriptions = AvailableMaxLineForPodcastEpisodeDescriptions.FirstOrDefault(av => av.Value == SettingsService.MaxLineForPodcastEpisodeDescriptions);

        // Seven frequencies from 30 minutes to 24 hours, set through object initializers on Value
        // and Label.
        AvailableBackgroundSyncFrequencies =
        [
            new()
            {
                Value = BackgroundSyncFrequency._30Minutes,
                Label = "30m"
            },
            new()
            {
                Value = BackgroundSyncFrequency._1Hour,
                Label = "1h"
            },
            new()
            {
                Value = BackgroundSyncFrequency._2Hours,
                Label = "2h"
            },
            new()
            {
                Value = BackgroundSyncFrequency._4Hours,
                Label = "4h"
            },
            new()
            {
                Value = BackgroundSyncFrequency._6Hours,
                Label = "6h"
            },
            new()
            {
                Value = BackgroundSyncFrequency._12Hours,
                Label = "12h"
            },
            new()
            {
                Value = BackgroundSyncFrequency._24Hours,
                Label = "24h"
            }
        ];

        // With the fallback, an unmatched stored frequency selects the first entry, the 30-minute
        // one.
        _SelectedDurationBetween2BackgroundSynchronizations = AvailableBackgroundSyncFrequencies.FirstOrDefault(a => a.Value == SettingsService.BackgroundSyncFrequency)
                                                             ?? AvailableBackgroundSyncFrequencies.FirstOrDefault();

        // Three streaming modes, ordered from downloaded items only to mobile plus Wifi plus
        // downloaded items.
        AvailableStreamingModes =
        [
            new(StreamingModes.DownloadedItems, Translations.StreamingModes_DownloadedItems),
            new(StreamingModes.Wifi_DownloadedItems, Translations.StreamingModes_Wifi_DownloadedItems),
            new(StreamingModes.Mobile_Wifi_DownloadedItems, Translations.StreamingModes_Mobile_Wifi_DownloadedItems),
        ];

        // No `??` fallback. A stored mode missing from the list leaves the selection null.
        _SelectedAllowedStreamingMode = AvailableStreamingModes.FirstOrDefault(av => av.Value == SettingsService.AllowedStreamingMode);
    }

    /// <summary>
    /// Boolean settings have no backing field; the getter reads SettingsService on each access. The
    /// setter writes before raising the change, so a listener that re-reads the getter gets the new
    /// value. It then sends bool.ToString ("True"/"False") to analytics.
    /// </summary>
    public bool DownloadEpisodeAddedToPlayQueue
    {
        get => SettingsService.DownloadEpisodeAddedToPlayQueue;
        set
        {
            SettingsService.DownloadEpisodeAddedToPlayQueue = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DownloadEpisodeAddedToPlayQueue", value.ToString());
        }
    }

    public bool AddToPlayQueueDownloadedEpisodes
    {
        get => SettingsService.AddToPlayQueueDownloadedEpisodes;
        set
        {
            SettingsService.AddToPlayQueueDownloadedEpisodes = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange AddToPlayQueueDownloadedEpisodes", value.ToString());
        }
    }

    public bool DeleteDownloadOfEpisodesNotInPlayqueue
    {
        get => SettingsService.DeleteDownloadOfEpisodesNotInPlayqueue;
        set
        {
            SettingsService.DeleteDownloadOfEpisodesNotInPlayqueue = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DeleteDownloadOfEpisodesNotInPlayqueue", value.ToString());
        }
    }

    /// <summary>
    /// The property name differs from the setting it wraps, NotificationsForNewEpisodesFound. The
    /// analytics action uses the property name.
    /// </summary>
    public bool DisplayNotificationsForNewEpisodes
    {
        get => SettingsService.NotificationsForNewEpisodesFound;
        set
        {
            SettingsService.NotificationsForNewEpisodesFound = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DisplayNotificationsForNewEpisodes", value.ToString());
        }
    }

    public bool DeleteDownloadOfListenedEpisodes
    {
        get => SettingsService.DeleteDownloadOfListenedEpisodes;
        set
        {
            SettingsService.DeleteDownloadOfListenedEpisodes = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DeleteDownloadOfListenedEpisodes", value.ToString());
        }
    }

    public bool PutListenedEpisodesInASeparateGroup
    {
        get => SettingsService.PutListenedEpisodesInASeparateGroup;
        set
        {
            SettingsService.PutListenedEpisodesInASeparateGroup = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange PutListenedEpisodesInASeparateGroup", value.ToString());
        }
    }

    public bool PutPausedPodcastsInASeparateGroup
    {
        get => SettingsService.PutPausedPodcastsInASeparateGroup;
        set
        {
            SettingsService.PutPausedPodcastsInASeparateGroup = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange PutPausedPodcastsInASeparateGroup", value.ToString());
            // This is the only boolean toggle that also raises a refresh. It runs after the new
            // grouping has been stored, so the refresh works from the updated setting.
            Mediator.RaiseRefreshNeeded();
        }
    }

    public bool BackToPodcastListWhenNoMoreEpisodeToListen
    {
        get => SettingsService.BackToPodcastListWhenNoMoreEpisodeToListen;
        set
        {
            SettingsService.BackToPodcastListWhenNoMoreEpisodeToListen = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange BackToPodcastListWhenNoMoreEpisodeToListen", value.ToString());
        }
    }

    public bool WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue
    {
        get => SettingsService.WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue;
        set
        {
            SettingsService.WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue", value.ToString());
        }
    }

    /// <summary>
    /// Read-only alias with no notification of its own. The IsBackgroundSynchronizationEnabled
    /// setter raises its change by name.
    /// </summary>
    public bool IsBackgroundAndAutomaticSynchronizationEnabled => IsBackgroundSynchronizationEnabled;

    /// <summary>
    /// Example with sync stored as enabled: the first set sees a stored true and leaves the flag
    /// false, so it skips the service call, alert and analytics, and then raises the flag. Every
    /// later set runs them. With sync stored as disabled, the first set raises the flag before the
    /// check, so it runs them as well.
    /// </summary>
    public bool IsBackgroundSynchronizationEnabled
    {
        get => SettingsService.BackgroundSyncIsBackgroundSyncEnabled;
        set
        {
            // Reads the value still stored, before the write at the next step; only a call made
            // while sync is disabled raises the flag early.
            if (!SettingsService.BackgroundSyncIsBackgroundSyncEnabled)
            {
                _IsBackgroundSynchronizationEnabledCalledOnce = true;
            }

            // Stored before StartOrDisableAsync is called, so the call happens with the new value
            // already saved.
            SettingsService.BackgroundSyncIsBackgroundSyncEnabled = value;
            // Raised by name because the alias has no setter of its own to announce the change.
            RaisePropertyChanged("IsBackgroundAndAutomaticSynchronizationEnabled");
            RaisePropertyChanged();
            if (_IsBackgroundSynchronizationEnabledCalledOnce)
            {
                ServiceLocatorPodcast.BackgroundSyncManagementService.StartOrDisableAsync();
                if (value == true)
                {
                    // The battery-optimization alert only appears when enabling. The
                    // null-conditional skips it when HomePage.Instance is null.
                    HomePage.Instance?.DisplayAlert(Translations.Settings_BackgroundSync_BatteryOptimizationWarningTitle,
                                                    Translations.Settings_BackgroundSync_BatteryOptimizationWarning,
                                                    Translations.Global_Ok);
                }

                AnalyticService.TrackAction("SettingsChange IsBackgroundSynchronizationEnabled", value.ToString());
            }

            // Set on every call, so once any set has happened all later calls take the full path.
            _IsBackgroundSynchronizationEnabledCalledOnce = true;
        }
    }

    public bool IsAutoNormalizationOfVolumeEnabled
    {
        get => SettingsService.IsAutoNormalizationOfVolumeEnabled;
        set
        {
            SettingsService.IsAutoNormalizationOfVolumeEnabled = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange IsAutoNormalizationOfVolumeEnabled", value.ToString());
        }
    }

    public bool IsAutoDownloadOfNewEpisodesEnabled
    {
        get => SettingsService.IsAutoDownloadOfNewEpisodesEnabled;
        set
        {
            SettingsService.IsAutoDownloadOfNewEpisodesEnabled = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange IsAutoDownloadOfNewEpisodesEnabled", value.ToString());
        }
    }

    public bool IsAutoAddToPlayqueueOfNewEpisodesEnabled
    {
        get => SettingsService.IsAutoAddToPlayqueueOfNewEpisodesEnabled;
        set
        {
            SettingsService.IsAutoAddToPlayqueueOfNewEpisodesEnabled = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange IsAutoAddToPlayqueueOfNewEpisodesEnabled", value.ToString());
        }
    }

    /// <summary>
    /// Choice setters replace the cached field, copy value.Value into SettingsService, raise the
    /// change and log value.ToString(). A null value is stored in the field and then throws
    /// NullReferenceException at value.Value, before anything is persisted.
    /// </summary>
    public AvailableValue<int> SelectedFastForwardStepInSecondsSteps
    {
        get => _SelectedFastForwardStepInSecondsSteps;
        set
        {
            _SelectedFastForwardStepInSecondsSteps = value;
            SettingsService.FastForwardStepInSeconds = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedFastForwardStepInSecondsSteps", value.ToString());
        }
    }

    public AvailableValue<int> SelectedFastBackwardStepInSecondsSteps
    {
        get => _SelectedFastBackwardStepInSecondsSteps;
        set
        {
            _SelectedFastBackwardStepInSecondsSteps = value;
            SettingsService.FastBackwardStepInSeconds = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedFastBackwardStepInSecondsSteps", value.ToString());
        }
    }

    /// <summary>
    /// The automatic-sync interval, in hours from the list built in the constructor.
    /// </summary>
    public AvailableValue<int> SelectedDurationBetween2AutomaticSynchronizations
    {
        get => _SelectedDurationBetween2AutomaticSynchronizations;
        set
        {
            _SelectedDurationBetween2AutomaticSynchronizations = value;
            SettingsService.DurationBetween2AutomaticSynchronizations = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DurationBetween2AutomaticSynchronizations", value.ToString());
            // Called after the new interval is written, so background sync is restarted or
            // disabled with the updated setting in place.
            ServiceLocatorPodcast.BackgroundSyncManagementService.StartOrDisableAsync();
        }
    }

    public AvailableValue<BackgroundSyncFrequency> SelectedDurationBetween2BackgroundSynchronizations
    {
        get => _SelectedDurationBetween2BackgroundSynchronizations;
        set
        {
            _SelectedDurationBetween2BackgroundSynchronizations = value;
            SettingsService.BackgroundSyncFrequency = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedDurationBetween2BackgroundSynchronizations", value.ToString());
            // Same order as the interval setter: the frequency is persisted first, then background
            // sync is restarted or disabled.
            ServiceLocatorPodcast.BackgroundSyncManagementService.StartOrDisableAsync();
        }
    }

    public AvailableValue<StreamingModes> SelectedAllowedStreamingMode
    {
        get => _SelectedAllowedStreamingMode;
        set
        {
            _SelectedAllowedStreamingMode = value;
            SettingsService.AllowedStreamingMode = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedAllowedStreamingMode", value.ToString());
        }
    }

    public AvailableValue<int> SelectedMaxLineForPodcastEpisodeDescriptions
    {
        get => _SelectedMaxLineForPodcastEpisodeDescriptions;
        set
        {
            _SelectedMaxLineForPodcastEpisodeDescriptions = value;
            SettingsService.MaxLineForPodcastEpisodeDescriptions = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange MaxLineForPodcastEpisodeDescriptions", value.ToString());
        }
    }

    /// <summary>
    /// Choosing the Never option stores -1 in SettingsService.
    /// </summary>
    public AvailableValue<int> SelectedHowMuchErrorBeforeSynchronizationIsPaused
    {
        get => _SelectedHowMuchErrorBeforeSynchronizationIsPaused;
        set
        {
            _SelectedHowMuchErrorBeforeSynchronizationIsPaused = value;
            SettingsService.HowMuchErrorBeforeSynchronizationIsPaused = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange HowMuchErrorBeforeSynchronizationIsPaused", value.ToString());
        }
    }

    /// <summary>
    /// Enabling this tab turns the downloaded tab off if it was on, so the two setters never leave
    /// both enabled. Disabling leaves the other tab untouched.
    /// </summary>
    public bool DisplayStatsPage
    {
        get => SettingsService.DisplayStatsPageAsATab;
        set
        {
            if (value)
            {
                if (SettingsService.DisplayDownloadedPageAsATab)
                {
                    SettingsService.DisplayDownloadedPageAsATab = false;
                    // Raised by name so anything bound to the other tab's switch re-reads it and
                    // shows it off.
                    RaisePropertyChanged("DisplayDownloadedPageAsATab");
                    // The toast's task is not awaited; the setter continues while the message is
                    // shown.
                    ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Settings_TooMuchTab);
                }
            }

            SettingsService.DisplayStatsPageAsATab = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DisplayStatsPage", value.ToString());
        }
    }

    public bool DisplayDownloadedPageAsATab
    {
        get => SettingsService.DisplayDownloadedPageAsATab;
        set
        {
            // Mirror of DisplayStatsPage: enabling this tab switches the stats tab off with a
            // toast, while disabling it changes nothing else.
            if (value)
            {
                if (SettingsService.DisplayStatsPageAsATab)
                {
                    SettingsService.DisplayStatsPageAsATab = false;
                    RaisePropertyChanged("DisplayStatsPage");
                    ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Settings_TooMuchTab);
                }
            }

            SettingsService.DisplayDownloadedPageAsATab = value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DisplayDownloadedPageAsATab", value.ToString());
        }
    }

    public AvailableValue<NotificationReaction> SelectedNotificationReaction
    {
        get => _SelectedNotificationReaction;
        set
        {
            // SetProperty stores the value in the field, and the block runs only when it reports a
            // change. While audio is playing or buffering, audio focus is requested again.
            if (SetProperty(ref _SelectedNotificationReaction, value))
            {
                if (ServiceLocatorPodcast.AudioService.PlayingStatus == PlayingState.Playing || ServiceLocatorPodcast.AudioService.PlayingStatus == PlayingState.Buffering)
                {
                    ServiceLocatorPodcast.AudioService.TryToRequestAudioFocus();
                }
            }

            // Written whether or not SetProperty saw a change. The change is raised again, and
            // analytics gets the option's Label rather than ToString.
            SettingsService.SelectedNotificationReaction = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedNotificationReaction", value.Label);
        }
    }

    public AvailableValue<PlayingEngine> SelectedPlayingEngine
    {
        get => _selectedPlayingEngine;
        set
        {
            // Compared before the field is overwritten at the assignment below; reassigning the
            // current option shows no toast.
            if (_selectedPlayingEngine != value)
            {
                // The warning toast is run through FireAndForgetSafeAsync rather than awaited, so
                // the setter does not wait for it.
                ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.PlayingEngineChangedAndAppliedOnNextPlay, Translations.Global_Warning.ToUpperInvariant(), true).FireAndForgetSafeAsync();
            }

            _selectedPlayingEngine = value;
            SettingsService.SelectedPlayingEngine = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedPlayingEngine", value.Label);
        }
    }

    /// <summary>
    /// Only persists the language code; nothing in this setter reapplies it to the running UI.
    /// </summary>
    public AvailableValue<string> SelectedLanguage
    {
        get => _SelectedLanguage;
        set
        {
            _SelectedLanguage = value;
            SettingsService.SelectedLanguage = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedLanguage", value.Label);
        }
    }

    public AvailableValue<StartPage> SelectedStartPage
    {
        get => _SelectedStartPage;
        set
        {
            _SelectedStartPage = value;
            SettingsService.SelectedStartPage = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedStartPage", value.Label);
        }
    }

    public AvailableValue<SwipeAction> SelectedLeftSwipeAction
    {
        get => _SelectedLeftSwipeAction;
        set
        {
            _SelectedLeftSwipeAction = value;
            SettingsService.SelectedLeftSwipeAction = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedLeftSwipeAction", value.Label);
        }
    }

    /// <summary>
    /// The setter is private, so code outside this class changes the location only through
    /// SelectDownloadLocation, which checks reachability first.
    /// </summary>
    public AvailableValue<DownloadLocation> SelectedDownloadLocation
    {
        get => _SelectedDownloadLocation;
        private set
        {
            _SelectedDownloadLocation = value;
            SettingsService.SelectedDownloadLocation = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange DownloadLocation", value.Label);
        }
    }
    
    /// <summary>
    /// Accepts a location only when FilesService reports it reachable, routing it through the
    /// private setter. Otherwise the field stays unchanged and a toast explains the refusal.
    /// </summary>
    internal void SelectDownloadLocation(AvailableValue<DownloadLocation> value)
    {
        if (ServiceLocatorPodcast.FilesService.EnsureDownloadLocationReachable(value.Value))
        {
            SelectedDownloadLocation = value;
        }
        else
        {
            ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Settings_CannotChooseThisDownloadLocationContent,
                Translations.Settings_CannotChooseThisDownloadLocationTitle, true);
            // Raising the change with the field unchanged lets bindings read back the previous
            // location. Example: a user picks external storage that is unreachable, and the
            // property still reports the old entry.
            RaisePropertyChanged("SelectedDownloadLocation");
        }
    }

    /// <summary>
    /// Copies the chosen bool into IsDownloadAllowedOverMobile, so Wifi-only stores false.
    /// </summary>
    public AvailableValue<bool> SelectedDownloadAllowedOn
    {
        get => _SelectedDownloadAllowedOn;
        set
        {
            _SelectedDownloadAllowedOn = value;
            SettingsService.IsDownloadAllowedOverMobile = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedDownloadAllowedOn", value.Label);
        }
    }

    public AvailableValue<AvailableTheme> SelectedTheme
    {
        get => _SelectedTheme;
        set
        {
            _SelectedTheme = value;
            // Persisted through ThemeHelper rather than SettingsService, matching where the
            // constructor reads it.
            ThemeHelper.SavedSelectedTheme = value.Value;
            RaisePropertyChanged();
            AnalyticService.TrackAction("SettingsChange SelectedTheme", value.Label);
        }
    }
}
