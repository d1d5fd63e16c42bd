// Stand-in for Apple's podcast endpoints and podcast hosts: the bodies the stand-in server answers (Apple's search,
// lookup and top-podcasts JSON, the podcasts.apple.com pages the app scrapes, RSS 2.0 feeds, media, artwork),
// all computed from the catalogue.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Podcasts.StandIns;

internal sealed class Answers(string baseUrl)
{
    // Quotes come out as \" (not \u0022): the episode scraper looks for \"url\" and \"guid\" in a JSON-in-a-string.
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";

    public string FeedUrl(string id) => $"{baseUrl}/feeds/{Uri.EscapeDataString(id)}.xml";
    public string MediaUrl(string id, string guid) => $"{baseUrl}/media/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(guid)}.mp3";
    public string ArtworkUrl(string id, int size) => $"{baseUrl}/artwork/{Uri.EscapeDataString(id)}-{size}.png";
    public string PageUrl(CataloguePodcast p, string cc, string uo) => $"{baseUrl}/{cc}/podcast/{Slug(p.Title)}/id{p.Id}?uo={uo}";

    private static string Slug(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    private static JsonNode IdNode(string id) => long.TryParse(id, out var n) ? JsonValue.Create(n) : JsonValue.Create(id);
    private static string Text(JsonNode node) => node.ToJsonString(Json);
    private static JsonObject Label(string label) => new() { ["label"] = label };
    private static string StripTags(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")).Replace("  ", " ").Trim();

    /// <summary>One item of /search and /lookup, as Apple's iTunes Search API writes it.</summary>
    public JsonObject SearchItem(CataloguePodcast p)
    {
        var newest = p.NewestFirst.FirstOrDefault()?.Date;
        var genres = p.Genres.Append(26).ToList();
        return new JsonObject
        {
            ["wrapperType"] = "track", ["kind"] = "podcast",
            ["collectionId"] = IdNode(p.Id), ["trackId"] = IdNode(p.Id),
            ["artistName"] = p.Author, ["collectionName"] = p.Title, ["trackName"] = p.Title,
            ["collectionCensoredName"] = p.Title, ["trackCensoredName"] = p.Title,
            ["collectionViewUrl"] = PageUrl(p, "us", "4"), ["trackViewUrl"] = PageUrl(p, "us", "4"),
            ["feedUrl"] = FeedUrl(p.Id),
            ["artworkUrl30"] = ArtworkUrl(p.Id, 30), ["artworkUrl60"] = ArtworkUrl(p.Id, 60),
            ["artworkUrl100"] = ArtworkUrl(p.Id, 100), ["artworkUrl600"] = ArtworkUrl(p.Id, 600),
            ["collectionPrice"] = 0.0, ["trackPrice"] = 0.0,
            ["releaseDate"] = newest?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["collectionExplicitness"] = p.Explicit ? "explicit" : "notExplicit",
            ["trackExplicitness"] = p.Explicit ? "explicit" : "notExplicit",
            ["contentAdvisoryRating"] = p.Explicit ? "Explicit" : "Clean",
            ["trackCount"] = p.Episodes.Count,
            ["primaryGenreName"] = Catalogue.GenreName(p.PrimaryGenre),
            ["genreIds"] = new JsonArray(genres.Select(g => (JsonNode)g.ToString(CultureInfo.InvariantCulture)).ToArray()),
            ["genres"] = new JsonArray(genres.Select(g => (JsonNode)Catalogue.GenreName(g)).ToArray()),
        };
    }

    public string Results(IEnumerable<CataloguePodcast> podcasts)
    {
        var items = podcasts.Select(p => (JsonNode)SearchItem(p)).ToArray();
        return Text(new JsonObject { ["resultCount"] = items.Length, ["results"] = new JsonArray(items) });
    }

    /// <summary>Apple's RSS generator JSON (/{cc}/rss/toppodcasts[/genre=]/limit=/json).</summary>
    public string Top(IEnumerable<CataloguePodcast> podcasts, string cc, int? genre)
    {
        var title = genre is int g ? $"iTunes Store: Top Podcasts in {Catalogue.GenreName(g)}" : "iTunes Store: Top Podcasts";
        var entries = podcasts.Select(p =>
        {
            var page = PageUrl(p, cc, "2");
            var newest = p.NewestFirst.FirstOrDefault()?.Date ?? DateTimeOffset.UnixEpoch;
            var cat = p.PrimaryGenre.ToString(CultureInfo.InvariantCulture);
            return (JsonNode)new JsonObject
            {
                ["im:name"] = Label(p.Title),
                ["im:image"] = new JsonArray(new[] { 55, 60, 170 }.Select(h => (JsonNode)new JsonObject
                {
                    ["label"] = ArtworkUrl(p.Id, h),
                    ["attributes"] = new JsonObject { ["height"] = h.ToString(CultureInfo.InvariantCulture) },
                }).ToArray()),
                ["summary"] = Label(p.Description),
                ["rights"] = Label("© " + p.Author),
                ["title"] = Label($"{p.Title} - {p.Author}"),
                ["link"] = new JsonObject { ["attributes"] = new JsonObject { ["rel"] = "alternate", ["type"] = "text/html", ["href"] = page } },
                ["id"] = new JsonObject { ["label"] = page, ["attributes"] = new JsonObject { ["im:id"] = p.Id } },
                ["im:artist"] = Label(p.Author),
                ["category"] = new JsonObject
                {
                    ["attributes"] = new JsonObject
                    {
                        ["im:id"] = cat, ["term"] = Catalogue.GenreName(p.PrimaryGenre),
                        ["scheme"] = $"{baseUrl}/{cc}/genre/podcasts/id{cat}?uo=2", ["label"] = Catalogue.GenreName(p.PrimaryGenre),
                    },
                },
                ["im:releaseDate"] = Label(newest.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'-00:00'", CultureInfo.InvariantCulture)),
            };
        }).ToArray();
        return Text(new JsonObject
        {
            ["feed"] = new JsonObject
            {
                ["author"] = new JsonObject { ["name"] = Label("iTunes Store"), ["uri"] = Label("http://www.apple.com/itunes/") },
                ["entry"] = new JsonArray(entries),
                ["title"] = Label(title),
                ["id"] = Label($"{baseUrl}/{cc}/rss/toppodcasts/json"),
            },
        });
    }

    /// <summary>
    /// A podcasts.apple.com page: the old page's data store with "feedUrl":"..." (read by
    /// GetPodcastFeedUrlFromIdQuery) and the episode cache as a JSON-in-a-string with \"url\":\"...\" before each
    /// \"guid\":\"...\" (read by GetPodcastEpisodeUrlFromItunesQuery).
    /// </summary>
    public string Page(CataloguePodcast p)
    {
        var store = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["id"] = p.Id, ["type"] = "media/podcast",
                ["attributes"] = new JsonObject { ["name"] = p.Title, ["artistName"] = p.Author, ["feedUrl"] = FeedUrl(p.Id) },
            },
        };
        var episodes = p.NewestFirst.Select((e, i) => (JsonNode)new JsonObject
        {
            ["id"] = $"{p.Id}{i + 1:D4}", ["type"] = "podcast-episodes",
            ["attributes"] = new JsonObject
            {
                ["name"] = e.Title,
                ["offers"] = new JsonArray(new JsonObject
                {
                    ["kind"] = "get", ["type"] = "STDQ",
                    ["download"] = new JsonObject { ["url"] = MediaUrl(p.Id, e.Guid), ["size"] = e.Size },
                }),
                ["durationInMilliseconds"] = e.Duration * 1000L,
                ["releaseDateTime"] = e.Date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["guid"] = e.Guid,
            },
        }).ToArray();
        var cache = new JsonObject
        {
            ["d"] = new JsonArray(new JsonObject
            {
                ["id"] = p.Id, ["type"] = "podcasts",
                ["attributes"] = new JsonObject { ["name"] = p.Title, ["artistName"] = p.Author, ["feedUrl"] = FeedUrl(p.Id) },
                ["relationships"] = new JsonObject { ["episodes"] = new JsonObject { ["data"] = new JsonArray(episodes) } },
            }),
        };
        var shoebox = Text(new JsonObject { [$"podcasts/{p.Id}/episodes"] = Text(cache) });
        var h = WebUtility.HtmlEncode(p.Title);
        return $"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{h} on Apple Podcasts</title></head>
            <body><h1>{h}</h1><p>{WebUtility.HtmlEncode(p.Author)}</p>
            <script type="application/json" id="shoebox-ember-data-store">{Text(store)}</script>
            <script type="fastboot/shoebox" id="shoebox-media-api-cache-amp-podcasts">{shoebox}</script>
            </body></html>
            """;
    }

    /// <summary>The podcast's RSS 2.0 feed with the iTunes namespace, episodes newest first.</summary>
    public byte[] Feed(CataloguePodcast p)
    {
        string Yes(bool b) => b ? "yes" : "no";
        var artwork = ArtworkUrl(p.Id, 600);
        var newest = p.NewestFirst.FirstOrDefault()?.Date ?? DateTimeOffset.UnixEpoch;
        var channel = new XElement("channel",
            new XElement("title", p.Title),
            new XElement("link", p.Link),
            new XElement("description", p.Description),
            new XElement("language", "en"),
            new XElement("lastBuildDate", newest.UtcDateTime.ToString("r", CultureInfo.InvariantCulture)),
            new XElement(Itunes + "author", p.Author),
            new XElement(Itunes + "summary", p.Description),
            new XElement(Itunes + "image", new XAttribute("href", artwork)),
            new XElement("image", new XElement("url", artwork), new XElement("title", p.Title), new XElement("link", p.Link)),
            new XElement(Itunes + "explicit", Yes(p.Explicit)),
            p.Genres.Select(g => new XElement(Itunes + "category", new XAttribute("text", Catalogue.GenreName(g)))),
            p.NewestFirst.Select(e => new XElement("item",
                new XElement("guid", new XAttribute("isPermaLink", "false"), e.Guid),
                new XElement("title", e.Title),
                new XElement("description", e.Description.Contains('<') ? new XCData(e.Description) : (object)e.Description),
                new XElement(Itunes + "subtitle", e.Subtitle),
                new XElement(Itunes + "summary", StripTags(e.Description)),
                new XElement("pubDate", e.Date.UtcDateTime.ToString("r", CultureInfo.InvariantCulture)),
                new XElement(Itunes + "duration", TimeSpan.FromSeconds(e.Duration).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)),
                new XElement("enclosure", new XAttribute("url", MediaUrl(p.Id, e.Guid)),
                    new XAttribute("length", e.Size), new XAttribute("type", "audio/mpeg")),
                p.Link.Length == 0 ? null : new XElement("link", $"{p.Link.TrimEnd('/')}/episodes/{Uri.EscapeDataString(e.Guid)}"), // none without the site's
                new XElement(Itunes + "explicit", Yes(e.Explicit ?? p.Explicit)),
                new XElement(Itunes + "image", new XAttribute("href", artwork)))));
        var rss = new XElement("rss", new XAttribute("version", "2.0"),
            new XAttribute(XNamespace.Xmlns + "itunes", Itunes.NamespaceName), channel);
        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            new XDocument(rss).Save(w);
        return ms.ToArray();
    }

    /// <summary>The deterministic filler byte at an offset of an episode's media.</summary>
    public static byte MediaByte(long offset) => (byte)((offset * 31 + (offset >> 8)) & 0xFF);

    /// <summary>A plain square PNG of one colour.</summary>
    public static byte[] Png(int size, string color)
    {
        var rgb = Convert.FromHexString(color.TrimStart('#').PadRight(6, '0')[..6]);
        var raw = new byte[size * (1 + 3 * size)];
        for (int y = 0, o = 0; y < size; y++)
        {
            raw[o++] = 0; // filter: none
            for (var x = 0; x < size; x++, o += 3) rgb.CopyTo(raw, o);
        }
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(raw);
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)size); WriteBE(ihdr, 4, (uint)size);
        ihdr[8] = 8; ihdr[9] = 2; // 8-bit RGB
        Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteBE(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBE(head, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(head, 4);
        var crc = Crc32(head.AsSpan(4).ToArray().Concat(data));
        var tail = new byte[4];
        WriteBE(tail, 0, crc);
        s.Write(head); s.Write(data); s.Write(tail);
    }

    private static uint Crc32(IEnumerable<byte> bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFFu;
    }
}
