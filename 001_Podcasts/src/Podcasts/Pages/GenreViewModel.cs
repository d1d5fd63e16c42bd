/*
 * Loads a genre's top podcasts into CurrentResults, first 60, then 200 on request, flagging titles
 * matched by the local InfoOnHome query and numbering each result from 1. InitAsync stores the
 * genre id and name so that RefreshAsync, passing null, reloads the same genre. LoadMoreAsync
 * reloads the whole list at the larger size and then turns further loading off.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Services;

namespace Podcasts.Pages;

[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Instanciated by XAML deserialization")]
public class GenreViewModel : BaseViewModel
{
	string _pageName;
	ObservableCollection<SearchResultViewModel> _currentResults = new();
	string? _genreName;

	public int GenreId { get; private set; }

	public string PageName
	{
		get => _pageName;
		set => SetProperty(ref _pageName, value);
	}

	bool _isInError;
	public bool IsInError
	{
		get => _isInError;
		set
		{
			if (SetProperty(ref _isInError, value))
				RaisePropertyChanged(nameof(IsNotInError));
		}
	}

	public bool IsNotInError => !IsInError;

	bool _isLoadingMore;
	public bool IsLoadingMore
	{
		get => _isLoadingMore;
		set => SetProperty(ref _isLoadingMore, value);
	}

	bool _canLoadMore;
	public bool CanLoadMore
	{
		get => _canLoadMore;
		set => SetProperty(ref _canLoadMore, value);
	}

	public ObservableCollection<SearchResultViewModel> CurrentResults
	{
		get => _currentResults;
		set => SetProperty(ref _currentResults, value);
	}

	/// <summary>
	/// The task from InitAsync is discarded, so callers cannot await this reload or see its
	/// exceptions.
	/// </summary>
	internal void RefreshAsync() => InitAsync(null);

	public async Task InitAsync(KeyValuePair<int, string>? param)
	{
		try
		{
			const int howMuch = 60;

			if (param.HasValue)
			{
				GenreId = param.Value.Key;
				_genreName = param.Value.Value;

				PageName = string.Format(Translations.Genre_PageTitleFormat, howMuch, param.Value.Value);
			}

			IsInError = false;

			// A negative id skips loading; the finally block still clears IsLoading, and
			// CanLoadMore keeps its value.
			if (GenreId < 0)
				return;

			IsLoading = true;

			await LoadResultsAsync(howMuch);

			// Reached only after a successful load, so a failed first load does not turn on Load
			// more.
			CanLoadMore = true;
		}
		catch (OperationCanceledException)
		{
			// Cancellation leaves IsInError false and shows no error.
			return;
		}
		catch (Exception ex)
		{
			ErrorManagementService.DisplayErrorAsync(ex, false, $"{ex} : {ex.Message}", false);
			ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(GenreViewModel), nameof(InitAsync));

			IsInError = true;
		}
		finally
		{
			IsLoading = false;
		}
	}

	private async Task LoadResultsAsync(int howMuch)
	{
		List<Podcast> resultList = await new GetTopPodcastInGenreQuery(GenreId.ToString(), LanguageCodeToUse, howMuch).ExecuteAsync();

		List<InfoOnHome> infoOnHomes;
		try
		{
			// This query doesn't sync online
			infoOnHomes = await new GetInfoOnHomeLocalQuery().ExecuteAsync();
		}
		catch (Exception e)
		{
			// Failure here is recorded but not shown; with an empty list, no result is flagged.
			ErrorManagementService.RecordExceptionForAnalytic(e, nameof(GenreViewModel), nameof(InitAsync) + "::" + nameof(GetInfoOnHomeLocalQuery));
			// Ignore it
			infoOnHomes = new List<InfoOnHome>(0);
		}

		// Each result gets its 1-based position and a flag that is true when any home entry's
		// title matches it.
		var tempResults = resultList
			.Select((r, i) => new
			{
				InfoOnHomeList = infoOnHomes,
				Result = r,
				i,
			})
			.Select(anon => new SearchResultViewModel(anon.Result, anon.InfoOnHomeList.Any(ioh =>
			{
				// E.g. Title "Daily News - ACME Radio" with Author "ACME Radio" becomes "Daily
				// News", compared ignoring case.
				var cleanTitle = anon.Result.Title.Replace(" - " + anon.Result.Author, string.Empty).Trim();
				return ioh.PodcastTitle?.Equals(cleanTitle, StringComparison.OrdinalIgnoreCase) == true;
			}), anon.i + 1))
			.ToList();

		// The collection is cleared and refilled in place, so bindings keep the same instance.
		CurrentResults.Clear();

		for (int i = 0; i < tempResults.Count; i++)
			CurrentResults.Add(tempResults[i]);
	}

	public async Task LoadMoreAsync()
	{
		try
		{
			IsLoadingMore = true;

			if (!string.IsNullOrEmpty(_genreName))
				PageName = string.Format(Translations.Genre_PageTitleFormat, 200, _genreName);

			await LoadResultsAsync(200);
		}
		catch (Exception ex)
		{
			ErrorManagementService.DisplayErrorAsync(ex, false, $"{ex} : {ex.Message}", false);
			ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(GenreViewModel), nameof(LoadMoreAsync));
		}

		// Runs after success or failure, so Load more is turned off after any single attempt.
		IsLoadingMore = false;
		CanLoadMore = false;
	}
}
