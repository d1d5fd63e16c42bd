/*
 * Reads a top-podcasts JSON feed with Newtonsoft.Json and turns its entries into Podcast objects.
 * TopPodcastDTO holds the feed, Feed holds the entries, and each Entry builds its Podcast from
 * nested label and attribute objects. JsonProperty attributes map the JSON names explicitly,
 * including the colon-prefixed im: keys.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Podcasts.Domain;

namespace Podcasts.DataAccess.Search;

public class TopPodcastDTO
{
    [JsonProperty("feed")]
    public Feed Feed { get; set; }

    /// <summary>
    /// Null entries are skipped, and the remaining entries keep their feed order.
    /// </summary>
    internal List<Podcast> ToPodcastList() => Feed.Entry.Where(r => r != null).Select(r => r.ToPodcast()).ToList();
}

public class Feed
{
    [JsonProperty("title")]
    public ItemWithLabel Title { get; set; }

    [JsonProperty("entry")]
    public Entry[] Entry { get; set; }
}

public class ItemWithLabel
{
    [JsonProperty("label")]
    public string Label { get; set; }
}

public class Entry
{
    [JsonProperty(PropertyName = "im:name")]
    public ItemWithLabel ImName { get; set; }

    [JsonProperty(PropertyName = "im:image")]
    public ImImage[] ImImage { get; set; }

    [JsonProperty("summary")]
    public ItemWithLabel Summary { get; set; }

    /// <summary>
    /// NullValueHandling.Ignore makes the serializer skip a null rights value instead of assigning
    /// it.
    /// </summary>
    [JsonProperty("rights", NullValueHandling = NullValueHandling.Ignore)]
    public ItemWithLabel Rights { get; set; }

    [JsonProperty("title")]
    public ItemWithLabel Title { get; set; }

    [JsonProperty("link")]
    public Link Link { get; set; }

    [JsonProperty("id")]
    public Id Id { get; set; }

    [JsonProperty("im:artist")]
    public ImArtist Artist { get; set; }

    [JsonProperty("category")]
    public Category Category { get; set; }

    /// <summary>
    /// Most nested reads use null-conditional access, so a missing piece leaves that Podcast field
    /// null instead of throwing. FeedUrl comes from the id element's im:id attribute. Given images
    /// with heights 55, 60 and 170, Image100 takes the 55 one and Image600 takes the 170 one.
    /// LastSeenTrackCount is always zero here.
    /// </summary>
    public Podcast ToPodcast() => new()
    {
        Title = Title?.Label,
        Author = Artist?.Label,
        FeedUrl = Id?.Attributes?.ImId,
        Image100 = ImImage?.OrderBy(i => i.Attributes.HeightAsInteger)?.FirstOrDefault()?.Label,
        Image600 = ImImage?.OrderByDescending(i => i.Attributes.HeightAsInteger)?.FirstOrDefault()?.Label,
        LastSeenTrackCount = 0,
        Genres = Category?.Attributes?.Label,
        Description = Summary?.Label
    };
}

public class Category
{
    [JsonProperty("attributes")]
    public CategoryAttributes Attributes { get; set; }
}

public class CategoryAttributes
{
    [JsonProperty("im:id")]
    public string ImId { get; set; }

    [JsonProperty("term")]
    public string Term { get; set; }

    [JsonProperty("scheme")]
    public string Scheme { get; set; }

    [JsonProperty("label")]
    public string Label { get; set; }
}

public class Id
{
    [JsonProperty("attributes")]
    public IdAttributes Attributes { get; set; }
}

public class IdAttributes
{
    [JsonProperty("im:id")]
    public string ImId { get; set; }
}

public class ImArtist
{
    [JsonProperty("label")]
    public string Label { get; set; }
}

public class ImImage
{
    [JsonProperty("label")]
    public string Label { get; set; }

    [JsonProperty("attributes")]
    public ImImageAttributes Attributes { get; set; }
}

public class ImImageAttributes
{
    /// <summary>
    /// Holds the parsed height after the first read, so later sorts do not parse the string again.
    /// </summary>
    private int? _heightAsInteger = null;

    [JsonProperty("height")]
    public string Height { get; set; }

    public int HeightAsInteger
    {
        get
        {
            if (_heightAsInteger.HasValue)
                return _heightAsInteger.Value;

            // A height that int.TryParse rejects, including null, counts as 0, so "abc" sorts as
            // the smallest image.
            if (int.TryParse(Height, out var result))
            {
                _heightAsInteger = result;
            }
            else
            {
                _heightAsInteger = 0;
            }
            return _heightAsInteger.Value;
        }
    }
}

public class Link
{
    [JsonProperty("attributes")]
    public LinkAttributes Attributes { get; set; }
}

public class LinkAttributes
{
    [JsonProperty("href")]
    public string Href { get; set; }
}
