/*
 * SQLite record of an episode marked as listened, keyed by episode Guid, indexed by podcast, and
 * holding when and how.
 */
using System;
using SQLite;
using Podcasts.Domain.Enums;

namespace Podcasts.Domain
{
    public class SeenEpisode
    {
        public SeenEpisode()
        {
        }

        public SeenEpisode(string id, string podcastId, ListenedOrigin origin)
        {
            Guid = id;
            PodcastId = podcastId;
            // Timestamp taken in UTC, not local time.
            When = DateTime.UtcNow;
            Origin = origin;
        }

        [PrimaryKey]
        public string Guid { get; set; }

        [Indexed]
        public string PodcastId { get; set; }

        public DateTime When { get; set; }

        public ListenedOrigin Origin { get; set; }
    }
}
