/*
 * Saves one play-queue item with insert-or-replace. It first stamps LastCurrentPositionSave with
 * local time on the passed object itself, so the stored row records when it was last written.
 */
using System;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SavePlayQueueItemQuery : LocalQuery<OperationResult>
{
    private readonly PlayQueueItem _toSave;

    protected override string TargetUri => string.Empty;

    public SavePlayQueueItemQuery(PlayQueueItem toSave)
    {
        _toSave = toSave;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        _toSave.LastCurrentPositionSave = DateTime.Now;

        await DbConnectionAsync.InsertOrReplaceAsync(_toSave).ConfigureAwait(false);

        return OperationResult.True;
    }
}
