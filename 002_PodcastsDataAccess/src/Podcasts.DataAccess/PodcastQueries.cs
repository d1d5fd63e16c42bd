/*
 * Reads podcasts from the local database and resolves a podcast's web page link.
 * GetPodcastUrlQuery has three steps: a remote step that downloads the podcast's RSS feed and
 * reads the channel link, a local step that reads the stored Uri, and a save step that writes a
 * fetched link back onto the stored podcast row. When each step runs is decided by
 * StandardQueryBase.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System.Xml.Linq;
using Podcasts.Helpers;
using System.Linq.Expressions;

namespace Podcasts.DataAccess;

public class GetAllPodcastLocalQuery : LocalQuery<List<Podcast>>
{
	protected override string TargetUri => $"{nameof(GetAllPodcastLocalQuery)}";

	public GetAllPodcastLocalQuery()
	{
		DisableRemoteReading = true;
		DisableMemoryCache = true;
	}

	protected override Task<List<Podcast>> ExecuteLocalAsync()
	{
		return DbConnectionAsync.Table<Podcast>().ToListAsync();
	}
}

public class GetPodcastLocalQuery : LocalQuery<Podcast>
{
	private readonly string _podcastId;
	protected override string TargetUri => $"{nameof(GetPodcastLocalQuery)}_{_podcastId}";

	public GetPodcastLocalQuery(string podcastId)
	{
		_podcastId = podcastId;
	}

	protected override Task<Podcast> ExecuteLocalAsync()
	{
		// Looks the podcast up by primary key, using the id as given.
		return DbConnectionAsync.FindAsync<Podcast>(_podcastId);
	}
}

public class PodcastInfo
{
	public string? Url { get; set; }
}

public class GetPodcastUrlQuery : StandardQueryBase<PodcastInfo>
{
	private readonly string _podcastId;
	private readonly string? _podcastFeedUrl;
	protected override string TargetUri => $"{nameof(GetPodcastUrlQuery)}_{_podcastId}";

	public GetPodcastUrlQuery(string podcastId, string? podcastFeedUrl)
	{
		_podcastId = podcastId;
		_podcastFeedUrl = podcastFeedUrl;
	}

	protected override Task<PodcastInfo> ExecuteRemoteAsync(CancellationToken cancellationToken) => ReadRssAsync(_podcastFeedUrl);

	protected override async Task<PodcastInfo> ExecuteLocalAsync()
	{
		var podcast = await DbConnectionAsync.Table<Podcast>().Where(it => it.Id == _podcastId).FirstOrDefaultAsync();
		// A podcast missing from the table yields a PodcastInfo whose Url is null, not a null
		// result.
		return new PodcastInfo { Url = podcast?.Uri };
	}

	protected override async Task SaveLocalAsync(PodcastInfo toSave)
	{
		var podcast = await DbConnectionAsync.FindAsync<Podcast>(_podcastId);
		// Only Uri is changed; the rest of the row is written back as it was read.
		podcast.Uri = toSave?.Url;
		await DbConnectionAsync.InsertOrReplaceAsync(podcast);
	}

	private async Task<PodcastInfo> ReadRssAsync(string? url)
	{
		var httpClient = await CreateHttpClientAsync().ConfigureAwait(false);
		var xdocument = XDocument.Parse(await httpClient.GetStringAsync(new Uri(url)).ConfigureAwait(false));

		var ns = (XNamespace)"http://www.itunes.com/dtds/podcast-1.0.dtd";
		var nsAlt = (XNamespace)"http://www.itunes.com/DTDs/Podcast-1.0.dtd";

		// Takes the text of the first link element under rss/channel; a feed without that path
		// gives a null Url.
		var podcastUrl = xdocument?.Element("rss")?.Element("channel")?
							.Element("link")?.Value;

		return new PodcastInfo { Url = podcastUrl };
	}
}
