/*
 * Records one episode as listened with insert-or-replace, so saving an episode that is already
 * seen overwrites its record instead of adding a second one. It then drops cached listened-episode
 * results.
 */
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SetEpisodeAsListenedQuery : LocalQuery<OperationResult>
{
    private readonly SeenEpisode _toSave;

    protected override string TargetUri => string.Empty;

    public SetEpisodeAsListenedQuery(SeenEpisode toSave)
    {
        _toSave = toSave;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        await DbConnectionAsync.InsertOrReplaceAsync(_toSave).ConfigureAwait(false);

        ClearMemoryCacheForQueryType<GetListenedEpisodesOfPodcastQuery>();

        return OperationResult.True;
    }
}
