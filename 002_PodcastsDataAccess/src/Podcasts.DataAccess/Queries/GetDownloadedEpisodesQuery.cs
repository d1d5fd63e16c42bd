/*
 * Returns the episodes that have a DownloadedItem row with the same Guid; the inner join leaves
 * out episodes that were never downloaded.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetDownloadedEpisodesQuery : LocalQuery<List<PodcastEpisode>>
{
    protected override Task<List<PodcastEpisode>> ExecuteLocalAsync()
    {
        const string q = "select pe.* from PodcastEpisode pe " +
                         " inner join DownloadedItem di on di.Guid = pe.Guid ";
        return DbConnectionAsync.QueryAsync<PodcastEpisode>(q);
    }

    /// <summary>
    /// Initialized once, so each instance keeps one random TargetUri and no two instances share it.
    /// </summary>
    protected override string TargetUri { get; } = $"{nameof(GetDownloadedEpisodesQuery)}_{Guid.NewGuid():N}";
}
