/*
 * Lists the local path and Guid of downloaded episodes that have no seen record, by running one
 * SQL join against the local database on each local execution.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetNotSeenAndDownloadedItemsQuery : StandardQueryBase<List<DownloadedItem>>
{
    /// <summary>
    /// A new Guid is generated on every read, so no two reads return the same key.
    /// </summary>
    protected override string TargetUri => $"GetSeenAndDownloadedItemsQuery_{Guid.NewGuid().ToString("N")}";

    public GetNotSeenAndDownloadedItemsQuery()
    {
        DisableReadFromCache = false;
        DisableWriteToPersistentCache = true;
    }

    protected override Task<List<DownloadedItem>> ExecuteRemoteAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    protected override Task<List<DownloadedItem>> ExecuteLocalAsync()
    {
        // The left join plus the null test on When keeps episodes lacking a SeenEpisode row, and
        // the inner join drops episodes without a DownloadedItem row.
        var query = @"select di.LocalPath,di.Guid from PodcastEpisode pe 
             left join SeenEpisode se on se.Guid = pe.Guid 
             inner join DownloadedItem di on di.Guid = pe.Guid 
             where se.[When] is null";
        return DbConnectionAsync.QueryAsync<DownloadedItem>(query);
    }

    protected override Task SaveLocalAsync(List<DownloadedItem> toSave)
    {
        throw new NotImplementedException();
    }
}
