/*
 * Reads the listening history, newest first, optionally filtered by how each episode was marked as
 * listened. Each row is an episode joined to its podcast and to its seen record. Memory caching is
 * switched off, so every run goes to the database.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;

namespace Podcasts.DataAccess;

public class GetPlayHistoryLocalQuery : LocalQuery<List<PodcastEpisode>>
{
    private readonly ListenedOrigin? _listenedOrigin;

    protected override string TargetUri => nameof(GetPlayHistoryLocalQuery);

    public GetPlayHistoryLocalQuery(ListenedOrigin? value)
    {
        DisableMemoryCache = true;
        _listenedOrigin = value;
    }

    protected override Task<List<PodcastEpisode>> ExecuteLocalAsync()
    {
        var origin = string.Empty;
        if (_listenedOrigin != null)
        {
            // With Unknown, rows whose Origin is NULL are also kept, so seen records saved without
            // an origin count as unknown; any other value must match exactly. A null filter leaves
            // the WHERE clause empty and returns the whole history.
            origin = _listenedOrigin == ListenedOrigin.Unknown
                ? $" WHERE se.Origin={(int)_listenedOrigin.Value} OR se.Origin IS NULL "
                : $" WHERE se.Origin={(int)_listenedOrigin.Value} ";
        }

        // The inner join on Podcast drops seen episodes whose podcast row is gone. se.[When] is
        // aliased as Date, so each mapped episode carries the time it was listened.
        var sql =
            "select ep.Title, ep.Description,ep.Guid, ep.DisplayableDuration,ep.MediaUrl,ep.Subtitle,ep.PodcastId,se.[When] as Date from PodcastEpisode ep " +
            " inner join Podcast p on p.FeedUrl = ep.PodcastId " +
            " inner join SeenEpisode se on se.Guid = ep.Guid " + origin +
            " order by se.[When] desc";

        return DbConnectionAsync.QueryAsync<PodcastEpisode>(sql);
    }
}
