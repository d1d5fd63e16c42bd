/*
 * Looks up the DownloadedItem whose Guid equals the given episode id, returning null when none
 * exists.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetDownloadedItemOfPodcastEpisodeLocalQuery(string podcastEpisodeId) : LocalQuery<DownloadedItem>
{
    private readonly string _podcastEpisodeId = podcastEpisodeId;
    /// <summary>
    /// The episode id is part of the value, so lookups for different episodes get different
    /// TargetUri values.
    /// </summary>
    protected override string TargetUri => string.Empty + "GetDownloadedItemOfPodcastEpisodeLocalQuery_" + _podcastEpisodeId;

    protected override async Task<DownloadedItem> ExecuteLocalAsync()
    {
        return await DbConnectionAsync
            .Table<DownloadedItem>().Where(p => p.Guid == _podcastEpisodeId)
            .FirstOrDefaultAsync().ConfigureAwait(false);
    }
}
