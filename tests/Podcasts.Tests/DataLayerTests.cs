/*
 * Exercises the data-access queries directly against the test SQLite database, with no UI
 * involved. The tests cover the schema the migrations reach, the home rows computed for library
 * podcasts, listened and not-listened marks with their history origin, the play queue round trip
 * and the listening stats. The database is shared with the other tests, so counts are compared to
 * a value read before the changes, and the play queue is emptied again at the end.
 */
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;

namespace Podcasts.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task MigrationsCreateEveryTableAtTheLastVersion()
    {
        TestData.EnsureDatabase();
        await new GetPlayQueueQuery().ExecuteAsync();

        // The migrations leave the schema at user_version 17; a new migration means raising this
        // number.
        Assert.Equal(17, await TestData.Db.ExecuteScalarAsync<int>("PRAGMA user_version"));
        var tables = await TestData.Db.QueryScalarsAsync<string>("select name from sqlite_master where type='table'");
        // A subset check, not equality, so tables added later don't break this test.
        Assert.Subset(tables.ToHashSet(), new HashSet<string> { "Podcast", "PodcastEpisode", "PlayQueueItem", "DownloadedItem", "SeenEpisode", "InfoOnHome", "PodcastSettings" });
    }

    [Fact]
    public async Task PodcastOfTheLibraryShowsOnHomeWithItsEpisodesLeft()
    {
        var (podcast, episodes) = await TestData.AddPodcastAsync(3);
        // A podcast with no episodes covers the empty case: its home row must still exist, with 0
        // left and no next episode.
        var (empty, _) = await TestData.AddPodcastAsync(0);

        // The home rows are computed first, then read back through the local query.
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        var home = await new GetInfoOnHomeLocalQuery().ExecuteAsync();

        var row = Assert.Single(home, h => h.PodcastId == podcast.FeedUrl);
        Assert.Equal(3, row.EpisodeLeft);
        Assert.True(row.HasNextEpisode);
        Assert.Equal(podcast.Title, row.PodcastTitle);
        Assert.Equal(episodes[0].Guid, row.Guid); // the newest episode not listened
        var emptyRow = Assert.Single(home, h => h.PodcastId == empty.FeedUrl);
        Assert.Equal(0, emptyRow.EpisodeLeft);
        Assert.False(emptyRow.HasNextEpisode);
        Assert.True(await new IsPodcastInLibraryAsync(podcast).ExecuteAsync() is { Result: true });
    }

    [Fact]
    public async Task ListenedAndNotListenedMoveTheCountsAndTheHistory()
    {
        var (podcast, episodes) = await TestData.AddPodcastAsync(3);
        // Recomputes the home rows on each call, so each count reflects the marks made just
        // before.
        async Task<int> EpisodesLeftAsync() =>
            (await new CreateInfoOnHomeQuery().ExecuteAsync()).Single(h => h.PodcastId == podcast.FeedUrl).EpisodeLeft;

        // Marking one of the 3 episodes as listened by the player leaves 3 - 1 = 2. The history
        // keeps the origin, so the episode appears under Player and not under User.
        await new SetEpisodeAsListenedQuery(new SeenEpisode(episodes[2].Guid, podcast.FeedUrl, ListenedOrigin.Player)).ExecuteAsync();
        Assert.Equal(2, await EpisodesLeftAsync());
        Assert.Contains(await new GetPlayHistoryLocalQuery(ListenedOrigin.Player).ExecuteAsync(), e => e.Guid == episodes[2].Guid);
        Assert.DoesNotContain(await new GetPlayHistoryLocalQuery(ListenedOrigin.User).ExecuteAsync(), e => e.Guid == episodes[2].Guid);

        // Undoing the mark brings the count back to 3 and removes the episode from the history of
        // every origin, which a null origin asks for.
        await new SetEpisodeAsNotListenedQuery(episodes[2].Guid).ExecuteAsync();
        Assert.Equal(3, await EpisodesLeftAsync());
        Assert.DoesNotContain(await new GetPlayHistoryLocalQuery(null).ExecuteAsync(), e => e.Guid == episodes[2].Guid);

        // all but the one in the play queue
        await new SavePlayQueueQuery([new PlayQueueItem(podcast, episodes[0])]).ExecuteAsync();
        // episodes[0] is in the play queue, so only the other two are marked: 1 left. Both marks
        // are recorded with the User origin, and the podcast is not yet fully listened.
        await new SetAllEpisodesOfPodcastAsListenedQuery(podcast.FeedUrl, includeTheOneInThePlayQueue: false).ExecuteAsync();
        Assert.Equal(1, await EpisodesLeftAsync());
        Assert.Equal(2, (await new GetPlayHistoryLocalQuery(ListenedOrigin.User).ExecuteAsync()).Count(e => e.PodcastId == podcast.FeedUrl));
        Assert.False((await new IsPodcastFullyListenedQuery(podcast.FeedUrl).ExecuteAsync()).Result);

        // Including the queued episode marks all 3, leaving 0 and a fully listened podcast.
        await new SetAllEpisodesOfPodcastAsListenedQuery(podcast.FeedUrl, includeTheOneInThePlayQueue: true).ExecuteAsync();
        Assert.Equal(0, await EpisodesLeftAsync());
        Assert.True((await new IsPodcastFullyListenedQuery(podcast.FeedUrl).ExecuteAsync()).Result);

        await new SetAllEpisodesOfPodcastAsNotListenedQuery(podcast.FeedUrl).ExecuteAsync();
        Assert.Equal(3, await EpisodesLeftAsync());
        // Empties the play queue so the following tests start without these items.
        await new SavePlayQueueQuery([]).ExecuteAsync();
    }

    [Fact]
    public async Task PlayQueueReloadsInOrderWithPositions()
    {
        var (podcast, episodes) = await TestData.AddPodcastAsync(3);
        // The queue is saved in the order 2, 0, 1. The middle item, episodes[0], is given true,
        // which the reload below reads back as IsDownloaded.
        await new SavePlayQueueQuery([new(podcast, episodes[2]), new(podcast, episodes[0], true), new(podcast, episodes[1])]).ExecuteAsync();
        // The position 125 is saved for episodes[0], which sits at index 1 of the queue.
        await new SavePlayQueueItemPositionQuery().SaveAsync(episodes[0].Guid, 125);

        var queue = await new GetPlayQueueQuery().ExecuteAsync();

        // The reload keeps the saved order and numbers it 0, 1, 2 from the list position.
        Assert.Equal([episodes[2].Guid, episodes[0].Guid, episodes[1].Guid], queue.Select(q => q.Id));
        Assert.Equal([0, 1, 2], queue.Select(q => q.Order));
        Assert.Equal(125, queue[1].CurrentPosition);
        Assert.NotNull(queue[1].LastCurrentPositionSave);
        Assert.True(queue[1].IsDownloaded);
        Assert.Equal(1800, queue[0].Duration);
        Assert.Equal(episodes[2].MediaUrl, queue[0].ToFakePodcastEpisode().MediaUrl);
        await new SavePlayQueueQuery([]).ExecuteAsync();
    }

    [Fact]
    public async Task StatsCountWhatWasListened()
    {
        // Counts are taken before the changes because the shared database may already hold
        // listened episodes from other tests; only the difference of 2 is checked.
        var before = await new GetStatsLocalQuery().ExecuteAsync();
        var (podcast, episodes) = await TestData.AddPodcastAsync(4);
        await new SetEpisodeAsListenedQuery(new SeenEpisode(episodes[0].Guid, podcast.FeedUrl, ListenedOrigin.Player)).ExecuteAsync();
        await new SetEpisodeAsListenedQuery(new SeenEpisode(episodes[1].Guid, podcast.FeedUrl, ListenedOrigin.User)).ExecuteAsync();
        await new CreateInfoOnHomeQuery().ExecuteAsync();

        var stats = await new GetStatsLocalQuery().ExecuteAsync();

        Assert.Equal(before.EpisodeListenedCount + 2, stats.EpisodeListenedCount);
        Assert.Equal(before.EpisodeListenedLast30DaysCount + 2, stats.EpisodeListenedLast30DaysCount);
        Assert.Equal(before.EpisodeListenedThisYearCount + 2, stats.EpisodeListenedThisYearCount);
        // Both marks count here, whatever their origin (Player and User), and they are grouped
        // under the podcast's feed url.
        Assert.Equal(2, stats.TopListenedEpisodesLast30Days.Single(g => g.Key == podcast.FeedUrl).Count());
        // Every home row is a library podcast, and a podcast is not fully listened when its row
        // has at least one episode left.
        Assert.Equal(stats.InfoOnHome.Count, stats.PodcastCount);
        Assert.Equal(stats.PodcastNotFullyListened, stats.InfoOnHome.Count(i => i.EpisodeLeft > 0));
    }
}
