/*
 * Marks every episode of a podcast as not listened by deleting all seen records with its podcast
 * id in one delete. It then clears cached GetListenedEpisodesOfPodcastQuery results so later reads
 * see the change.
 */
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SetAllEpisodesOfPodcastAsNotListenedQuery : LocalQuery<OperationResult>
{
    private readonly string _podcastId;

    protected override string TargetUri => string.Empty;

    public SetAllEpisodesOfPodcastAsNotListenedQuery(string podcastId)
    {
        _podcastId = podcastId;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        await
            (from se in DbConnectionAsync.Table<SeenEpisode>()
             where se.PodcastId == _podcastId
             select se)
            .DeleteAsync().ConfigureAwait(false);

        ClearMemoryCacheForQueryType<GetListenedEpisodesOfPodcastQuery>();

        return OperationResult.True;
    }
}
