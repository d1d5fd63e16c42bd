/*
 * Reports whether any SeenEpisode row exists for the podcast, wrapped in an OperationResult.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;

public class IsAtLeastOneEpisodeOfPodcastListenedQuery : LocalQuery<OperationResult<bool>>
{
    readonly string _podcastId;
    protected override string TargetUri => string.Empty;
    public IsAtLeastOneEpisodeOfPodcastListenedQuery(string podcastId)
    {
        _podcastId = podcastId;
    }

    protected override async Task<OperationResult<bool>> ExecuteLocalAsync()
    {
        // Stops at the first match; null means no episode of this podcast is seen.
        var seenEpisode = await DbConnectionAsync.Table<SeenEpisode>().FirstOrDefaultAsync(p => p.PodcastId == _podcastId);
        return OperationResult.From(seenEpisode is not null);
    }
}
