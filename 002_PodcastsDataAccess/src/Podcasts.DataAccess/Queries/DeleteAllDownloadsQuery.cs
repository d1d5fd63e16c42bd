/*
 * Removes every DownloadedItem row, then calls ClearMemoryCacheForQueryType for the three query
 * types that read that table, and reports success.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class DeleteAllDownloadsQuery : LocalQuery<OperationResult>
{
    protected override string TargetUri => nameof(DeleteAllDownloadsQuery);

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        // The always-true predicate matches every row, so the whole table is emptied.
        await DbConnectionAsync.Table<DownloadedItem>().DeleteAsync(di => true).ConfigureAwait(false);

        ClearMemoryCacheForQueryType<GetDownloadedItemsOfPodcast>();
        ClearMemoryCacheForQueryType<GetSeenAndDownloadedItemsQuery>();
        ClearMemoryCacheForQueryType<GetDownloadedItemOfPodcastEpisodeLocalQuery>();

        return OperationResult.True;
    }
}
