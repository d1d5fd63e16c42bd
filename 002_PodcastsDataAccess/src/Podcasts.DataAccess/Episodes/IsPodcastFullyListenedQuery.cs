/*
 * Answers whether every stored episode of a podcast has a seen record. It loads the podcast's
 * episode Guids and its seen Guids in two queries, then compares the two lists in memory.
 */
using System.Linq;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;

namespace Podcasts.DataAccess;

public class IsPodcastFullyListenedQuery : LocalQuery<OperationResult<bool>>
{
    private readonly string _podcastId;

    protected override string TargetUri => string.Empty;

    public IsPodcastFullyListenedQuery(string podcastId)
    {
        _podcastId = podcastId;
    }

    protected override async Task<OperationResult<bool>> ExecuteLocalAsync()
    {
        var allPodcastEpisodesSql = "SELECT Guid FROM PodcastEpisode WHERE PodcastId=?";

        var allEpisodeIds = await DbConnectionAsync.QueryAsync<PodcastEpisodeId>(allPodcastEpisodesSql, _podcastId).ConfigureAwait(false);

        var seenPodcastEpisodesSql = "SELECT Guid FROM SeenEpisode WHERE PodcastId=?";

        var seenEpisodes = await DbConnectionAsync.QueryAsync<PodcastEpisodeId>(seenPodcastEpisodesSql, _podcastId).ConfigureAwait(false);

        // Returns false at the first episode with no seen match. A podcast with no stored episodes
        // yields true because the loop never runs.
        foreach (var podcastEpisodeId in allEpisodeIds)
        {
            if (!seenEpisodes.Any(seen => seen.Guid == podcastEpisodeId.Guid))
            {
                return OperationResult.From(false);
            }
        }

        return OperationResult.From(true);
    }
}

/// <summary>
/// A row shape with only Guid, so the Guid-only selects map without loading full rows.
/// </summary>
public class PodcastEpisodeId
{
    public string Guid { get; set; }
}
