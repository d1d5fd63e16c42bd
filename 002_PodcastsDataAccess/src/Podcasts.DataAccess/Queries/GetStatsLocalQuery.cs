/*
 * Builds a statistics snapshot from the local database by loading the home info rows, counting
 * seen episodes overall and within several date windows, ranking podcasts by episodes seen in the
 * last 30 days, and counting unseen episodes with a SQL join. The queries run one after another on
 * the same async connection, and their results are gathered into one StatsDto.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetStatsLocalQuery : LocalQuery<StatsDto>
{
    protected override string TargetUri => "GetStatsLocalQuery";

    public GetStatsLocalQuery()
    {
        DisableMemoryCache = true;
    }

    protected override async Task<StatsDto> ExecuteLocalAsync()
    {
        var infoOnHomes = await DbConnectionAsync.Table<InfoOnHome>().ToListAsync().ConfigureAwait(false);

        var episodeListenedCount = await DbConnectionAsync.Table<SeenEpisode>().CountAsync().ConfigureAwait(false);

        var now = DateTime.Now;

        var startDate = new DateTime(now.Year, now.Month, 1);
        // Subtracting one tick ends the window at the month's last instant, so the inclusive bound
        // excludes next month's first moment; for March this spans March 1 00:00 to March 31
        // 23:59:59.9999999.
        var endDate = startDate.AddMonths(1).AddTicks(-1);
        var episodeListenedThisMonthCount = await DbConnectionAsync.Table<SeenEpisode>()
            .Where(e => e.When >= startDate && e.When <= endDate).CountAsync().ConfigureAwait(false);

        // Same window shifted back one month; in January, AddMonths(-1) rolls back to December of
        // the previous year.
        startDate = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
        endDate = startDate.AddMonths(1).AddTicks(-1);
        var episodeListenedLastMonthCount = await DbConnectionAsync.Table<SeenEpisode>()
            .Where(e => e.When >= startDate && e.When <= endDate).CountAsync().ConfigureAwait(false);

        startDate = now.AddDays(-30);
        endDate = now;
        var episodeListenedLast30DaysCount = await DbConnectionAsync.Table<SeenEpisode>()
            .Where(e => e.When >= startDate).CountAsync().ConfigureAwait(false);

        startDate = new DateTime(now.Year, 1, 1);
        endDate = now.AddYears(1).AddDays(-1);
        var episodeListenedThisYearCount = await DbConnectionAsync.Table<SeenEpisode>()
            .Where(e => e.When >= startDate && e.When <= endDate).CountAsync().ConfigureAwait(false);

        // last picked
        startDate = now.AddDays(-30);
        endDate = now;
        var episodesLast30Days = await DbConnectionAsync.Table<SeenEpisode>()
            .Where(e => e.When >= startDate).ToListAsync().ConfigureAwait(false);

        // Each group holds that podcast's seen-episode rows, and the ordering puts the podcast
        // with the most seen episodes first.
        var topPicked = episodesLast30Days.GroupBy(ep => ep.PodcastId);
        topPicked = topPicked.OrderByDescending(g => g.Count());
        var listTopPicked = topPicked.ToList();

        // Counts episodes whose podcast row matches on FeedUrl and which have no SeenEpisode with
        // the same Guid; the left join plus the null check keeps only unseen episodes.
        var query = "select count(*) from PodcastEpisode ep inner join Podcast p on p.FeedUrl = ep.PodcastId left join SeenEpisode se on se.Guid = ep.Guid where se.Guid is null";
        var episodeToListenCount = await DbConnectionAsync.ExecuteScalarAsync<int>(query);

        return new StatsDto
        {
            InfoOnHome = infoOnHomes,
            EpisodeListenedCount = episodeListenedCount,
            EpisodeToListenCount = episodeToListenCount,
            EpisodeListenedThisMonthCount = episodeListenedThisMonthCount,
            EpisodeListenedLastMonthCount = episodeListenedLastMonthCount,
            EpisodeListenedLast30DaysCount = episodeListenedLast30DaysCount,
            EpisodeListenedThisYearCount = episodeListenedThisYearCount,
            PodcastCount = infoOnHomes.Count,
            PodcastFullyListened = infoOnHomes.Count(p => !p.HasNextEpisode),
            PodcastNotFullyListened = infoOnHomes.Count(p => p.HasNextEpisode),
            TopListenedEpisodesLast30Days = listTopPicked
        };
    }
}
