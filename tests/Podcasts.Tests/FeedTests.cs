/*
 * Checks feed reading against the test server and against a hand-built document.
 * GetEpisodesListQuery fetches and parses a feed, stores its episodes, then serves sorted pages
 * from the database or fetches again with a conditional request. One test covers a feed that needs
 * credentials carried in the URL's user info. Another passes a hand-made RSS document to ReadFeed
 * to check the id fallback, duration forms, dates with time zones, explicit flags and sorting by
 * duration.
 */
using System.Xml.Linq;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Domain.Exceptions;

namespace Podcasts.Tests;

public class FeedTests
{
    [Fact]
    public async Task FeedEpisodesAreStoredThenReadSortedAndPaged()
    {
        var feed = TestData.Server.FeedUrl("1700000003");
        TestData.EnsureDatabase();
        var podcast = await new InsertPodcastInLibraryQuery(new Podcast { FeedUrl = feed }).ExecuteAsync();

        // Page 0 with a page size of 4, newest first.
        var firstPage = await new GetEpisodesListQuery(podcast, EpisodesSortChoice.DateDsc, 0, 4).ExecuteAsync();

        Assert.Equal(["mb-2025-03-10", "mb-2025-03-07", "mb-2025-03-06", "mb-2025-03-05"], firstPage.Select(e => e.RealId));
        // The Guid is generated from the feed URL together with the item's id.
        Assert.Equal(PodcastEpisode.GenerateGuid(feed, "mb-2025-03-10"), firstPage[0].Guid);
        // The duration is shown as zero-padded hours, minutes and seconds.
        Assert.Equal("00:10:05", firstPage[0].DisplayableDuration);
        Assert.Equal(new DateTimeOffset(2025, 3, 10, 5, 0, 0, TimeSpan.Zero), firstPage[0].Date);
        Assert.EndsWith("/media/1700000003/mb-2025-03-10.mp3", firstPage[0].MediaUrl);
        Assert.Equal("The Morning Brief", (await new GetPodcastLocalQuery(feed).ExecuteAsync()).Title);

        // read from the database: the feed is not read again
        var secondPage = await new GetEpisodesListQuery(podcast, EpisodesSortChoice.DateDsc, 1, 4) { DisableRemoteReading = true }.ExecuteAsync();
        var byName = await new GetEpisodesListQuery(podcast, EpisodesSortChoice.NameAsc, 0, 2) { DisableRemoteReading = true }.ExecuteAsync();
        // Page 1 skips the first four episodes and holds the next two, while sorting by name puts
        // "Friday" before "Monday".
        Assert.Equal(["mb-2025-03-04", "mb-2025-03-03"], secondPage.Select(e => e.RealId));
        Assert.Equal(["Friday, March 7", "Monday, March 10"], byName.Select(e => e.Title));

        // DisableReadFromCache forces a fetch; the server answers not modified, and the page still
        // comes from the stored episodes, oldest first.
        var refresh = new GetEpisodesListQuery(podcast, EpisodesSortChoice.DateAsc, 0, 1) { DisableReadFromCache = true };
        var refreshed = await refresh.ExecuteAsync();
        Assert.True(refresh.IsNotModified); // same ETag
        Assert.Equal("mb-2025-03-03", Assert.Single(refreshed).RealId);
        await new RemovePodcastFromLibraryQuery(feed).ExecuteAsync(); // out of the other tests' way
    }

    [Fact]
    public async Task PrivateFeedNeedsTheCredentialsOfItsUrl()
    {
        var feed = TestData.Server.FeedUrl("1700000008");
        TestData.EnsureDatabase();

        // Without credentials the server refuses and the query throws NotAuthorizedException.
        await Assert.ThrowsAsync<NotAuthorizedException>(() => new GetEpisodesListQuery(new Podcast { FeedUrl = feed }, EpisodesSortChoice.DateDsc).ExecuteAsync());

        // The user name and password go into the URL's user info, where HasCredential finds them.
        var withCredentials = new Podcast { FeedUrl = feed.Replace("http://", "http://listener:open-sesame@") };
        Assert.True(withCredentials.HasCredential);
        Assert.NotEmpty(await new GetEpisodesListQuery(withCredentials, EpisodesSortChoice.DateDsc).ExecuteAsync());
    }

    [Fact]
    public void ParserReadsTheFormsThatFeedsUse()
    {
        XNamespace itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
        var document = new XDocument(new XElement("rss", new XAttribute(XNamespace.Xmlns + "itunes", itunes.NamespaceName),
            new XElement("channel", new XElement("title", "Feed"), new XElement(itunes + "image", new XAttribute("href", "http://img/600.png")), new XElement(itunes + "explicit", "yes"),
                new XElement("item", new XElement("guid", "a"), new XElement("title", "seconds"), new XElement(itunes + "explicit", "yes"), new XElement(itunes + "duration", "90"), new XElement("pubDate", "Tue, 03 Jun 2008 11:05:30 EST")),
                new XElement("item", new XElement("title", "no guid"), new XElement("enclosure", new XAttribute("url", "http://m/b.mp3")), new XElement(itunes + "duration", "5:07"), new XElement("pubDate", "Wed, 4 Jun 2008 09:00:00 +0200")),
                new XElement("item", new XElement("guid", "c"), new XElement("title", "no date"), new XElement(itunes + "duration", "1:02:03"), new XElement(itunes + "explicit", "no")),
                new XElement("item", new XElement("guid", "a"), new XElement("title", "same guid again")))));
        var podcast = new Podcast { FeedUrl = "http://host/feed" };

        var episodes = GetEpisodesListQuery.ReadFeed(document, podcast);

        // The second item has no guid, so its enclosure URL serves as its id, and the fourth item
        // repeats guid a and is dropped.
        Assert.Equal(["a", "http://m/b.mp3", "c"], episodes.Select(e => e.RealId));
        // Plain seconds, minutes:seconds and hours:minutes:seconds all become hh:mm:ss, so 90
        // becomes 00:01:30.
        Assert.Equal(["00:01:30", "00:05:07", "01:02:03"], episodes.Select(e => e.DisplayableDuration));
        // EST is five hours behind UTC, so 11:05:30 EST is 16:05:30 UTC, and +0200 turns 09:00
        // into 07:00.
        Assert.Equal(new DateTimeOffset(2008, 6, 3, 16, 5, 30, TimeSpan.Zero), episodes[0].Date);
        Assert.Equal(new DateTimeOffset(2008, 6, 4, 7, 0, 0, TimeSpan.Zero), episodes[1].Date);
        // An item without a pubDate gets DateTimeOffset.MinValue.
        Assert.Equal(DateTimeOffset.MinValue, episodes[2].Date);
        Assert.True(episodes[0].IsExplicit);
        Assert.False(episodes[2].IsExplicit);
        // The channel's title, itunes image href and explicit yes are written into the podcast
        // that was passed in.
        Assert.Equal(("Feed", "http://img/600.png", true), (podcast.Title, podcast.Image600, podcast.IsExplicit));
        // Longest first: 1:02:03, then 5:07, then 90 seconds.
        Assert.Equal(["c", "http://m/b.mp3", "a"], GetEpisodesListQuery.Sort(episodes, EpisodesSortChoice.DurationDsc).Select(e => e.RealId));
    }
}
