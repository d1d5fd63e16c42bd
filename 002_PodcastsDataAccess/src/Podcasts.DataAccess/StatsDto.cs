/*
 * Holds listening statistics as plain counters plus two lists. All setters are internal, so values
 * are filled only inside this assembly.
 */
using System.Collections.Generic;
using System.Linq;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class StatsDto
{
    public int EpisodeListenedCount { get; internal set; }
    public int PodcastCount { get; internal set; }
    public int EpisodeToListenCount { get; internal set; }
    public int PodcastFullyListened { get; internal set; }
    public int PodcastNotFullyListened { get; internal set; }
    public int EpisodeListenedThisMonthCount { get; internal set; }
    public int EpisodeListenedLastMonthCount { get; internal set; }
    public int EpisodeListenedLast30DaysCount { get; internal set; }
    public int EpisodeListenedThisYearCount { get; internal set; }

    /// <summary>
    /// Seen episodes grouped by a nullable string key; it is null until assigned, despite the
    /// default! initializer.
    /// </summary>
    public List<IGrouping<string?, SeenEpisode>> TopListenedEpisodesLast30Days { get; internal set; } = default!;
    /// <summary>
    /// Also null until assigned by the code that builds the stats.
    /// </summary>
    public List<InfoOnHome> InfoOnHome { get;  internal set; } = default!;
}
