/*
 * Loads and saves per-podcast settings. Reading falls back to default settings with newest-first
 * sorting when no row exists. Saving replaces the row, clears memory-cached results of the
 * settings read queries, and by default rebuilds the home information.
 */
using Podcasts.Domain.Enums;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using System.Linq.Expressions;

namespace Podcasts.DataAccess;

public class GetOrCreatePodcastSettingsLocalQuery : LocalQuery<PodcastSettings>
{
	private readonly string _podcastId;
	protected override string TargetUri => $"{nameof(GetOrCreatePodcastSettingsLocalQuery)}_{_podcastId}";

	public GetOrCreatePodcastSettingsLocalQuery(string podcastId)
	{
		_podcastId = podcastId;
	}

	protected override async Task<PodcastSettings> ExecuteLocalAsync()
	{
		var returned = await DbConnectionAsync.Table<PodcastSettings>().FirstOrDefaultAsync(p => p.Id == _podcastId).ConfigureAwait(false);
		// The generated defaults are returned without being inserted into the table.
		if (returned == null) return GenerateDefaultSettings(_podcastId);
		return returned;
	}

	public static PodcastSettings GenerateDefaultSettings(string podcastId)
	{
		return new PodcastSettings { SortChoice = EpisodesSortChoice.DateDsc, Id = podcastId };
	}
}

public class SavePodcastSettingsLocalQuery : LocalQuery<OperationResult>
{
	private readonly PodcastSettings _podcastSettingsToSave;
	private readonly bool _doNotRecreateInfoOnHome;

	protected override string TargetUri => $"{nameof(SavePodcastSettingsLocalQuery)}_{_podcastSettingsToSave.Id}";

	public SavePodcastSettingsLocalQuery(PodcastSettings settings, bool doNotRecreateInfoOnHome = false)
	{
		_podcastSettingsToSave = settings;
		_doNotRecreateInfoOnHome = doNotRecreateInfoOnHome;
	}

	protected override async Task<OperationResult> ExecuteLocalAsync()
	{
		await DbConnectionAsync.InsertOrReplaceAsync(_podcastSettingsToSave).ConfigureAwait(false);

		// Clears cached results of the single-podcast read built with the same id and of the read
		// that lists all settings, so they are not served from the memory cache after this write.
		new GetOrCreatePodcastSettingsLocalQuery(_podcastSettingsToSave.Id).ClearMemoryCacheForQuery();
		new GetAllPodcastSettingsLocalQuery().ClearMemoryCacheForQuery();

		if (!_doNotRecreateInfoOnHome)
		{
			// Skipped when the caller passes doNotRecreateInfoOnHome as true.
			await CreateInfoOnHomeQuery.PerformWorkAsync().ConfigureAwait(false);
		}
		return OperationResult.True;
	}
}
