/*
 * Adds a podcast to the local library unless a stored row already has its FeedUrl, and returns the
 * given podcast in both cases.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class InsertPodcastInLibraryQuery : LocalQuery<Podcast>
{
    private readonly Podcast _podcast;

    protected override string TargetUri => "unused";

    public InsertPodcastInLibraryQuery(Podcast podcast)
    {
        _podcast = podcast;
    }

    protected override async Task<Podcast> ExecuteLocalAsync()
    {
        var existingPodcast = await DbConnectionAsync.Table<Podcast>().Where(p => p.FeedUrl == _podcast.FeedUrl).FirstOrDefaultAsync().ConfigureAwait(false);

        if (existingPodcast == null)
        {
            await DbConnectionAsync.InsertAsync(_podcast).ConfigureAwait(false);
        }

        // When a stored row matched, this is still the caller's object and not the stored row, so
        // its values may differ from what is saved.
        return _podcast;
    }
}
