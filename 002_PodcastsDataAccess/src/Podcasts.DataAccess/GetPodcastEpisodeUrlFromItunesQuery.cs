/*
 * Fetches an Apple Podcasts page for one podcast and pulls one episode's audio URL out of the
 * escaped JSON embedded in it, finding the episode by its guid. The response is decoded as UTF-8
 * with any byte order mark removed. It is then cut down by plain string searches, and any marker
 * that is not found ends in a NotFoundException.
 */
using Podcasts.DataAccess.Infra;
using Podcasts.Helpers;
using System.Net;

namespace Podcasts.DataAccess;

public class GetPodcastEpisodeUrlFromItunesQuery : RemoteQueryBase
{
	// Byte Order Marker for UTF-8
	private static readonly string _byteOrderMarkUtf8 =
		System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetPreamble());
		
	private readonly string _podcastId;
	private readonly string _episodeGuid;
	protected override string TargetUri => $"https://podcasts.apple.com/fr/podcast/{_podcastId}?uo=4";

	public GetPodcastEpisodeUrlFromItunesQuery(string podcastId, string episodeGuid)
	{
		// An id lacking the "id" prefix, in any case, gets it added: "123" becomes "id123", while
		// "ID123" is kept as is.
		if (!podcastId.StartsWith("id", StringComparison.InvariantCultureIgnoreCase))
			podcastId = "id" + podcastId;
		_podcastId = podcastId;
		_episodeGuid = episodeGuid;
	}

	public async Task<string> ExecuteAsync()
	{
		var url = "https://podcasts.apple.com/fr/podcast/" + _podcastId + "?uo=4";

		var httpClient = await CreateHttpClientAsync();

		// mimic iTunes/12.8.0 to receive the mp3 from itunes on android
		httpClient.DefaultRequestHeaders.UserAgent.Clear();
		httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("iTunes/12.8.0");

		using var response = await httpClient.GetAsync(new Uri(url), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

		// A redirect status is let through instead of throwing, and its body is read like any
		// other.
		if (response.StatusCode != HttpStatusCode.Redirect)
			response.EnsureSuccessStatusCode();

		var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
		var answer = System.Text.Encoding.UTF8.GetString(responseBytes);
		if (answer.StartsWith(_byteOrderMarkUtf8, StringComparison.OrdinalIgnoreCase))
		{
			answer = answer.Remove(0, _byteOrderMarkUtf8.Length);
		}
		
		if (DumpAnswer)
		{
			System.Diagnostics.Debug.WriteLine(answer);
		}

		var episodeMarker = "\\\"guid\\\":\\\"" + _episodeGuid + "\\\"";
		var urlMarker = "\\\"url\\\"";
		// not going for regex because special chars... https://stackoverflow.com/a/7414986
		
		var guidIndex = answer.IndexOf(episodeMarker, StringComparison.InvariantCultureIgnoreCase);
		if (guidIndex < 0)
			throw new NotFoundException("episode not found in XML");

		// Keeps only the text before the episode's guid, so LastIndexOf finds the url entry
		// nearest in front of it.
		answer = answer.Substring(0, guidIndex);
		var urlSectionIndex = answer.LastIndexOf(urlMarker, StringComparison.InvariantCultureIgnoreCase);
		if (urlSectionIndex < 0)
			throw new NotFoundException("episode not found in XML");
		answer = answer.Substring(urlSectionIndex, answer.Length - urlSectionIndex);
		// Skips the marker and the three characters :\" after it, so \"url\":\"a.mp3\"... becomes
		// a.mp3\"... and the next \" ends the address.
		answer = answer.Substring(urlMarker.Length + 3, answer.Length - (urlMarker.Length + 3));
		var startIndex = 0;
		var endIndex = answer.IndexOf(@"\" + "\"", StringComparison.InvariantCultureIgnoreCase);
		if (endIndex < 0)
			throw new NotFoundException("episode not found in XML");
		
		var episodeUrl = answer.Substring(startIndex, endIndex - startIndex);
		if (!Uri.IsWellFormedUriString(episodeUrl, UriKind.RelativeOrAbsolute))
			throw new NotFoundException("episode not found in XML - now well formed URI");
		return episodeUrl;
	}
}
