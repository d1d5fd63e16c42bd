/*
 * Deletes the library row whose FeedUrl equals the given string and reports whether anything was
 * removed.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class RemovePodcastFromLibraryQuery : LocalQuery<OperationResult>
{
    private readonly string _feedUrl;

    protected override string TargetUri => "unused";

    public RemovePodcastFromLibraryQuery(string feedUrl)
    {
        _feedUrl = feedUrl;
    }

    protected override async Task<OperationResult> ExecuteLocalAsync()
    {
        // Only the first matching row is fetched, so if several rows share this FeedUrl, one call
        // deletes just one of them.
        Podcast podcast = await DbConnectionAsync.Table<Podcast>().Where(p => p.FeedUrl == _feedUrl).FirstOrDefaultAsync().ConfigureAwait(false);

        if (podcast != null)
        {
            await DbConnectionAsync.DeleteAsync(podcast).ConfigureAwait(false);

            return OperationResult.True;
        }

        // When nothing matches, the table is left unchanged and the result is False.
        return OperationResult.False;
    }
}
