/*
 * Counts the PodcastEpisode rows for one podcast and wraps the number in OperationResult<int>,
 * with DisableMemoryCache set on every instance.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetEpisodeCountLocalQuery : LocalQuery<OperationResult<int>>
{
    private readonly string _podcastId;
    protected override string TargetUri => nameof(GetEpisodeCountLocalQuery) + "_" + _podcastId;

    public GetEpisodeCountLocalQuery(string podcastId)
    {
        DisableMemoryCache = true;
        _podcastId = podcastId;
    }

    protected override async Task<OperationResult<int>> ExecuteLocalAsync()
    {
        // An id that matches no episode gives a count of 0, not a failure.
        return OperationResult<int>.From(
            await DbConnectionAsync
                .Table<PodcastEpisode>().CountAsync(ep => ep.PodcastId == _podcastId).ConfigureAwait(false));
    }
}
