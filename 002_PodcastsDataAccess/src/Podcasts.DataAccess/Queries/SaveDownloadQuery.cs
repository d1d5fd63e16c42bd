/*
 * Inserts a DownloadedItem or overwrites the row with the same key, then calls
 * ClearMemoryCacheForQueryType for the three query types that read that table.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SaveDownloadQuery(DownloadedItem toSave) : LocalQuery<OperationResult>
{
    private readonly DownloadedItem _toSave = toSave;
    protected override string TargetUri => string.Empty;

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        await DbConnectionAsync.InsertOrReplaceAsync(_toSave).ConfigureAwait(false);

        // These calls come after the awaited write, so they run only once the row is stored; a
        // failing write throws before reaching them.
        ClearMemoryCacheForQueryType<GetDownloadedItemsOfPodcast>();
        ClearMemoryCacheForQueryType<GetSeenAndDownloadedItemsQuery>();
        ClearMemoryCacheForQueryType<GetDownloadedItemOfPodcastEpisodeLocalQuery>();

        return OperationResult.True;
    }
}
