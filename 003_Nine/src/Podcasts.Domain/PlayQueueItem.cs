using SQLite;

namespace Podcasts.Domain
{
    public class PlayQueueItem
    {
        public PlayQueueItem()
        {
        }

        public PlayQueueItem(Podcast podcast, PodcastEpisode episode, bool isDownloaded = false)
        {
            Id = episode.Guid;
            PodcastId = episode.PodcastId ?? podcast?.FeedUrl;
            PodcastTitle = podcast?.Title;
            PodcastAuthor = podcast?.Author;
            Image600 = podcast?.Image600;
            Title = episode.Title;
            Description = episode.Description;
            Subtitle = episode.Subtitle;
            Date = episode.Date;
            MediaUrl = episode.MediaUrl;
            IsExplicit = episode.IsExplicit;
            Duration = TimeSpan.TryParse(episode.DisplayableDuration, out var duration) ? (int)duration.TotalSeconds : 0;
            IsDownloaded = isDownloaded;
        }

        /// <summary>
        /// Guid of the episode
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }

        public string PodcastId { get; set; }

        public string PodcastTitle { get; set; }

        public string PodcastAuthor { get; set; }

        public string Image600 { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Subtitle { get; set; }

        public DateTimeOffset Date { get; set; }

        public string MediaUrl { get; set; }

        public string LocalMediaUrl { get; set; }

        public bool IsExplicit { get; set; }

        /// <summary>
        /// In seconds
        /// </summary>
        public int Duration { get; set; }

        public bool IsDownloaded { get; set; }

        public int Order { get; set; }

        /// <summary>
        /// In seconds
        /// </summary>
        public int CurrentPosition { get; set; }

        public DateTime? LastCurrentPositionSave { get; set; }

        public PodcastEpisode ToFakePodcastEpisode()
        {
            return new PodcastEpisode
            {
                Guid = Id,
                PodcastId = PodcastId,
                Title = Title,
                Description = Description,
                Subtitle = Subtitle,
                Date = Date,
                MediaUrl = MediaUrl,
                IsExplicit = IsExplicit,
                DisplayableDuration = TimeSpan.FromSeconds(Duration).ToString(@"hh\:mm\:ss")
            };
        }
    }
}
