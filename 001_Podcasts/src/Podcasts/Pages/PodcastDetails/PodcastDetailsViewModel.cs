using System.Text.RegularExpressions;
using Podcasts.AsyncHelpers;
using Podcasts.Controls;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Domain.Exceptions;
using Podcasts.Enumerables;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Services;

namespace Podcasts.Pages;

/// <summary>
/// The details of a podcast: its description, its episodes (sorted and paged), and what can be done with them
/// </summary>
public class PodcastDetailsViewModel : BaseViewModel, ISelectedEpisodeHolder
{
    private const int PageSize = 50;

    private readonly AsyncLock _initAsyncLock = new AsyncLock();
    private Podcast _podcast;
    private PodcastSettings _podcastSettings;
    private PodcastEpisodeViewModel _selectedEpisode;
    private bool _isInLibrary;
    private bool _hasMoreEpisodes;
    private int _pageNumber;

    /// <summary>
    /// Raises its change each time it is set: the feed fills the fields of the same object
    /// </summary>
    public Podcast Podcast
    {
        get => _podcast;
        private set
        {
            _podcast = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(PodcastDescriptionNoHtml));
            RaisePropertyChanged(nameof(IsHtmlDescription));
        }
    }

    public PodcastSettings PodcastSettings
    {
        get => _podcastSettings;
        private set => SetProperty(ref _podcastSettings, value);
    }

    public FastObservableCollection<PodcastEpisodeViewModel> Episodes { get; } = [];

    public PodcastEpisodeViewModel SelectedEpisode
    {
        get => _selectedEpisode;
        set => SetProperty(ref _selectedEpisode, value);
    }

    public bool HaveNotListenedEpisode => Episodes.Any(ep => !ep.IsListened);

    public bool HaveListenedEpisode => Episodes.Any(ep => ep.IsListened);

    public bool IsInLibrary
    {
        get => _isInLibrary;
        private set
        {
            if (SetProperty(ref _isInLibrary, value))
                RaisePropertyChanged(nameof(IsNotInLibrary));
        }
    }

    public bool IsNotInLibrary => !IsInLibrary;

    public bool HasMoreEpisodes
    {
        get => _hasMoreEpisodes;
        private set => SetProperty(ref _hasMoreEpisodes, value);
    }

    public bool IsHtmlDescription => StringHelpers.IsHtmlDescription(Podcast?.Description);

    public string PodcastDescriptionNoHtml => Podcast?.Description?.RemoveHtml(afterBrNewLine: true);

    public bool CanSortByDuration => Episodes.Any(ep => !string.IsNullOrEmpty(ep.Data.DisplayableDuration));

    /// <summary>
    /// The iTunes id in an Apple podcast url (https://podcasts.apple.com/fr/podcast/name/id123456789?i=...), or the id itself
    /// </summary>
    public static string ExtractItunesId(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (value.All(char.IsDigit))
        {
            return value;
        }

        var match = Regex.Matches(value, @"id(\d+)").LastOrDefault();
        return match?.Groups[1].Value;
    }

    public async Task InitFromItunesIdAsync(Podcast podcast, string itunesId)
    {
        try
        {
            IsLoading = true;
            var id = ExtractItunesId(itunesId);
            // no iTunes id: the value is the feed url itself (a search result, a plain RSS link)
            var feeds = id is null ? null : await new GetPodcastFeedUrlFromIdQuery(id).ExecuteAsync();
            podcast.FeedUrl = id is null ? itunesId : feeds.FirstOrDefault()?.FeedUrl;
            podcast.ItunesId = id ?? podcast.ItunesId;
            await InitAsync(podcast, false, false);
        }
        catch (Exception ex)
        {
            IsLoading = false;
            ErrorManagementService.DisplayErrorAsync(ex);
        }
    }

    public async Task InitAsync(string podcastId, bool forceRefresh, bool useItunes, bool? isInLibraryAndSomethingToListen = null)
    {
        var podcast = await new GetPodcastLocalQuery(podcastId).ExecuteAsync() ?? new Podcast { FeedUrl = podcastId };
        await InitAsync(podcast, forceRefresh, useItunes);
    }

    public async Task InitAsync(Podcast podcast, bool forceRefresh, bool useItunes)
    {
        using (await _initAsyncLock.LockAsync())
        {
            try
            {
                IsLoading = true;
                var inLibrary = podcast.FeedUrl is null ? null : await new GetPodcastLocalQuery(podcast.Id).ExecuteAsync();
                if (useItunes && podcast.ItunesId != null)
                {
                    var feeds = await new GetPodcastFeedUrlFromIdQuery(podcast.ItunesId).ExecuteAsync();
                    podcast.FeedUrl = feeds.FirstOrDefault()?.FeedUrl ?? podcast.FeedUrl;
                }

                Podcast = inLibrary ?? podcast;
                IsInLibrary = inLibrary != null;
                // the same podcast keeps its settings: a sort chosen outside the library is not stored
                PodcastSettings = PodcastSettings?.Id == Podcast.Id ? PodcastSettings : await new GetOrCreatePodcastSettingsLocalQuery(Podcast.Id).ExecuteAsync();
                _pageNumber = 0;

                var episodes = await LoadPageAsync(forceRefresh);
                Episodes.ReplaceBy(episodes);
                Podcast = Podcast; // the feed filled its fields: shown again
                RaiseEpisodesChanged();
            }
            catch (NotAuthorizedException)
            {
                await AskCredentialsAsync(Podcast);
            }
            catch (Exception ex)
            {
                ErrorManagementService.DisplayErrorAsync(ex);
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(PodcastDetailsViewModel), nameof(InitAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    private async Task<List<PodcastEpisodeViewModel>> LoadPageAsync(bool forceRefresh)
    {
        var podcast = Podcast;
        var query = new GetEpisodesListQuery(podcast, PodcastSettings.SortChoice, _pageNumber, PageSize)
        {
            DisableReadFromCache = forceRefresh,
        };
        var episodes = await query.ExecuteAsync() ?? [];

        var listened = await new GetListenedEpisodesIdsOfPodcastQuery(podcast.Id, episodes).ExecuteAsync();
        var downloaded = await new GetDownloadedItemsOfPodcast(podcast.Id).ExecuteAsync();
        HasMoreEpisodes = episodes.Count == PageSize;

        return episodes.Select(ep => new PodcastEpisodeViewModel(podcast, ep, downloaded.Any(d => d.Guid == ep.Guid), listened.Any(l => l.Guid == ep.Guid))).ToList();
    }

    /// <summary>
    /// A private feed: its user name and password go into its url (https://user:password@host/feed)
    /// </summary>
    private async Task AskCredentialsAsync(Podcast podcast)
    {
        var page = HomePage.Instance;
        if (page is null)
        {
            return;
        }

        var userName = await page.DisplayPromptAsync(Translations.Podcast_UnauthorizedIssue_AskUserName, Translations.Podcast_UnauthorizedIssue_AskUserNameSubTitle, "OK", "Cancel");
        if (string.IsNullOrEmpty(userName))
        {
            return;
        }

        var password = await page.DisplayPromptAsync(Translations.Podcast_UnauthorizedIssue_AskPassword, Translations.Podcast_UnauthorizedIssue_AskPasswordSubTitle, "OK", "Cancel");
        if (password is null)
        {
            return;
        }

        await ChangeFeedUrlAsync(podcast, new UriBuilder(podcast.FeedUrl) { UserName = Uri.EscapeDataString(userName), Password = Uri.EscapeDataString(password) }.Uri.AbsoluteUri);
        InitAsync(podcast, true, false).FireAndForgetSafeAsync();
    }

    public void EnterPage()
    {
        IsUserOnPage = true;
        Mediator.EpisodePlayed += OnEpisodePlayed;
    }

    public void ExitPage()
    {
        IsUserOnPage = false;
        Mediator.EpisodePlayed -= OnEpisodePlayed;
    }

    private void OnEpisodePlayed(object sender, EventArgs e) => RefreshListenedAsync().FireAndForgetSafeAsync();

    private async Task RefreshListenedAsync()
    {
        var listened = await new GetListenedEpisodesIdsOfPodcastQuery(Podcast.Id).ExecuteAsync();
        foreach (var episode in Episodes)
        {
            episode.IsListened = listened.Any(l => l.Guid == episode.Data.Guid);
        }

        RaiseEpisodesChanged();
    }

    public Task RefreshAsync(bool force, bool useItunes) => InitAsync(Podcast, force, useItunes);

    public async Task LoadMoreAsync()
    {
        using (await _initAsyncLock.LockAsync())
        {
            try
            {
                IsLoading = true;
                _pageNumber++;
                foreach (var episode in await LoadPageAsync(false))
                {
                    Episodes.Add(episode);
                }

                RaiseEpisodesChanged();
            }
            catch (Exception ex)
            {
                _pageNumber--; // the page is asked again next time
                ErrorManagementService.DisplayErrorAsync(ex);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    public async Task ApplySortAsync(EpisodesSortChoice sortChoice)
    {
        PodcastSettings.SortChoice = sortChoice;
        if (IsInLibrary)
        {
            await new SavePodcastSettingsLocalQuery(PodcastSettings, doNotRecreateInfoOnHome: true).ExecuteAsync();
        }

        await InitAsync(Podcast, false, false);
    }

    public async Task AddToLibraryAsync()
    {
        if (IsInLibrary)
        {
            return;
        }

        AnalyticService.TrackAction("podcastAction", "addToLibrary");
        await new InsertPodcastInLibraryQuery(Podcast).ExecuteAsync();
        await new GetEpisodesListQuery(Podcast, PodcastSettings.SortChoice).ExecuteAsync();
        SettingsService.HowMuchPodcast = (await new CreateInfoOnHomeQuery().ExecuteAsync()).Count;
        IsInLibrary = true;
        ServiceLocatorPodcast.MessageService?.DisplayToastAsync(Translations.Podcast_ToastSubscribeSuccess);
        Mediator.RaisePodcastAdded();
    }

    public async Task RemoveFromLibraryAsync()
    {
        AnalyticService.TrackAction("podcastAction", "removeFromLibrary");
        await new RemovePodcastFromLibraryQuery(Podcast.FeedUrl).ExecuteAsync();
        SettingsService.HowMuchPodcast = (await new CreateInfoOnHomeQuery().ExecuteAsync()).Count;
        IsInLibrary = false;
        ServiceLocatorPodcast.MessageService?.DisplayToastAsync(Translations.Podcast_ToastUnsubscribeSuccess);
        Mediator.RaisePodcastRemoved();
    }

    public async Task SetAsFullyListenedAsync()
    {
        AnalyticService.TrackAction("podcastAction", "setAsFullyListened");
        await new SetAllEpisodesOfPodcastAsListenedQuery(Podcast.Id, !SettingsService.WhenSetPodcastAsListenedDoNotIncludeTheOneInPlayqueue).ExecuteAsync();
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        Mediator.RaiseEpisodePlayed();
        await RefreshListenedAsync();
    }

    public async Task SetAsFullyNotListenedAsync()
    {
        AnalyticService.TrackAction("podcastAction", "setAsFullyNotListened");
        await new SetAllEpisodesOfPodcastAsNotListenedQuery(Podcast.Id).ExecuteAsync();
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        Mediator.RaiseEpisodePlayed();
        await RefreshListenedAsync();
    }

    /// <summary>
    /// The episodes not listened, oldest first: they replace the play queue, or go after the current episode, or at the end of the queue
    /// </summary>
    public async Task PlayAllNotReadAsync()
    {
        var toPlay = Episodes.Where(ep => !ep.IsListened).OrderBy(ep => ep.Data.Date).Select(ep => new PlayQueueItem(Podcast, ep.Data, ep.IsDownloaded)).ToList();
        var audioService = ServiceLocatorPodcast.AudioService;
        if (toPlay.Count == 0)
        {
            return;
        }

        var choice = Translations.Podcast_PlayAll_ReplacePlayqueue;
        if (audioService.CurrentlyPlaying != null)
        {
            choice = await ServiceLocatorPodcast.MessageService.DisplayActionSheet(Translations.Podcast_PlayAll, Translations.Global_DoNothing, null,
                Translations.Podcast_PlayAll_ReplacePlayqueue, Translations.Podcast_PlayAll_PlayAfterCurrent, Translations.Podcast_PlayAll_AddToThePlaqueue);
        }

        if (choice == Translations.Podcast_PlayAll_ReplacePlayqueue)
        {
            await audioService.ClearPlayQueueAsync();
            await audioService.PlayAsync(toPlay[0]);
            await audioService.AddToQueueAsync(toPlay.Skip(1).ToList());
        }
        else if (choice == Translations.Podcast_PlayAll_PlayAfterCurrent)
        {
            await audioService.PlayAfterCurrentAsync(toPlay);
        }
        else if (choice == Translations.Podcast_PlayAll_AddToThePlaqueue)
        {
            await audioService.AddToQueueAsync(toPlay);
        }
    }

    /// <summary>
    /// The password is part of the feed url, which identifies the podcast: the podcast is stored again under its new url
    /// </summary>
    public void ChangePodcastPassword(string newPassword)
    {
        if (newPassword is null || Podcast?.FeedUrl is null)
        {
            return;
        }

        ChangePodcastPasswordAsync(newPassword).FireAndForgetSafeAsync();
    }

    private async Task ChangePodcastPasswordAsync(string newPassword)
    {
        var podcast = Podcast;
        await ChangeFeedUrlAsync(podcast, new UriBuilder(podcast.FeedUrl) { Password = Uri.EscapeDataString(newPassword) }.Uri.AbsoluteUri);
        await InitAsync(podcast, true, false);
    }

    /// <summary>
    /// The feed url identifies the podcast: one of the library is stored again under its new url
    /// </summary>
    private async Task ChangeFeedUrlAsync(Podcast podcast, string feedUrl)
    {
        var wasInLibrary = IsInLibrary;
        if (wasInLibrary)
        {
            await new RemovePodcastFromLibraryQuery(podcast.FeedUrl).ExecuteAsync();
        }

        podcast.FeedUrl = feedUrl;
        if (wasInLibrary)
        {
            await new InsertPodcastInLibraryQuery(podcast).ExecuteAsync();
        }
    }

    public Task PlayAsync(PodcastEpisodeViewModel episode) => episode.PlayAsync();

    public Task AddToQueueAsync(PodcastEpisodeViewModel episode) => episode.AddToQueueAsync();

    public Task DownloadEpisodeAsync(PodcastEpisodeViewModel episode, string reason, bool evenMobile) => episode.DownloadAsync(reason, evenMobile);

    public async Task SetAsListenedAsync(PodcastEpisodeViewModel episode)
    {
        await episode.SetAsListenedAsync(ListenedOrigin.User);
        RaiseEpisodesChanged();
    }

    public async Task SetAsNotListenedAsync(PodcastEpisodeViewModel episode)
    {
        await episode.SetAsNotListenedAsync();
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        RaiseEpisodesChanged();
    }

    /// <summary>
    /// The episode and every older one
    /// </summary>
    public async Task SetAsListenedWithPreviousOneAsync(PodcastEpisodeViewModel episode)
    {
        await new SetAllEpisodesOfPodcastAsListenedQuery(Podcast.Id, true, episode.Data.Date).ExecuteAsync();
        await new CreateInfoOnHomeQuery().ExecuteAsync();
        Mediator.RaiseEpisodePlayed();
        await RefreshListenedAsync();
    }

    private void RaiseEpisodesChanged()
    {
        RaisePropertyChanged(nameof(HaveNotListenedEpisode));
        RaisePropertyChanged(nameof(HaveListenedEpisode));
        RaisePropertyChanged(nameof(CanSortByDuration));
    }
}
