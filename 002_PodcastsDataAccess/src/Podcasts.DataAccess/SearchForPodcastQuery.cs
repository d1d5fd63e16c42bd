/*
 * Runs a keyword search against the iTunes search API restricted to podcasts and maps the response
 * to Podcast objects. The query string comes from GetParameters filled in the constructor. Cache
 * reads and persistent writes are disabled, and the local overrides only pause an attached
 * debugger.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.DataAccess.Search;
using Podcasts.Domain;

namespace Podcasts.DataAccess;

public class SearchForPodcastQuery : StandardQueryBase<List<Podcast>>
{
    private readonly int _limit;

    protected override string TargetUri => "https://itunes.apple.com/search";

    public SearchForPodcastQuery(string keywords, string country = "US", int limit = 100)
    {
        // Set before any parameters are added, as the base class reads this flag when it encodes
        // the query string.
        DoNotEscapePlusSign = true;
        GetParameters.Add("media", "podcast");
        GetParameters.Add("term", keywords);
        GetParameters.Add("country", country);
        GetParameters.Add("limit", limit.ToString());
        DisableReadFromCache = true;
        DisableWriteToPersistentCache = true;
        _limit = limit;
    }

    protected override async Task<List<Podcast>> ExecuteRemoteAsync(CancellationToken cancellationToken)
    {
        var result = await ExecuteGetAsync<SearchResponseDTO>(cancellationToken).ConfigureAwait(false);
        // The same limit sent to the server is passed on to the conversion.
        return result.ToPodcastList(_limit);
    }

    protected override Task<List<Podcast>> ExecuteLocalAsync()
    {
        // Nothing is stored locally, so an empty list is returned after the debugger break.
        if (Debugger.IsAttached)
            Debugger.Break();
        return Task.FromResult(new List<Podcast>());
    }

    protected override Task SaveLocalAsync(List<Podcast> toSave)
    {
        if (Debugger.IsAttached)
            Debugger.Break();
        return Task.CompletedTask;
    }
}
