/*
 * Searches locally stored episodes. A non-empty query is matched as a substring against titles
 * first, then against descriptions, and each search returns only the newest match. With no query,
 * or no match in either, the newest episodes up to the requested count are returned.
 */
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.DataAccess.Infra;
using Podcasts.Helpers;
using System.Linq.Expressions;

namespace Podcasts.DataAccess
{
	public class SearchEpisodeLocalQuery : LocalQuery<List<PodcastEpisode>>
	{
		private readonly string? _query;
		private readonly int _howMuch;
		protected override string TargetUri => $"{nameof(SearchEpisodeLocalQuery)}";

		public SearchEpisodeLocalQuery(string? query, int howMuch)
		{
			DisableRemoteReading = true;
			DisableMemoryCache = true;
			// Removes the two-character sequence "'%" wherever it appears; a null query stays null
			// and goes straight to the fallback.
			_query = query?.Replace("'%", string.Empty);
			_howMuch = howMuch;
		}

		protected override async Task<List<PodcastEpisode>> ExecuteLocalAsync()
		{
			if (!string.IsNullOrEmpty(_query))
			{
				// Wrapping the query in % makes LIKE match it anywhere in the title.
				var titlesearch = await DbConnectionAsync.QueryAsync<PodcastEpisode>("select * from PodcastEpisode where title like ? order by Date desc limit 1", $"%{_query}%").ConfigureAwait(false);
				if (titlesearch.Count > 0)
					return titlesearch;

				var descriptionsearch = await DbConnectionAsync.QueryAsync<PodcastEpisode>("select * from PodcastEpisode where Description like ? order by Date desc limit 1", $"%{_query}%").ConfigureAwait(false);
				if (descriptionsearch.Count > 0)
					return descriptionsearch;
			}
			return await DbConnectionAsync.Table<PodcastEpisode>().OrderByDescending(ep => ep.Date).Take(_howMuch).ToListAsync().ConfigureAwait(false);
		}
	}
}
