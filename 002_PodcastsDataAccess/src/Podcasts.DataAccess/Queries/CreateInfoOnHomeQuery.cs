/*
 * Rebuilds the stored home-screen summary, one InfoOnHome row per podcast, and returns it. Under
 * the connection lock, an aggregate SQL query picks each podcast's newest unseen episode, its
 * count of unseen episodes and its latest seen time. The latest play-queue position save per
 * podcast is then merged in, missing Guids are filled, and placeholder rows are added for podcasts
 * with no row yet. The table is then replaced, and the memory cache of GetInfoOnHomeLocalQuery is
 * cleared. InfoOnHomeComparer removes duplicate rows by PodcastId here and in
 * GetLastAiredEpisodeByPodcastLocalQuery.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;
public class CreateInfoOnHomeQuery : LocalQuery<List<InfoOnHome>>
{
    protected override string TargetUri => nameof(CreateInfoOnHomeQuery);

    protected override Task<List<InfoOnHome>> ExecuteLocalAsync()
    {
        return PerformWorkAsync();
    }

    /// <summary>
    /// Static so it can be called without a query instance; the synchronous database work runs
    /// inside Task.Run.
    /// </summary>
    internal static Task<List<InfoOnHome>> PerformWorkAsync()
    {
        return Task.Run(() =>
        {
            var conn = DbConnectionAsync.GetConnection();

            using (conn.Lock())
            {
                var podcasts = conn.Table<Podcast>().ToList();
                // In subquery a, EpisodeLeft counts unseen episodes, because COUNT skips the NULL
                // produced for seen ones, and DateLastEpisode is the newest unseen date. With
                // SQLite's multi-argument MAX, any NULL argument yields NULL, so a play-queue item
                // with a saved position blanks LastSeenEpisodeTime for the merge below.
                string sql = $"SELECT " +
             $"   MAX(CASE WHEN pqi.[LastCurrentPositionSave] IS NULL THEN 0 ELSE NULL END , a.LastSeenEpisodeTime) AS LastSeenEpisodeTime, " +
             $"   pe.*, pod.Title as PodcastTitle, a.PodcastId, pod.Image600, a.EpisodeLeft, ps.IsSynchronizationPaused " +
             $" FROM " +
             $" ( " +
             $" select ep.PodcastId as PodcastId,MAX(se.[When]) AS LastSeenEpisodeTime, MAX(case when se.[When] is null then ep.Date else null end) AS DateLastEpisode, COUNT(case when se.[when] is Null then 0 else null end) as EpisodeLeft " +
             $" FROM PodcastEpisode ep " +
             $" LEFT OUTER JOIN SeenEpisode se ON se.Guid=ep.Guid  " +
             $" GROUP BY ep.PodcastId " +
             $" ) a " +
             $" LEFT JOIN PodcastEpisode pe ON a.PodcastId = pe.PodcastId AND pe.Date = DateLastEpisode" +
             $" JOIN Podcast pod ON a.PodcastId = pod.FeedUrl " +
             $" LEFT JOIN PlayQueueItem pqi ON pqi.Id = pe.Guid " +
             $" LEFT JOIN PodcastSettings ps ON pod.FeedUrl = ps.Id";
                // Several episodes sharing the newest date give several rows; Distinct keeps the
                // first per PodcastId.
                var listSql = conn.Query<InfoOnHome>(sql).ToList().Distinct(new InfoOnHomeComparer()).ToList();

                // Latest saved playback position per podcast, merged so LastSeenEpisodeTime
                // becomes the later of seen time and position save. For example, seen at 10:00 and
                // saved at 11:00 gives 11:00.
                foreach (var item in conn.Query<InfoOnHome>("SELECT MAX(LastCurrentPositionSave) AS LastSeenEpisodeTime,PodcastId FROM PlayQueueItem WHERE LastCurrentPositionSave IS NOT NULL  group by PodcastId").ToList().Distinct(new InfoOnHomeComparer()).ToList())
                {
                    if (item.PodcastId is not null)
                    {
                        if (item.LastSeenEpisodeTime is not null)
                        {
                            InfoOnHome? elementToCompare = listSql.FirstOrDefault(i => i.PodcastId == item.PodcastId);

                            if (elementToCompare is not null)
                            {
                                if (elementToCompare.LastSeenEpisodeTime is null)
                                    elementToCompare.LastSeenEpisodeTime = item.LastSeenEpisodeTime;
                                else if (item.LastSeenEpisodeTime.Value.Ticks > elementToCompare.LastSeenEpisodeTime.Value.Ticks)
                                    elementToCompare.LastSeenEpisodeTime = item.LastSeenEpisodeTime;
                            }
                        }
                    }
                }

                foreach (var item in listSql)
                {
                    // When every episode is seen, DateLastEpisode is NULL, so the left join finds
                    // no episode and Guid comes back null.
                    if (item.Guid is null)
                        item.Guid = Guid.NewGuid().ToString("N");
                }

                foreach (var podcast in podcasts.Where(a => a?.FeedUrl is not null))
                {
                    // Matching ignores case here, unlike the SQL join and the comparer.
                    if (listSql.All(i => i.PodcastId?.Equals(podcast.FeedUrl, StringComparison.OrdinalIgnoreCase) != true))
                    {
                        listSql.Add(new InfoOnHome
                        {
                            PodcastTitle = podcast.Title,
                            PodcastId = podcast.FeedUrl,
                            Guid = Guid.NewGuid().ToString("N"),
                            EpisodeLeft = 0,
                            Date = DateTime.Now.AddYears(-70),
                            Image600 = podcast.Image600
                        });
                    }
                }

                // Replaced wholesale, so rows of removed podcasts disappear too.
                conn.DeleteAll<InfoOnHome>();

                conn.InsertAll(listSql);

                // Otherwise GetInfoOnHomeLocalQuery could return its cached rows from before this
                // rebuild.
                StandardQueryBase.ClearMemoryCacheForQueryType<GetInfoOnHomeLocalQuery>();

                return listSql;
            }
        });
    }
}

class InfoOnHomeComparer : IEqualityComparer<InfoOnHome>
{
    public bool Equals(InfoOnHome x, InfoOnHome y)
    {
        // Plain string equality, so it is case-sensitive; two null ids count as equal.
        return x?.PodcastId == y?.PodcastId;
    }

    public int GetHashCode(InfoOnHome obj)
    {
        // Null ids all hash to 1, consistent with Equals treating them as equal.
        if(obj?.PodcastId is null)
        {
            return 1;
        }
        return obj.PodcastId.GetHashCode();
    }
}
