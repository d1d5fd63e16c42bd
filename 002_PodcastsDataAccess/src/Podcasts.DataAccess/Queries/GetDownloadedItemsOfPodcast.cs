/*
 * Reads DownloadedItem rows, either the whole table or only one podcast's rows.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class GetDownloadedItemsOfPodcast(string podcastId = null) : LocalQuery<List<DownloadedItem>>
{
    private readonly string _podcastId = podcastId;
    protected override string TargetUri => string.Empty;

    protected override async Task<List<DownloadedItem>> ExecuteLocalAsync()
    {
        var query = DbConnectionAsync.Table<DownloadedItem>();

        // A null or empty id, which is the default, returns every row; any other value keeps only
        // rows whose PodcastId equals it exactly.
        return string.IsNullOrEmpty(_podcastId)
            ? await query.ToListAsync().ConfigureAwait(false)
            : await query.Where(p => p.PodcastId == _podcastId).ToListAsync().ConfigureAwait(false);
    }
}
