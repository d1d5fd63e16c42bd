/*
 * Computes live, without storing, each podcast's newest aired episode whether seen or not, with
 * its unseen-episode count.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.DataAccess;
public class GetLastAiredEpisodeByPodcastLocalQuery : LocalQuery<List<InfoOnHome>>
{
    protected override string TargetUri => nameof(GetLastAiredEpisodeByPodcastLocalQuery);

    public GetLastAiredEpisodeByPodcastLocalQuery()
    {
        // Results are never served from the memory cache, so each call reflects current tables.
        DisableMemoryCache = true;
    }

    protected override async Task<List<InfoOnHome>> ExecuteLocalAsync()
    {
        return await Task.Run(() =>
        {
            var conn = DbConnectionAsync.GetConnection();

            using (conn.Lock())
            {
                // DateLastAiredEpisode is the newest date over all episodes; EpisodeLeft counts
                // those without a SeenEpisode row.
                var sql = @"SELECT pe.Title, pod.Title as PodcastTitle, a.PodcastId, pod.Image600, a.EpisodeLeft, pe.Guid, pe.Date  from 
  (
  Select ep.PodcastId as PodcastId, MAX(ep.[Date] ) AS DateLastAiredEpisode, COUNT(case when se.[when] is Null then 0 else null end) as EpisodeLeft 
  from PodcastEpisode ep 
  left outer join SeenEpisode se on se.Guid=ep.Guid 
  group by ep.PodcastId
  
  ) a
  left JOIN PodcastEpisode pe ON a.PodcastId = pe.PodcastId AND pe.Date = DateLastAiredEpisode 
  JOIN Podcast pod ON a.PodcastId = pod.Feedurl";

                // Episodes sharing the newest date would duplicate a podcast; only the first row
                // per PodcastId stays.
                var infoOnHomes = conn.Query<InfoOnHome>(sql).ToList().Distinct(new InfoOnHomeComparer()).ToList();

                foreach (var item in infoOnHomes)
                {
                    // Rows whose left join found no episode get a generated 32-digit hex id.
                    if (item.Guid is null)
                        item.Guid = Guid.NewGuid().ToString("N");
                }

                return infoOnHomes;
            }
        });
    }
}
