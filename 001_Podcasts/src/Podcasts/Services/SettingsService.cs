/*
 * Wraps MAUI Preferences in typed static properties: each getter and setter passes its default or
 * new value to Get or Set, and the compiler fills in the calling property's name as the preference
 * key. A setting that was never written reads as the default written in its getter. Nothing is
 * cached, so every read goes back to Preferences. Enum settings are stored as their int values,
 * and changing the language also reapplies it through App.SetupLanguage.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Storage;
using Podcasts.Models;
using Podcasts.Pages.PodcastsList;
using Podcasts.Services.Background;

namespace Podcasts.Services
{
    /// <summary>
    /// The app's settings, kept in the preferences under their property name
    /// </summary>
    public static class SettingsService
    {
        /// <summary>
        /// Raise it with each new entry of the changelog: the what's new popup shows once per iteration
        /// </summary>
        public static int ChangelogLastIteration => 77;

        /// <summary>
        /// Raise it with each new technical migration (SynchronizationService handles 0, 1 and 2)
        /// </summary>
        public static int TechnicalDataMigrationLastIteration => 3;

        public static bool AddToPlayQueueDownloadedEpisodes { get => Get(false); set => Set(value); }
        public static bool AskForDisableBatteryOptimizationDone { get => Get(false); set => Set(value); }
        public static bool BackToPodcastListWhenNoMoreEpisodeToListen { get => Get(true); set => Set(value); }
        public static bool BackgroundSyncIsBackgroundSyncEnabled { get => Get(true); set => Set(value); }
        public static bool DeleteDownloadOfEpisodesNotInPlayqueue { get => Get(false); set => Set(value); }
        public static bool DeleteDownloadOfListenedEpisodes { get => Get(true); set => Set(value); }
        public static bool DisplayDownloadedPageAsATab { get => Get(false); set => Set(value); }
        public static bool DisplayStatsPageAsATab { get => Get(false); set => Set(value); }
        public static bool DownloadEpisodeAddedToPlayQueue { get => Get(false); set => Set(value); }
        public static bool IsAutoAddToPlayqueueOfNewEpisodesEnabled { get => Get(false); set => Set(value); }
        public static bool IsAutoDownloadOfNewEpisodesEnabled { get => Get(false); set => Set(value); }
        public static bool IsAutoNormalizationOfVolumeEnabled { get => Get(false); set => Set(value); }
        /// <summary>
        /// Read by ErrorManagementService.DisplayErrorAsync: when true, error toasts carry the full
        /// exception.
        /// </summary>
        public static bool IsDebugEnabled { get => Get(false); set => Set(value); }
        public static bool IsDebugSynchroEnabled { get => Get(false); set => Set(value); }
        public static bool IsDownloadAllowedOverMobile { get => Get(false); set => Set(value); }
        public static bool MoreChoicesForPlayingSpeed { get => Get(false); set => Set(value); }
        public static bool NotificationsForNewEpisodesFound { get => Get(true); set => Set(value); }
        public static bool PutListenedEpisodesInASeparateGroup { get => Get(true); set => Set(value); }
        public static bool PutPausedPodcastsInASeparateGroup { get => Get(true); set => Set(value); }
        public static bool WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue { get => Get(true); set => Set(value); }

        public static int ChangelogIteration { get => Get(0); set => Set(value); }
        /// <summary>
        /// In hours
        /// </summary>
        public static int DurationBetween2AutomaticSynchronizations { get => Get(2); set => Set(value); }
        public static int FastBackwardStepInSeconds { get => Get(10); set => Set(value); }
        public static int FastForwardStepInSeconds { get => Get(30); set => Set(value); }
        /// <summary>
        /// -1: never paused
        /// </summary>
        public static int HowMuchErrorBeforeSynchronizationIsPaused { get => Get(5); set => Set(value); }
        public static int HowMuchPodcast { get => Get(0); set => Set(value); }
        public static int MaxLineForPodcastEpisodeDescriptions { get => Get(3); set => Set(value); }
        public static int TechnicalDataMigrationIteration { get => Get(0); set => Set(value); }

        public static float PlayingSpeed { get => Get(1f); set => Set(value); }
        /// <summary>
        /// 1: the volume is not changed
        /// </summary>
        public static float VolumeIncreaseMultiplicationFactor { get => Get(1f); set => Set(value); }

        /// <summary>
        /// The stored int is cast back without a check, so renumbering a member of any enum here
        /// changes what already saved settings mean, and an int that matches no member comes back
        /// as an unnamed enum value.
        /// </summary>
        public static StreamingModes AllowedStreamingMode { get => (StreamingModes)Get((int)StreamingModes.Mobile_Wifi_DownloadedItems); set => Set((int)value); }
        public static BackgroundSyncFrequency BackgroundSyncFrequency { get => (BackgroundSyncFrequency)Get((int)BackgroundSyncFrequency._2Hours); set => Set((int)value); }
        public static DownloadLocation SelectedDownloadLocation { get => (DownloadLocation)Get((int)DownloadLocation.AppInternalStorage); set => Set((int)value); }
        public static SwipeAction SelectedLeftSwipeAction { get => (SwipeAction)Get((int)SwipeAction.AddToPlayqueue); set => Set((int)value); }
        public static NotificationReaction SelectedNotificationReaction { get => (NotificationReaction)Get((int)NotificationReaction.Pause); set => Set((int)value); }
        public static PlayingEngine SelectedPlayingEngine { get => (PlayingEngine)Get((int)PlayingEngine.ExoPlayer); set => Set((int)value); }
        public static PodcastsSortChoice SelectedPodcastsSortChoice { get => (PodcastsSortChoice)Get((int)PodcastsSortChoice.DateDsc); set => Set((int)value); }
        public static StartPage SelectedStartPage { get => (StartPage)Get((int)StartPage.PodcastsList); set => Set((int)value); }

        /// <summary>
        /// Code of the app's language ("en", "fr", "ar"); the device's one by default
        /// </summary>
        public static string SelectedLanguage
        {
            // Only French and Arabic follow the device; any other UI language, say German ("de"),
            // defaults to "en". The default applies only while nothing has been saved under
            // SelectedLanguage.
            get => Get(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "fr" or "ar" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : "en");
            set { Set(value); App.SetupLanguage(); } // the pages made from now on read in it (the settings page rebuilds HomePage)
        }

        /// <summary>
        /// CallerMemberName supplies the property's name as the key, for example "PlayingSpeed"
        /// inside PlayingSpeed's getter. Renaming a property therefore starts it over from its
        /// default and leaves the old entry behind.
        /// </summary>
        private static T Get<T>(T defaultValue, [CallerMemberName] string key = null) => Preferences.Default.Get(key!, defaultValue);

        /// <summary>
        /// The getter and setter of a property resolve to the same key because both are called from
        /// that property. Preferences stores a fixed set of types, and enums are not among them, so
        /// enum settings go through int.
        /// </summary>
        private static void Set<T>(T value, [CallerMemberName] string key = null) => Preferences.Default.Set(key!, value);
    }
}
