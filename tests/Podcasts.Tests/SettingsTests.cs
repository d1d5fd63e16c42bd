/*
 * Drives the app's settings, main menu, donation and release-notes screens through the UI host and
 * checks what each setting or button changes: language, theme, extra tabs, seek steps, grouping of
 * paused podcasts, the background sync job, OPML and full-backup export and import, statistics,
 * ads and contact links. Most tests open the main menu with OpenMenu, reach a page with Open<T>,
 * act on rows with Pick or Toggle, answer dialogs with Dialog, and leave with Close, which waits
 * for the UI to go idle so a rebuilt HomePage is in place before the next check. Tests that change
 * a persisted setting put it back in finally, so later tests start from the same state. Exports
 * are read through the file named in the share intent (Shared), and imports answer the document
 * picker's activity result with a file (PickFile). The test that is granted a purchase sits in its
 * own class, which the PurchaseLast orderer moves to the end of the run.
 */
using System.Globalization;
using System.IO.Compression;
using Android.App;
using Android.Content;
using Android.StandIn;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.StandIn;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.i18n;
using static Podcasts.i18n.Translations;
using Podcasts.Infra;
using Podcasts.Pages;
using Podcasts.Pages.DownloadedEpisodes;
using Podcasts.Pages.MainMenu;
using Podcasts.Pages.PodcastsList;
using Podcasts.Pages.Stats;
using Podcasts.Services;
using Podcasts.Services.InAppPurchase;
using Xunit.Abstractions;
using Application = Microsoft.Maui.Controls.Application;

// The billing stand-in cannot take back a purchase it granted: the test that owns one runs last
[assembly: TestCollectionOrderer("Podcasts.Tests.PurchaseLast", "Podcasts.Tests")]

namespace Podcasts.Tests;

/// <summary>
/// Each test reaches its screen through the UI like a user would, and the helpers at the end of the
/// class are shared with SettingsTestsWithAPurchase.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void FrenchRebuildsTheHomePageInFrench()
    {
        // The default tab 1 opens the menu from the Podcasts tab's title.
        Open<SettingsPage>("Settings");
        try
        {
            // The language is saved at once, but the tabs are only rebuilt when Close leaves the
            // settings page.
            Pick("Language", "Français");
            Close();
            var home = TestData.Home(1);
            // Titles are read on the UI thread through StandInHost.Run; the second tab is expected
            // to keep the literal "Podcasts" in French.
            Assert.Equal([French("CurrentlyPlaying_TabTitle"), "Podcasts", French("EpisodesList_TabTitle"), French("Discover_TabTitle")],
                StandInHost.Run(() => home.Children.Select(c => c.Title).ToList()));
            // Finding the menu entry by its French text shows that the menu page is built in the
            // new language too.
            OpenMenu(French("Global_ContactMe"));
            Close();
        }
        finally
        {
            // Setting the language back alone would not retranslate the pages already built, so a
            // new HomePage replaces the window's page for the tests that follow.
            StandInHost.Run(() =>
            {
                SettingsService.SelectedLanguage = "en";
                Application.Current!.Windows[0].Page = new HomePage();
            });
        }
    }

    [Fact]
    public void DarkLightAndFollowOsThemesColourTheApp()
    {
        // Read before any pick so the finally block can put back whatever theme the run started
        // with.
        var saved = ThemeHelper.SavedSelectedTheme;
        Open<SettingsPage>("Settings");
        try
        {
            Pick("Theme", Settings_Label_Theme_Dark);
            AssertTheme(dark: true);
            Pick("Theme", Settings_Label_Theme_Light);
            AssertTheme(dark: false);
            // Follow OS uses the current night mode, which is off here, so the light colours are
            // expected first.
            Pick("Theme", Settings_Label_Theme_FollowOsTheme);
            AssertTheme(dark: false);
            // Switching night mode on must turn the app dark with no new pick in the settings.
            AndroidHost.SetNightMode(true);
            AssertTheme(dark: true);
        }
        finally
        {
            // Night mode goes off before the saved theme is restored; the assertion after the
            // finally block expects the light look once both are back.
            AndroidHost.SetNightMode(false);
            StandInHost.Run(() => ThemeHelper.SavedSelectedTheme = saved);
        }

        AssertTheme(dark: false);
    }

    [Fact]
    public void StatsOrDownloadsBecomeTheFifthTab()
    {
        Open<SettingsPage>("Settings");
        try
        {
            // The statistics tab appears only after Close rebuilds HomePage.
            Toggle("Show statistics page");
            Close();
            // FifthTab returns the root page of the fifth tab's NavigationPage, so the type check
            // fails if the tab is missing or holds another page.
            Assert.IsType<StatsPage>(FifthTab());
            OpenMenu("Settings");
            Assert.Null(StandInHost.FindByText("Stats")); // a tab, no more a menu entry
            Open<SettingsPage>("Settings");
            Toggle("Show downloads as a tab"); // one extra tab at most: the stats one goes
            // The toast carrying Settings_TooMuchTab tells the user that the stats tab gives way
            // to the downloads tab.
            Assert.Contains(AndroidHost.Toasts, t => t.Text?.Contains(Settings_TooMuchTab) == true);
            Close();
            // The cast throws if the fifth tab is anything but the downloads page.
            var downloads = (DownloadedEpisodesPage)FifthTab();
            // Tab index 4 is the fifth tab, selected so the back key is tried from it.
            TestData.Home(4);
            Assert.False(StandInHost.Back()); // a tab's back key is Android's: no modal page to close
            // Waits for the downloads list to finish loading before the settings page is opened
            // again.
            TestData.Until(() => !downloads.ViewModel.IsLoading);


            // With stats already switched off by the previous toggle, turning the downloads tab
            // off leaves only four tabs.
            Open<SettingsPage>("Settings");
            Toggle("Show downloads as a tab");
            Close();
            Assert.Null(FifthTab());
        }
        finally
        {
            // Both flags are reset directly; HomePage is rebuilt only if a fifth tab is still
            // shown, which happens when an assertion failed before the last Close.
            SettingsService.DisplayStatsPageAsATab = SettingsService.DisplayDownloadedPageAsATab = false;
            if (StandInHost.Run(() => HomePage.Instance.Children.Count) > 4)
            {
                StandInHost.Run(() => Application.Current!.Windows[0].Page = new HomePage());
            }
        }
    }

    [Fact]
    public void StepPickersSetThePlayerSeekSteps()
    {
        // Both steps are kept as one tuple and put back by deconstruction in finally.
        var saved = (SettingsService.FastForwardStepInSeconds, SettingsService.FastBackwardStepInSeconds);
        // Picker items are a number, a space and the translated seconds word, so "10" + seconds
        // names the 10-second item.
        var seconds = " " + Global_Seconds;
        // Tab 0 makes OpenMenu tap the title reading "PLAYER" instead of "PODCASTS".
        Open<SettingsPage>("Settings", 0); // from the Player tab
        try
        {
            Pick("Fast forward step", "10" + seconds);
            Pick("Rewind step", "5" + seconds);
            Assert.NotNull(StandInHost.FindByText("5" + seconds)); // the row shows it
            // Checked as (forward, backward): the picks are written straight to SettingsService.
            Assert.Equal((10, 5), (SettingsService.FastForwardStepInSeconds, SettingsService.FastBackwardStepInSeconds));
            Close();

            // the step buttons of the player, shown again (once something plays)
            var player = ((NavigationPage)HomePage.Instance.Children[0]).RootPage;
            // The player labels its step buttons with the number and a double prime instead of the
            // seconds word; visibleOnly false also walks buttons hidden while nothing plays.
            TestData.Until(() => StandInHost.Walk(player, visibleOnly: false).Select(e => e.Element).OfType<Button>().Select(b => b.Text)
                .Intersect(["10″", "5″"]).Count() == 2);
        }
        finally
        {
            (SettingsService.FastForwardStepInSeconds, SettingsService.FastBackwardStepInSeconds) = saved;
        }
    }

    [Fact]
    public async Task GroupPausedPodcastsSwitchRegroupsTheLibrary()
    {
        // Two podcasts with one episode each; only the first gets IsSynchronizationPaused saved in
        // its podcast settings.
        var (paused, _) = await TestData.AddPodcastAsync(1);
        var (running, _) = await TestData.AddPodcastAsync(1);
        var settings = await new GetOrCreatePodcastSettingsLocalQuery(paused.FeedUrl).ExecuteAsync();
        settings.IsSynchronizationPaused = true;
        await new SavePodcastSettingsLocalQuery(settings).ExecuteAsync();
        // The library page is the root of the second tab's NavigationPage.
        var library = (PodcastsListPage)((NavigationPage)TestData.Home(1).Children[1]).RootPage;
        // Finds the group holding the podcast by matching the row's PodcastId with the feed URL;
        // First throws while the podcast is not listed yet, which Until treats as a failed attempt
        // only if TestData.Until catches it, so the lists are expected to be loaded by then.
        PodcastGroup GroupOf(Podcast podcast) => library.ViewModel.Podcasts.First(g => g.Any(p => p.Data.PodcastId == podcast.FeedUrl));

        Open<SettingsPage>("Settings");
        try
        {
            // The first toggle switches the separate paused group off, so both podcasts fall into
            // one group.
            Toggle("Group paused podcasts");
            TestData.Until(() => GroupOf(paused) == GroupOf(running));

            Toggle("Group paused podcasts");
            // Switched back on, the paused podcast's group holds paused podcasts only.
            TestData.Until(() => GroupOf(paused).All(p => p.Data.IsSynchronizationPaused));
            var group = StandInHost.Run(() => GroupOf(paused));
            // A group of 3 gives Format(PodcastList_PausedLabelFormatPLURAL, 3, "S"); a single
            // paused podcast uses the singular format with an empty suffix.
            Assert.Equal(string.Format(group.Count > 1 ? PodcastList_PausedLabelFormatPLURAL : PodcastList_PausedLabelFormat,
                group.Count, group.Count > 1 ? "S" : ""), group.Heading);
            Close();
        }
        finally
        {
            // The first toggle merging the groups shows that true was the starting value, so it is
            // put back.
            SettingsService.PutPausedPodcastsInASeparateGroup = true;
        }
    }

    [Fact]
    public async Task BackgroundSyncSwitchAndFrequencyRescheduleTheJob()
    {
        // SingleOrDefault also fails the test if two jobs share the id 1100.
        ScheduledJob Job() => AndroidHost.ScheduledJobs.SingleOrDefault(j => j.Id == 1100);
        var saved = SettingsService.BackgroundSyncFrequency;
        Open<SettingsPage>("Settings");
        Assert.Equal(TimeSpan.FromHours(2), Job()?.Period); // scheduled by the start
        try
        {
            Toggle("Background synchronization");
            // With background sync off, the frequency row is hidden.
            Assert.Null(StandInHost.FindByText("Time between background synchronizations"));
            TestData.Until(() => Job() is null); // the first toggle too (the binding's own write-back is the one skipped)
            Toggle("Background synchronization");
            // Turning sync on again raises the battery optimization warning, which Dialog waits
            // for and answers with OK.
            Dialog(Settings_BackgroundSync_BatteryOptimizationWarningTitle).Answer(Global_Ok);
            Pick("Time between background synchronizations", "30m");
            // The rescheduled job must have a 30-minute period, be persisted across reboots and
            // run BackgroundUpdateJobService.
            TestData.Until(() => Job() is { Period.TotalMinutes: 30, Persisted: true } job && job.Service.Name == "BackgroundUpdateJobService");

            Toggle("Background synchronization");
            TestData.Until(() => Job() is null);
            Close();
        }
        finally
        {
            // Enabled flag and frequency are restored first, then StartOrDisableAsync reschedules
            // the job from them so later tests find the start-up job again.
            SettingsService.BackgroundSyncIsBackgroundSyncEnabled = true;
            SettingsService.BackgroundSyncFrequency = saved;
            await ServiceLocatorPodcast.BackgroundSyncManagementService.StartOrDisableAsync();
        }
    }

    [Fact]
    public async Task OpmlExportThenImportBringsBackTheUnsubscribedPodcasts()
    {
        // A six-character random tag keeps the feed URLs and titles unique to this run; the titles
        // hold &, < and > so the export has to escape them.
        var tag = Guid.NewGuid().ToString("N")[..6];
        Podcast[] podcasts =
        [
            new() { FeedUrl = TestData.Server.FeedUrl("1700000002") + "?opml=" + tag, Title = $"Circuits & Coffee <{tag}>" },
            new() { FeedUrl = TestData.Server.FeedUrl("1700000005") + "?opml=" + tag, Title = $"Stories <old> & new {tag}" },
        ];
        // Inserted straight into the database, without the subscribe screen.
        foreach (var podcast in podcasts)
        {
            await new InsertPodcastInLibraryQuery(podcast).ExecuteAsync();
        }

        Open<SettingsPage>("Settings");
        // Shared taps the button and returns the path of the exported file in the cache's backups
        // folder.
        var file = Shared("Export OPML");
        var opml = File.ReadAllText(file);
        // XML escaping turns & into &amp;, < into &lt; and > into &gt;.
        Assert.Contains($"Circuits &amp; Coffee &lt;{tag}&gt;", opml);
        // Reading the file back with the app's own parser must give both titles unescaped and the
        // URLs with their query string.
        var read = ServiceLocatorPodcast.BackupAndRestoreService.ReadOpml(opml);
        Assert.All(podcasts, p => Assert.Contains(read, r => r.FeedUrl == p.FeedUrl && r.Title == p.Title));

        foreach (var podcast in podcasts)
        {
            // Removing both podcasts makes the exported file bring them back.
            await new RemovePodcastFromLibraryQuery(podcast.FeedUrl).ExecuteAsync();
        }

        // The home summary is recomputed after the direct database changes, as the other library
        // changes here do.
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        // The picker must be started with request code 444; its result then hands back the
        // exported file as content.
        PickFile("Import OPML", 444, file);
        var confirm = Dialog(Import_OpmlConfirmTitle);
        Assert.Equal(string.Format(Import_OpmlConfirmMessageFormatPlural, 2, "s"), confirm.Message); // the others are in the library
        confirm.Answer(confirm.Accept);
        // The success message comes in a second dialog with the same title as the confirmation.
        Assert.Equal(string.Format(Import_OpmlSuccesFormatPlural, 2, "s"), Dialog(Import_OpmlConfirmTitle).Message);
        foreach (var podcast in podcasts)
        {
            Assert.True(await InLibraryAsync(podcast.FeedUrl));
            await new RemovePodcastFromLibraryQuery(podcast.FeedUrl).ExecuteAsync(); // out of the other tests' way
        }

        await new CreateInfoOnHomeQuery().ExecuteAsync();
        Close();
    }

    [Fact]
    public async Task FullBackupRestoreReplacesTheDatabase()
    {
        // The kept podcast is in the exported backup; after the export it is removed and a second
        // one with an "?added" URL is inserted, so only a real restore brings back the first and
        // drops the second.
        var (kept, _) = await TestData.AddPodcastAsync(1);
        Open<SettingsPage>("Settings");
        var backup = Shared("Export full backup");
        await new RemovePodcastFromLibraryQuery(kept.FeedUrl).ExecuteAsync();
        var added = await new InsertPodcastInLibraryQuery(new Podcast { FeedUrl = kept.FeedUrl + "?added" }).ExecuteAsync();

        // a file that is not a backup: an error, and the library as it was
        var notABackup = Path.Combine(TestData.Folder, "notes.ptbackup");
        // Plain text under the backup's file extension.
        File.WriteAllText(notABackup, "not a backup");
        // Counts the toasts so only those raised by this import are searched.
        var toasts = AndroidHost.Toasts.Count;
        PickFile("Import full backup", 445, notABackup);
        // Both confirmations are needed before the import runs.
        Dialog(Import_FullConfirmTitle).Answer(Global_Ok);
        Dialog(Import_FullConfirmAgainTitle).Answer(Global_Ok);
        // A generic error toast marks the failed import.
        TestData.Until(() => AndroidHost.Toasts.Skip(toasts).Any(t => t.Text?.Contains(Global_Toast_GenericContent) == true));
        // Once the UI is idle, the library must still hold the podcast added after the export.
        StandInHost.WaitIdle();
        Assert.True(await InLibraryAsync(added.FeedUrl));

        PickFile("Import full backup", 445, backup);
        Dialog(Import_FullConfirmTitle).Answer(Global_Ok);
        Dialog(Import_FullConfirmAgainTitle).Answer(Global_Ok);
        // Polls every 50 ms, up to 200 times or about 10 seconds, until the kept podcast is back
        // and the added one is gone.
        for (var i = 0; !(await InLibraryAsync(kept.FeedUrl) && !await InLibraryAsync(added.FeedUrl)); i++) // replaced, not merged
        {
            Assert.True(i < 200, "the backup was not restored");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task OpmlAndBackupFilesOpenedFromOtherAppsGoToTheirImport()
    {
        // an OPML of another app (a bare '&'), opened through a file link (read, not emptied), then a content uri naming no type: its display name does
        var feed = TestData.Server.FeedUrl("1700000007") + "?intent=" + Guid.NewGuid().ToString("N")[..6];
        // The bare & in the text attribute is not valid XML, yet the import is expected to list
        // the one outline.
        var opml = Path.Combine(TestData.Folder, "subscriptions.opml");
        File.WriteAllText(opml, $"<opml version=\"1.0\"><body><outline text=\"Kitchen & Table\" type=\"rss\" xmlUrl=\"{feed}\"/></body></opml>");
        TestData.Home(1);
        AndroidHost.NewIntent(new Intent(Intent.ActionView).SetData(Android.Net.Uri.Parse("file://" + opml)));
        var fromFile = Dialog(Import_OpmlConfirmTitle);
        // One podcast uses the singular format with an empty suffix.
        Assert.Equal(string.Format(Import_OpmlConfirmMessageFormat, 1, ""), fromFile.Message);
        // The first import is cancelled so the same file can be opened again through a content
        // uri.
        fromFile.Answer(fromFile.Cancel);
        // AddContent registers the file under the display name "subscriptions.opml".
        AndroidHost.NewIntent(new Intent(Intent.ActionView).SetData(AndroidHost.AddContent(opml, "subscriptions.opml")));
        var confirm = Dialog(Import_OpmlConfirmTitle);
        Assert.Equal(string.Format(Import_OpmlConfirmMessageFormat, 1, ""), confirm.Message);
        confirm.Answer(confirm.Accept);
        Assert.Equal(string.Format(Import_OpmlSuccesFormat, 1, ""), Dialog(Import_OpmlConfirmTitle).Message);
        Assert.True(await InLibraryAsync(feed));

        // a full backup (the gzipped database) opened from a file manager: asked twice, cancelled the second time
        Open<SettingsPage>("Settings");
        // A fresh backup, taken after the import, so it holds the imported feed.
        var backup = Shared("Export full backup");
        Close();
        // The backup is a gzip of the SQLite file; Latin1 maps every byte to one character, so the
        // "SQLite format 3" header and the feed URL can be searched as text.
        using (var gzip = new GZipStream(File.OpenRead(backup), CompressionMode.Decompress))
        {
            var database = new StreamReader(gzip, System.Text.Encoding.Latin1).ReadToEnd();
            Assert.StartsWith("SQLite format 3", database);
            Assert.Contains(feed, database);
        }

        await new RemovePodcastFromLibraryQuery(feed).ExecuteAsync();
        // This content uri gets no display name.
        AndroidHost.NewIntent(new Intent(Intent.ActionView).SetData(AndroidHost.AddContent(backup)));
        Dialog(Import_FullConfirmTitle).Answer(Global_Ok);
        // Cancelling the second confirmation must leave the database untouched, so the removed
        // feed stays out.
        Dialog(Import_FullConfirmAgainTitle).Answer(Global_Cancel);
        StandInHost.WaitIdle();
        Assert.False(await InLibraryAsync(feed)); // nothing replaced

        // the backup through a file link: restored, not emptied
        var toasts = AndroidHost.Toasts.Count;
        AndroidHost.NewIntent(new Intent(Intent.ActionView).SetData(Android.Net.Uri.Parse("file://" + backup)));
        Dialog(Import_FullConfirmTitle).Answer(Global_Ok);
        Dialog(Import_FullConfirmAgainTitle).Answer(Global_Ok);
        // The success toast marks the end of the restore.
        TestData.Until(() => AndroidHost.Toasts.Skip(toasts).Any(t => t.Text == Import_Full_Success));
        StandInHost.WaitIdle();
        Assert.True(await InLibraryAsync(feed));
        // Removed so other tests do not find it in the library.
        await new RemovePodcastFromLibraryQuery(feed).ExecuteAsync();
    }

    [Fact]
    public async Task StatsPageCountsWhatWasListened()
    {
        // Three episodes, of which the first two are marked listened by the user.
        var (podcast, episodes) = await TestData.AddPodcastAsync(3);
        foreach (var episode in episodes.Take(2))
        {
            await new SetEpisodeAsListenedQuery(new SeenEpisode(episode.Guid, podcast.FeedUrl, ListenedOrigin.User)).ExecuteAsync();
        }

        // another podcast's episode listened in the afternoon of last month's last day counts in last month
        var (other, otherEpisodes) = await TestData.AddPodcastAsync(1);
        // Midnight starting the current month, in local time.
        var thisMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        // Ten hours before the month starts is 14:00 on the last day of the previous month; the
        // row is inserted with that When directly.
        await TestData.Db.InsertAsync(new SeenEpisode(otherEpisodes[0].Guid, other.FeedUrl, ListenedOrigin.User) { When = thisMonth.AddHours(-10) });
        // When is compared as ticks, so this counts every listened row from the first of last
        // month up to the first of this month, including rows other tests left.
        var lastMonth = await TestData.Db.ExecuteScalarAsync<int>("select count(*) from SeenEpisode where [When] >= ? and [When] < ?", thisMonth.AddMonths(-1).Ticks, thisMonth.Ticks);

        await new CreateInfoOnHomeQuery().ExecuteAsync();
        // The expected figures come from the same tables the page summarises, so rows left by
        // other tests are counted too.
        var listened = await TestData.Db.ExecuteScalarAsync<int>("select count(*) from SeenEpisode");
        var podcastCount = await TestData.Db.ExecuteScalarAsync<int>("select count(*) from InfoOnHome");
        var left = await TestData.Db.ExecuteScalarAsync<int>("select sum(EpisodeLeft) from InfoOnHome"); // as the Podcasts tab counts them

        Open<StatsPage>("Stats");
        // The listened and podcast counts are formatted with "s" in every case, the episodes-left
        // and last-month counts only above one.
        TestData.Until(() => StandInHost.FindByText(string.Format(Stats_Item_EpisodeListenedCount, listened, "s")) is not null
                             && StandInHost.FindByText(string.Format(Stats_Item_PodcastCount, podcastCount, "s")) is not null
                             && StandInHost.FindByText(string.Format(Stats_Item_EpisodeToListenCount, left, left > 1 ? "s" : "")) is not null
                             && StandInHost.FindByText(string.Format(Stats_Item_EpisodeListenedLastMonthCount, lastMonth, lastMonth > 1 ? "s" : "")) is not null
                             && StandInHost.FindByText(podcast.Title) is not null);
        // The top-podcast line is read from the labels sharing a parent with the podcast title.
        var top = StandInHost.Children(TestData.Shown(podcast.Title).Parent!).OfType<Label>().Select(l => l.Text);
        // Two listened episodes give the plural format with "s".
        Assert.Contains(string.Format(Stats_TopPodcastEpisodeListenedFormatPlural, 2, "s"), top);
        Close();
    }

    [Fact]
    public async Task RemoveAdsShowsThePricesButBuyingEndsUnpaidAndTheAdsStay()
    {
        // The page is reached from the menu entry named by the translated Remove ads button.
        var donation = Open<DonationPage>(Donation_Button_RemoveAds);
        // Expected prices for the three-monthly subscription and the one-time purchase.
        var subscription = string.Format(Donation_PriceFormatEvery3Months, "$0.99");
        var forever = string.Format(Donation_PriceFormatForever, "$4.99");
        TestData.Until(() => StandInHost.FindByText(subscription) is not null && StandInHost.FindByText(forever) is not null);
        // Each buy button and then Restore is tapped, waiting after each for the view model to
        // stop loading.
        foreach (var button in new[] { subscription, forever, Donation_Button_Restore })
        {
            Assert.True(StandInHost.Tap(TestData.Shown(button)));
            TestData.Until(() => !donation.ViewModel.IsLoading);
        }

        // None of these taps grants a purchase, so the ads stay on.
        Assert.False(donation.ViewModel.IsRemoveAdsBuyed);
        Assert.Null(StandInHost.FindByText(Donation_RemoveAdsBuyedText));
        Assert.False(ServiceLocatorPodcast.InAppPurchaseService.ShouldRemoveAds);
        Close();

        // the library (3 podcasts at least) shows its ad
        for (var i = 0; i < 3; i++)
        {
            // Podcasts without episodes, added only to reach the count that shows the ad.
            await TestData.AddPodcastAsync(0);
        }

        await new CreateInfoOnHomeQuery().ExecuteAsync();
        // The library page is taken while the Player tab is selected; the Podcasts tab is then
        // selected and the test waits for its view model to ask for the bottom ad.
        var library = (PodcastsListPage)((NavigationPage)TestData.Home(0).Children[1]).RootPage;
        TestData.Home(1);
        TestData.Until(() => library.ViewModel.ShouldDisplayAdsAtBottom);
    }

    [Fact]
    public async Task IncitationToDonateDoesNothingOnAFreshInstall()
    {
        TestData.Home(1);
        var incitation = ServiceLocatorPodcast.IncitationToDonateService;
        await incitation.ManageIncitationToDonateAsync(); // as the start does
        StandInHost.WaitIdle();

        // No incitation page is shown on a fresh install.
        Assert.DoesNotContain(StandInHost.VisiblePages, p => p is IncitationToDonatePage);
        Assert.False(incitation.IsInIncitationMode);
        // The first launch date is recorded and lies less than 100 days back.
        Assert.True((DateTime.UtcNow - incitation.GeFirstLaunchDate()!.Value).TotalDays < 100);
        // Neither the incitation start nor a display date is recorded.
        Assert.Null(incitation.IncitationModeStartDate);
        Assert.Null(incitation.LastDisplayDate);
        Assert.False(ServiceLocatorPodcast.InAppPurchaseService.ShouldRemoveAds);
    }

    [Fact]
    public void ReleaseNotesListTheVersionsNewestFirst()
    {
        var page = Open<ChangelogPage>(Global_ReleaseNotes);
        // Every label of the page is read on the UI thread, with a null text read as empty.
        var texts = StandInHost.Run(() => StandInHost.Walk(page).Select(e => e.Element).OfType<Label>().Select(l => l.Text ?? "").ToList());
        // "VERSION " is 8 characters, so t[8..] is the version text; Version.Parse needs at least
        // major and minor, so a text without a dot gets ".0", e.g. "VERSION 7" gives 7.0.
        var versions = texts.Where(t => t.StartsWith("VERSION ")).Select(t => Version.Parse(t[8..] + (t.Contains('.') ? "" : ".0"))).ToList();
        Assert.Contains(texts, t => t.StartsWith($"You are using version {AppInfo.Version}"));
        // One shown version is expected per changelog resource key starting with "Version".
        Assert.Equal(i18n.Changelog.Changelog.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true)!
            .Cast<System.Collections.DictionaryEntry>().Count(e => ((string)e.Key).StartsWith("Version")), versions.Count);
        // The shown order must equal the descending sort, newest first.
        Assert.Equal(versions.OrderByDescending(v => v), versions);

        // the hidden debug toggle
        var debug = StandInHost.Find<Button>(b => b.Text?.StartsWith("Enable Debug mode") == true, page)!;
        StandInHost.Tap(debug);
        Assert.True(SettingsService.IsDebugEnabled);
        StandInHost.Tap(debug);
        Assert.False(SettingsService.IsDebugEnabled);
        Close();
    }

    [Fact]
    public void ContactMeWritesAMailAndFacebookOpensThePage()
    {
        // Counted so the requests raised here are read by index.
        var sent = StandInHost.Outbox.Count;
        OpenMenu(Global_ContactMe);
        Assert.True(StandInHost.Tap(TestData.Shown(Global_ContactMe)));
        TestData.Until(() => StandInHost.Outbox.Count > sent);
        var mail = StandInHost.Outbox[sent];
        // The first new request is a launcher call with a mailto uri to the developer address and
        // a subject.
        Assert.Equal("Launcher", mail.Kind);
        Assert.StartsWith($"mailto:{MessageServiceBase.DeveloperEmailAddress}?subject=", mail.Uri);
        // Decoded, the uri ends with the subject format filled with the app version.
        Assert.EndsWith(string.Format(Global_ContactMe_SubjectFormat, AppInfo.Version), Uri.UnescapeDataString(mail.Uri!));

        OpenMenu(Global_JoinUsOnFacebook);
        Assert.True(StandInHost.Tap(TestData.Shown(Global_JoinUsOnFacebook)));
        TestData.Until(() => StandInHost.Outbox.Count > sent + 1);
        // The next request is a browser call with only the page URL set.
        Assert.Equal(new SentRequest("Browser", "https://www.facebook.com/example.app.page", null, null, null), StandInHost.Outbox[sent + 1]);
    }

    // ---- the user's ways ----

    // The main menu (a tap on the title of the Podcasts tab, or of the Player tab) with this entry
    internal static void OpenMenu(string entry, int tab = 1)
    {
        // The tab is selected first because the title to tap depends on it.
        TestData.Home(tab);
        // Tab 0's title reads PLAYER, every other tab's PODCASTS.
        var title = TestData.Shown(tab == 0 ? "PLAYER" : "PODCASTS");
        // Each attempt either checks the open menu for the entry or taps the title again until the
        // menu page is on top.
        TestData.Until(() =>
        {
            if (StandInHost.VisiblePage is MainMenuPage)
            {
                return StandInHost.FindByText(entry) is not null;
            }

            StandInHost.Tap(title); // again: the title takes no tap within a second of the last opening
            return false;
        });
    }

    /// <summary>
    /// Opens the main menu, taps the entry and waits for a page of type T on top; the cast cannot
    /// fail once that wait is over.
    /// </summary>
    internal static T Open<T>(string menuEntry, int tab = 1) where T : Page
    {
        OpenMenu(menuEntry, tab);
        Assert.True(StandInHost.Tap(TestData.Shown(menuEntry)));
        TestData.Until(() => StandInHost.VisiblePage is T);
        return (T)StandInHost.VisiblePage!;
    }

    // The back key (the settings page rebuilds HomePage if the language, theme or tabs changed)
    internal static void Close()
    {
        // WaitIdle lets a HomePage rebuild finish before the caller reads the tabs.
        StandInHost.Back();
        StandInHost.WaitIdle();
    }

    // A tap on a settings row, then on a line of the list its picker shows
    static void Pick(string row, string choice)
    {
        // The dialog count before the tap tells when the picker's list dialog appears; the newest
        // dialog is the one answered.
        var shown = AndroidHost.Dialogs.Count;
        Assert.True(StandInHost.Tap(TestData.Shown(row)));
        TestData.Until(() => AndroidHost.Dialogs.Count > shown);
        var items = AndroidHost.Dialogs[^1].Items.ToList();
        Assert.Contains(choice, items);
        // The answer is the index of the choice in the list; Assert.Contains already failed the
        // test if the choice was not offered.
        AndroidHost.AnswerDialogItem(AndroidHost.Dialogs.Count - 1, items.IndexOf(choice));
        StandInHost.WaitIdle();
    }

    static void Toggle(string row)
    {
        // The switch is the only Switch among the children of the row label's parent; Single fails
        // if the row has none or several.
        Assert.True(StandInHost.Tap(StandInHost.Children(TestData.Shown(row).Parent!).OfType<Switch>().Single()));
        StandInHost.WaitIdle();
    }

    static DialogRequest Dialog(string title)
    {
        // Waits for a pending dialog with this title and returns the first such one, left for the
        // caller to answer.
        TestData.Until(() => StandInHost.PendingDialogs.Any(d => d.Title == title));
        return StandInHost.PendingDialogs.First(d => d.Title == title);
    }

    // The intent in the chooser a settings button opens
    static (Intent Intent, int RequestCode) Chooser(string button)
    {
        // Counting first lets the chooser raised by this tap be told apart from earlier ones; its
        // wrapped EXTRA_INTENT and request code are returned.
        var started = AndroidHost.StartedActivities.Count;
        Assert.True(StandInHost.Tap(TestData.Shown(button)));
        TestData.Until(() => AndroidHost.StartedActivities.Skip(started).Any(a => a.Action == Intent.ActionChooser));
        var chooser = AndroidHost.StartedActivities.Skip(started).First(a => a.Action == Intent.ActionChooser);
        return ((Intent)chooser.Extras[Intent.ExtraIntent]!, chooser.RequestCode);
    }

    // The file shared by an export: a content uri of the app's file provider
    static string Shared(string button)
    {
        // The share must be ACTION_SEND with its EXTRA_STREAM a content uri under backups/.
        var send = Chooser(button).Intent;
        Assert.Equal(Intent.ActionSend, send.Action);
        var uri = send.GetParcelableExtra(Intent.ExtraStream)!.ToString()!;
        Assert.StartsWith("content://com.lorvavex.podcasts.fileprovider/backups/", uri);
        // The last uri segment, URL-decoded, is the file name inside the cache directory's backups
        // folder.
        return Path.Combine(Android.App.Application.Context.CacheDir.AbsolutePath, "backups", Uri.UnescapeDataString(uri.Split('/')[^1]));
    }

    // The file chosen in the document picker an import opens
    static void PickFile(string button, int requestCode, string path)
    {
        // The chooser must wrap ACTION_GET_CONTENT with the given request code; the activity
        // result then answers with OK and a content uri made from the path.
        var picker = Chooser(button);
        Assert.Equal((Intent.ActionGetContent, requestCode), (picker.Intent.Action, picker.RequestCode));
        AndroidHost.AnswerActivityResult(requestCode, Result.Ok, new Intent().SetData(AndroidHost.AddContent(path)));
    }

    static Page FifthTab()
    {
        // Selects the Podcasts tab and returns the fifth tab's root page, or null while there are
        // four tabs.
        var home = TestData.Home(1);
        return StandInHost.Run(() => home.Children.Count > 4 ? ((NavigationPage)home.Children[4]).RootPage : null);
    }

    /// <summary>
    /// Waits until the window shows a HomePage with a black or white background and the app's
    /// BackgroundColor resource matches the ThemeHelper value of that theme.
    /// </summary>
    static void AssertTheme(bool dark) => TestData.Until(() =>
        StandInHost.Window!.Page is HomePage home && home.BackgroundColor.Equals(dark ? Colors.Black : Colors.White)
        && Application.Current!.Resources["BackgroundColor"].Equals(dark ? ThemeHelper.BackgroundColor_DarkTheme : ThemeHelper.BackgroundColor_LightTheme));

    /// <summary>
    /// Loads every podcast of the library and matches the feed URL exactly.
    /// </summary>
    static async Task<bool> InLibraryAsync(string feed) => (await new GetAllPodcastLocalQuery().ExecuteAsync()).Any(p => p.FeedUrl == feed);

    /// <summary>
    /// Reads a translation for the "fr" culture from the app's resources.
    /// </summary>
    static string French(string key) => ResourceManager.GetString(key, CultureInfo.GetCultureInfo("fr"))!;
}

// Runs last (PurchaseLast): the billing stand-in keeps the purchase it granted until the process ends
public class SettingsTestsWithAPurchase
{
    [Fact]
    public void OnlyAPurchaseTheTestOwnsRemovesTheAds()
    {
        TestData.BootApp();
        var purchases = (InAppPurchaseServiceBase)ServiceLocatorPodcast.InAppPurchaseService;
        // No ads are removed before the purchase is granted.
        Assert.False(purchases.ShouldRemoveAds);
        // The product "pt.removeads" is granted by AndroidHost; the app only learns it through
        // Restore.
        AndroidHost.GrantPurchaseForTest("pt.removeads");
        try
        {
            SettingsTests.Open<DonationPage>(Donation_Button_RemoveAds);
            // Restore reads the granted purchase, after which ShouldRemoveAds turns true.
            Assert.True(StandInHost.Tap(TestData.Shown(Donation_Button_Restore)));
            TestData.Until(() => purchases.ShouldRemoveAds);
            SettingsTests.Close();

            // Opening the page again shows the bought text, read from the saved purchase state.
            SettingsTests.Open<DonationPage>(Donation_Button_RemoveAds);
            TestData.Until(() => StandInHost.FindByText(Donation_RemoveAdsBuyedText) is not null);
            SettingsTests.Close();

            SettingsService.IsDebugEnabled = true; // debug shows the ads anyway
            Assert.False(purchases.ShouldRemoveAds);
        }
        finally
        {
            // Debug off and the purchase flag cleared, so nothing past this test sees the ads
            // removed.
            SettingsService.IsDebugEnabled = false;
            purchases.IsRemoveAdsForeverBuyed = false; // the app forgets it
        }
    }
}

/// <summary>
/// Keeps xUnit's default order, then sorts on whether the collection's name ends with
/// ".SettingsTestsWithAPurchase": false sorts before true and OrderBy is stable, so that collection
/// alone moves to the end and the others keep their order.
/// </summary>
public sealed class PurchaseLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        => new Xunit.Sdk.DefaultTestCollectionOrderer().OrderTestCollections(testCollections)
            .OrderBy(c => c.DisplayName.EndsWith("." + nameof(SettingsTestsWithAPurchase)));
}
