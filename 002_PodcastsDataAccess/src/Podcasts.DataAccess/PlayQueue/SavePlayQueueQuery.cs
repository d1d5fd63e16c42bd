/*
 * Replaces the whole stored play queue with the given list. The constructor numbers the items 0,
 * 1, 2 and so on by list position. The save deletes every row and then inserts the list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SavePlayQueueQuery : LocalQuery<OperationResult>
{
    private readonly List<PlayQueueItem> _toSave;

    protected override string TargetUri => string.Empty;

    public SavePlayQueueQuery(List<PlayQueueItem> toSave)
    {
        _toSave = toSave;
        for (var i = 0; i < toSave.Count; i++)
        {
            toSave[i].Order = i;
        }
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        // Both steps share one transaction, so a failing insert rolls back the delete instead of
        // leaving the queue empty.
        await DbConnectionAsync.RunInTransactionAsync(connection =>
        {
            connection.DeleteAll<PlayQueueItem>();
            connection.InsertAll(_toSave, false);
        }).ConfigureAwait(false);

        return OperationResult.True;
    }
}
