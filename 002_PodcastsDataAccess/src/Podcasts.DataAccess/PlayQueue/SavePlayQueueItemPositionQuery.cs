/*
 * Writes a play-queue item's playback position and save time straight to its row by id.
 * ExecuteLocalAsync does nothing and just reports success, so callers must use SaveAsync.
 */
using System.Threading.Tasks;
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SavePlayQueueItemPositionQuery : LocalQuery<OperationResult>
{
    protected override string TargetUri => string.Empty;

    protected override Task<OperationResult> ExecuteLocalAsync()
    {
        return Task.FromResult(OperationResult.True);
    }

    public async Task SaveAsync(string id, long position)
    {
        var query = $"UPDATE {nameof(PlayQueueItem)} SET CurrentPosition = {position}, LastCurrentPositionSave={System.DateTime.Now.Ticks} WHERE Id=?";
        // Holding _DbQueryAsyncLock keeps this update from running alongside other code that takes
        // the same lock.
        using (await _DbQueryAsyncLock.LockAsync().ConfigureAwait(false))
        {
            await DbConnectionAsync.ExecuteAsync(query, id).ConfigureAwait(false);
        }
    }
}
