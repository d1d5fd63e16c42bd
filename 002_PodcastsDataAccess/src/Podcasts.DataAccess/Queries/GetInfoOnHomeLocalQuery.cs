/*
 * Returns the stored InfoOnHome rows as last written by CreateInfoOnHomeQuery, without recomputing
 * anything.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;
public class GetInfoOnHomeLocalQuery : LocalQuery<List<InfoOnHome>>
{
    protected override string TargetUri => nameof(GetInfoOnHomeLocalQuery);

    protected override Task<List<InfoOnHome>> ExecuteLocalAsync()
    {
        return
            DbConnectionAsync.Table<InfoOnHome>().ToListAsync();
    }
}
