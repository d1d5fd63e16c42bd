using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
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
        // The static constructor points the app at this folder before any member of TestData can
        // boot it or open the database.
        Phone.UseDataFolder(Folder);
        StandardQueryBase.SetAppValues(Folder, () => new Xamarin.Android.Net.AndroidClientHandler()); // as the app sets it
    }

    static readonly Lazy<bool> _booted = new(() =>
    {
        _ = Server;
        Phone.Boot();
        // a fresh install shows what's new a few seconds after the start
        WhatsNew = StandInHost.WaitForDialog(TimeSpan.FromSeconds(10));
        // Cancelling is preferred, so the first start leaves nothing behind; a dialog with only an
        // accept button is accepted.
        WhatsNew?.Answer(WhatsNew.Cancel ?? WhatsNew.Accept);
        return true;
    });

    /// <summary>
    /// The popup the first start showed
    /// </summary>
    public static DialogRequest WhatsNew { get; private set; }

    /// <summary>
    /// The app, started once for the test run the way Android starts it, with the stand-in server as Apple and the podcast hosts
    /// </summary>
    public static void BootApp() => _ = _booted.Value;

    /// <summary>
    /// The booted app back on its home page: dialogs cancelled, modal pages closed, every tab at its root, the given tab shown
    /// </summary>
    public static HomePage Home(int tab)
    {
        BootApp();
        foreach (var dialog in StandInHost.PendingDialogs)
        {
            dialog.Answer(null);
        }

        var home = (HomePage)StandInHost.Window!.Page!;
        StandInHost.Run(() =>
        {
            while (home.Navigation.ModalStack.Count > 0)
            {
                home.Navigation.PopModalAsync();
            }

            foreach (var navigation in home.Children.OfType<NavigationPage>())
            {
                // One page stays on each stack, because the root is the tab's own page.
                while (navigation.Navigation.NavigationStack.Count > 1)
                {
                    navigation.Navigation.PopAsync();
                }
            }
        });
        StandInHost.SelectTab(tab);
        // Waiting for idle lets the selected tab's page settle before the test reads it.
        StandInHost.WaitIdle(TimeSpan.FromSeconds(10));
        return home;
    }

    /// <summary>
    /// Waits for what the app does in the background (queries, network) to show
    /// </summary>
    public static void Until(Func<bool> condition, int seconds = 10)
        => Assert.True(StandInHost.WaitUntil(condition, TimeSpan.FromSeconds(seconds)), "the app did not get there in time");

    /// <summary>
    /// The shown element reading this text, else the one of this x:Name
    /// </summary>
    public static Element Shown(string textOrName)
        => StandInHost.FindByText(textOrName) ?? StandInHost.FindByName(textOrName) ?? throw new Xunit.Sdk.XunitException($"nothing shows '{textOrName}':\n{Phone.Screen()}");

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
                // Overwriting a copy keeps the server's changes out of the default catalogue, and
                // a fresh copy is made for each run.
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
        // A new guid per call keeps every test's feed apart, and the title takes its last eight
        // characters, four hex digits plus ".xml".
        var feed = $"http://127.0.0.1/feeds/{Guid.NewGuid():N}.xml";
        var podcast = await new InsertPodcastInLibraryQuery(new Podcast { FeedUrl = feed, Title = "Podcast " + feed[^8..] }).ExecuteAsync();
        // Episode i is dated i days back, so index 0 is today's and the list runs newest first.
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

    /// <summary>
    /// The listened episodes as they were (one insert at a time: a transaction here clashes with the app's writes)
    /// </summary>
    public static async Task PutBackListenedAsync(List<SeenEpisode> seen)
    {
        // Clearing first also removes episodes the test marked listened that were not in the saved
        // list.
        await Db.DeleteAllAsync<SeenEpisode>();
        await Db.InsertAllAsync(seen, "OR REPLACE", runInTransaction: false);
    }

    static SQLite.SQLiteAsyncConnection _db;
    public static SQLite.SQLiteAsyncConnection Db => _db ??= new(Path.Combine(Folder, "LocalCache.db"));
}
