using SQLite;

namespace Podcasts.Domain
{
    public class PodcastEpisode
    {
        /// <summary>
        /// base64(PodcastId) + "_" + RealId: the guid of the feed is only unique inside its feed
        /// </summary>
        [PrimaryKey]
        public string Guid { get; set; }

        /// <summary>
        /// The guid of the item in the RSS feed
        /// </summary>
        public string RealId { get; set; }

        [Indexed]
        public string PodcastId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Subtitle { get; set; }

        public DateTimeOffset Date { get; set; }

        /// <summary>
        /// hh:mm:ss
        /// </summary>
        public string DisplayableDuration { get; set; }

        public string MediaUrl { get; set; }

        public string Link { get; set; }

        public bool IsExplicit { get; set; }

        public static string GenerateGuid(string podcastId, string realId)
            => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(podcastId)) + "_" + realId;
    }
}
