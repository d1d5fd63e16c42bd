/*
 * Gives one sorted page of a podcast's episodes. The local path pages and sorts in SQL, and
 * returns null while nothing is stored or the podcast's own fields are unknown. The remote path
 * downloads the feed, with Basic credentials from the url and an ETag, and parses it with
 * ReadFeed. ReadFeed also updates the podcast in place. The remote path keeps every episode in
 * _feedEpisodes and returns only the requested page through Sort, whose orders mirror the SQL
 * ones. SaveLocalAsync then stores all of _feedEpisodes, not the page it receives, so it depends
 * on a remote read having run before it.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Domain.Exceptions;

namespace Podcasts.DataAccess;

/// <summary>
/// The episodes of a podcast, sorted and paged: read from the database, or from its RSS feed, which is then stored
/// (episodes, and the podcast's own fields when it is in the library)
/// </summary>
public class GetEpisodesListQuery : StandardQueryBase<List<PodcastEpisode>>
{
    /// <summary>
    /// Namespace of the itunes: tags read by ReadFeed and IsExplicit.
    /// </summary>
    private static readonly XNamespace _Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";

    private readonly Podcast _podcast;
    private readonly EpisodesSortChoice _sortType;
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly Action<string> _logger;
    /// <summary>
    /// All episodes of the last parsed feed; it stays empty until ExecuteRemoteAsync parses one,
    /// and SaveLocalAsync would then write only the podcast.
    /// </summary>
    private List<PodcastEpisode> _feedEpisodes = new();

    protected override string TargetUri => _podcast.FeedUrl;

    public GetEpisodesListQuery(Podcast podcast, EpisodesSortChoice sortType, int pageNumber = 0, int pageSize = 50, Action<string> logger = null, bool needAFullRefresh = false)
    {
        _podcast = podcast;
        _sortType = sortType;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
        _logger = logger;
        // the same feed gives other pages and sorts: a page must not be cached under the feed's url
        DisableMemoryCache = true;
        // A full refresh sends no ETag, so the whole feed is downloaded even when unchanged.
        DisableEtagManagement = needAFullRefresh;
    }

    protected override async Task<List<PodcastEpisode>> ExecuteRemoteAsync(CancellationToken cancellationToken)
    {
        var cacheKeyForUrl = GetCacheKeyForUrl(GetFormattedUrl());
        var feedUri = new UriBuilder(_podcast.FeedUrl);
        // The request url drops the user info so credentials never travel in the url; they go only
        // in the header built below.
        var request = new HttpRequestMessage(HttpMethod.Get, feedUri.Uri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped));
        if (!string.IsNullOrEmpty(feedUri.UserName))
        {
            // the user info as a whole: user:password escaped part by part (AskRssUrlPage, the credentials prompt), or user%3Apassword of older entries
            var credentials = Uri.UnescapeDataString(feedUri.Uri.UserInfo);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials)));
        }

        if (await IsKnownAsync()) // a podcast known by its url, or by a store's title only, takes its fields from the whole feed
            await SetEtagToHttpRequestAsync(cacheKeyForUrl, request).ConfigureAwait(false);
        _logger?.Invoke($"GetEpisodesListQuery: fetching {request.RequestUri}");
        var httpClient = await GetHttpClientAsync().ConfigureAwait(false);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // A 304 gives null and sets IsNotModified; with ETags disabled, a 304 is not treated here
        // and falls to the non-success handling below.
        if (!DisableEtagManagement && response.StatusCode == HttpStatusCode.NotModified)
        {
            _logger?.Invoke("GetEpisodesListQuery: not modified");
            IsNotModified = true;
            return null;
        }

        // Refused credentials raise their own exception, apart from the other failure codes
        // handled by ManageNonSuccessStatusCode.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new NotAuthorizedException();
        }

        if (!response.IsSuccessStatusCode)
        {
            ManageNonSuccessStatusCode(response, request.RequestUri!.AbsoluteUri);
        }

        // Malformed XML throws here, and a document without a channel throws FormatException in
        // ReadFeed, both before the ETag is stored.
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        _feedEpisodes = ReadFeed(document, _podcast);
        _logger?.Invoke($"GetEpisodesListQuery: {_feedEpisodes.Count} episodes in the feed");

        // Stored only after a successful parse, so a feed that failed to read is fetched in full
        // next time.
        await StoreEtagAsync(response, cacheKeyForUrl).ConfigureAwait(false);

        // Page 2 with size 50 returns episodes 100 to 149 of the sorted feed.
        return Sort(_feedEpisodes, _sortType).Skip(_pageNumber * _pageSize).Take(_pageSize).ToList();
    }

    /// <summary>
    /// Its own fields are known once the feed gave them to the library
    /// </summary>
    private async Task<bool> IsKnownAsync()
        => !string.IsNullOrEmpty(_podcast.Title) && await DbConnectionAsync.FindAsync<Podcast>(_podcast.Id).ConfigureAwait(false) != null;

    /// <summary>
    /// null when no episode of the podcast is stored, or its own fields are not known: then the feed is read
    /// </summary>
    protected override async Task<List<PodcastEpisode>> ExecuteLocalAsync()
    {
        // Null sends the query to the feed; a podcast known only by a store's search result has no
        // row and so is always read from its feed.
        if (!await IsKnownAsync() || await DbConnectionAsync.Table<PodcastEpisode>().CountAsync(ep => ep.PodcastId == _podcast.Id).ConfigureAwait(false) == 0)
        {
            return null;
        }

        // Only these fixed strings enter the SQL text; the id, limit and offset are bound as
        // parameters.
        var orderBy = _sortType switch
        {
            EpisodesSortChoice.DateAsc => "Date ASC",
            EpisodesSortChoice.DurationAsc => "DisplayableDuration ASC, Date DESC",
            EpisodesSortChoice.DurationDsc => "DisplayableDuration DESC, Date DESC",
            EpisodesSortChoice.NameAsc => "Title COLLATE NOCASE ASC",
            EpisodesSortChoice.NameDsc => "Title COLLATE NOCASE DESC",
            _ => "Date DESC",
        };

        return await DbConnectionAsync.QueryAsync<PodcastEpisode>($"SELECT * FROM PodcastEpisode WHERE PodcastId=? ORDER BY {orderBy} LIMIT ? OFFSET ?",
            _podcast.Id, _pageSize, _pageNumber * _pageSize).ConfigureAwait(false);
    }

    protected override async Task SaveLocalAsync(List<PodcastEpisode> toSave)
    {
        // One transaction writes the episodes and the podcast together, and InsertOrReplace
        // overwrites a row with the same primary key.
        await DbConnectionAsync.RunInTransactionAsync(connection =>
        {
            foreach (var episode in _feedEpisodes)
            {
                connection.InsertOrReplace(episode);
            }

            // only a podcast of the library has a row
            if (connection.Find<Podcast>(_podcast.Id) != null)
            {
                // Update writes the fields ReadFeed set on _podcast; a podcast outside the library
                // gets its episodes stored but no row.
                connection.Update(_podcast);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Used by the remote path. Durations are zero-padded "hh:mm:ss" text, so ordinal order is time
    /// order: "09:59:59" before "10:00:00".
    /// </summary>
    internal static IEnumerable<PodcastEpisode> Sort(IEnumerable<PodcastEpisode> episodes, EpisodesSortChoice sortType) => sortType switch
    {
        EpisodesSortChoice.DateAsc => episodes.OrderBy(ep => ep.Date),
        EpisodesSortChoice.DurationAsc => episodes.OrderBy(ep => ep.DisplayableDuration, StringComparer.Ordinal).ThenByDescending(ep => ep.Date),
        EpisodesSortChoice.DurationDsc => episodes.OrderByDescending(ep => ep.DisplayableDuration, StringComparer.Ordinal).ThenByDescending(ep => ep.Date),
        EpisodesSortChoice.NameAsc => episodes.OrderBy(ep => ep.Title, StringComparer.OrdinalIgnoreCase),
        EpisodesSortChoice.NameDsc => episodes.OrderByDescending(ep => ep.Title, StringComparer.OrdinalIgnoreCase),
        _ => episodes.OrderByDescending(ep => ep.Date),
    };

    /// <summary>
    /// Reads an RSS 2.0 feed (with the itunes tags): its items become episodes, its channel fills the podcast's empty fields
    /// </summary>
    internal static List<PodcastEpisode> ReadFeed(XDocument document, Podcast podcast)
    {
        // A root without a channel element is not RSS; this also covers a null root.
        var channel = document.Root?.Element("channel") ?? throw new FormatException("Not an RSS feed");

        // Channel values replace the stored title, author, description, link and explicit flag;
        // images and genres only fill empty fields.
        podcast.Title = Text(channel, "title") ?? podcast.Title;
        podcast.Author = Text(channel, _Itunes + "author") ?? podcast.Author;
        podcast.Description = Text(channel, "description") ?? Text(channel, _Itunes + "summary") ?? podcast.Description;
        podcast.Uri = Text(channel, "link") ?? podcast.Uri;
        var image = channel.Element(_Itunes + "image")?.Attribute("href")?.Value ?? channel.Element("image")?.Element("url")?.Value;
        podcast.Image600 = string.IsNullOrEmpty(podcast.Image600) ? image : podcast.Image600;
        podcast.Image100 = string.IsNullOrEmpty(podcast.Image100) ? image : podcast.Image100;
        podcast.IsExplicit = IsExplicit(channel) ?? podcast.IsExplicit;
        if (string.IsNullOrEmpty(podcast.Genres))
        {
            podcast.Genres = string.Join(", ", channel.Elements(_Itunes + "category").Select(c => c.Attribute("text")?.Value).Where(c => c != null));
        }

        var items = channel.Elements("item").ToList();
        // Counts every item, including the ones dropped below for having no id or a repeated Guid.
        podcast.LastSeenTrackCount = items.Count;

        // Episodes whose Guid repeats keep only the first in the feed's order.
        return items.Select(item =>
        {
            var enclosureUrl = item.Element("enclosure")?.Attribute("url")?.Value;
            // The id falls back from guid to the enclosure url, link, then title; an item with
            // none of these is dropped.
            var realId = Text(item, "guid") ?? enclosureUrl ?? Text(item, "link") ?? Text(item, "title");
            return new PodcastEpisode
            {
                RealId = realId,
                Guid = PodcastEpisode.GenerateGuid(podcast.Id, realId),
                PodcastId = podcast.Id,
                Title = Text(item, "title"),
                Description = Text(item, "description") ?? Text(item, _Itunes + "summary"),
                Subtitle = Text(item, _Itunes + "subtitle") ?? Text(item, _Itunes + "summary"),
                Date = ParseDate(Text(item, "pubDate")),
                DisplayableDuration = ParseDuration(Text(item, _Itunes + "duration")),
                MediaUrl = enclosureUrl,
                Link = Text(item, "link"),
                IsExplicit = IsExplicit(item) ?? false,
            };
        }).Where(ep => ep.RealId != null).GroupBy(ep => ep.Guid).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Trims, and turns an empty element into null so the ?? chains skip blank tags.
    /// </summary>
    private static string Text(XElement parent, XName name)
    {
        var value = parent.Element(name)?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Case-insensitive: "yes", "true" or "explicit" is true, any other text false, and a missing
    /// tag null, so the channel keeps its earlier value.
    /// </summary>
    private static bool? IsExplicit(XElement element) => Text(element, _Itunes + "explicit")?.ToLowerInvariant() switch
    {
        null => null,
        "yes" or "true" or "explicit" => true,
        _ => false,
    };

    /// <summary>
    /// RFC 822 dates of RSS ("Tue, 03 Jun 2008 11:05:30 GMT", "+0200", "EST"...); an item without date is the oldest
    /// </summary>
    internal static DateTimeOffset ParseDate(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // A missing date sorts as the oldest episode.
            return DateTimeOffset.MinValue;
        }

        value = value.Trim();
        // The first matching suffix wins, and a space before it is required: "Tue, 03 Jun 2008
        // 11:05:30 GMT" becomes "Tue, 03 Jun 2008 11:05:30 +0000".
        foreach (var (zone, offset) in new[] { ("GMT", "+0000"), ("UT", "+0000"), ("Z", "+0000"), ("EDT", "-0400"), ("EST", "-0500"), ("CDT", "-0500"), ("CST", "-0600"), ("MDT", "-0600"), ("MST", "-0700"), ("PDT", "-0700"), ("PST", "-0800") })
        {
            if (value.EndsWith(" " + zone, StringComparison.OrdinalIgnoreCase))
            {
                value = value[..^zone.Length] + offset;
                break;
            }
        }

        string[] formats = ["ddd, d MMM yyyy HH:mm:ss zzz", "d MMM yyyy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm zzz", "ddd, d MMM yyyy HH:mm:ss"];
        // "+0200" becomes "+02:00" for the zzz pattern, so "Tue, 03 Jun 2008 11:05:30 +0200"
        // parses to 09:05:30 UTC.
        var withoutColonOffset = System.Text.RegularExpressions.Regex.Replace(value, @"([+-]\d\d)(\d\d)$", "$1:$2");
        // AssumeUniversal applies when no offset is given, as in the last format; the general
        // TryParse is tried on the unconverted text.
        if (DateTimeOffset.TryParseExact(withoutColonOffset, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var date)
            || DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
        {
            return date.ToUniversalTime();
        }

        return DateTimeOffset.MinValue;
    }

    /// <summary>
    /// itunes:duration is "h:mm:ss", "mm:ss" or seconds: always "hh:mm:ss" here
    /// </summary>
    internal static string ParseDuration(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // Each part multiplies the total by 60: "1:02:03" gives ((1·60)+2)·60+3 = 3723 s,
        // "01:02:03"; "75:30" gives 4530 s, "01:15:30"; "3600" gives "01:00:00".
        var parts = value.Trim().Split(':');
        double seconds = 0;
        foreach (var part in parts)
        {
            // Any non-numeric part, such as an empty one in "1::3", gives no duration.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return null;
            }

            seconds = seconds * 60 + number;
        }

        var duration = TimeSpan.FromSeconds(Math.Floor(seconds));
        // TotalHours keeps full days in the hours, so 26 hours shows as "26:00:00"; fractions of a
        // second were dropped by the floor above.
        return $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }
}
