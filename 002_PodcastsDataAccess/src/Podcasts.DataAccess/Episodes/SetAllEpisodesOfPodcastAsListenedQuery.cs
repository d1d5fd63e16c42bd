/*
 * Marks each unseen episode of a podcast as listened by the user, optionally only up to a cutoff
 * date and optionally sparing episodes in the play queue. It reads the podcast's episode Guids,
 * drops those that already have a seen record, and removes play-queue matches. It then bulk
 * inserts the remaining SeenEpisode rows and clears cached GetListenedEpisodesOfPodcastQuery
 * results.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;

namespace Podcasts.DataAccess;

public class SetAllEpisodesOfPodcastAsListenedQuery : LocalQuery<OperationResult>
{
    private readonly string _podcastId;
    private readonly bool _includeTheOneInThePlayQueue;
    private readonly DateTimeOffset? _untilDate;

    protected override string TargetUri => string.Empty;

    public SetAllEpisodesOfPodcastAsListenedQuery(string podcastId, bool includeTheOneInThePlayQueue, DateTimeOffset? untilDate = null)
    {
        _podcastId = podcastId;
        _includeTheOneInThePlayQueue = includeTheOneInThePlayQueue;
        _untilDate = untilDate;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        var allEpisodesSql = "SELECT Guid FROM PodcastEpisode WHERE PodcastId=?";
        if (_untilDate.HasValue)
        {
            // The cutoff goes into the SQL as its tick count. The bound is inclusive, so an
            // episode dated exactly at the cutoff is marked too.
            allEpisodesSql += $" AND Date <= {_untilDate.Value.Ticks}";
        }

        allEpisodesSql += " order by Date desc";

        var allEpisodeIds = await DbConnectionAsync.QueryAsync<PodcastEpisodeId>(allEpisodesSql, _podcastId).ConfigureAwait(false);

        var seenEpisodes = await
            (from se in DbConnectionAsync.Table<SeenEpisode>()
             where se.PodcastId == _podcastId
             select se)
            .ToListAsync().ConfigureAwait(false);

        // Each candidate is checked against the full seen list. The filter is lazy, so ToList
        // below runs it exactly once.
        var set = allEpisodeIds
            .Where(ep => seenEpisodes.All(se => se.Guid != ep.Guid))
            .Select(ep => new SeenEpisode(ep.Guid, _podcastId, ListenedOrigin.User));

        var finalSet = set.ToList();

        // Nothing new to mark, so the method returns before touching the play queue and without
        // clearing the cache.
        if (finalSet.Count == 0)
        {
            return OperationResult.True;
        }

        // Play-queue items are matched by Id against episode Guid. For example, with 5 unseen
        // episodes, 2 of them queued, only 3 rows are inserted.
        if (!_includeTheOneInThePlayQueue)
        {
            var playqueueitems = await DbConnectionAsync.Table<PlayQueueItem>().Where(pi => pi.PodcastId == _podcastId).ToListAsync().ConfigureAwait(false);
            foreach (var playQueueItem in playqueueitems)
            {
                var index = finalSet.FindIndex(ep => ep.Guid == playQueueItem.Id);
                if (index >= 0)
                {
                    finalSet.RemoveAt(index);
                }
            }
        }

        // If removing the queued episodes emptied the list, this still runs with no rows and the
        // cache is still cleared.
        await DbConnectionAsync.InsertAllAsync(finalSet).ConfigureAwait(false);

        ClearMemoryCacheForQueryType<GetListenedEpisodesOfPodcastQuery>();

        return OperationResult.True;
    }
}
