/*
 * Lists episodes whose podcast still has a Podcast row, newest first, with an IsListened value
 * taken from SeenEpisode; the constructor flag chooses between dropping listened episodes and
 * marking them.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetAllEpisodesListLocalQuery : LocalQuery<List<PodcastEpisodeWithoutDescription>>
{
    private readonly bool _hideListenedEpisodes;
    protected override string TargetUri => nameof(GetAllEpisodesListLocalQuery);

    public GetAllEpisodesListLocalQuery(bool hideListenedEpisodes)
    {
        DisableMemoryCache = true;
        _hideListenedEpisodes = hideListenedEpisodes;
    }

    protected override async Task<List<PodcastEpisodeWithoutDescription>> ExecuteLocalAsync()
    {
        IEnumerable<PodcastEpisodeWithoutDescription> query;
        if (_hideListenedEpisodes)
        {
            // The left join keeps every episode, and where se.PodcastId is null then leaves only
            // those with no SeenEpisode row, so IsListened can be the constant 0.
            const string q = "select ep.*, 0 as IsListened from PodcastEpisode ep " +
                             " inner join Podcast p on p.FeedUrl = ep.PodcastId " +
                             " left join SeenEpisode se on se.Guid = ep.Guid " +
                             " where se.PodcastId is null " +
                             " order by ep.Date desc";
            query = await DbConnectionAsync.QueryAsync<PodcastEpisodeWithoutDescription>(q);
        }
        else
        {
            // No rows are filtered here: the boolean yields 1 for an episode with a matching
            // SeenEpisode row and 0 otherwise. In both branches the inner join drops episodes
            // whose PodcastId matches no Podcast FeedUrl.
            const string q2 = "select ep.*, se.PodcastId is not null as IsListened from PodcastEpisode ep " +
                              " inner join Podcast p on p.FeedUrl = ep.PodcastId " +
                              " left join SeenEpisode se on se.Guid = ep.Guid " +
                              " order by ep.Date desc ";
            query = await DbConnectionAsync.QueryAsync<PodcastEpisodeWithoutDescription>(q2);
        }

        return query.ToList();
    }
}
