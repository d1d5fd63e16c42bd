using SQLite;

namespace Podcasts.Domain
{
    public class Podcast
    {
        /// <summary>
        /// A podcast is identified by its feed url
        /// </summary>
        [PrimaryKey]
        public string Id { get => FeedUrl; set => FeedUrl = value; }

        public string FeedUrl { get; set; }

        public string Title { get; set; }

        public string Author { get; set; }

        public string Description { get; set; }

        public string Genres { get; set; }

        public string Image100 { get; set; }

        public string Image600 { get; set; }

        public bool IsExplicit { get; set; }

        public string ItunesId { get; set; }

        public int LastSeenTrackCount { get; set; }

        /// <summary>
        /// Web site of the podcast
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// The feed url holds a user and a password (https://user:pass@host/feed)
        /// </summary>
        [Ignore]
        public bool HasCredential => System.Uri.TryCreate(FeedUrl, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.UserInfo);
    }
}
