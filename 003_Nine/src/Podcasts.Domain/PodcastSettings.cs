/*
 * Per-podcast settings stored as one SQLite row keyed by Id: the episode sort order, a sync pause
 * flag, a consecutive error count with the last error, and fields overriding general preferences.
 */
using Podcasts.Domain.Enums;
using SQLite;

namespace Podcasts.Domain
{
    public class PodcastSettings
    {
        [PrimaryKey]
        public string Id { get; set; }

        public EpisodesSortChoice SortChoice { get; set; }

        public bool IsSynchronizationPaused { get; set; }

        public int SyncConsecutiveError { get; set; }

        public string LastSyncError { get; set; }

        #region Preferences overrides

        /// <summary>
        /// Nullable, so each of these three switches can be left unset (null) for a podcast.
        /// </summary>
        public bool? IsAutoDownloadOfNewEpisodesEnabled { get; set; }

        public bool? IsAutoAddToPlayqueueOfNewEpisodesEnabled { get; set; }

        public bool? IsNotificationsForNewEpisodesFoundEnabled { get; set; }

        public string AutoSetAsListenedIfTitleContains { get; set; }

        public int AutoSkipSecondsAtStart { get; set; }

        public int AutoSkipSecondsAtEnd { get; set; }

        #endregion
    }
}
