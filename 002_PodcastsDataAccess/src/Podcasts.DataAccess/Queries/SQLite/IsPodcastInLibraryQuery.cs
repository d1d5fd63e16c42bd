/*
 * Checks whether the local library already holds a podcast with the same FeedUrl as the given
 * podcast and reports the answer as an OperationResult.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class IsPodcastInLibraryAsync : LocalQuery<OperationResult>
{
    private readonly Podcast _podcast;

    protected override string TargetUri => "unused";

    public IsPodcastInLibraryAsync(Podcast podcast)
    {
        _podcast = podcast;
        DisableRemoteReading = true;
        DisableWriteToPersistentCache = true;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        Podcast result = await DbConnectionAsync.Table<Podcast>().Where(p => p.FeedUrl == _podcast.FeedUrl).FirstOrDefaultAsync().ConfigureAwait(false);

        // Only presence counts: a stored row with an equal FeedUrl yields true, and no row yields
        // false.
        return new OperationResult { Result = result != null };
    }
}
