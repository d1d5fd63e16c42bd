/*
 * Loads the whole play queue sorted by each item's Order. SavePlayQueueQuery sets Order from list
 * position, so the saved sequence comes back unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetPlayQueueQuery : LocalQuery<List<PlayQueueItem>>
{
    protected override string TargetUri => nameof(GetPlayQueueQuery);

    protected override Task<List<PlayQueueItem>> ExecuteLocalAsync()
    {
        return DbConnectionAsync.Table<PlayQueueItem>().OrderBy(a => a.Order).ToListAsync();
    }
}
