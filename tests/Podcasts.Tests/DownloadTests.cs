/*
 * Drives the app through its UI and through EpisodeDownloadService to check episode downloads end
 * to end: starting, waiting for Wi-Fi, cancelling, deleting, listing, cleaning on sync, error
 * reporting, storage location, and the service's completion and failure events. Each test opens a
 * podcast page of the test server by its id and acts through episode menus. It then polls with
 * Until until the UI, the DownloadedItem rows in the database and the files on disk agree. Network
 * and settings are changed inside the tests to steer which path a download takes.
 */
using Android.StandIn;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Podcasts.DataAccess;
using T = Podcasts.i18n.Translations;

namespace Podcasts.Tests;

public class DownloadTests : UserTest
{
    // podcasts of the server and some of their episodes
    const string Fns = "1700000006", Leaves = "Why Leaves Change Colour", Birds = "Counting Birds", Lost = "The Lost Recording", Tides = "Tides Explained";
    const string Wkt = "1700000007", Books = "Books We Never Finished", Knitting = "Knitting for Beginners", Films = "Films for a Rainy Day";
    const string Soq = "1700000005", Clocks = "The Clockmaker's Street", Flood = "The Flood of the Lower Market", Lamps = "Lamps and Lamplighters";

    /// <summary>
    /// Blocks on the asynchronous lookup with Result and finds the row by the episode's Guid, so
    /// null means no download is recorded for that episode.
    /// </summary>
    static DownloadedItem? Downloaded(string title) => Db.FindAsync<DownloadedItem>(Episode(title).Data.Guid).Result;
    /// <summary>
    /// True once any toast seen so far carries exactly this text; a partial match does not count.
    /// </summary>
    static bool Toasted(string text) => Toasts.Any(t => t.Text == text);

    [Fact]
    public void ADownloadIsShownAndPlaysFromItsFile()
    {
        Open(Fns);
        More(Leaves, T.Episode_Download);
        // Polls the downloaded flag, the visible row and the row's trailing label together,
        // because they can change at different moments.
        Until(() => Episode(Leaves).IsDownloaded && Shows(Episode(Leaves).WholeText) && Episode(Leaves).WholeText.Trim().EndsWith(T.Episode_Downloadedd));
        // 92160 bytes is 90 KB, the full size of the served media, so the whole file was written.
        Assert.Equal(92160, new FileInfo(Downloaded(Leaves)!.LocalPath).Length);
        // Only requests made after this count is taken are checked, which shows that playback
        // reads the local file instead of fetching /fns-01 again.
        var asked = Server.Requests.Count;
        Touch(Leaves);
        Playing(Leaves);
        Assert.DoesNotContain(Server.Requests.Skip(asked), r => r.Contains("/fns-01"));
        Home(0);
        // The first play-queue entry must also end its subtitle with the downloaded label; the
        // subtitle is read on the UI thread through Ui.
        Until(() => Shows(Ui(() => A.PlayQueue[0].SubtitleLabel)) && A.PlayQueue[0].SubtitleLabel.EndsWith(T.Episode_Downloadedd));
    }

    [Fact]
    public void ARunningDownloadIsCancelled()
    {
        Network = NetworkKind.Mobile; // the download waits
        Open(Fns);
        More(Birds, T.Episode_Download);
        Until(() => Episode(Birds).IsDownloading);
        More(Birds, T.Episode_CancelDownload);
        Until(() => Toasted(T.Download_CancellationSuccess) && !Episode(Birds).IsDownloading);
        Network = NetworkKind.Wifi;
        // After Wi-Fi returns, the pause gives a download that survived the cancel time to finish;
        // no row may be stored and the service's list must not hold it.
        Thread.Sleep(700);
        Assert.Null(Downloaded(Birds));
        Assert.DoesNotContain(EpisodeDownloadService.Instance.Downloads, d => d.TargetEpisode.Title == Birds);
    }

    [Fact]
    public void OnMobileDataADownloadWaitsForWifiUnlessForced()
    {
        Network = NetworkKind.Mobile;
        Open(Fns);
        More(Tides, T.Episode_Download);
        // Both the toast and the IsWaitingForWifi flag must show; CurrentDownload can be null
        // before the download exists, hence the comparison with true.
        Until(() => Toasted(T.Download_DownloadWillStartOnWifi) && Episode(Tides).CurrentDownload?.IsWaitingForWifi == true);
        // The pause shows that nothing is saved while the download waits.
        Thread.Sleep(700);
        Assert.Null(Downloaded(Tides));
        // Forcing lets the same episode download while mobile data is still the active network.
        More(Tides, T.Episode_ForceDownloadOnMobile);
        Until(() => Downloaded(Tides) != null && Episode(Tides).IsDownloaded);
    }

    [Fact]
    public void DeletingADownloadRemovesItsFile()
    {
        Open(Wkt);
        More(Films, T.Episode_Download);
        Until(() => Episode(Films).IsDownloaded);
        // The path is taken before deletion, because afterwards the row that holds it is gone.
        var file = Downloaded(Films)!.LocalPath;
        More(Films, T.Episode_DeleteDownload);
        Until(() => !Episode(Films).IsDownloaded && Downloaded(Films) == null);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void DownloadedEpisodesPageListsSizesPlaysDeletes()
    {
        Open(Wkt);
        More(Films, T.Episode_Download);
        More(Knitting, T.Episode_Download);
        Until(() => Downloaded(Films) != null && Downloaded(Knitting) != null);
        var knitting = Downloaded(Knitting)!.LocalPath;
        // Rebuilds the expected total line from the stored rows: it sums the sizes of files that
        // still exist, divides by 1024 with integer division and appends the unit, so files of
        // 153600 and 133120 bytes give 280 KB.
        string Total() => string.Format(T.DownloadedEpisode_TotalSizeFormat, Db.Table<DownloadedItem>().ToListAsync().Result.Sum(d => File.Exists(d.LocalPath) ? new FileInfo(d.LocalPath).Length : 0) / 1024 + T.Global_Ko);

        Home(1);
        Touch("PODCASTS"); // the title opens the menu
        Until(() => Shows(T.Global_GoToDownloadedEpisodePage));
        Touch(T.Global_GoToDownloadedEpisodePage);
        // The two episodes show as 150 KB and 130 KB, and the total line matches what is on disk.
        Until(() => Shows("150 KB") && Shows("130 KB") && Shows(Total()));
        var list = Find<CollectionView>()!;
        // Gives the index among the rows that hold an item, matched by title; FindIndex gives -1
        // once the episode is no longer listed.
        int Row(string title) => ItemViews(list).Where(r => r.Item != null).ToList().FindIndex(r => ((PodcastEpisodeViewModel)r.Item!).Data.Title == title);
        // The in-queue label is looked up by resource name; it must be absent before playing and
        // appear once playing puts the episode in the queue.
        Assert.False(Shows(T.ResourceManager.GetString("Episode_IsInPlayqueue")!));
        TapItem(list, Row(Films));
        Answer(T.Episode_Play);
        Playing(Films);
        Until(() => Shows(T.ResourceManager.GetString("Episode_IsInPlayqueue")!));
        TapItem(list, Row(Knitting));
        Answer(T.Episode_DeleteDownload);
        // A deletion must drop the row and the file, and the total line must be recomputed to
        // match.
        Until(() => Row(Knitting) < 0 && !File.Exists(knitting) && Shows(Total()));

        new RemovePodcastFromLibraryQuery(Server.FeedUrl(Wkt)).ExecuteAsync().Wait(); // unsubscribed: its download stays, without its podcast
        Home(1);
        Touch("PODCASTS");
        Until(() => Shows(T.Global_GoToDownloadedEpisodePage));
        Touch(T.Global_GoToDownloadedEpisodePage);
        // Waits for a new CollectionView, because the page is opened again, and rebinds list
        // inside the condition so that Row reads the fresh view; the assignment yields the
        // non-null view, so the != null test always passes.
        Until(() => Find<CollectionView>() is { } shown && shown != list && (list = shown) != null && Row(Films) >= 0);
        TapItem(list, Row(Films));
        Answer(T.Episode_Menu_SeeFullDescription);
        Until(() => PendingDialogs.Any(d => d.Kind == DialogKind.Alert));
        // The full description alert holds the title, a blank line, then the description, and it
        // still works after the podcast has left the library.
        Assert.Equal($"{Films}\n\nOur favourite rainy-day films", PendingDialogs.First(d => d.Kind == DialogKind.Alert).Message);
    }

    [Fact]
    public void DownloadAllNotListenedOfAPodcast()
    {
        Open(Soq);
        // Sets the listened state of all three explicitly, only Lamps as listened, so that marks
        // left by earlier runs do not matter.
        foreach (var title in new[] { Clocks, Flood, Lamps }) Listened(title, title == Lamps);
        Touch(T.Podcast_Menu_MoreActions);
        Answer(T.Podcast_DownloadAllNonListenedEpisodes);
        Until(() => Downloaded(Clocks) != null && Downloaded(Flood) != null);
        // The short pause gives a download of the listened episode time to be recorded if one had
        // wrongly started.
        Thread.Sleep(300);
        Assert.Null(Downloaded(Lamps));
        // Puts Lamps back to not listened, so the mark does not carry into later tests.
        Listened(Lamps, false);
    }

    [Fact]
    public void QueuedEpisodesAreDownloadedWhenSetSo()
    {
        // With this setting, adding an episode to the queue is enough to start its download.
        SettingsService.DownloadEpisodeAddedToPlayQueue = true;
        Open(Wkt);
        More(Books, T.Episode_AddToQueue);
        Until(() => Downloaded(Books) != null);
        Assert.Equal([Books], Queue());
    }

    [Fact]
    public void SyncCleansListenedNotQueuedAndMissingDownloads()
    {
        var sync = ServiceLocatorPodcast.SynchronizationService;
        Until(() => SynchronizationService.LastSyncTryDate > System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime() && sync.Status == SynchronizationStatus.None, 20); // the start's sync is over
        var page = Open("1700000004");
        // Downloads every episode listed on the podcast page.
        foreach (var e in page.ViewModel.Episodes) More(e.Data.Title, T.Episode_Download);
        Until(() => page.ViewModel.Episodes.All(e => e.IsDownloaded));
        foreach (var title in new[] { "The Worst Holiday Ever", "Cooking for Ten", "Moving Day" }) More(title, T.Episode_AddToQueue);
        Until(() => Queue().Length == 3);
        Listened("Moving Day", true); // listened now: kept 12 hours
        Listened("The Worst Holiday Ever", true);
        var seen = Db.FindAsync<SeenEpisode>(Episode("The Worst Holiday Ever").Data.Guid).Result!;
        seen.When = DateTime.UtcNow.AddHours(-13); // a listened download goes 12 hours after
        Db.UpdateAsync(seen).Wait();
        // Deleting the file of a queued episode leaves a row whose file is missing, which the sync
        // must drop.
        File.Delete(Downloaded("Cooking for Ten")!.LocalPath);
        // Fan Mail Special is never queued, so its download must go once not-in-queue cleaning is
        // on.
        var notQueued = Downloaded("Fan Mail Special")!.LocalPath;

        SettingsService.DeleteDownloadOfListenedEpisodes = SettingsService.DeleteDownloadOfEpisodesNotInPlayqueue = true;
        Sleep();
        Resume(); // the app syncs when it comes back
        // Only Moving Day keeps its download, being queued and listened less than 12 hours ago;
        // the old listened one, the one with a missing file and all unqueued ones are removed.
        Until(() => page.ViewModel.Episodes.Count(e => Downloaded(e.Data.Title) != null) == 1 && Downloaded("Moving Day") != null);
        Assert.False(File.Exists(notQueued));
        // Clears the listened mark again, so the cleaning state does not carry into later tests.
        Listened("The Worst Holiday Ever", false);
    }

    [Fact]
    public void AMissingMediaGivesTheErrorToast()
    {
        Open(Fns);
        More(Lost, T.Episode_Download);
        // The error toast is the long kind, with the formatted title and then the description on a
        // second line.
        Until(() => Toasts.Any(t => t.Long && t.Text == string.Format(T.EpisodeDownload_ErrorTitleFormat, Lost) + "\n" + T.EpisodeDownload_ErrorDescription));
        // A failure leaves no running download and no stored row.
        Until(() => !Episode(Lost).IsDownloading && Downloaded(Lost) == null);
    }

    [Fact]
    public void DownloadsGoToTheChosenLocation()
    {
        Open(Wkt);
        // Each location maps to its own folder under Folder: app external storage to external, app
        // internal storage to downloads.
        foreach (var (location, title, folder) in new[] { (DownloadLocation.AppExternalStorage, Knitting, "external"), (DownloadLocation.AppInternalStorage, Books, "downloads") })
        {
            SettingsService.SelectedDownloadLocation = location;
            More(title, T.Episode_Download);
            Until(() => Downloaded(title) != null);
            Assert.StartsWith(Path.Combine(Folder, folder), Downloaded(title)!.LocalPath);
            Assert.True(File.Exists(Downloaded(title)!.LocalPath));
        }
    }

    [Fact]
    public async Task DownloadStatesOnSuccessAndFailure()
    {
        Open(Soq);
        var service = EpisodeDownloadService.Instance;
        var ended = new List<(bool, Download)>();
        // Records every completion and failure in order, with true for a completion.
        EventHandler<Download> completed = (_, d) => ended.Add((true, d)), failed = (_, d) => ended.Add((false, d));
        service.DownloadCompleted += completed;
        service.DownloadFailed += failed;
        try
        {
            var first = await Ui(() => service.StartDownloadAsync(Episode(Clocks).Data, false));
            // Starting the same episode again returns the very same Download object instead of a
            // second one.
            Assert.Same(first, await Ui(() => service.StartDownloadAsync(Episode(Clocks).Data, false))); // one download an episode
            // The wait is capped at 10 seconds, so a stuck download fails the test instead of
            // hanging it.
            await first.WaitEndOfDownloadAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // After success, progress is 100, nothing is loading or waiting for Wi-Fi, and the
            // file exists.
            Assert.Equal((100, false, false, true), (first.Progress, first.IsLoading, first.IsWaitingForWifi, File.Exists(Downloaded(Clocks)!.LocalPath)));
            first.SetAsFailed(DownloadErrorReason.Unknown, 1); // too late: ignored
            // The end task stays completed successfully after the late failure.
            Assert.True(first.WaitEndOfDownloadAsync().IsCompletedSuccessfully);

            // On mobile data the second download waits, so it is still pending when it is
            // cancelled.
            Network = NetworkKind.Mobile;
            var second = await Ui(() => service.StartDownloadAsync(Episode(Lamps).Data, false));
            Run(() => service.CancelDownload(second.TargetEpisode.Guid, noMessage: true));
            // Cancelling ends the wait with a DownloadException whose reason is Canceled.
            Assert.Equal(DownloadErrorReason.Canceled, (await Assert.ThrowsAsync<DownloadException>(second.WaitEndOfDownloadAsync)).Reason);
            Assert.DoesNotContain(Toasts, t => t.Text!.Contains(Lamps)); // a cancel is no error
            // The success raised the completed event, then the cancel raised the failed event, in
            // that order.
            Assert.Equal([(true, first), (false, second)], ended);
            // Both ended downloads, the completed one and the cancelled one, are gone from the
            // service's list.
            Assert.DoesNotContain(service.Downloads, d => d == first || d == second);
        }
        finally
        {
            // The service is shared through Instance, so handlers left attached would keep
            // recording during later tests.
            service.DownloadCompleted -= completed;
            service.DownloadFailed -= failed;
        }
    }
}
