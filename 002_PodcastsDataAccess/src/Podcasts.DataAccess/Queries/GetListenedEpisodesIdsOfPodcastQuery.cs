/*
 * Returns the Guids of seen episodes for a podcast, either all of them or only those among a given
 * episode list.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;
public class GetListenedEpisodesIdsOfPodcastQuery : LocalQuery<List<PodcastEpisodeId>>
{
    readonly string? _podcastId;
    readonly List<PodcastEpisode>? _targetedEpisodes;
    protected override string TargetUri => string.Empty;
    public GetListenedEpisodesIdsOfPodcastQuery(string? podcastId = null, List<PodcastEpisode>? episodesDtos = null)
    {
        _podcastId = podcastId;
        _targetedEpisodes = episodesDtos;
    }

    protected override Task<List<PodcastEpisodeId>> ExecuteLocalAsync()
    {
        // With no list, every seen Guid for the podcast is returned.
        if (_targetedEpisodes is null)
        {
            string sqlStatement = "SELECT Guid FROM SeenEpisode WHERE PodcastId=?";

            return DbConnectionAsync.QueryAsync<PodcastEpisodeId>(sqlStatement, _podcastId ?? string.Empty);
        }

        // The podcast id comes first, then one argument per episode, matching placeholder order.
        // For example, three episodes give IN(?,?,?) and four arguments.
        var args = new List<object> { _podcastId ?? string.Empty };
        args.AddRange(_targetedEpisodes.Select<PodcastEpisode, object>((tE) => tE.Guid ?? string.Empty));

        string sqlStatement2 = $"SELECT Guid FROM SeenEpisode WHERE PodcastId=? AND Guid IN({string.Join(",", _targetedEpisodes.Select<PodcastEpisode, string>((tE) => "?"))})";

        return DbConnectionAsync.QueryAsync<PodcastEpisodeId>(sqlStatement2, args.ToArray());
    }
}
