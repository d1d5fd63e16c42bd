/*
 * Deletes one DownloadedItem by primary key inside a transaction, then calls
 * ClearMemoryCacheForQueryType for the three query types that read that table.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class DeleteDownloadItemQuery(string toDeleteId) : LocalQuery<OperationResult>
{
    private readonly string _toDeleteId = toDeleteId;
    protected override string TargetUri => string.Empty;

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        // If no row has that key, nothing is deleted and the query still returns
        // OperationResult.True.
        await DbConnectionAsync
            .RunInTransactionAsync(obj => { obj.Delete<DownloadedItem>(_toDeleteId); })
            .ConfigureAwait(false);

        ClearMemoryCacheForQueryType<GetDownloadedItemsOfPodcast>();
        ClearMemoryCacheForQueryType<GetSeenAndDownloadedItemsQuery>();
        ClearMemoryCacheForQueryType<GetDownloadedItemOfPodcastEpisodeLocalQuery>();

        return OperationResult.True;
    }
}
