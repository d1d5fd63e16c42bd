/*
 * Fetches one PodcastEpisode by its Guid, with DisableMemoryCache set on every instance.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetPodcastEpisodeLocalQuery : LocalQuery<PodcastEpisode>
{
    private readonly string _episodeId;
    protected override string TargetUri => nameof(GetPodcastEpisodeLocalQuery) + "_" + _episodeId;

    public GetPodcastEpisodeLocalQuery(string episodeId)
    {
        DisableMemoryCache = true;
        _episodeId = episodeId;
    }

    protected override Task<PodcastEpisode> ExecuteLocalAsync()
    {
        // The task is returned without awaiting, and FirstOrDefaultAsync yields null when no
        // episode has that Guid.
        return DbConnectionAsync
            .Table<PodcastEpisode>().FirstOrDefaultAsync(ep => ep.Guid == _episodeId);
    }
}
