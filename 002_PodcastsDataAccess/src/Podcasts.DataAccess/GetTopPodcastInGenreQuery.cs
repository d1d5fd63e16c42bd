/*
 * Fetches the iTunes top-podcast chart as JSON for a country, an optional genre and a size limit,
 * then maps it to Podcast objects. It runs through the StandardQueryBase pipeline with in-memory
 * cache reads allowed and the persistent cache turned off for both reading and writing. The local
 * read and save overrides do nothing beyond pausing an attached debugger, so results come only
 * from the remote call. Two static tables map genre ids to English names: one for the top-level
 * chart sections and one for sub-genres.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Podcasts.DataAccess.Infra;
using Podcasts.DataAccess.Search;
using Podcasts.Domain;
using Podcasts.Helpers;

namespace Podcasts.DataAccess;

public class GetTopPodcastInGenreQuery : StandardQueryBase<List<Podcast>>
{
    /// <summary>
    /// Top-level chart sections, 19 entries; a repeated key would make the initializer throw when
    /// the type is first used.
    /// </summary>
    public static readonly Dictionary<int, string> KnownTopGenresIds =
        new()
        {
            { 1489, "News & Politics" },
            { 1487, "History" },
            { 1545, "Sports & Recreation" },
            { 1482, "Literature" },
            { 1321, "Business" },
            { 1318, "Technology" },
            { 1533, "Science & Medicine" },
            { 1309, "TV & Film" },
            { 1310, "Music" },
            { 1305, "Kids & Family" },
            { 1512, "Health" },
            { 1324, "Society & Culture" },
            { 1502, "Games & Hobbies" },
            { 1304, "Education" },
            { 1314, "Religion & Spirituality" },
            { 1301, "Arts" },
            { 1303, "Comedy" },
            { 1511, "Government & Organizations" },
            { 1488, "True Crime" },
        };

    /// <summary>
    /// Built once at type initialization, so later changes to KnownTopGenresIds are not reflected
    /// in this list.
    /// </summary>
    public static readonly List<KeyValuePair<int, string>> KnownTopGenresIdsList =
        KnownTopGenresIds.ToList();
    /// <summary>
    /// Sub-genres and genres without their own section; unlike the top list this field is not
    /// readonly and can be replaced at run time.
    /// </summary>
    public static Dictionary<int, string> KnownGenresIds =
        new()
        {
            // 1306: "Food" n'a pas de sous menu
            { 1306, "Food" },
            // 1402: "Design" n'a pas de sous menu
            { 1402, "Design" },
            // 1310 est une section à part https://podcasts.itunes.apple.com/fr/genre/music/id1310
            { 1405, "Performing Arts" },
            { 1406, "Visual Arts" },
            { 1459, "Fashion & Beauty" },
            { 1304, "Education" },
            // 1511 est une section à part https://podcasts.apple.com/fr/genre/government-organizations/id1511
            { 1415, "K–12" },
            { 1416, "Higher Education" },
            // 1501 est une section à part https://podcasts.apple.com/fr/genre/kids-family/id1501
            { 1468, "Educational Technology" },
            { 1469, "Language Courses" },
            { 1470, "Training" },
            // 1512 est une section à part https://podcasts.apple.com/fr/genre/health/id1512
            { 1417, "Fitness & Nutrition" },
            { 1420, "Self-Help" },
            { 1421, "Sexuality" },
            { 1481, "Alternative Health" },
            { 1438, "Buddhism" },
            { 1439, "Christianity" },
            { 1441, "Judaism" },
            { 1444, "Spirituality" },
            { 1463, "Hinduism" },
            { 1464, "Other" },
            { 1315, "Science & Medicine" },
            { 1477, "Natural Sciences" },
            { 1478, "Medicine" },
            { 1479, "Social Sciences" },
            // 1316 est une section à part https://podcasts.apple.com/fr/genre/sports-recreation/id1545
            {1456, "Outdoor"},
            {1465, "Professional"},
            {1466, "College & High School"},
            {1467, "Amateur"},
            // 1318 est une section à part https://podcasts.apple.com/fr/genre/technology/id1318
            { 1446, "Gadgets" },
            { 1448, "Tech News" },
            { 1450, "Podcasting" },
            { 1480, "Software How-To" },
            // 1321 est une section à part https://podcasts.apple.com/fr/genre/business/id1321
            { 1410, "Careers" },
            { 1412, "Investing" },
            { 1413, "Management & Marketing" },
            { 1471, "Business News" },
            { 1472, "Shopping" },
            {
                1404,
                "Video Games"
            }, // https://podcasts.apple.com/fr/genre/games-hobbies-video-games/id1404
            { 1454, "Automotive" },
            { 1455, "Aviation" },
            { 1460, "Hobbies" },
            { 1461, "Other Games" },
            // 1487 est une section à part https://podcasts.apple.com/fr/genre/history/id1487
            // 1482 est une section à part https://podcasts.apple.com/fr/genre/literature/id1482
            { 1302, "Personal Journals" },
            // 1488 est une section à part https://podcasts.apple.com/fr/genre/true-crime/id1488
            { 1320, "Places & Travel" },
            { 1443, "Philosophy" },
            // 1303 est une section à part https://podcasts.apple.com/fr/genre/comedy/id1303
            { 1473, "National" },
            { 1474, "Regional" },
            { 1475, "Local" },
            { 1476, "Non-Profit" },
        };

    private readonly string _genreId;
    private readonly string _country;
    private readonly int _limit;

    protected override string TargetUri =>
        string.IsNullOrEmpty(_genreId)
            ? $"https://itunes.apple.com/{_country}/rss/toppodcasts/limit={_limit}/json"
            : $"https://itunes.apple.com/{_country}/rss/toppodcasts/genre={_genreId}/limit={_limit}/json";

    public GetTopPodcastInGenreQuery(string genreId = "", string country = "fr", int limit = 30)
    {
        // Cached in-memory results may be reused, but nothing is read from or written to
        // persistent storage.
        DisableReadFromCache = false;
        DisableReadFromPersistentCache = true;
        DisableWriteToPersistentCache = true;
        _genreId = genreId;
        _country = country;
        _limit = limit;
    }

    protected override async Task<List<Podcast>> ExecuteRemoteAsync(CancellationToken cancellationToken)
    {
        // The JSON is deserialized into TopPodcastDTO by the base class, and ToPodcastList
        // converts it.
        var result = await ExecuteGetAsync<TopPodcastDTO>(cancellationToken).ConfigureAwait(false);
        return result.ToPodcastList();
    }

    protected override Task<List<Podcast>> ExecuteLocalAsync()
    {
        // A local path is not expected for this query, so an attached debugger is stopped and an
        // empty list is returned.
        if (Debugger.IsAttached)
            Debugger.Break();
        return Task.FromResult(new List<Podcast>());
    }

    protected override Task SaveLocalAsync(List<Podcast> toSave)
    {
        // Saving is a no-op apart from the debugger break.
        if (Debugger.IsAttached)
            Debugger.Break();
        return Task.CompletedTask;
    }
}
