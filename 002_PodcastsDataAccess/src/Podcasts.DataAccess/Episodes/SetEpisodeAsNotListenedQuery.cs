/*
 * Marks one episode as not listened by deleting its seen record by primary key inside a
 * transaction, then clears cached listened-episode results. An id with no record deletes nothing
 * and still reports success.
 */
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SetEpisodeAsNotListenedQuery : LocalQuery<OperationResult>
{
    private readonly string _episodeId;

    protected override string TargetUri => string.Empty;

    public SetEpisodeAsNotListenedQuery(string episodeId)
    {
        _episodeId = episodeId;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        await DbConnectionAsync.RunInTransactionAsync(connection =>
            connection.Delete<SeenEpisode>(_episodeId)).ConfigureAwait(false);

        ClearMemoryCacheForQueryType<GetListenedEpisodesOfPodcastQuery>();

        return OperationResult.True;
    }
}
