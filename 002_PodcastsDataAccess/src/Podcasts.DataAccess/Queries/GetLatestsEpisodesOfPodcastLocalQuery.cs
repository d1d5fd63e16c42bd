/*
 * Fetches a podcast's newest episodes up to a count, optionally skipping ones with a SeenEpisode
 * row.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;
public class GetLatestsEpisodesOfPodcastLocalQuery : LocalQuery<List<PodcastEpisode>>
{
    readonly string _podcastId;
    readonly int _howMuch;
    readonly bool _hideListened;
    /// <summary>
    /// Contains every constructor argument, so differing calls produce differing values.
    /// </summary>
    protected override string TargetUri => nameof(GetLatestsEpisodesOfPodcastLocalQuery) + _podcastId + "_" + _howMuch + $"_{nameof(_hideListened)}={_hideListened}";
    public GetLatestsEpisodesOfPodcastLocalQuery(string podcastId, int howMuch, bool hideListened)
    {
        DisableMemoryCache = true;
        _podcastId = podcastId;
        _howMuch = howMuch;
        _hideListened = hideListened;
    }

    protected override Task<List<PodcastEpisode>> ExecuteLocalAsync()
    {
        if (_hideListened)
        {
            // An episode is unseen when the left join matched no SeenEpisode, leaving se.PodcastId
            // null. The count goes into the text, while the id is bound, with null sent as an
            // empty string.
            string sql = $"select ep.* from PodcastEpisode ep " +
                $" left join SeenEpisode se on se.Guid = ep.Guid " +
                $" where se.PodcastId is null and ep.PodcastId = ? " +
                $" order by ep.Date desc limit {_howMuch}";
            return DbConnectionAsync.QueryAsync<PodcastEpisode>(sql, _podcastId ?? string.Empty);
        }

        // Without filtering, all episodes of the podcast are taken, newest first.
        return DbConnectionAsync.Table<PodcastEpisode>()
            .Where(ep => ep.PodcastId == _podcastId)
            .OrderByDescending(p => p.Date)
            .Take(_howMuch)
            .ToListAsync();
    }
}
