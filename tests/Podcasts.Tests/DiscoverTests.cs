using System.Text.Json.Nodes;
using Android.StandIn;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Podcasts.Controls;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.i18n;
using Podcasts.Pages;
using Podcasts.Pages.SearchInPodcast;
using Intent = Android.Content.Intent;

namespace Podcasts.Tests;

/// <summary>
/// The Discover tab and the podcast details, driven from the booted app's pages
/// </summary>
public class DiscoverTests
{
    /// <summary>
    /// The Discover tab showing its top list (a search left by another test cleared)
    /// </summary>
    static SearchPage Discover()
    {
        // Tab index 3 is Discover, the fourth tab in AppTests' order. Entering an empty term
        // brings the discover view back after any search, and the wait lasts until the top list
        // has arrived and is shown.
        TestData.Home(3);
        var page = (SearchPage)StandInHost.VisiblePage!;
        StandInHost.EnterText(StandInHost.Find<SearchBar>()!, "");
        TestData.Until(() => page.ViewModel.TopPodcasts.Count > 0 && page.ViewModel.IsDiscoverDisplayed);
        return page;
    }

    /// <summary>
    /// The details page shown once it has loaded the episodes of this podcast
    /// </summary>
    static PodcastDetailsPage Details(string title)
    {
        // The title must start with the one asked for, so a details page of another podcast, or
        // one still loading its episodes, is not taken.
        TestData.Until(() => StandInHost.VisiblePage is PodcastDetailsPage { ViewModel: { IsLoading: false, Episodes.Count: > 0 } } p && p.Title.StartsWith(title));
        return (PodcastDetailsPage)StandInHost.VisiblePage!;
    }

    /// <summary>
    /// Going through Discover() first means the row tapped is one of the top list, not a leftover
    /// search result.
    /// </summary>
    static PodcastDetailsPage OpenFromTop(string title)
    {
        Discover();
        TapRow(title);
        return Details(title);
    }

    /// <summary>
    /// A tap on the row of a result list showing this title
    /// </summary>
    static void TapRow(string title) => Assert.True(StandInHost.Tap(StandInHost.Find<Label>(l => l.Text == title && l.Parent.Parent.Parent is SwipeView)!));

    /// <summary>
    /// Opens the add-from-RSS prompt from the Discover menu, waits for its UrlInput field, types
    /// the url and confirms. What follows (a details page, a toast or a credential dialog) is left
    /// for the caller to wait on.
    /// </summary>
    static void AddFromRss(string url)
    {
        Discover();
        StandInHost.Tap(TestData.Shown(Translations.Discover_Menu_AddFromRss));
        TestData.Until(() => StandInHost.FindByName("UrlInput") is not null);
        StandInHost.EnterText((Entry)TestData.Shown("UrlInput"), url);
        StandInHost.Tap(TestData.Shown("OK"));
    }

    /// <summary>
    /// The titles of the rows shown by the page's list (the first label of each row)
    /// </summary>
    static List<string> Rows(Page page) => StandInHost.Run(() => StandInHost.Walk(page).Select(x => x.Element)
        .Where(e => e is SwipeView or SwipeWrapper or ViewCell)
        .Select(row => StandInHost.Walk(row).Select(x => x.Element).OfType<Label>().First(l => !string.IsNullOrEmpty(l.Text)).Text).ToList());

    /// <summary>
    /// Waits until a dialog with this title is pending and returns the first one, for the caller to
    /// answer with one of its choices.
    /// </summary>
    static DialogRequest Dialog(string title)
    {
        TestData.Until(() => StandInHost.PendingDialogs.Any(d => d.Title == title));
        return StandInHost.PendingDialogs.First(d => d.Title == title);
    }

    /// <summary>
    /// The more-actions dialog carries the page's title, which is how it is found.
    /// </summary>
    static void MoreActions(PodcastDetailsPage page, string choice)
    {
        StandInHost.Tap(TestData.Shown(Translations.Podcast_Menu_MoreActions));
        Dialog(page.Title).Answer(choice);
    }

    /// <summary>
    /// Sends an Android VIEW intent with the url as its data, as a link opened from outside the app
    /// would arrive.
    /// </summary>
    static void Open(string url) => AndroidHost.NewIntent(new Intent(Intent.ActionView).SetData(Android.Net.Uri.Parse(url)));

    /// <summary>
    /// Gives null when the podcast is not in the library; the feed url is the one the test server
    /// builds from the id.
    /// </summary>
    static Task<Podcast> InLibraryAsync(string id) => new GetPodcastLocalQuery(TestData.Server.FeedUrl(id)).ExecuteAsync();

    /// <summary>
    /// Single throws unless the podcast has exactly one home row, so it is only called for podcasts
    /// in the library.
    /// </summary>
    static async Task<int> EpisodesLeftAsync(string id) =>
        (await new GetInfoOnHomeLocalQuery().ExecuteAsync()).Single(h => h.PodcastId == TestData.Server.FeedUrl(id)).EpisodeLeft;

    /// <summary>
    /// A podcast of our own in the server's catalogue (a temp copy), with its episodes, one a day (the last one the newest); no title: removed
    /// </summary>
    static void SetInCatalogue(string id, string title = null, int episodeCount = 0)
    {
        // The catalogue file is read and rewritten whole, and an existing entry with the id is
        // removed first. A call therefore replaces the podcast, and a call with no title just
        // removes it.
        var catalogue = JsonNode.Parse(File.ReadAllText(TestData.Server.DataFile))!;
        var podcasts = catalogue["podcasts"]!.AsArray();
        podcasts.Remove(podcasts.FirstOrDefault(p => (string)p!["id"]! == id));
        if (title is not null)
        {
            podcasts.Add(new JsonObject
            {
                ["id"] = id, ["title"] = title, ["author"] = "Test Author", ["description"] = title, ["genres"] = new JsonArray(1301), ["rank"] = 100,
                ["episodes"] = new JsonArray(Enumerable.Range(0, episodeCount).Select(i => (JsonNode)new JsonObject
                {
                    // Episode i is dated i days after the first and titled with i padded to two
                    // digits. With 3 episodes, the newest-first rows read "<title> 02", "<title>
                    // 01", "<title> 00".
                    ["guid"] = $"{id}-{i}", ["title"] = $"{title} {i:D2}", ["date"] = new DateTimeOffset(2025, 1, 1, 8, 0, 0, TimeSpan.Zero).AddDays(i),
                    ["duration"] = 600, ["size"] = 1024, ["description"] = "An episode",
                }).ToArray()),
            });
        }

        File.WriteAllText(TestData.Server.DataFile, catalogue.ToJsonString());
    }

    [Fact]
    public void TopPodcastsOfTheStoreCountryInRankOrder()
    {
        // The top list comes in rank order; these are the server catalogue's podcasts for the
        // store country.
        var page = Discover();

        Assert.Equal(["Tech Talk Daily", "The Morning Brief", "Laugh Track Lounge", "Circuits & Coffee", "Stories from the Old Quarter", "Field Notes on Science", "Weekend Kitchen Table"],
            Rows(page));
        // The expected request is built from the country code the view model chose, with the top
        // list asked for at a limit of 30.
        Assert.Contains($"GET /{page.ViewModel.LanguageCodeToUse}/rss/toppodcasts/limit=30/json -> 200", TestData.Server.Requests);
    }

    [Fact]
    public void GenreShowsItsTopListThenMore()
    {
        Discover();
        // The genre row is found by its shown name; its page first asks for the genre's top 60.
        StandInHost.Tap(TestData.Shown("Technology"));
        TestData.Until(() => StandInHost.VisiblePage is GenrePage { ViewModel.CurrentResults.Count: > 0 });
        var genre = (GenrePage)StandInHost.VisiblePage!;

        Assert.Equal(["Tech Talk Daily", "Circuits & Coffee"], Rows(genre));
        Assert.Equal("Top 60: Technology", genre.Title);
        var country = genre.ViewModel!.LanguageCodeToUse;

        // More asks for the top 200 of the genre id seen in the request. The button then goes
        // away, and the rows don't change since the server has only these two for the genre.
        StandInHost.Tap(TestData.Shown("More"));
        TestData.Until(() => genre.Title == "Top 200: Technology" && !genre.ViewModel!.IsLoadingMore);
        Assert.Contains($"GET /{country}/rss/toppodcasts/genre=1318/limit=200/json -> 200", TestData.Server.Requests);
        Assert.Null(StandInHost.FindByText("More"));
        Assert.Equal(["Tech Talk Daily", "Circuits & Coffee"], Rows(genre));
    }

    [Fact]
    public void KeywordSearchFindsTheMatchingPodcastsAndAnEmptyTermGivesBackTheTop()
    {
        var page = Discover();
        var searchBar = StandInHost.Find<SearchBar>()!;

        // Typing alone doesn't search here; Submit starts it, and the wait is on results being
        // present with loading over.
        StandInHost.EnterText(searchBar, "tech");
        StandInHost.Submit(searchBar);
        TestData.Until(() => page.ViewModel.SearchResults.Count > 0 && !page.ViewModel.IsLoading);
        Assert.Equal(["Tech Talk Daily"], Rows(page));
        // The result row's second line is built from the genre, the kind and the author.
        Assert.NotNull(StandInHost.FindByText("Technology, Podcasts - Orbit Studio"));

        // Clearing the term returns to the discover view with the 7 top podcasts checked in the
        // first test.
        StandInHost.EnterText(searchBar, "");
        TestData.Until(() => page.ViewModel.IsDiscoverDisplayed);
        Assert.Equal(7, Rows(page).Count);
    }

    [Fact]
    public async Task SwipeOnAResultSubscribesThenUnsubscribes()
    {
        Discover();
        // Looked up afresh on each call, so the text read is that of the swipe item now shown in
        // the row of this title.
        SwipeItem SwipeItem() => StandInHost.Walk(StandInHost.Walk(StandInHost.VisiblePage).Select(x => x.Element).OfType<SwipeView>()
            .First(s => StandInHost.FindByText("Field Notes on Science", s) is not null)).Select(x => x.Element).OfType<SwipeItem>().Single();

        // Each tap toggles the library: the first puts the podcast in and the item then reads
        // Unsubscribe, the second takes it out again.
        StandInHost.Tap(SwipeItem());
        TestData.Until(() => SwipeItem().Text == Translations.SearchResult_Podcast_Unsubscribe);
        Assert.Equal("Field Notes on Science", (await InLibraryAsync("1700000006"))?.Title);

        StandInHost.Tap(SwipeItem());
        TestData.Until(() => SwipeItem().Text == Translations.SearchResult_Podcast_Subscribe);
        Assert.Null(await InLibraryAsync("1700000006"));

        // subscribed from its page, the row still reads Subscribe: a swipe does so, and the row reads Unsubscribe
        TapRow("Field Notes on Science");
        Details("Field Notes on Science"); // its page shown, not the row's swipe item of the same text
        StandInHost.Tap(TestData.Shown(Translations.Podcast_Subscribe));
        TestData.Until(() => StandInHost.FindByText(Translations.Podcast_Unsubscribe) is not null);
        StandInHost.Back();
        TestData.Until(() => StandInHost.VisiblePage is SearchPage && SwipeItem().Text == Translations.SearchResult_Podcast_Subscribe);
        StandInHost.Tap(SwipeItem());
        TestData.Until(() => SwipeItem().Text == Translations.SearchResult_Podcast_Unsubscribe);
        Assert.NotNull(await InLibraryAsync("1700000006"));
        // The last tap leaves the podcast out of the library, as the test found it.
        StandInHost.Tap(SwipeItem());
        TestData.Until(() => SwipeItem().Text == Translations.SearchResult_Podcast_Subscribe);
    }

    [Fact]
    public void AddByRssUrlRefusesAnInvalidUrlAndOpensAPrivateFeedWithItsCredentials()
    {
        // An invalid url is refused with a toast, and the prompt stays open with its field for
        // another try.
        AddFromRss("not a url");
        TestData.Until(() => AndroidHost.Toasts.LastOrDefault()?.Text == Translations.AskRssUrl_InvalidUrl);
        var input = (Entry)TestData.Shown("UrlInput");

        // The user name and password are put in the url before the host, so the private feed loads
        // with no credential dialog.
        StandInHost.EnterText(input, TestData.Server.FeedUrl("1700000008").Replace("http://", "http://listener:open-sesame@"));
        StandInHost.Tap(TestData.Shown("OK"));
        var details = Details("Members Lounge");
        Assert.Equal(["Bonus: Outtakes", "Bonus: Questions and Answers", "Bonus: Behind the Scenes"], Rows(details));
    }

    [Fact]
    public void ResultOpensItsDetailsByItunesIdWithTheEpisodesNewestFirst()
    {
        var details = OpenFromTop("The Morning Brief");

        // The rows are newest first: of the six episode dates, the latest heads the list.
        Assert.Equal(["Monday, March 10", "Friday, March 7", "Thursday, March 6", "Wednesday, March 5", "Tuesday, March 4", "Monday, March 3"], Rows(details));
        Assert.Equal("1700000003", details.ViewModel.Podcast.ItunesId);
        Assert.Equal(TestData.Server.FeedUrl("1700000003"), details.ViewModel.Podcast.FeedUrl);
        Assert.NotNull(TestData.Shown("Harbor Radio Collective"));
    }

    [Fact]
    public async Task SubscribeThenUnsubscribeFromDetails()
    {
        OpenFromTop("Circuits & Coffee");
        StandInHost.Tap(TestData.Shown(Translations.Podcast_Subscribe));
        TestData.Until(() => StandInHost.FindByText(Translations.Podcast_Unsubscribe) is not null);
        // Subscribing from the details page computes the home row at once: 4 episodes left for
        // this feed.
        Assert.Equal(4, await EpisodesLeftAsync("1700000002"));
        // Tab 1 is the library list, where the new podcast must appear; tab 3 returns to Discover
        // with the details page still on top.
        StandInHost.SelectTab(1);
        TestData.Until(() => StandInHost.FindByText("Circuits & Coffee") is not null);

        StandInHost.SelectTab(3);
        StandInHost.Tap(TestData.Shown(Translations.Podcast_Unsubscribe));
        TestData.Until(() => StandInHost.FindByText(Translations.Podcast_Subscribe) is not null);
        Assert.Null(await InLibraryAsync("1700000002"));
        StandInHost.SelectTab(1);
        TestData.Until(() => StandInHost.FindByText("Circuits & Coffee") is null);
        StandInHost.SelectTab(3); // the details shown: Home closes them as the user would
    }

    [Fact]
    public void PullToRefreshShowsTheNewEpisodeOfTheFeed()
    {
        // A catalogue podcast with a single episode, removed again in finally whatever the
        // outcome.
        SetInCatalogue("1799000001", "Refresh Lab", 1);
        try
        {
            var page = Discover();
            var searchBar = StandInHost.Find<SearchBar>()!;
            StandInHost.EnterText(searchBar, "Refresh Lab");
            StandInHost.Submit(searchBar);
            TestData.Until(() => page.ViewModel.SearchResults.Count == 1);
            TapRow("Refresh Lab");
            var details = Details("Refresh Lab");
            Assert.Equal(["Refresh Lab 00"], Rows(details));

            // A second episode is added to the feed; the pull shows it above the first one, newest
            // first.
            SetInCatalogue("1799000001", "Refresh Lab", 2);
            Assert.True(StandInHost.PullToRefresh(TestData.Shown("RefreshView")));
            TestData.Until(() => details.ViewModel.Episodes.Count == 2);
            Assert.Equal(["Refresh Lab 01", "Refresh Lab 00"], Rows(details));

            // Counts the lookup requests for this id, to see that the second pull makes at least
            // one more.
            int Lookups() => TestData.Server.Requests.Count(r => r.StartsWith("GET /lookup?entity=podcast&id=1799000001 "));
            var lookups = Lookups();
            Assert.True(StandInHost.PullToRefresh(TestData.Shown("RefreshView"))); // the second pull goes through Apple
            TestData.Until(() => Lookups() > lookups && !details.ViewModel.IsLoading);
        }
        finally
        {
            SetInCatalogue("1799000001");
        }
    }

    [Fact]
    public void LoadMoreShowsTheEpisodesAfterTheFirstFifty()
    {
        // With 53 episodes the first page shows 50, ending at "Long Archive 03"; the three oldest
        // wait for load more.
        SetInCatalogue("1799000002", "Long Archive", 53);
        try
        {
            AddFromRss(TestData.Server.FeedUrl("1799000002"));
            var details = Details("Long Archive");
            Assert.Equal(50, Rows(details).Count);
            Assert.Equal("Long Archive 03", Rows(details)[^1]);

            SetInCatalogue("1799000002"); // the feed gone for a moment: the next page fails once, then is asked again
            var toasts = AndroidHost.Toasts.Count;
            StandInHost.Tap(TestData.Shown(Translations.Global_LoadMoreItems));
            // Only toasts after the count taken are looked at, so an earlier generic error toast
            // can't end the wait.
            TestData.Until(() => AndroidHost.Toasts.Skip(toasts).Any(t => t.Text?.Contains(Translations.Global_Toast_GenericContent) == true) && !details.ViewModel.IsLoading);
            SetInCatalogue("1799000002", "Long Archive", 53);
            StandInHost.Tap(TestData.Shown(Translations.Global_LoadMoreItems));
            // With the feed back, the second attempt brings the last three, and the load-more item
            // goes away once all 53 are shown.
            TestData.Until(() => details.ViewModel.Episodes.Count == 53);
            Assert.Equal(["Long Archive 02", "Long Archive 01", "Long Archive 00"], Rows(details)[^3..]);
            Assert.Null(StandInHost.FindByText(Translations.Global_LoadMoreItems));
        }
        finally
        {
            SetInCatalogue("1799000002");
        }
    }

    [Fact]
    public void SortSheetOrdersTheEpisodesShown()
    {
        var details = OpenFromTop("Stories from the Old Quarter");

        StandInHost.Tap(TestData.Shown(Translations.PodcastDetails_Sort_PopupTitle));
        // Each sort choice reorders the shown rows. The wait is on the first row, then the whole
        // order is checked.
        Dialog(Translations.PodcastDetails_Sort_PopupTitle).Answer(Translations.PodcastDetails_Sort_Choice_ByDateAscending);
        TestData.Until(() => Rows(details)[0] == "The Clockmaker's Street");
        Assert.Equal(["The Clockmaker's Street", "The Flood of the Lower Market", "Lamps and Lamplighters"], Rows(details));

        StandInHost.Tap(TestData.Shown(Translations.PodcastDetails_Sort_PopupTitle));
        Dialog(Translations.PodcastDetails_Sort_PopupTitle).Answer(Translations.PodcastDetails_Sort_Choice_ByNameDescending);
        TestData.Until(() => Rows(details)[0] == "The Flood of the Lower Market");
        Assert.Equal(["The Flood of the Lower Market", "The Clockmaker's Street", "Lamps and Lamplighters"], Rows(details));
    }

    [Fact]
    public async Task MarkAllListenedThenNotListenedMovesTheEpisodesLeft()
    {
        var feed = TestData.Server.FeedUrl("1700000004");
        // Put in the library directly through the data layer, so the details page opens already
        // subscribed; finally removes it.
        await new InsertPodcastInLibraryQuery(new Podcast { FeedUrl = feed, Title = "Laugh Track Lounge" }).ExecuteAsync();
        try
        {
            Assert.True(OpenFromTop("Laugh Track Lounge").ViewModel.IsInLibrary);

            StandInHost.Tap(TestData.Shown(Translations.Podcast_SetAllAsListened));
            TestData.Until(() => StandInHost.VisiblePage is SearchPage); // nothing left to listen: back to the list
            Assert.Equal(0, await EpisodesLeftAsync("1700000004"));
            TapRow("Laugh Track Lounge");
            var details = Details("Laugh Track Lounge");
            Assert.False(details.ViewModel.HaveNotListenedEpisode);
            // More actions marks the episodes not listened again, so all 4 count as left.
            MoreActions(details, Translations.Podcast_SetAsNotListened);
            TestData.Until(() => !details.ViewModel.HaveListenedEpisode);
            Assert.Equal(4, await EpisodesLeftAsync("1700000004"));
        }
        finally
        {
            await new RemovePodcastFromLibraryQuery(feed).ExecuteAsync();
        }
    }

    [Fact]
    public void ArtworkFullScreenHidesTheTabsAndATapOnTheShownTabGoesBackToItsRoot()
    {
        var details = OpenFromTop("The Morning Brief");
        // The tabbed page's platform view is the bottom navigation bar; the visibility of its menu
        // items tells whether the tabs are shown.
        var tabs = ((Google.Android.Material.Navigation.NavigationBarView)StandInHost.Window!.Page!.Handler!.PlatformView!).Menu;
        bool TabsShown() => Enumerable.Range(0, tabs.Size()).All(i => tabs.GetItem(i).IsVisible);

        // The artwork image with a tap gesture, not the full-screen image itself, opens the
        // full-screen view that hides the tabs.
        StandInHost.Tap(StandInHost.Find<Image>(i => i != TestData.Shown("FullScreenImage") && i.GestureRecognizers.Count > 0, details)!);
        TestData.Until(() => !TabsShown() && StandInHost.FindByText("Close") is not null);
        StandInHost.Tap(TestData.Shown("Close"));
        TestData.Until(() => TabsShown() && StandInHost.FindByText("Close") is null);

        StandInHost.SelectTab(3); // the tab shown
        TestData.Until(() => StandInHost.VisiblePage is SearchPage);
    }

    [Fact]
    public void AnEpisodeWithoutLinkIsSharedAsAPicture()
    {
        SetInCatalogue("1799000003", "Picture Show", 1);
        try
        {
            AddFromRss(TestData.Server.FeedUrl("1799000003")); // no iTunes id to look its page up with
            var details = Details("Picture Show");
            var sent = StandInHost.Outbox.Count;
            // The button of the first episode row opens that episode's menu, a dialog titled with
            // the episode's title.
            StandInHost.Tap(StandInHost.Find<Button>(null, StandInHost.Find<SwipeWrapper>(null, details))!);
            Dialog("Picture Show 00").Answer(Translations.PodcastEpisode_Menu_Share);

            TestData.Until(() => StandInHost.Outbox.Count > sent);
            var share = StandInHost.Outbox[^1];
            // The share is built from the podcast title and the episode title joined by " - ".
            Assert.Equal(("ShareFile", "Picture Show - Picture Show 00"), (share.Kind, share.Title));
            Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(share.File!)[..4]);
        }
        finally
        {
            SetInCatalogue("1799000003");
        }
    }

    [Fact]
    public void FullDescriptionShowsTheHtmlWithoutScriptsAndOpensItsLinksOutside()
    {
        var details = OpenFromTop("Tech Talk Daily");
        // The button of the row holding this episode title opens its menu.
        StandInHost.Tap(StandInHost.Find<Button>(null, StandInHost.Find<SwipeWrapper>(w => StandInHost.FindByText("Keyboards, Clicky or Quiet", w) is not null, details))!);
        Dialog("Keyboards, Clicky or Quiet").Answer(Translations.Episode_Menu_SeeFullDescription);
        TestData.Until(() => StandInHost.VisiblePage is EpisodeDescriptionpage);

        var web = StandInHost.Find<WebView>()!;
        // The HTML markup is kept in the web view's source, while JavaScript stays off on its
        // Android view.
        Assert.Contains("<b>mechanical</b>", ((HtmlWebViewSource)web.Source).Html);
        Assert.False(((Android.Webkit.WebView)web.Handler!.PlatformView!).Settings.JavaScriptEnabled);
        var sent = StandInHost.Outbox.Count;
        // A followed link ends in the outbox as a request opened outside the app, and Back returns
        // to the same details page instance.
        Assert.True(StandInHost.FollowLink(web, "https://techtalk.example.org/keys"));
        TestData.Until(() => StandInHost.Outbox.Skip(sent).Any(r => r.Uri == "https://techtalk.example.org/keys"));
        StandInHost.Back();
        TestData.Until(() => StandInHost.VisiblePage == details);
    }

    [Fact]
    public void ShareSendsThePodcastText()
    {
        var details = OpenFromTop("The Morning Brief");
        var sent = StandInHost.Outbox.Count;

        // The dialog found is the one carrying the details page's title, answered with the share
        // choice.
        MoreActions(details, Translations.Podcast_Menu_Share);

        TestData.Until(() => StandInHost.Outbox.Count > sent);
        var share = StandInHost.Outbox[^1];
        Assert.Equal(("ShareText", Translations.Podcast_Menu_ShareShort), (share.Kind, share.Title));
        // The shared text is the title and author, then " : ", the description and the podcast's
        // site.
        Assert.Equal("The Morning Brief, Harbor Radio Collective : Ten minutes of calm, balanced headlines every weekday morning. https://morningbrief.example.org", share.Text);
    }

    [Fact]
    public void SearchInPodcastFiltersItsEpisodes()
    {
        var details = OpenFromTop("The Morning Brief");

        MoreActions(details, Translations.Podcast_Menu_SearchInPodcastPage);
        TestData.Until(() => StandInHost.VisiblePage is SearchInPodcastPage);
        var page = StandInHost.VisiblePage!;
        // All 6 episodes are listed before any term is typed.
        TestData.Until(() => Rows(page).Count == 6);

        // "monday" keeps the two Mondays. "parking" keeps only one row although no title holds the
        // word, so the filter also looks past the titles. A trailing space gives the two Mondays
        // again.
        StandInHost.EnterText(StandInHost.Find<SearchBar>()!, "monday");
        TestData.Until(() => Rows(page).Count == 2);
        Assert.Equal(["Monday, March 10", "Monday, March 3"], Rows(page));
        StandInHost.EnterText(StandInHost.Find<SearchBar>()!, "parking");
        TestData.Until(() => Rows(page).Count == 1);
        Assert.Equal(["Monday, March 10"], Rows(page));
        StandInHost.EnterText(StandInHost.Find<SearchBar>()!, "monday "); // a space typed after the word
        TestData.Until(() => Rows(page).Count == 2);
    }

    [Fact]
    public async Task PodcastSettingsAreSavedWhenClosed()
    {
        var details = OpenFromTop("Weekend Kitchen Table");
        MoreActions(details, Translations.Podcast_Menu_OpenPodcastSettings);
        TestData.Until(() => StandInHost.VisiblePage is PodcastSettingsPage);
        try
        {
            // The switch pauses synchronization, the first entry is the title filter for automatic
            // listened marks, and the named entry holds the seconds to skip at the start.
            StandInHost.Tap(StandInHost.Find<Switch>()!);
            StandInHost.EnterText(StandInHost.Find<Entry>()!, "Rainy");
            StandInHost.EnterText((Entry)TestData.Shown("AutoSkipSecondsAtStartEntry"), "15");
            // Closing with ✕ saves the settings; they are then read back by the feed url, their
            // key.
            StandInHost.Tap(TestData.Shown("✕"));
            TestData.Until(() => StandInHost.VisiblePage is PodcastDetailsPage);

            var saved = await TestData.Db.FindAsync<PodcastSettings>(TestData.Server.FeedUrl("1700000007"));
            Assert.Equal((true, "Rainy", 15), (saved.IsSynchronizationPaused, saved.AutoSetAsListenedIfTitleContains, saved.AutoSkipSecondsAtStart));

            // reopened, paused: switched off at the first toggle
            MoreActions(details, Translations.Podcast_Menu_OpenPodcastSettings);
            TestData.Until(() => StandInHost.VisiblePage is PodcastSettingsPage);
            StandInHost.Tap(StandInHost.Find<Switch>()!);
            StandInHost.Tap(TestData.Shown("✕"));
            TestData.Until(() => StandInHost.VisiblePage is PodcastDetailsPage);
            Assert.False((await TestData.Db.FindAsync<PodcastSettings>(TestData.Server.FeedUrl("1700000007"))).IsSynchronizationPaused);
        }
        finally
        {
            // Deletes the settings row so later tests find this podcast without settings.
            await TestData.Db.DeleteAsync<PodcastSettings>(TestData.Server.FeedUrl("1700000007"));
        }
    }

    [Fact]
    public void PrivateFeedAsksForCredentialsThenLoads()
    {
        // Without credentials in the url, the feed asks for the user name first, then the
        // password.
        AddFromRss(TestData.Server.FeedUrl("1700000008"));

        Dialog(Translations.Podcast_UnauthorizedIssue_AskUserName).Answer("listener");
        Dialog(Translations.Podcast_UnauthorizedIssue_AskPassword).Answer("open-sesame");

        var details = Details("Members Lounge");
        Assert.Equal(3, Rows(details).Count);
        // The podcast keeps the credential it was given.
        Assert.True(details.ViewModel.Podcast.HasCredential);
    }

    [Fact]
    public async Task NewCredentialsOfAPrivateFeedInTheLibraryKeepItThere()
    {
        // Matches the feed whatever credentials its url holds.
        bool Members(Podcast p) => p.FeedUrl.EndsWith("/feeds/1700000008.xml");
        var old = TestData.Server.FeedUrl("1700000008").Replace("http://", "http://listener:old-password@");
        await new InsertPodcastInLibraryQuery(new Podcast { FeedUrl = old, Title = "Members Lounge" }).ExecuteAsync();
        try
        {
            TestData.Home(1);
            // The old password fails, so the same two dialogs come up for the stored feed url.
            Open(old); // its password has changed
            Dialog(Translations.Podcast_UnauthorizedIssue_AskUserName).Answer("listener");
            Dialog(Translations.Podcast_UnauthorizedIssue_AskPassword).Answer("open-sesame");
            Details("Members Lounge");
            TestData.Until(() => StandInHost.FindByText(Translations.Podcast_Unsubscribe) is not null);
            // The library still holds a single entry for the feed, now with the new password in
            // its url rather than a second entry.
            Assert.Contains(":open-sesame@", Assert.Single(await new GetAllPodcastLocalQuery().ExecuteAsync(), Members).FeedUrl);
        }
        finally
        {
            // Removes every entry of this feed, whatever its credentials.
            foreach (var podcast in (await new GetAllPodcastLocalQuery().ExecuteAsync()).Where(Members))
            {
                await new RemovePodcastFromLibraryQuery(podcast.FeedUrl).ExecuteAsync();
            }
        }
    }

    [Fact]
    public void EpisodeRowsShowTheirDescriptionOnTheLinesSet()
    {
        TestData.BootApp(); // the setting is one of the app's preferences
        // The old value is kept and put back in finally, since the preference outlives this test.
        var lines = SettingsService.MaxLineForPodcastEpisodeDescriptions;
        SettingsService.MaxLineForPodcastEpisodeDescriptions = 5;
        try
        {
            OpenFromTop("Tech Talk Daily");
            Assert.Equal(5, ((Label)TestData.Shown("A friendly debate about keyboards")).MaxLines); // its subtitle, else its description without HTML
        }
        finally
        {
            SettingsService.MaxLineForPodcastEpisodeDescriptions = lines;
        }
    }

    [Fact]
    public void AppLinksOpenThePodcastDetails()
    {
        // the stand-in server answers for Patreon's host too, for this test
        var hosts = Environment.GetEnvironmentVariable("PODCASTS_HOSTS");
        Environment.SetEnvironmentVariable("PODCASTS_HOSTS", $"{hosts},www.patreon.com={TestData.Server.BaseUrl}");
        try
        {
            foreach (var (url, title) in new[]
            {
                ("https://podcasts.apple.com/us/podcast/name/id1700000005", "Stories from the Old Quarter"),
                ("https://www.patreon.com/feeds/1700000007.xml?auth=token", "Weekend Kitchen Table"),
                (TestData.Server.FeedUrl("1700000004"), "Laugh Track Lounge"),
            })
            {
                // Each link is opened from the library tab, and the details must show the podcast
                // of the link.
                TestData.Home(1);
                Open(url);
                // An Apple link is turned into the feed url of its id; the other links are feed
                // urls and stay as given, query included.
                Assert.Equal(url.Contains("apple") ? TestData.Server.FeedUrl("1700000005") : url, Details(title).ViewModel.Podcast.FeedUrl);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PODCASTS_HOSTS", hosts);
        }
    }

    [Fact]
    public void ItunesIdIsReadFromItsForms()
    {
        // A bare number is the id itself. In a url the id is the number after "id", with "?i=…"
        // left out, so the second case gives 1500000001. A feed url with no id, or null, gives
        // null.
        Assert.Equal("1700000003", PodcastDetailsViewModel.ExtractItunesId("1700000003"));
        Assert.Equal("1500000001", PodcastDetailsViewModel.ExtractItunesId("https://podcasts.apple.com/fr/podcast/covid19-daily/id1500000001?i=1000650000000"));
        Assert.Equal("42", PodcastDetailsViewModel.ExtractItunesId("http://apple.com?ingg=ddd/id42"));
        Assert.Null(PodcastDetailsViewModel.ExtractItunesId("http://127.0.0.1:5080/feeds/show.xml"));
        Assert.Null(PodcastDetailsViewModel.ExtractItunesId(null));
    }
}
