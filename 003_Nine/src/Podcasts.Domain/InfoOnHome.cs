using SQLite;

namespace Podcasts.Domain
{
    /// <summary>
    /// One row a podcast of the library, built by CreateInfoOnHomeQuery: its next episode to listen and its counters
    /// </summary>
    public class InfoOnHome : PodcastEpisode
    {
        public string PodcastTitle { get; set; }

        [Ignore]
        public string PodcastTitleForSort => PodcastTitle?.Trim().ToUpperInvariant() ?? string.Empty;

        public string Image600 { get; set; }

        public int EpisodeLeft { get; set; }

        public DateTime? LastSeenEpisodeTime { get; set; }

        [Ignore]
        public bool HasNextEpisode => EpisodeLeft > 0;

        public bool IsSynchronizationPaused { get; set; }
    }
}
