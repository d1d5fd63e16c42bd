/*
 * Lists a podcast's episodes dated after a given moment, newest first, bypassing the memory cache.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;
public class GetNewEpisodesOfPodcastSinceDateLocalQuery : LocalQuery<List<PodcastEpisode>>
{
    readonly string _podcastId;
    readonly DateTimeOffset _sinceDate;
    protected override string TargetUri => nameof(GetNewEpisodesOfPodcastSinceDateLocalQuery) + _podcastId + $"_{nameof(_sinceDate)}={_sinceDate}";
    public GetNewEpisodesOfPodcastSinceDateLocalQuery(string podcastId, DateTimeOffset sinceDate)
    {
        DisableMemoryCache = true;
        _podcastId = podcastId;
        _sinceDate = sinceDate;
    }

    protected override Task<List<PodcastEpisode>> ExecuteLocalAsync()
    {
        // The comparison is strict, so an episode dated exactly at the given moment is left out.
        return
            DbConnectionAsync.Table<PodcastEpisode>()
            .Where(ep => ep.PodcastId == _podcastId)
            .Where(ep => ep.Date > _sinceDate)
            .OrderByDescending(p => p.Date)
            .ToListAsync();
    }
}
