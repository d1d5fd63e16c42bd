/*
 * Returns every stored podcast settings row as one list. It falls back to an empty list when the
 * table read yields null, so callers never receive null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetAllPodcastSettingsLocalQuery : LocalQuery<List<PodcastSettings>>
{
    protected override string TargetUri => "GetAllPodcastSettingsLocalQuery_ALL";

    protected override async Task<List<PodcastSettings>> ExecuteLocalAsync()
    {
        var settings = await DbConnectionAsync.Table<PodcastSettings>().ToListAsync().ConfigureAwait(false);

        return settings ?? new List<PodcastSettings>();
    }
}
