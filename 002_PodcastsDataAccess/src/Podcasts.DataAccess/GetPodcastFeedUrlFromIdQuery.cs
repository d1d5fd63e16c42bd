/*
 * Resolves an Apple podcast id to its RSS feed URL. ExecuteAsync first asks the JSON lookup
 * endpoint, and only if that yields no feed URL does it fetch the podcast web page and cut the URL
 * out of the raw text. Both readers follow the same download steps. They set their own user agent
 * and let a 302 Found through while other failures throw. They then decode the body as UTF-8,
 * strip a leading byte order mark and, when DumpAnswer is set, echo the text to debug output.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Podcasts.DataAccess.Infra;
using Podcasts.DataAccess.Search;
using Podcasts.Domain;
using Podcasts.Helpers;

namespace Podcasts.DataAccess;

public class GetPodcastFeedUrlFromIdQuery : RemoteQueryBase
{
    private readonly string _id;
    /// <summary>
    /// The UTF-8 preamble decoded to a string is the single BOM character, so a body starting with
    /// it can be trimmed before JSON parsing or text search.
    /// </summary>
    private static readonly string _byteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
    protected override string TargetUri
    {
        get =>
            // https://buy.itunes.apple.com/WebObjects/MZFinance.woa/wa/com.apple.jingle.app.finance.DirectAction/subscribePodcast?id=1266660087&wasWarnedAboutPodcasts=true
            "https://buy.itunes.apple.com/WebObjects/MZFinance.woa/wa/com.apple.jingle.app.finance.DirectAction/subscribePodcast?";
    }

    public GetPodcastFeedUrlFromIdQuery(string id)
    {
        GetParameters.Add("id", id);
        GetParameters.Add("wasWarnedAboutPodcasts","true");
        _id = id;
    }

    /// <summary>
    /// The old-page reader never returns null, so the result is a one-item list or an empty list
    /// when neither source has a feed URL; HTTP errors propagate.
    /// </summary>
    public async Task<List<Podcast>> ExecuteAsync()
    {
        var result = await ReadPodcastFeedUrlFromNewItunesAsync(_id);
        if (result == null)
            result = await ReadPodcastFeedUrlFromOldItunesAsync(_id);
        return result;
    }

    private async Task<List<Podcast>?> ReadPodcastFeedUrlFromNewItunesAsync(string id)
    {
        var client = CreateHttpClientForXml();
        
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("iTunes/12.8.0");
        var uri = "https://itunes.apple.com/lookup?entity=podcast&id="+id;
        using var response = await client.GetAsync(new Uri(uri), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // A 302 Found is accepted as-is and its body read; any other non-success status throws
        // HttpRequestException here.
        if(response.StatusCode != System.Net.HttpStatusCode.Found)
            response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var downloadResult = Encoding.UTF8.GetString(content);
        if (downloadResult.StartsWith(_byteOrderMarkUtf8, StringComparison.OrdinalIgnoreCase))
            downloadResult = downloadResult[_byteOrderMarkUtf8.Length..];
        if (DumpAnswer)
            System.Diagnostics.Debug.WriteLine(downloadResult);
        var newResult = JsonConvert.DeserializeObject<NewResultDTO>(downloadResult);
        if(newResult != null && newResult.results != null && newResult.results.Length > 0 && !string.IsNullOrEmpty(newResult.results[0].feedUrl))
            return new List<Podcast>() { new Podcast() { FeedUrl = newResult.results[0].feedUrl } };
        return null;
    }
    private async Task<List<Podcast>?> ReadPodcastFeedUrlFromOldItunesAsync(string id)
    {
        var client = CreateHttpClientForXml();
        
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("iTunes/12.12.9");
        client.DefaultRequestHeaders.Add("X-Apple-Store-Front","143442-3,32");
        var uri = "https://podcasts.apple.com/podcast/id"+id+"?app=podcast";
        using var response = await client.GetAsync(new Uri(uri), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if(response.StatusCode != System.Net.HttpStatusCode.Found)
            response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var downloadResult = Encoding.UTF8.GetString(content);
        if (downloadResult.StartsWith(_byteOrderMarkUtf8, StringComparison.OrdinalIgnoreCase))
            downloadResult = downloadResult[_byteOrderMarkUtf8.Length..];
        if (DumpAnswer)
            System.Diagnostics.Debug.WriteLine(downloadResult);
        var startString = "feedUrl\"";
        var startIndex = downloadResult.IndexOf(startString,StringComparison.InvariantCultureIgnoreCase);
        if (startIndex < 0)
            return new List<Podcast>();
        var firstQuoteIndex = downloadResult.IndexOf("\"",startIndex+startString.Length,StringComparison.InvariantCultureIgnoreCase)+1;
        var secondQuoteIndex = downloadResult.IndexOf("\"",firstQuoteIndex,StringComparison.InvariantCultureIgnoreCase);
        var url = downloadResult.Substring(firstQuoteIndex,secondQuoteIndex-firstQuoteIndex);
        return new List<Podcast>() { new Podcast() { FeedUrl = url } };
    }

    /// <summary>
    /// Property names mirror the JSON keys of the lookup response so Newtonsoft can bind them.
    /// </summary>
    internal class NewItunesResultDTO
    {
        public string feedUrl { get; set; } = default!;
    }

    internal class NewResultDTO
    {
        public NewItunesResultDTO[] results { get; set; } = default!;
    }
}
