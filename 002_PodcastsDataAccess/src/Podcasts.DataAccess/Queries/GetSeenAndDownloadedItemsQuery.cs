/*
 * Finds downloads of episodes that were marked seen more than 12 hours ago, returning only the
 * LocalPath and Guid of each.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetSeenAndDownloadedItemsQuery : LocalQuery<List<DownloadedItem>>
{
    /// <summary>
    /// Expression-bodied, so each read of TargetUri builds a new Guid and the value never repeats.
    /// </summary>
    protected override string TargetUri => $"{nameof(GetSeenAndDownloadedItemsQuery)}_{Guid.NewGuid():N}";

    protected override Task<List<DownloadedItem>> ExecuteLocalAsync()
    {
        const string q = "select di.LocalPath,di.Guid from PodcastEpisode pe " +
                         " inner join SeenEpisode se on se.Guid = pe.Guid " +
                         " inner join DownloadedItem di on di.Guid = pe.Guid " +
                         " where se.[When] < ?";
        // The cutoff is passed as ticks, so When must be stored as ticks. An episode seen 13 hours
        // ago has fewer ticks than the cutoff and is returned, while one seen 11 hours ago is not.
        return DbConnectionAsync.QueryAsync<DownloadedItem>(q, DateTime.UtcNow.AddHours(-12).Ticks);
    }
}
