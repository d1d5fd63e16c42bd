/*
 * Maps the PodcastEpisode table without Description and adds IsListened, which query column
 * aliases fill in.
 */
using SQLite;

namespace Podcasts.Domain;

[Table("PodcastEpisode")]
public class PodcastEpisodeWithoutDescription : PodcastEpisode
{
    [Ignore]
    public new string Description { get; set; }

    public bool IsListened { get; set; }
}
