/*
 * Converts the items of a search response into Podcast domain objects. SearchResponseDTO drops
 * null items, maps each remaining item with ToPodcast, and caps the list at the requested count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Podcasts.Domain;

namespace Podcasts.DataAccess.Search;

internal class SearchResponseItemDTO
{
    public string trackId { get; set; }

    public string artistName { get; set; }

    public string trackName { get; set; }

    public string feedUrl { get; set; }

    public string artworkUrl100 { get; set; }

    public string artworkUrl600 { get; set; }

    public string ContentAdvisoryRating { get; set; }

    public int trackCount { get; set; }

    public string[] genres { get; set; }

    /// <summary>
    /// Joins the genres with a comma and a space, so ["News", "Politics"] becomes "News, Politics";
    /// a null array gives an empty string.
    /// </summary>
    public string GenresAsString => genres != null ? string.Join(", ", genres) : "";

    /// <summary>
    /// IsExplicit is true only when ContentAdvisoryRating equals "Explicit", ignoring case.
    /// </summary>
    public Podcast ToPodcast()
    {
        Podcast podcast = new()
        {
            Title = trackName,
            Author = artistName,
            FeedUrl = feedUrl,
            Image100 = artworkUrl100,
            Image600 = artworkUrl600,
            LastSeenTrackCount = trackCount,
            Genres = GenresAsString,
            ItunesId = trackId,
            IsExplicit = ("Explicit".Equals(ContentAdvisoryRating, StringComparison.OrdinalIgnoreCase))
        };

        // When the feed URL is missing, one is built from a fixed prefix and trackId, so the
        // FeedUrl-based library queries still have a value to match on.
        if (string.IsNullOrEmpty(feedUrl))
        {
            podcast.FeedUrl = "http://apple.com?ingg=ddd/id" + trackId;
        }

        return podcast;
    }
}
internal class SearchResponseDTO
{
    public SearchResponseItemDTO[] results { get; set; }

    /// <summary>
    /// Take runs after the null filter, so null items never count toward the limit.
    /// </summary>
    public List<Podcast> ToPodcastList(int limit) =>
        results.Where(r => r != null).Select(r => r.ToPodcast()).Take(limit).ToList();
}
