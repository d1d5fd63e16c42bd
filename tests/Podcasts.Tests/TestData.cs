using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Device;
using Podcasts.StandIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Podcasts.Tests;

/// <summary>
/// One temporary app data folder for the test run: the database opens there, as the app opens it at start.
/// </summary>
static class TestData
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("podcasts-tests").FullName;

    static TestData()
    {
        Phone.UseDataFolder(Folder);
        StandardQueryBase.SetAppValues(Folder, () => new HttpClientHandler());
    }

    static readonly Lazy<bool> _booted = new(() =>
    {
        _ = Server;
        Phone.Boot();
        return true;
    });

    /// <summary>
    /// The app, started once for the test run the way Android starts it, with the stand-in server as Apple and the podcast hosts
    /// </summary>
    public static void BootApp() => _ = _booted.Value;

    public static void EnsureDatabase() { }

    static AppleServer _server;

    /// <summary>
    /// The stand-in of Apple and of the podcast hosts, on a free port, with its own copy of the catalogue
    /// </summary>
    public static AppleServer Server
    {
        get
        {
            if (_server is null)
            {
                var catalogue = Path.Combine(Folder, "catalogue.json");
                File.Copy(AppleServer.DefaultDataFile, catalogue, true);
                _server = Phone.StartServer(0, catalogue);
            }

            return _server;
        }
    }

    /// <summary>
    /// A podcast of the library with <paramref name="episodeCount"/> episodes, one a day, the newest first
    /// </summary>
    public static async Task<(Podcast, List<PodcastEpisode>)> AddPodcastAsync(int episodeCount)
    {
        EnsureDatabase();
        var feed = $"http://127.0.0.1/feeds/{Guid.NewGuid():N}.xml";
        var podcast = await new InsertPodcastInLibraryQuery(new Podcast { FeedUrl = feed, Title = "Podcast " + feed[^8..] }).ExecuteAsync();
        var episodes = Enumerable.Range(0, episodeCount).Select(i => new PodcastEpisode
        {
            Guid = PodcastEpisode.GenerateGuid(feed, "ep" + i),
            RealId = "ep" + i,
            PodcastId = feed,
            Title = "Episode " + i,
            Date = DateTimeOffset.UtcNow.AddDays(-i),
            DisplayableDuration = "00:30:00",
            MediaUrl = $"http://127.0.0.1/media/{i}.mp3"
        }).ToList();
        await Db.InsertAllAsync(episodes);
        return (podcast, episodes);
    }

    static SQLite.SQLiteAsyncConnection _db;
    public static SQLite.SQLiteAsyncConnection Db => _db ??= new(Path.Combine(Folder, "LocalCache.db"));
}
