/*
 * Lists SeenEpisode rows for one podcast, or for every podcast when no id is given.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;

public class GetListenedEpisodesOfPodcastQuery : LocalQuery<List<SeenEpisode>>
{
    private readonly string? _podcastId;
    protected override string TargetUri => string.Empty;
    public GetListenedEpisodesOfPodcastQuery(string? podcastId = null)
    {
        _podcastId = podcastId;

    }

    protected override Task<List<SeenEpisode>> ExecuteLocalAsync()
    {
        var query = DbConnectionAsync.Table<SeenEpisode>();

        // A null or empty id skips the filter and returns all seen episodes.
        if (!string.IsNullOrEmpty(_podcastId))
        {
            return
                query.Where(p => p.PodcastId == _podcastId).ToListAsync();
        }

        return
            query.ToListAsync();
    }
}
