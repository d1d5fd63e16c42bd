/*
 * Builds the play-history list: local play-history entries, filtered by a listened-origin choice
 * kept in preferences, are wrapped in episode view models, grouped by calendar day and mixed with
 * ad rows. Picking a new SelectedListenedOrigin saves it and starts a forced reload through
 * InitAsync. InitAsync runs under an async lock, so overlapping calls wait their turn. After the
 * first successful load, an unforced call only refreshes the existing episode view models. Errors
 * are recorded and shown, and the loading flag is cleared in the finally block.
 */
using System.Collections.ObjectModel;
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Services;
using Microsoft.Maui.Storage;
using Podcasts.Models;

namespace Podcasts.Pages.PlayHistory
{
    public class PlayHistoryViewModel : BaseViewModel
    {
        #region Attributes

        private ObservableCollection<EpisodeGroup> _episodesGroups;

        private bool _isEmpty;

        private AvailableValue<ListenedOrigin?> _selectedListenedOrigin;

        #endregion

        #region Properties

        public ObservableCollection<EpisodeGroup> EpisodesGroups
        {
            get => _episodesGroups;
            set => SetProperty(ref _episodesGroups, value);
        }

        public bool IsEmpty
        {
            get => _isEmpty;
            private set => SetProperty(ref _isEmpty, value);
        }

        public List<AvailableValue<ListenedOrigin?>> AvailableListenedOrigins { get; }

        /// <summary>
        /// Stored as an int: null is written as -1, and any negative stored value reads back as
        /// null; with nothing stored, Player is returned.
        /// </summary>
        private static ListenedOrigin? SelectedListenedOriginCache
        {
            get
            {
                int valueInt = Preferences.Default.Get(nameof(SelectedListenedOriginCache), (int)ListenedOrigin.Player);

                if (valueInt >= 0)
                    return (ListenedOrigin?)valueInt;

                return null;
            }
            set => Preferences.Default.Set(nameof(SelectedListenedOriginCache), value.HasValue ? (int)value.Value : -1);
        }

        public AvailableValue<ListenedOrigin?> SelectedListenedOrigin
        {
            get => _selectedListenedOrigin;
            set
            {
                // The choice is saved and the list reloaded only when SetProperty reports a change
                // and the value is non-null; the reload is not awaited.
                if (SetProperty(ref _selectedListenedOrigin, value) && value is not null)
                {
                    SelectedListenedOriginCache = value.Value;
                    _ = InitAsync(true);
                }
            }
        }

        #endregion

        #region Constructor

        public PlayHistoryViewModel()
        {
            AvailableListenedOrigins =
            [
                new AvailableValue<ListenedOrigin?>(null, Translations.ListenedOrigin_All.Capitalize()),
                new AvailableValue<ListenedOrigin?>(ListenedOrigin.Player, Translations.ListenedOrigin_Player.Capitalize()),
                new AvailableValue<ListenedOrigin?>(ListenedOrigin.User, Translations.ListenedOrigin_User.Capitalize()),
                new AvailableValue<ListenedOrigin?>(ListenedOrigin.Unknown, Translations.ListenedOrigin_Unknow.Capitalize()),                
             ];

            // Selects the entry whose value equals the saved origin, so a saved -1 (read as null)
            // selects the All entry.
            _selectedListenedOrigin = AvailableListenedOrigins.First(av => av.Value == SelectedListenedOriginCache)
                                   ?? AvailableListenedOrigins.First();
        }

        #endregion

        #region Methods

        #region public methods

        /// <summary>
        /// _isInit becomes true only after a load runs to the end without throwing, so a failed
        /// first load is retried in full on the next call.
        /// </summary>
        private readonly AsyncLock _initAsyncLock = new AsyncLock();
        private bool _isInit = false;

        public async Task InitAsync(bool forceRefresh = false)
        {
            using (await _initAsyncLock.LockAsync())
            {
                try
                {
                    if (_isInit && !forceRefresh)
                    {
                        // Refresh current view model
                        if (EpisodesGroups is not null)
                        {
                            foreach (var vm in EpisodesGroups.SelectMany(g => g)) vm.Refresh();
                            return;
                        }

                        return;
                    }

                    // Only the first load shows the loading indicator and empties the list; forced
                    // reloads keep the current groups visible until they are replaced.
                    if (!_isInit)
                    {
                        IsLoading = true;
                        EpisodesGroups = [];
                    }

                    await ServiceLocatorPodcast.AudioService.EnsureInitializedAsync();

                    // Downloaded items and local podcasts are fetched once and shared by every
                    // episode view model built below; FirstOrDefault gives a null podcast when no
                    // Id matches.
                    var downloadedItems = await new GetDownloadedItemsOfPodcast(null).ExecuteAsync();

                    var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();
                    var results = (await new GetPlayHistoryLocalQuery(SelectedListenedOrigin.Value).ExecuteAsync())
                      .Select(ep => new PodcastEpisodeViewModel(podcasts.FirstOrDefault(po => po.Id == ep.PodcastId), ep, downloadedItems)).ToList()
                      .GroupBy(vm => vm.Data.Date.Date)
                      .Select(g =>
                      {
                          // The first episode of each day, with time and duration hidden, supplies
                          // the date-only header text through DateToDisplay.
                          var vm = g.First();

                          // Do not dispaly Time
                          vm.DoNotDisplayDurationInDate = true;
                          vm.DoNotDisplayTimeInDate = true;

                          return new EpisodeGroup(g, vm.DateToDisplay);
                      })
                      .ToList();

                    // Insert ad
                    if (results.Count >= 1
                        && !ServiceLocatorPodcast.InAppPurchaseService.ShouldRemoveAds)
                    {
                        var hasAdd = false;
                        // Each group adds 1 plus its episode count; an ad goes in before a group
                        // once the counter exceeds 7. With groups of 2 episodes: 2 → 5 → 8, so the
                        // ad lands before the third group and the counter restarts at 1.
                        var rowsSinceLastAd = 2;
                        for (var i = 0; i < results.Count; i++)
                        {
                            if (rowsSinceLastAd > 7)
                            {
                                results.Insert(i, new EpisodeGroup() { IsAd = true });
                                hasAdd = true;
                                rowsSinceLastAd = 1;
                            }

                            // On the step where an ad was inserted, results[i] is that ad row, so
                            // its own Count is what gets added here.
                            rowsSinceLastAd += 1 + results[i].Count;
                        }

                        // A history too short to reach the threshold still gets one ad, appended
                        // at the end.
                        if (!hasAdd)
                            results.Add(new EpisodeGroup() { IsAd = true });
                    }

                    EpisodesGroups = new ObservableCollection<EpisodeGroup>(results);

                    // Ads are only added when there is at least one result, so an empty history
                    // still leaves IsEmpty true.
                    IsEmpty = !EpisodesGroups.Any();
                    _isInit = true;
                }
                catch (Exception e)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(e, nameof(PlayHistoryViewModel), nameof(InitAsync));
                    // The error display is not awaited, so the finally block clears the loading
                    // flag right away.
                    _ = ErrorManagementService.DisplayErrorAsync(e);
                }
                finally
                {
                    IsLoading = false;
                }
            }
        }

        #endregion

        #endregion
    }
}
