/*
 * Exercises synchronisation and the Podcasts and Episodes tabs against the catalogue JSON file
 * that TestData.Server reads: tests change what feeds return by editing that file (Publish, or
 * Sync with a failing id), run a synchronisation through Synced and inspect the rows shown. The
 * SyncLibrary fixture subscribes six catalogue podcasts once for the class and pauses any other
 * podcast in the library. SyncTests records listened episodes and the play queue before each test,
 * and each change made through Set, SetFor or Publish pushes an undo action that DisposeAsync runs
 * in reverse order. Rows flattens the visible list into (key, first text, view) lines with "#" for
 * group headers, and Row, Heading, Count and Order derive positions and expected labels from it.
 * Reloading and Reloaded capture the Episodes tab's list before a cause and wait for it to be
 * rebuilt, so later taps do not land on a stale list.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Android.StandIn;
using com.lorvavex.podcasts.JobSchedulersServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Microsoft.Maui.Storage;
using Podcasts.Controls;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Pages;
using Podcasts.Pages.PodcastsList;
using Podcasts.Services;
using static System.String;
using static Podcasts.Services.SettingsService;
using static Podcasts.Tests.SyncTests;
using Tr = Podcasts.i18n.Translations;
using Line = (string Key, string Text, Microsoft.Maui.Controls.Element View);

namespace Podcasts.Tests;

/// <summary>Six podcasts of the catalogue subscribed from their details page, O listened; podcasts other tests left are paused meanwhile; all put back after</summary>
public sealed class SyncLibrary : IAsyncLifetime
{
    /// <summary>
    /// Catalogue ids this fixture subscribed itself, the only ones unsubscribed on dispose.
    /// </summary>
    readonly List<string> _added = [];
    /// <summary>
    /// Settings this fixture paused, unpaused on dispose.
    /// </summary>
    readonly List<PodcastSettings> _paused = [];
    /// <summary>
    /// Listened episodes as they were before the fixture ran.
    /// </summary>
    List<SeenEpisode> _seen = [];

    /// <summary>
    /// Snapshots listened episodes, waits for the app's start-up task, pauses podcasts outside the
    /// six, subscribes the missing ones, sets listened states and runs one sync that must succeed.
    /// </summary>
    public async Task InitializeAsync()
    {
        _seen = await Db.Table<SeenEpisode>().ToListAsync();
        Home(1);
        Until(() => App.IsInitTask.IsCompleted);
        // A podcast outside Library whose sync is not already paused is paused, so its feed plays
        // no part in these tests.
        foreach (var p in await new GetAllPodcastLocalQuery().ExecuteAsync())
            if (!Library.Select(Feed).Contains(p.Id) && await new GetOrCreatePodcastSettingsLocalQuery(p.Id).ExecuteAsync() is { IsSynchronizationPaused: false } s)
                await Pause(s, true);
        // Subscribe returns true only for a new subscription, so podcasts already in the library
        // are not removed later.
        _added.AddRange(Library.Where(Subscribe));
        // O ends fully listened and every other podcast fully unlistened.
        foreach (var id in Library)
            await (id == O ? new SetAllEpisodesOfPodcastAsListenedQuery(Feed(id), true).ExecuteAsync() : new SetAllEpisodesOfPodcastAsNotListenedQuery(Feed(id)).ExecuteAsync());
        Assert.True(await Sync());
    }

    public async Task DisposeAsync()
    {
        // Undoes InitializeAsync in the reverse direction: unsubscribes, unpauses, restores
        // listened episodes.
        foreach (var id in _added) await new RemovePodcastFromLibraryQuery(Feed(id)).ExecuteAsync();
        foreach (var s in _paused) await Pause(s, false);
        await PutBackListenedAsync(_seen);
        // HowMuchPodcast takes the count returned by the recomputed home summary.
        HowMuchPodcast = (await new CreateInfoOnHomeQuery().ExecuteAsync()).Count;
        // Raising the removal event lets open pages reload the library.
        Mediator.RaisePodcastRemoved();
    }

    Task Pause(PodcastSettings s, bool paused)
    {
        // Only pausing records the settings object; the same object is saved with false on
        // dispose.
        if (paused) _paused.Add(s);
        s.IsSynchronizationPaused = paused;
        return new SavePodcastSettingsLocalQuery(s).ExecuteAsync();
    }
}

public class SyncTests : IClassFixture<SyncLibrary>, IAsyncLifetime
{
    // Tech Talk Daily, Circuits & Coffee, Laugh Track Lounge, Weekend Kitchen Table, Stories from the Old Quarter, Field Notes on Science
    internal const string T = "1700000001", C = "1700000002", L = "1700000004", W = "1700000007", O = "1700000005", F = "1700000006", Tech = "Tech Talk Daily";
    /// <summary>
    /// The six catalogue ids subscribed by SyncLibrary; O is the fully listened one.
    /// </summary>
    internal static readonly string[] Library = [T, C, L, W, O, F];
    /// <summary>
    /// Each pair is (singular, plural) header format; Count picks index 1 when the group holds more
    /// than one row.
    /// </summary>
    static readonly string[] Paused = [Tr.PodcastList_PausedLabelFormat, Tr.PodcastList_PausedLabelFormatPLURAL],
        Next = [Tr.PodcastList_WithNextEpisodeGroupLabelFormat, Tr.PodcastList_WithNextEpisodeGroupLabelFormatlural],
        Nothing = [Tr.PodcastList_NoNextEpisodeGroupLabelFormat, Tr.PodcastList_NoNextEpisodeGroupLabelFormatPlural];
    /// <summary>
    /// Filled in order by Set, SetFor, Publish and tests, run in reverse on dispose.
    /// </summary>
    readonly List<Func<Task>> _undo = [];
    List<SeenEpisode> _seen = [];
    List<string> _queue = [];
    /// <summary>
    /// The catalogue file content before the first Publish of the test, written back last.
    /// </summary>
    string? _catalogue;

    /// <summary>
    /// Snapshots listened episodes and queued ids before the test.
    /// </summary>
    public async Task InitializeAsync() => (_seen, _queue) = (await Db.Table<SeenEpisode>().ToListAsync(), Queued());

    // puts back settings, catalogue (and its new episodes), listened episodes, play queue
    public async Task DisposeAsync()
    {
        // Reversed so later changes are undone before earlier ones.
        foreach (var undo in Enumerable.Reverse(_undo)) await undo();
        await PutBackListenedAsync(_seen);
        // Only queue items added during the test are removed.
        foreach (var item in Audio.PlayQueueReadOnly.Where(i => !_queue.Contains(i.Data.Id))) await Audio.RemoveAsync(item.Data);
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        // Waits for the Episodes list to be rebuilt after the refresh event.
        Reloaded(Mediator.RaiseRefreshNeeded);
    }

    [Fact]
    public async Task PodcastsTabGroupsAndSortsByEachChoice()
    {
        // left: C 4, L 3, W 2, T 1; newest left: C 3/3 9:30, T 3/3 7:00 (not its newer ones), L, W; last listened: T, L, W, (C)
        await Listen(W, "wkt-a");
        await Listen(L, "ltl-1");
        await Listen(T, "ttd-005", "ttd-004", "ttd-003", "ttd-002");
        // Pausing F gives it its own paused group.
        await SetFor(F, s => s.IsSynchronizationPaused = true);
        // Set records the previous sort choice for undo.
        Set(() => SelectedPodcastsSortChoice, PodcastsSortChoice.DateDsc);
        Home(1);
        // F's header must be the paused format filled with its group's size.
        Until(() => Heading(F) == Count(F, Paused));
        // T lies in the group with episodes left and O in the group with nothing left.
        Assert.Equal([Count(T, Next), Count(O, Nothing)], [Heading(T), Heading(O)]);
        // Groups come as episodes left, then paused, then nothing left.
        Assert.True(Row(T) < Row(F) && Row(F) < Row(O));
        // Each sort choice is paired with the order of T, C, L and W rows that Order must read, as
        // letters.
        foreach (var (choice, order) in new[]
        {
            (Tr.PodcastList_Sort_Choice_ByNameAscending, "CLTW"), (Tr.PodcastList_Sort_Choice_ByNameDescending, "WTLC"),
            (Tr.PodcastList_Sort_Choice_ByDateAscending, "WLTC"), (Tr.PodcastList_Sort_Choice_ByDateDescending, "CTLW"),
            (Tr.PodcastList_Sort_Choice_ByEpisodeLeftDescending, "CLWT"), (Tr.PodcastList_Sort_Choice_ByEpisodeLeftAscending, "TWLC"),
            (Tr.PodcastList_Sort_Choice_ByLastListenedEpisodeAscDescending, "TLWC"), (Tr.PodcastList_Sort_Choice_ByLastListenedEpisodeAscAscending, "CWLT"),
        })
        {
            // The sort button is found by the popup title's text; Choose taps it and answers the
            // action sheet.
            Choose(Shown(Tr.PodcastDetails_Sort_PopupTitle), choice);
            Until(() => Order() == order);
        }
    }

    [Fact]
    public async Task PodcastMenuOpensSharesSyncsMarksListenedUnsubscribes()
    {
        // RowMenu opens the row's button menu on the Podcasts tab.
        RowMenu(T, Tr.Global_MoreDetails);
        Until(() => VisiblePage is PodcastDetailsPage { ViewModel.Podcast.Title: Tech });
        RowMenu(T, Tr.Podcast_Menu_Share);
        // The share request's text starts with the podcast title followed by its author.
        Until(() => Outbox.Any(s => s.Text?.StartsWith(Tech + ", Orbit Studio : ") == true));
        // A new episode in T's feed, found by the manual sync of that row, leaves 6 episodes to
        // see.
        Publish(T, "By hand");
        RowMenu(T, Tr.Podcast_ManualSynchronisation);
        Until(() => RowText(T) == Format(Tr.Podcast_Home_HowMuchToSeeFormatPlural, 6));
        Home(2);
        SwipeRow(G(T, "ttd-005"), SwipeDirection.Right); // queued: it stays to listen to, unless the setting says otherwise
        // With this setting on, marking the podcast listened spares the queued episode: 1 left to
        // see, 1 in the queue.
        Set(() => WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue, true);
        RowMenu(T, Tr.Podcast_SetAsListened);
        Until(() => RowText(T) == Format(Tr.Podcast_Home_HowMuchToSeeFormat, 1) + Format(Tr.Podcast_Home_HowMuchInPlayqueueFormat, 1));
        // Assigned directly since Set already recorded the original value.
        WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue = false;
        RowMenu(T, Tr.Podcast_SetAsListened);
        Until(() => Heading(T) == Count(T, Nothing));
        // Read before unsubscribing so the undo can insert the same podcast again and wait for the
        // Episodes list reload.
        var weekend = await new GetPodcastLocalQuery(Feed(W)).ExecuteAsync();
        _undo.Add(async () => { await new InsertPodcastInLibraryQuery(weekend).ExecuteAsync(); Reloaded(Mediator.RaisePodcastAdded); });
        RowMenu(W, Tr.Podcast_Menu_Unsubscribe);
        // Row is -1 once the podcast is gone from the list.
        Until(() => Row(W) < 0);
        Assert.Null(await new GetPodcastLocalQuery(Feed(W)).ExecuteAsync());
    }

    [Fact]
    public async Task PodcastsTabShowsTheSyncProgress()
    {
        Home(1);
        // The progress label is the first label, visible or not, whose text ends with "%)".
        var label = Walk(VisiblePage, false).Select(e => e.Element).OfType<Label>().First(l => l.Text?.EndsWith("%)") == true);
        var shown = new List<string>();
        // Collects each text the label shows while visible during the sync.
        label.PropertyChanged += (_, _) => { if (label.IsVisible) shown.Add(label.Text); };
        Assert.True(await Sync());
        Until(() => !label.IsVisible);
        // At least one value between 0% and 100% must have been shown, and 100% last.
        Assert.Contains(shown, t => t is not "(0%)" and not "(100%)");
        Assert.Equal("(100%)", shown.Last());
    }

    [Fact]
    public void RateAppBannerShowsWhenDueAndOpensTheStore()
    {
        Home(1);
        Assert.Null(FindByText(Tr.RateMe_Title_Text)); // not due at the first start
        Set(() => RateAppManager.NextAskForRateDisplay, DateTime.UtcNow.AddDays(-101)); // the first launch
        Set(() => RateAppManager.HowMuchDisplay, 0);
        // The current page is kept so the undo can put it back as both the window's page and
        // HomePage.Instance.
        var home = (HomePage)StandInHost.Window!.Page!;
        _undo.Add(() => Task.Run(() => Run(() => (StandInHost.Window.Page, HomePage.Instance) = (home, home))));
        Run(() => StandInHost.Window.Page = new HomePage()); // the app starts again
        // Until retries the tap until the banner is shown and tapped.
        Until(() => Tap(Shown(Tr.RateMe_Title_Text)));
        Until(() => FindByText(Tr.RateMe_Title_Text) is null);
        // Tapping the banner opens the app's store page.
        Assert.Contains(Outbox, s => s.Uri == "https://play.google.com/store/apps/details?id=com.lorvavex.Podcasts");
        Assert.Equal(1, RateAppManager.HowMuchDisplay);
        // The undo clears the incitation start date that the check below records.
        _undo.Add(() => Task.Run(() => Preferences.Default.Set<string?>("IncitationToDonateService_IncitationModeStartDate", null)));
        Assert.True(new IncitationToDonateService().IsInIncitationMode); // 100 days after the first launch, the banner shown or not
    }

    [Fact]
    public void AdPlaceholderOpensTheDonationPageWhileAdsAreNotRemoved()
    {
        Home(1);
        // Rows is searched from index 1 for a "#" line whose text is the ad placeholder; ad rows
        // get "#" as key since only non-ad podcasts get their feed, and an index above 0 puts it
        // after the first group.
        Until(() => Rows() is var rows && rows.FindIndex(1, r => r.Key == "#") is > 0 and var i && rows[i].Text == Tr.AdDisplayControl_Placeholder); // after the first group
        Assert.Equal(2, Walk(VisiblePage).Count(e => e.Element is PodcastAdControlWithPlaceholder)); // and at the bottom
        // Tapping the ad placeholder opens the donation page.
        Assert.True(Tap(Find<PodcastAdControlWithPlaceholder>()!));
        Until(() => VisiblePage is DonationPage);
    }

    [Fact]
    public void EpisodesTabListsTheLibraryByDayNewestFirst()
    {
        Home(2);
        // The expected episodes are those of the five podcasts other than the listened O, newest
        // first, with the explicit flag of the episode or else of its podcast.
        var episodes = Server.Catalogue.Podcasts.Where(p => p.Id is T or C or L or W or F)
            .SelectMany(p => p.Episodes.Select(e => (Key: G(p.Id, e.Guid), e.Date, Explicit: e.Explicit ?? p.Explicit))).OrderByDescending(e => e.Date).ToList();
        // Waits until the oldest expected episode is listed.
        Until(() => Row(episodes[^1].Key) > 0);
        var toasts = Toasts.Count;
        // Tapping the header of the newest episode's day must raise no error toast and no dialog.
        TapItem((ListView)Shown("MainListView"), Header(Rows(), episodes[0].Key)); // a day's heading: no episode to act on
        WaitIdle();
        Assert.DoesNotContain(Toasts.Skip(toasts), t => t.Text!.StartsWith(Tr.Global_Toast_Error));
        Assert.Empty(PendingDialogs);
        // Episode rows, with headers and ads filtered out, must follow the expected order.
        Assert.Equal(episodes.Select(e => e.Key), Rows().Select(r => r.Key).Intersect(episodes.Select(e => e.Key)));
        // The "M" format is the month-day pattern of the current culture, uppercased, then a
        // comma, the year and " - ".
        foreach (var e in episodes) Assert.StartsWith($"{e.Date.ToString("M").ToUpperInvariant()}, {e.Date.Year} - ", Heading(e.Key));
        Assert.True(Row(G(O, "soq-e1")) < 0); // listened
        // The rows carrying the "E" badge must be exactly the explicit episodes.
        Assert.Equal(episodes.Where(e => e.Explicit).Select(e => e.Key), Rows().Where(r => Texts(r.View).Contains("E")).Select(r => r.Key).Intersect(episodes.Select(e => e.Key))); // the E badge
        Assert.Contains(Rows(), r => r.Text == Tr.AdDisplayControl_Placeholder);
    }

    [Fact]
    public void HideListenedSwitchIsRemembered()
    {
        Home(2);
        Until(() => Row(G(F, "fns-04")) > 0);
        // The first Switch of the tab is the hide-listened switch.
        var hide = Find<Switch>()!;
        // The undo turns the switch back on only if it is off, waiting for the list reload.
        _undo.Add(() => Task.Run(() => { if (!hide.IsToggled) Reloaded(() => Tap(hide)); }));
        Assert.True(hide.IsToggled && Row(G(O, "soq-e1")) < 0);
        Tap(hide);
        Until(() => Row(G(O, "soq-e1")) > 0);
        // A new view model reads the saved value, as the next start would.
        Assert.False(new EpisodesListViewModel().HideListenedEpisodes); // as the next start reads it
    }

    [Fact]
    public async Task DayActionsMarkTheDayOrItAndAllOlderListened()
    {
        var third = Publish(T, "Third of the day", new DateTime(2025, 3, 3, 12, 0, 0)); // with ttd-001 and cc-ep-04
        Assert.True(await Sync());
        Home(2);
        GroupAction(G(T, "ttd-001"), Tr.EpisodesList_GroupActions_MarkAsListenedFormat); // each one leaves the day while listened ones are hidden
        // All three episodes of that day must end listened.
        await UntilAsync(async () => await Listened(T, "ttd-001") && await Listened(C, "cc-ep-04") && await Db.FindAsync<SeenEpisode>(third) is not null);
        Until(() => Row(G(T, "ttd-001")) < 0);
        // An episode of another day is left alone.
        Assert.False(await Listened(T, "ttd-002"));
        GroupAction(G(F, "fns-02"), Tr.EpisodesList_GroupActions_MarkAllBeforeAsListenedFormat);
        await UntilAsync(() => Listened(F, "fns-02")); // the day itself comes last
        // The day before is marked too, while the day after stays unlistened.
        Assert.True(await Listened(F, "fns-01") && !await Listened(F, "fns-03"));
        Until(() => Row(G(F, "fns-01")) < 0 && Row(G(F, "fns-03")) > 0 && !Episodes.IsLoading);
    }

    [Fact]
    public async Task SwipesQueueOrPlayNextPerTheSettingAndMarkListened()
    {
        Home(2);
        string a = G(T, "ttd-005"), b = G(T, "ttd-004"), c = G(T, "ttd-003");
        // With SelectedLeftSwipeAction set to AddToPlayqueue, right swipes append to the queue, so
        // b lands after a.
        Set(() => SelectedLeftSwipeAction, SwipeAction.AddToPlayqueue);
        SwipeRow(a, SwipeDirection.Right);
        SwipeRow(b, SwipeDirection.Right);
        Until(() => Queued().IndexOf(b) > Queued().IndexOf(a));
        Assert.StartsWith("How small offices keep", Audio.PlayQueueReadOnly.First(i => i.Data.Id == b).Data.Description); // though the tab's rows come without it
        SelectedLeftSwipeAction = SwipeAction.AfterCurrent;
        SwipeRow(c, SwipeDirection.Right);
        Until(() => Queued().IndexOf(c) < Queued().IndexOf(b)); // next, not last
        SwipeRow(a, SwipeDirection.Right, false); // queued: removed
        // A left swipe marks the episode listened, which hides it from the list.
        SwipeRow(G(T, "ttd-002"), SwipeDirection.Left);
        await UntilAsync(() => Listened(T, "ttd-002"));
        Until(() => Row(G(T, "ttd-002")) < 0);
    }

    [Fact]
    public void EpisodesTabShowsTheDownloadProgress()
    {
        Home(2);
        var guid = G(T, "ttd-004");
        Until(() => Row(guid) > 0);
        Network = NetworkKind.Mobile; // the download waits for Wi-Fi
        // The undo cancels the download on the UI thread and puts Wi-Fi back.
        _undo.Add(() => Task.Run(() => { Run(() => EpisodeDownloadService.Instance.CancelDownload(guid, noMessage: true)); Network = NetworkKind.Wifi; }));
        // The row's button menu offers the download action.
        Choose(Find<Button>(root: View(guid))!, Tr.Episode_Download);
        var episode = ((EpisodeListFlattenedItem)View(guid).BindingContext).Episode!;
        Until(() => episode.IsDownloading);
        // Progress is set as a percentage: 29 must show as 0.29 on the bar.
        episode.CurrentDownload!.Progress = 29; // as the platform reports it
        Until(() => Find<ProgressBar>(root: View(guid))?.Progress == 0.29);
    }

    [Fact]
    public void PullToRefreshRunsAForcedSyncListingTheNewEpisode()
    {
        Home(2);
        Until(() => Row(G(F, "fns-04")) > 0);
        // Published now, so the pull must list it under today's heading.
        var guid = Publish(T, "Pulled");
        var list = (ListView)Shown("MainListView");
        Assert.True(PullToRefresh(list));
        Until(() => Row(guid) > 0 && !list.IsRefreshing);
        Assert.StartsWith(Tr.Global_Today, Heading(guid));
    }

    [Fact]
    public async Task SyncOnResumeIsSkippedWhileTheLastTryIsRecent()
    {
        Assert.False(await Sync(F)); // a try, not a success
        var guid = Publish(T, "On resume");
        // Set records the old interval; with 2, the resume right after the failed try must be
        // skipped.
        Set(() => DurationBetween2AutomaticSynchronizations, 2);
        Assert.False(Resumed());
        Assert.False(await Stored(guid));
        // With 0, a resume starts the sync again and stores the new episode.
        DurationBetween2AutomaticSynchronizations = 0;
        Assert.True(Resumed());
        Assert.True(await Stored(guid));
    }

    [Fact]
    public async Task FailingFeedIsPausedPastTheErrorLimitAndShownSo()
    {
        // A limit of 2 consecutive errors before a feed is paused.
        Set(() => HowMuchErrorBeforeSynchronizationIsPaused, 2);
        // An empty change still records F's settings for undo.
        await SetFor(F, _ => { });
        Assert.False(await Sync(F));
        // After one failure the counter is 1 and the feed is not yet paused.
        Assert.Equal((1, false), await Settings(F, s => (s.SyncConsecutiveError, s.IsSynchronizationPaused)));
        // The error toast names the partial failure with an empty argument and mentions F's title.
        Assert.Contains(Toasts, t => t.Text!.StartsWith($"{Tr.Global_Toast_Error}\n{Format(Tr.Synchronisation_PartialErrorMessage, "")}") && t.Text.Contains("Field Notes"));
        // The second failure reaches the limit, and the Podcasts tab then shows F as paused.
        Assert.False(await Sync(F));
        Home(1);
        Until(() => Heading(F) == Count(F, Paused));
        Assert.True(await Sync(F)); // paused: not read, no error
        // A successful pass resets F's error counter.
        Assert.Equal(0, await Settings(F, s => s.SyncConsecutiveError));
    }

    [Fact]
    public async Task NewEpisodeNotificationAddToQueueActionQueuesIt()
    {
        var guid = Publish(T, "Notified");
        Assert.True(await Sync());
        // A single new episode gives the singular notification text with its title.
        var n = Notified(Tech, NewEpisode("Notified"));
        Assert.Equal([Tr.EpisodeNotification_Play, Tr.EpisodeNotification_AddToPlayqueue, Tr.EpisodeNotification_SetAsRead], n.Actions);
        // Index 1 is the add-to-queue action; the notification must also be dismissed.
        PressNotificationAction(n.Id, 1);
        Until(() => Queued().Contains(guid) && Notifications.All(x => x.Id != n.Id));
    }

    [Fact]
    public async Task NewEpisodesAreQueuedDownloadedOrByKeywordListenedPerSettings()
    {
        // Keywords are separated by ';', so a title holding "teaser" in any case matches.
        await SetFor(T, s => (s.IsAutoAddToPlayqueueOfNewEpisodesEnabled, s.AutoSetAsListenedIfTitleContains) = (true, "bonus;teaser"));
        Set(() => IsAutoDownloadOfNewEpisodesEnabled, true);
        var (guid, teaser) = (Publish(T, "Fetched for you"), Publish(T, "A TEASER for next week"));
        // The undo deletes the automatic download of the first episode.
        _undo.Add(() => EpisodeDownloadService.Instance.TryDeleteDownloadAsync(guid));
        Assert.True(await Sync());
        Until(() => Queued().Contains(guid));
        await UntilAsync(() => Downloaded(guid));
        // The keyword episode is marked listened with the keyword origin.
        Assert.Equal(ListenedOrigin.AutomaticallyFromKeyWord, (await Db.FindAsync<SeenEpisode>(teaser))?.Origin);
        Assert.False(Queued().Contains(teaser) || await Downloaded(teaser));
    }

    [Fact]
    public async Task ScheduledBackgroundJobSyncsWithoutTheUi()
    {
        // the job the app schedules skips while the last success is recent, a try is not enough
        Assert.Equal(typeof(BackgroundUpdateJobService), ScheduledJobs.Single(j => j.Id == 1100).Service);
        Assert.True(await Sync());
        // A failed try after the success leaves the last success recent.
        Assert.False(await Sync(F));
        var guid = Publish(T, "In the background");
        // With the success recent the job skips, so the episode is not stored.
        await RunJob();
        Assert.False(await Stored(guid));
        // Moving the last success three hours back, as a file time, lets the job sync.
        Preferences.Default.Set(nameof(SynchronizationService.LastSuccessFullSyncDate), DateTime.UtcNow.AddHours(-3).ToFileTimeUtc());
        await RunJob();
        Assert.True(await Stored(guid));
        Notified(Tech, NewEpisode("In the background"));
    }

    [Fact]
    public void WhatsNewPopupShowsOncePerChangelogIteration()
    {
        var home = Home(0);
        _undo.Add(() => Task.Run(() => HomePage.Instance = home));
        Until(() => ChangelogIteration == ChangelogLastIteration); // the first start's popup
        ChangelogIteration--; // an update brings a new iteration: the app starts again
        // The new page is built on the UI thread, as the app does at start.
        var updated = Run(() => new HomePage());
        // The popup must be raised on this new page.
        Until(() => PendingDialogs.Any(d => d.Page == updated && d.Title == Tr.WhatsNewPopupTitle));
        Assert.Equal(ChangelogLastIteration, ChangelogIteration);
        var again = Run(() => new HomePage());
        // WaitUntil returning false means no dialog appeared on the next page within 4 seconds.
        Assert.False(WaitUntil(() => PendingDialogs.Any(d => d.Page == again), TimeSpan.FromSeconds(4)));
    }

    [Fact]
    public async Task NewEpisodesNotifyPerPodcastSettingsExceptKeywordsAndBackfilledOnes()
    {
        // The global switch is off and SetFor turns notifications on per podcast: T, C and W, not
        // L.
        Set(() => NotificationsForNewEpisodesFound, false);
        Set(() => SelectedLeftSwipeAction, SwipeAction.AfterCurrent);
        await SetFor(T, s => (s.IsNotificationsForNewEpisodesFoundEnabled, s.AutoSetAsListenedIfTitleContains) = (true, "promo"));
        foreach (var id in new[] { C, W }) await SetFor(id, s => s.IsNotificationsForNewEpisodesFoundEnabled = true);
        // The promo title matches T's keyword, W's episode is dated in the past, and L has no
        // notifications.
        _ = (Publish(T, "Promo: tote bags"), Publish(T, "Plain talk"), Publish(W, "Backfilled", new DateTime(2020, 1, 1)), Publish(L, "Unnoticed"));
        var solo = Publish(C, "Solo circuit");
        Assert.True(await Sync());
        // The second line of T's notification is the only episode left after the promo.
        Assert.Equal("Plain talk", Notified(Tech, null).Text!.Split('\n')[1]); // the promo is left out
        var single = Notified("Circuits & Coffee", NewEpisode("Solo circuit"));
        // With the AfterCurrent swipe setting, the second action is Play after current.
        Assert.Equal(Tr.EpisodeNotification_PlayAfterCurrent, single.Actions[1]);
        // Index 2 is the set-as-read action, which records the episode as listened by the user.
        PressNotificationAction(single.Id, 2);
        await UntilAsync(async () => (await Db.FindAsync<SeenEpisode>(solo))?.Origin == ListenedOrigin.User);
        Assert.DoesNotContain(Notifications, n => n.Title is "Weekend Kitchen Table" or "Laugh Track Lounge");
    }

    internal static string Feed(string id) => Server.FeedUrl(id);
    /// <summary>
    /// Episode guids are derived from the feed URL and the catalogue guid.
    /// </summary>
    static string G(string id, string episode) => PodcastEpisode.GenerateGuid(Feed(id), episode);
    static string NewEpisode(string title) => Format(Tr.Notification_NewEpisodeFound_ContentSingularFormat, title);
    static IAudioService Audio => ServiceLocatorPodcast.AudioService;
    static List<string> Queued() => Audio.PlayQueueReadOnly.Select(i => i.Data.Id).ToList();
    static async Task<bool> Listened(string id, string episode) => await Db.FindAsync<SeenEpisode>(G(id, episode)) is not null;
    static async Task<bool> Stored(string guid) => await new GetPodcastEpisodeLocalQuery(guid).ExecuteAsync() is not null;
    static async Task<bool> Downloaded(string guid) => await new GetDownloadedItemOfPodcastEpisodeLocalQuery(guid).ExecuteAsync() is not null;
    /// <summary>
    /// Reads a podcast's settings, creating them if missing.
    /// </summary>
    static async Task<TValue> Settings<TValue>(string id, Func<PodcastSettings, TValue> read) => read(await new GetOrCreatePodcastSettingsLocalQuery(Feed(id)).ExecuteAsync());
    /// <summary>
    /// Runs job 1100 and fails after 20 seconds.
    /// </summary>
    static Task RunJob() => RunJobAsync(1100).WaitAsync(TimeSpan.FromSeconds(20));

    static async Task UntilAsync(Func<Task<bool>> condition)
    {
        // Retries every 50 ms for up to 10 seconds.
        for (var end = DateTime.UtcNow.AddSeconds(10); !await condition(); await Task.Delay(50)) Assert.True(DateTime.UtcNow < end, "not in time");
    }

    // subscribes from the podcast's details page; false when it already was
    internal static bool Subscribe(string id)
    {
        // The details page is created and pushed on the UI thread over the Podcasts tab's current
        // page.
        var page = Run(() => new PodcastDetailsPage(Feed(id)));
        Run(() => Home(1).CurrentPage.Navigation.PushAsync(page));
        Until(() => page.ViewModel.Podcast?.Title is not null && !page.ViewModel.IsLoading);
        // Taps Subscribe only when the podcast is not in the library yet; the && skips the tap
        // otherwise.
        var subscribe = !page.ViewModel.IsInLibrary && Tap(Shown(Tr.Podcast_Subscribe));
        Until(() => page.ViewModel.IsInLibrary);
        return subscribe;
    }

    // a forced synchronisation, as the app starts one, while the feed of failing answers 404; true when it succeeded
    internal static async Task<bool> Sync(string? failing = null)
    {
        // The catalogue is kept to be written back after the sync, whether a feed was removed or
        // not.
        var catalogue = File.ReadAllText(Server.DataFile);
        // Removing the podcast's entry makes its feed answer 404.
        if (failing is not null) Edit(catalogue, c => c.Remove(Podcast(c, failing)));
        var ok = await Task.Run(() => Synced(() => ServiceLocatorPodcast.SynchronizationService.StartAsync("test", true)));
        File.WriteAllText(Server.DataFile, catalogue);
        // Value throws when the forced sync was skipped and ended stayed null.
        return ok!.Value;
    }

    // the app goes to the background and back; true when the synchronisation it starts is not skipped
    static bool Resumed() => Synced(() => { Sleep(); Resume(); }) is not null;

    // what starts a synchronisation, then its end: null when skipped, else its success
    static bool? Synced(Action start)
    {
        var sync = ServiceLocatorPodcast.SynchronizationService;
        // Waits until no sync runs, with a limit of 15.
        Until(() => sync.Status == SynchronizationStatus.None, 15);
        // A sync that runs changes LastSyncTryDate, which tells a skipped start from a real one.
        var (tried, reloaded, decided, ended) = (SynchronizationService.LastSyncTryDate, Reloading(), false, (bool?)null);
        EventHandler onProgress = (_, _) => decided = true; // skipped or not, the download cleanup reports its progress
        EventHandler<bool> onEnded = (_, ok) => ended = ok;
        sync.SynchronisationProgress += onProgress;
        sync.SynchronisationEnded += onEnded;
        start();
        Until(() => decided);
        // Only a real sync is waited for, up to its end and the Episodes list reload.
        if (SynchronizationService.LastSyncTryDate != tried)
        {
            Until(() => ended is not null && sync.Status == SynchronizationStatus.None, 30);
            reloaded();
        }

        // Handlers are removed so later calls do not pile up.
        sync.SynchronisationProgress -= onProgress;
        sync.SynchronisationEnded -= onEnded;
        return ended;
    }

    // waits for the Episodes tab's list, once shown, to be built again: a tap on the old list acts on another one
    static EpisodesListViewModel Episodes => ((EpisodesListPage)((NavigationPage)HomePage.Instance.Children[2]).RootPage).ViewModel;

    static Action Reloading()
    {
        // Keeps the view model and its current list reference.
        var (episodes, before) = (Episodes, Episodes.FlattenedItems);
        // The returned wait ends once a new collection replaces the old one, or at once if no list
        // was built yet.
        return () => Until(() => before is null || episodes.FlattenedItems != before);
    }

    static void Reloaded(Action cause)
    {
        // Captured before the cause so the rebuild it triggers is not missed.
        var reloaded = Reloading();
        cause();
        reloaded();
    }

    static async Task Listen(string id, params string[] episodes)
    {
        foreach (var e in episodes) await new SetEpisodeAsListenedQuery(new SeenEpisode(G(id, e), Feed(id), ListenedOrigin.User)).ExecuteAsync();
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        Mediator.RaiseEpisodePlayed();
    }

    // a static setting for this test
    void Set<TValue>(Expression<Func<TValue>> setting, TValue value)
    {
        // The expression's body must name a static property; its value is read and set with a null
        // target.
        var property = (PropertyInfo)((MemberExpression)setting.Body).Member;
        var old = property.GetValue(null);
        property.SetValue(null, value);
        // Restored on a thread-pool thread when the undo runs.
        _undo.Add(() => Task.Run(() => property.SetValue(null, old)));
    }

    // a podcast's own settings for this test
    async Task SetFor(string id, Action<PodcastSettings> change)
    {
        var settings = await new GetOrCreatePodcastSettingsLocalQuery(Feed(id)).ExecuteAsync();
        // A JSON copy taken before the change is what the undo saves back.
        var old = JsonSerializer.Serialize(settings);
        change(settings);
        await new SavePodcastSettingsLocalQuery(settings).ExecuteAsync();
        _undo.Add(() => new SavePodcastSettingsLocalQuery(JsonSerializer.Deserialize<PodcastSettings>(old)!).ExecuteAsync());
    }

    static void Edit(string catalogue, Action<JsonArray> change)
    {
        // Parses the catalogue, lets the change edit its "podcasts" array and writes the file.
        var root = JsonNode.Parse(catalogue)!;
        change(root["podcasts"]!.AsArray());
        File.WriteAllText(Server.DataFile, root.ToJsonString());
    }

    /// <summary>
    /// The catalogue entry whose "id" matches.
    /// </summary>
    static JsonNode Podcast(JsonArray catalogue, string id) => catalogue.First(p => (string)p!["id"]! == id)!;

    // a new episode in the podcast's feed (now, or at that date) for this test; its guid
    string Publish(string id, string title, DateTime? date = null)
    {
        // The guid is "new-" plus 12 hex characters of a new Guid.
        var (episode, text) = ("new-" + Guid.NewGuid().ToString("N")[..12], File.ReadAllText(Server.DataFile));
        // The first Publish puts the catalogue restore at the front of the undo list, so it runs
        // last.
        if (_catalogue is null) _undo.Insert(0, () => File.WriteAllTextAsync(Server.DataFile, _catalogue));
        _catalogue ??= text;
        // The episode gets a fixed duration of 300 and size of 4096.
        Edit(text, c => Podcast(c, id)["episodes"]!.AsArray().Add(new JsonObject
        {
            ["guid"] = episode, ["title"] = title, ["date"] = (date ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["duration"] = 300, ["size"] = 4096,
        }));
        // The undo deletes the stored episode by its derived guid.
        _undo.Add(() => Db.DeleteAsync<PodcastEpisode>(G(id, episode)));
        return G(id, episode);
    }

    static void Choose(Element tapped, string choice)
    {
        // Waits for a dialog offering the choice and answers it.
        Assert.True(Tap(tapped));
        Until(() => PendingDialogs.Any(d => d.Buttons.Contains(choice)));
        PendingDialogs.First(d => d.Buttons.Contains(choice)).Answer(choice);
    }

    static PostedNotification Notified(string title, string? text)
    {
        PostedNotification? found = null;
        // The newest notification with this title; a null text matches any.
        Until(() => (found = Notifications.LastOrDefault(n => n.Title == title && (text is null || n.Text == text))) is not null);
        return found!;
    }

    // the shown list: ("#", its text) for a group header, (podcast feed or episode guid, first text) for an item
    static List<Line> Rows() =>
        ((ItemsView?)Find<ListView>() ?? Find<CollectionView>()) is not { } list ? [] : ItemViews(list).Select(r => (
            r.Item switch { PodcastViewModel { IsAd: false } p => ((PodcastEpisode)p.Data).PodcastId, EpisodeListFlattenedItem { Episode: { } e } => e.Data.Guid, _ => "#" },
            Texts(r.View).FirstOrDefault(t => t != "E") ?? "", r.View)).ToList();

    /// <summary>
    /// A label's formatted text wins over its plain text; empty texts are dropped.
    /// </summary>
    static IEnumerable<string> Texts(Element view) => Walk(view).Select(e => e.Element).OfType<Label>()
        .Select(l => l.FormattedText?.ToString() ?? l.Text).Where(t => !IsNullOrEmpty(t));

    // a podcast by its catalogue id, an episode by its guid
    static string Key(string key) => key.Length == 10 ? Feed(key) : key;
    /// <summary>
    /// -1 when the key is not listed.
    /// </summary>
    static int Row(string key) => Rows().FindIndex(r => r.Key == Key(key));
    static Element View(string key) => Rows().First(r => r.Key == Key(key)).View;
    /// <summary>
    /// The second text of the row, or empty when the row is missing.
    /// </summary>
    static string RowText(string id) => Row(id) < 0 ? "" : Texts(View(id)).ElementAt(1);
    /// <summary>
    /// Searches backward from the row for the nearest "#" line, its group header.
    /// </summary>
    static int Header(List<Line> rows, string key) => rows.FindLastIndex(rows.FindIndex(r => r.Key == Key(key)), r => r.Key == "#");
    /// <summary>
    /// Counts rows after the header up to the next header.
    /// </summary>
    static int Size(List<Line> rows, int header) => rows.Skip(header + 1).TakeWhile(r => r.Key != "#").Count();
    static string Heading(string key) => Rows() is var rows && Header(rows, key) is >= 0 and var h ? rows[h].Text : "";
    /// <summary>
    /// A group of 3 gives Format(format[1], 3); a group of one the singular format.
    /// </summary>
    static string Count(string key, string[] format) => Rows() is var rows && Size(rows, Header(rows, key)) is var n ? Format(format[n > 1 ? 1 : 0], n) : "";
    /// <summary>
    /// Turns the row order of T, C, L and W into letters, e.g. "CLTW".
    /// </summary>
    static string Order() => Concat(Rows().Select(r => Array.FindIndex([T, C, L, W], id => Feed(id) == r.Key)).Where(i => i >= 0).Select(i => "TCLW"[i]));

    static void RowMenu(string id, string choice)
    {
        Home(1);
        // Waits for the podcast's row before opening its button menu.
        Until(() => Row(id) >= 0);
        Choose(Find<Button>(root: View(id))!, choice);
    }

    static void SwipeRow(string guid, SwipeDirection direction, bool queues = true)
    {
        Until(() => Row(guid) > 0);
        Assert.True(Swipe(Find<Label>(root: View(guid))!, direction));
        // A right swipe is awaited until queue membership equals queues.
        if (direction == SwipeDirection.Right) Until(() => Queued().Contains(guid) == queues);
    }

    static void GroupAction(string guid, string format)
    {
        Until(() => Row(guid) > 0);
        var rows = Rows();
        var h = Header(rows, guid);
        // The day's action text takes "s" when the day holds more than one row.
        Choose(Find<Label>(root: rows[h].View)!, Format(format, Size(rows, h) <= 1 ? "" : "s"));
    }
}
