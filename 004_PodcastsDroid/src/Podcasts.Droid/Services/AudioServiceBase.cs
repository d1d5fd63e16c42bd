using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Android.Service.Media;
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Services;

namespace Podcasts.Droid.Services
{
    /// <summary>
    /// What the player does whatever plays the sound: the play queue (PlayQueue[0] is the current episode) kept in the
    /// database, the position saved while playing, the playing status, the end of an episode, the sleep timer and the
    /// streaming rule. The derived service drives the platform's player through the *Internal members.
    /// </summary>
    public abstract class AudioServiceBase : MediaBrowserService, IAudioService
    {
        /// <summary>
        /// The refresh loop runs once a second: position, sleep timer and streaming rule.
        /// </summary>
        const int REFRESH_DELAY_MS = 1000;
        /// <summary>
        /// While playing, the position is written to the database at most every 10 s; pause, seek,
        /// stop and errors save it at once.
        /// </summary>
        const int POSITION_SAVE_DELAY_SECONDS = 10;
        /// <summary>
        /// Below 10% of the media volume, a toast warns when an episode starts.
        /// </summary>
        const float VOLUME_REALLY_LOW = 0.1f;

        /// <summary>
        /// An async lock because queue changes are awaited with their save; the player is started
        /// only after it is released.
        /// </summary>
        readonly AsyncLock _playQueueLock = new AsyncLock();
        /// <summary>
        /// Guards only reading and replacing _initTask; InitAsync runs up to its first await inside
        /// it.
        /// </summary>
        readonly object _initLock = new object();
        /// <summary>
        /// Shared by every caller once started; a faulted or canceled init is started again by the
        /// next EnsureInitializedAsync.
        /// </summary>
        Task _initTask;
        /// <summary>
        /// Canceled in OnDestroy to end the refresh loop.
        /// </summary>
        CancellationTokenSource _refreshCancellation;

        PlayQueueItemViewModel _currentlyPlaying;
        PlayingState _localPlayingStatus = PlayingState.Stopped;
        /// <summary>
        /// Kept apart from the local status; PlayingStatus picks one by IsCasting, and only the
        /// active one raises change events.
        /// </summary>
        PlayingState _castingPlayingStatus = PlayingState.Stopped;
        bool _isCasting;
        bool _isInitializing;
        /// <summary>
        /// In seconds, like the duration.
        /// </summary>
        int _currentlyPlayingPosition;
        int _currentlyPlayingDuration;
        string _bufferingReason = string.Empty;
        BufferingReasonLevel _bufferingReasonLevel;

        // the episode the platform's player holds (prepared by PlayAsyncInternal), null when it must be loaded again
        PlayQueueItem _loadedItem;
        // the current episode waits for Wi-Fi or for its download (SettingsService.AllowedStreamingMode)
        bool _isWaitingToStream;
        string _errorText;
        /// <summary>
        /// MinValue, so the first position update is saved at once.
        /// </summary>
        DateTime _lastPositionSave = DateTime.MinValue;

        AutomaticShutdown _automaticShutdown = AutomaticShutdown.None;
        /// <summary>
        /// UTC; null when the sleep timer is not time based.
        /// </summary>
        DateTime? _automaticStopTime;
        /// <summary>
        /// Episodes left to end before the sleep timer stops: 1 for AfterCurrent, 2 for
        /// AfterNextOne, 0 when not counting episodes.
        /// </summary>
        int _episodesBeforeAutomaticStop;

        // when the user last acted from the player's notification (DroidAudioService.ManageActionFromNotification)
        protected DateTime _LastActionFromNotificationCenter;

        protected AudioServiceBase()
        {
            // Any queue change updates the up/down moves and IsEmpty.
            PlayQueue.CollectionChanged += OnPlayQueueChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Platform part

        protected abstract void UpdateCurrentlyInfo();

        /// <summary>
        /// The device's media volume, from 0 to 1
        /// </summary>
        protected abstract float CurrentVolume { get; }

        public abstract void SetPlaybackSpeed();

        public virtual bool IsPlayRateSpeedChangeAllowed => true;

        protected abstract Task PauseInternalAsync();

        protected abstract Task SeekToInternalAsync(int positionInSeconds);

        protected abstract void StopInternal();

        protected abstract Task ResumeInternalAsync();

        protected abstract Task<int> GetCurrentlyPlayingPositionInSecondsAsync();

        protected abstract Task<int> GetCurrentlyPlayingDurationInSecondsAsync();

        protected abstract bool IsPlayingFromLocalFile { get; }

        public abstract Task SetVolumeAmplificationAsync();

        protected abstract Task<bool> CanPlayLocalFileAsync(string localPath);

        protected abstract Task PlayAsyncInternal(PlayQueueItem item);

        /// <summary>
        /// True when the audio focus could NOT be had
        /// </summary>
        public abstract bool TryToRequestAudioFocus();

        protected abstract void BeginPlatformInit();

        protected abstract void FinishPlatformInit();

        #endregion

        #region Properties

        /// <summary>
        /// Changed only on the main thread (OnMainThreadAsync) and under _playQueueLock.
        /// </summary>
        public ObservableCollection<PlayQueueItemViewModel> PlayQueue { get; } = new ObservableCollection<PlayQueueItemViewModel>();

        /// <summary>
        /// A copy taken at each read: later queue changes are not seen in it.
        /// </summary>
        public IReadOnlyList<PlayQueueItemViewModel> PlayQueueReadOnly => PlayQueue.ToList();

        public PlayQueueItemViewModel CurrentlyPlaying
        {
            get => _currentlyPlaying;
            set
            {
                // These properties and FirstMovableIndex depend on CurrentlyPlaying.
                if (SetProperty(ref _currentlyPlaying, value))
                {
                    RaisePropertyChanged(nameof(CanBeStopped));
                    RaisePropertyChanged(nameof(CanBackStep));
                    RaisePropertyChanged(nameof(IsEmpty));
                    RaisePropertyChanged(nameof(IsNotEmpty));
                    UpdatePlayQueueMoves();
                }
            }
        }

        public PlayingState PlayingStatus => IsCasting ? CastingPlayingStatus : LocalPlayingStatus;

        public PlayingState LocalPlayingStatus
        {
            get => _localPlayingStatus;
            protected set
            {
                // A change of the inactive source notifies nothing.
                if (SetProperty(ref _localPlayingStatus, value) && !IsCasting)
                {
                    OnPlayingStatusChanged();
                }
            }
        }

        public PlayingState CastingPlayingStatus
        {
            get => _castingPlayingStatus;
            set
            {
                if (SetProperty(ref _castingPlayingStatus, value) && IsCasting)
                {
                    OnPlayingStatusChanged();
                }
            }
        }

        public bool IsCasting
        {
            get => _isCasting;
            set
            {
                if (!SetProperty(ref _isCasting, value))
                {
                    return;
                }

                if (value && _loadedItem != null)
                {
                    // the cast device plays from now: the phone keeps the episode, paused
                    PauseInternalAsync().FireAndForgetSafeAsync();
                    if (LocalPlayingStatus is PlayingState.Playing or PlayingState.Buffering)
                    {
                        // The field is written directly so no status event fires here; the one at
                        // the end covers the whole switch.
                        _localPlayingStatus = PlayingState.Loaded;
                    }
                }

                // Whether the speed can change depends on casting.
                RaisePropertyChanged(nameof(IsPlayRateSpeedChangeAllowed));
                OnPlayingStatusChanged();
            }
        }

        /// <summary>
        /// The user asked for the pause (not the system)
        /// </summary>
        public bool IsReallyPaused { get; protected set; }

        protected ICastService CastService => ServiceLocator.TryResolve<ICastService>();

        public bool CanBeStopped => CurrentlyPlaying != null;

        public bool CanBePaused => PlayingStatus is PlayingState.Playing or PlayingState.Buffering;

        public bool CanBackStep => CurrentlyPlaying != null && CurrentlyPlayingPosition > 0;

        public bool IsInitializing
        {
            get => _isInitializing;
            set
            {
                if (SetProperty(ref _isInitializing, value))
                {
                    RaisePropertyChanged(nameof(IsNotInitializing));
                }
            }
        }

        public bool IsNotInitializing => !IsInitializing;

        public bool IsEmpty => PlayQueue.Count == 0 && CurrentlyPlaying == null;

        public bool IsNotEmpty => !IsEmpty;

        public int CurrentlyPlayingDuration
        {
            get => _currentlyPlayingDuration;
            set
            {
                if (SetProperty(ref _currentlyPlayingDuration, value))
                {
                    RaisePropertyChanged(nameof(DisplayableCurrentlyPlayingDuration));
                }
            }
        }

        public int CurrentlyPlayingPosition
        {
            get => _currentlyPlayingPosition;
            protected set
            {
                if (SetProperty(ref _currentlyPlayingPosition, value))
                {
                    RaisePropertyChanged(nameof(DisplayableCurrentlyPlayingPosition));
                    RaisePropertyChanged(nameof(CanBackStep));
                }
            }
        }

        public string DisplayableCurrentlyPlayingDuration => ToDisplayableTime(CurrentlyPlayingDuration);

        public string DisplayableCurrentlyPlayingPosition => ToDisplayableTime(CurrentlyPlayingPosition);

        public string DisplayableAutomaticStop
        {
            get
            {
                string when;
                switch (_automaticShutdown)
                {
                    case AutomaticShutdown.None:
                        return string.Empty;
                    case AutomaticShutdown.AtPlayqueueEnd:
                        when = Translations.Global_AutomaticStop_AfterPlayqueue;
                        break;
                    case AutomaticShutdown.AfterCurrent:
                    case AutomaticShutdown.AfterNextOne:
                        // Shows the two-episode text while two are left, then the this-episode
                        // text once one has ended.
                        when = _episodesBeforeAutomaticStop > 1 ? Translations.Global_AutomaticStop_After2Episodes : Translations.Global_AutomaticStop_AfterThisEpisode;
                        break;
                    default:
                        // A missing stop time shows zero, and an elapsed one is clamped to 0;
                        // Ceiling rounds up, so 90.3 s left shows 01:31.
                        var left = (_automaticStopTime ?? DateTime.UtcNow) - DateTime.UtcNow;
                        when = ToDisplayableTime((int)Math.Ceiling(Math.Max(0, left.TotalSeconds)));
                        break;
                }

                return $"{Translations.Global_AutomaticStop}: {when}";
            }
        }

        public string BufferingReason
        {
            get => _bufferingReason;
            // Null is stored as an empty string.
            private set => SetProperty(ref _bufferingReason, value ?? string.Empty);
        }

        public BufferingReasonLevel BufferingReasonLevel
        {
            get => _bufferingReasonLevel;
            private set => SetProperty(ref _bufferingReasonLevel, value);
        }

        #endregion

        #region Init

        public Task EnsureInitializedAsync()
        {
            lock (_initLock)
            {
                if (_initTask == null || _initTask.IsFaulted || _initTask.IsCanceled)
                {
                    _initTask = InitAsync();
                }

                return _initTask;
            }
        }

        private async Task InitAsync()
        {
            IsInitializing = true;
            try
            {
                BeginPlatformInit();

                var items = await new GetPlayQueueQuery().ExecuteAsync();
                // A null result is taken as an empty queue.
                var viewModels = (items ?? new List<PlayQueueItem>()).Select(i => new PlayQueueItemViewModel(i)).ToList();

                using (await _playQueueLock.LockAsync())
                {
                    await OnMainThreadAsync(() =>
                    {
                        // Only episodes whose id is not yet in the queue are appended, in database
                        // order.
                        foreach (var viewModel in viewModels.Where(v => PlayQueue.All(p => p.Data.Id != v.Data.Id)))
                        {
                            PlayQueue.Add(viewModel);
                        }
                    });
                }

                // after a restart, the first episode of the queue is the current one, paused where it was
                if (CurrentlyPlaying == null && PlayQueue.FirstOrDefault() is { } first)
                {
                    ShowAsCurrentWithoutPlaying(first);
                }

                // Started only once the queue is loaded.
                _refreshCancellation = new CancellationTokenSource();
                RefreshLoopAsync(_refreshCancellation.Token).FireAndForgetSafeAsync();

                FinishPlatformInit();
                RefreshPlatformInfo();
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AudioServiceBase), nameof(InitAsync));
                // Rethrown so _initTask faults and the next EnsureInitializedAsync tries again.
                throw;
            }
            finally
            {
                IsInitializing = false;
            }
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // Not awaited here; every public entry awaits EnsureInitializedAsync itself.
            EnsureInitializedAsync().FireAndForgetSafeAsync();
        }

        public override void OnDestroy()
        {
            // The loop stops before the last position save.
            _refreshCancellation?.Cancel();
            // This must run before base.OnDestroy: the save reads the current episode
            // synchronously.
            SaveCurrentPositionAsync().FireAndForgetSafeAsync();
            base.OnDestroy();
        }

        #endregion

        #region Play queue

        public async Task PlayAsync(PlayQueueItem ep)
        {
            if (ep == null)
            {
                return;
            }

            await EnsureInitializedAsync();

            PlayQueueItemViewModel toPlay;
            using (await _playQueueLock.LockAsync())
            {
                // The previous current episode's position is saved before another one takes the
                // head.
                await SaveCurrentPositionAsync();

                // Matched by id: an episode already queued keeps its view model and Data, and ep
                // is then unused.
                toPlay = PlayQueue.FirstOrDefault(i => i.Data.Id == ep.Id) ?? new PlayQueueItemViewModel(ep);
                await OnMainThreadAsync(() =>
                {
                    // A new episode is inserted first, and a queued one is moved to the head;
                    // index 0 stays where it is.
                    var index = PlayQueue.IndexOf(toPlay);
                    if (index < 0)
                    {
                        PlayQueue.Insert(0, toPlay);
                    }
                    else if (index > 0)
                    {
                        PlayQueue.Move(index, 0);
                    }
                });

                await SavePlayQueueAsync();
            }

            ServiceLocatorPodcast.AnalyticsService?.TrackAction("audioService", "play");
            // Already loaded in the player: it resumes from where it is instead of loading again.
            if (toPlay == CurrentlyPlaying && _loadedItem == toPlay.Data)
            {
                await ResumeAsync(); // already in the player
                return;
            }

            await StartPlayingAsync(toPlay);
        }

        public async Task AddToQueueAsync(PlayQueueItem ep, bool autoPlay = true)
        {
            if (ep == null)
            {
                return;
            }

            await EnsureInitializedAsync();

            PlayQueueItemViewModel added = null;
            using (await _playQueueLock.LockAsync())
            {
                // A duplicate id changes nothing and saves nothing.
                if (PlayQueue.Any(i => i.Data.Id == ep.Id))
                {
                    return;
                }

                added = new PlayQueueItemViewModel(ep);
                await OnMainThreadAsync(() => PlayQueue.Add(added));
                await SavePlayQueueAsync();
            }

            // nothing is played nor paused: the queue was empty, the added episode starts
            if (autoPlay && CurrentlyPlaying == null && PlayQueue.FirstOrDefault() == added)
            {
                await StartPlayingAsync(added);
            }
        }

        public async Task AddToQueueAsync(List<PlayQueueItem> episodes)
        {
            if (episodes == null || episodes.Count == 0)
            {
                return;
            }

            await EnsureInitializedAsync();

            using (await _playQueueLock.LockAsync())
            {
                // Nulls are dropped and queued ids skipped; a repeated id in the list keeps its
                // first occurrence, in list order; this overload never starts playing.
                var toAdd = episodes
                    .Where(ep => ep != null && PlayQueue.All(i => i.Data.Id != ep.Id))
                    .GroupBy(ep => ep.Id).Select(g => g.First())
                    .Select(ep => new PlayQueueItemViewModel(ep))
                    .ToList();

                await OnMainThreadAsync(() =>
                {
                    foreach (var item in toAdd)
                    {
                        PlayQueue.Add(item);
                    }
                });

                await SavePlayQueueAsync();
            }
        }

        public Task PlayAfterCurrentAsync(PlayQueueItem playQueueItem)
        {
            return playQueueItem == null ? Task.CompletedTask : PlayAfterCurrentAsync(new List<PlayQueueItem> { playQueueItem });
        }

        public async Task PlayAfterCurrentAsync(List<PlayQueueItem> playQueueItem)
        {
            if (playQueueItem == null || playQueueItem.Count == 0)
            {
                return;
            }

            await EnsureInitializedAsync();

            using (await _playQueueLock.LockAsync())
            {
                await OnMainThreadAsync(() =>
                {
                    // Inserting starts right after the current episode, or at the head when the
                    // head is not current.
                    var position = FirstMovableIndex;
                    foreach (var ep in playQueueItem.Where(ep => ep != null))
                    {
                        var existing = PlayQueue.FirstOrDefault(i => i.Data.Id == ep.Id);
                        // The current episode stays at the head.
                        if (existing != null && existing == CurrentlyPlaying)
                        {
                            continue;
                        }

                        if (existing == null)
                        {
                            PlayQueue.Insert(Math.Min(position, PlayQueue.Count), new PlayQueueItemViewModel(ep));
                        }
                        else
                        {
                            var index = PlayQueue.IndexOf(existing);
                            // Move counts the target after the item is taken out, so an item that
                            // sat before position goes to position - 1; the cap keeps it inside
                            // the queue.
                            var target = Math.Min(index < position ? position - 1 : position, PlayQueue.Count - 1);
                            PlayQueue.Move(index, target);
                        }

                        // The next episode goes after this one, keeping the list's order.
                        position++;
                    }
                });

                await SavePlayQueueAsync();
            }
        }

        public async Task RemoveAsync(PlayQueueItem episode)
        {
            if (episode == null)
            {
                return;
            }

            await EnsureInitializedAsync();

            bool wasCurrent;
            // Read before the lock: whether it was playing decides if the next episode starts or
            // waits paused.
            bool wasPlaying = CanBePaused;
            PlayQueueItemViewModel next;
            using (await _playQueueLock.LockAsync())
            {
                var toRemove = PlayQueue.FirstOrDefault(i => i.Data.Id == episode.Id);
                // By id, and checked apart from the queue, since the current episode may not be
                // queued.
                wasCurrent = CurrentlyPlaying != null && CurrentlyPlaying.Data.Id == episode.Id;
                if (toRemove == null && !wasCurrent)
                {
                    return;
                }

                if (toRemove != null)
                {
                    await OnMainThreadAsync(() => PlayQueue.Remove(toRemove));
                    await SavePlayQueueAsync();
                }

                next = PlayQueue.FirstOrDefault();
            }

            if (!wasCurrent)
            {
                return;
            }

            if (next == null)
            {
                StopPlaying();
            }
            else if (wasPlaying)
            {
                await StartPlayingAsync(next);
            }
            else
            {
                ShowAsCurrentWithoutPlaying(next);
            }
        }

        public async Task UpEpisodeAsync(PlayQueueItemViewModel episode)
        {
            await MoveAsync(episode, -1);
        }

        public async Task DownEpisodeAsync(PlayQueueItemViewModel episode)
        {
            await MoveAsync(episode, 1);
        }

        private async Task MoveAsync(PlayQueueItemViewModel episode, int offset)
        {
            if (episode == null)
            {
                return;
            }

            await EnsureInitializedAsync();

            using (await _playQueueLock.LockAsync())
            {
                var moved = false;
                await OnMainThreadAsync(() =>
                {
                    var index = PlayQueue.IndexOf(episode);
                    var target = index + offset;
                    // The current head can't move nor be passed; moves past either end are ignored
                    // and nothing is saved.
                    if (index < FirstMovableIndex || target < FirstMovableIndex || target >= PlayQueue.Count)
                    {
                        return;
                    }

                    PlayQueue.Move(index, target);
                    moved = true;
                });

                if (moved)
                {
                    await SavePlayQueueAsync();
                }
            }
        }

        public async Task ClearPlayQueueAsync()
        {
            await EnsureInitializedAsync();

            using (await _playQueueLock.LockAsync())
            {
                // Saved before the queue is emptied; StopPlaying then clears the current episode.
                await SaveCurrentPositionAsync();
                await OnMainThreadAsync(() => PlayQueue.Clear());
                await SavePlayQueueAsync();
            }

            StopPlaying();
        }

        /// <summary>
        /// The queue's first episode (the current one) can't be moved, the others go between it and the end
        /// </summary>
        private int FirstMovableIndex => CurrentlyPlaying != null && PlayQueue.FirstOrDefault() == CurrentlyPlaying ? 1 : 0;

        private void OnPlayQueueChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdatePlayQueueMoves();
            RaisePropertyChanged(nameof(IsEmpty));
            RaisePropertyChanged(nameof(IsNotEmpty));
        }

        private void UpdatePlayQueueMoves()
        {
            // Posted to the main thread since CanGoUp/CanGoDown are bound; the queue is read when
            // it runs.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var first = FirstMovableIndex;
                var items = PlayQueue.ToList();
                for (var i = 0; i < items.Count; i++)
                {
                    // With the current episode at 0 (first = 1), item 0 can't move and item 1
                    // can't go up.
                    items[i].CanGoUp = i > first;
                    items[i].CanGoDown = i >= first && i < items.Count - 1;
                }
            });
        }

        private async Task SavePlayQueueAsync()
        {
            // The whole queue is saved in its order.
            var items = PlayQueue.Select(i => i.Data).ToList();
            await new SavePlayQueueQuery(items).ExecuteAsync();
            MainThread.BeginInvokeOnMainThread(Mediator.RaisePlayQueueUpdated);
        }

        #endregion

        #region Playing

        public void Play()
        {
            ResumeAsync().FireAndForgetSafeAsync();
        }

        public async Task ResumeAsync()
        {
            await EnsureInitializedAsync();

            var current = CurrentlyPlaying;
            if (current == null)
            {
                // Nothing current: the queue's head starts; an empty queue does nothing.
                if (PlayQueue.FirstOrDefault() is { } first)
                {
                    await StartPlayingAsync(first);
                }

                return;
            }

            IsReallyPaused = false;

            if (IsCasting)
            {
                await (CastService?.PlayAsync() ?? Task.CompletedTask);
                return;
            }

            // Not in the player (after a restart, a removal or an error): it is loaded again from
            // its saved position.
            if (_loadedItem != current.Data || LocalPlayingStatus == PlayingState.Error)
            {
                await StartPlayingAsync(current);
                return;
            }

            if (!IsPlayingFromLocalFile && !IsStreamingAllowed())
            {
                WaitToStream();
                return;
            }

            // True means the focus was refused.
            if (TryToRequestAudioFocus())
            {
                SetOnError(ErrorType.AudioFocusDenied);
                return;
            }

            _isWaitingToStream = false;
            await ResumeInternalAsync();
            LocalPlayingStatus = PlayingState.Playing;
            SetPlaybackSpeed();
        }

        public void Pause()
        {
            IsReallyPaused = true;
            _isWaitingToStream = false;

            if (IsCasting)
            {
                CastService?.PauseAsync().FireAndForgetSafeAsync();
            }
            else
            {
                // Shown paused at once while the player pauses in the background; an Error status
                // is kept.
                if (CurrentlyPlaying != null && LocalPlayingStatus != PlayingState.Error)
                {
                    LocalPlayingStatus = PlayingState.Loaded;
                }

                PauseAndSavePositionAsync().FireAndForgetSafeAsync();
            }

            RefreshBufferingReason();
            ServiceLocatorPodcast.MessageService?.HideNotificationStreamingNotAllowedAsync().FireAndForgetSafeAsync();
        }

        private async Task PauseAndSavePositionAsync()
        {
            // Without a loaded player (waiting to stream, after an error), only the stored
            // position is saved.
            if (_loadedItem != null)
            {
                await PauseInternalAsync();
                await UpdateWithNewCurrentlyPlayingPositionAsync(await GetCurrentlyPlayingPositionInSecondsAsync());
            }

            await SaveCurrentPositionAsync();
        }

        public void Stop()
        {
            // Must come before StopPlaying: the save reads the current episode and its position
            // before its first await.
            SaveCurrentPositionAsync().FireAndForgetSafeAsync();
            StopPlaying();
        }

        public async Task SeekToAsync(int positionInSeconds)
        {
            var current = CurrentlyPlaying;
            if (current == null)
            {
                return;
            }

            // The player's duration first, the stored one next; the position is clamped to [0,
            // duration], or only at 0 when the duration is unknown. With 3600 s, 4000 gives 3600
            // and -5 gives 0.
            var duration = CurrentlyPlayingDuration > 0 ? CurrentlyPlayingDuration : current.Data.Duration;
            var position = Math.Max(0, duration > 0 ? Math.Min(positionInSeconds, duration) : positionInSeconds);

            current.Data.CurrentPosition = position;
            CurrentlyPlayingPosition = position;

            if (IsCasting)
            {
                await (CastService?.SeekToAsync(position) ?? Task.CompletedTask);
            }
            else if (_loadedItem == current.Data)
            {
                await SeekToInternalAsync(position);
            }

            await SaveCurrentPositionAsync();
            RefreshPlatformInfo();
        }

        public Task SkipToNext()
        {
            // Counted as ListenedOrigin.Skip.
            return FinishedPlayingAsync(false);
        }

        public async Task FinishedPlayingAsync(bool autoCompletionDetected = false)
        {
            await EnsureInitializedAsync();

            var ended = CurrentlyPlaying;
            if (ended == null)
            {
                return;
            }

            PlayQueueItemViewModel next;
            using (await _playQueueLock.LockAsync())
            {
                // Checked again under the lock.
                if (CurrentlyPlaying != ended || !PlayQueue.Contains(ended))
                {
                    return; // already ended (the player may tell it twice)
                }

                // Cleared first so the refresh loop stops reading the ended player.
                _loadedItem = null;
                await OnMainThreadAsync(() => PlayQueue.Remove(ended));
                await SavePlayQueueAsync();
                next = PlayQueue.FirstOrDefault();
            }

            // played to its end: listened; skipped by the user: seen as skipped (ListenedOrigin.Skip)
            await SetEpisodeAsListenedAsync(ended.Data, autoCompletionDetected ? ListenedOrigin.Player : ListenedOrigin.Skip);

            if (next == null)
            {
                // An empty queue stops; StopPlaying may clear the sleep timer.
                StopPlaying();
            }
            else if (IsAutomaticStopReachedAfterAnEpisode())
            {
                ShowAsCurrentWithoutPlaying(next); // the sleep timer: the next one waits, paused
            }
            else
            {
                await StartPlayingAsync(next);
            }
        }

        public Task SetEpisodeAsPlayedAsync(PlayQueueItemViewModel endedPlay)
        {
            return endedPlay?.Data == null ? Task.CompletedTask : SetEpisodeAsListenedAsync(endedPlay.Data, ListenedOrigin.Player);
        }

        private static async Task SetEpisodeAsListenedAsync(PlayQueueItem item, ListenedOrigin origin)
        {
            try
            {
                await new SetEpisodeAsListenedQuery(new SeenEpisode(item.Id, item.PodcastId, origin)).ExecuteAsync();
                await new CreateInfoOnHomeQuery().ExecuteAsync();
                MainThread.BeginInvokeOnMainThread(Mediator.RaiseEpisodePlayed);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AudioServiceBase), nameof(SetEpisodeAsListenedAsync));
            }
        }

        public async Task UpdateWithNewCurrentlyPlayingPositionAsync(int currentlyPlayingPosition)
        {
            var current = CurrentlyPlaying;
            // Negative positions are ignored.
            if (current == null || currentlyPlayingPosition < 0)
            {
                return;
            }

            current.Data.CurrentPosition = currentlyPlayingPosition;
            CurrentlyPlayingPosition = currentlyPlayingPosition;

            if ((DateTime.UtcNow - _lastPositionSave).TotalSeconds >= POSITION_SAVE_DELAY_SECONDS)
            {
                await SaveCurrentPositionAsync();
            }
        }

        /// <summary>
        /// Loads the episode in a new platform player and plays it from its position, unless streaming is not allowed now
        /// </summary>
        private async Task StartPlayingAsync(PlayQueueItemViewModel toPlay)
        {
            var item = toPlay.Data;
            IsReallyPaused = false;
            // Cleared so an error told by the player during PlayAsyncInternal (SetOnError) can be
            // seen after it.
            _errorText = null;

            // Needed before reading item.IsDownloaded below.
            await SetDownloadInfoAsync(toPlay);

            if (!IsCasting)
            {
                StopInternal(); // a new platform player for each episode
            }

            // Null until the load succeeds: ResumeAsync and RefreshAsync then treat the player as
            // not ready.
            _loadedItem = null;
            CurrentlyPlaying = toPlay;
            CurrentlyPlayingPosition = item.CurrentPosition;
            CurrentlyPlayingDuration = item.Duration;

            // item.IsDownloaded, since IsPlayingFromLocalFile knows nothing before the load.
            if (!item.IsDownloaded && !IsStreamingAllowed())
            {
                WaitToStream();
                return;
            }

            _isWaitingToStream = false;
            ServiceLocatorPodcast.MessageService?.HideNotificationStreamingNotAllowedAsync().FireAndForgetSafeAsync();

            if (IsCasting)
            {
                // The cast device is stopped and then played again for the new current episode.
                await (CastService?.StopAsync() ?? Task.CompletedTask);
                await (CastService?.PlayAsync() ?? Task.CompletedTask);
                return;
            }

            LocalPlayingStatus = PlayingState.WaitingForPlayerLoad;
            await PlayAsyncInternal(item);

            // Another start or a stop ran during the load: this result is dropped.
            if (CurrentlyPlaying != toPlay)
            {
                return;
            }

            if (_errorText != null)
            {
                LocalPlayingStatus = PlayingState.Error; // the player told an error while loading, then went on
                return;
            }

            _loadedItem = item;
            // The load may set the duration; 0 keeps the value from before.
            if (item.Duration > 0)
            {
                CurrentlyPlayingDuration = item.Duration;
            }

            // A pause asked for during the load shows as Loaded.
            if (IsReallyPaused)
            {
                LocalPlayingStatus = PlayingState.Loaded;
            }

            if (CurrentVolume < VOLUME_REALLY_LOW)
            {
                ServiceLocatorPodcast.MessageService?.DisplayToastAsync(Translations.AudioService_VolumeReallyLow_Message).FireAndForgetSafeAsync();
            }

            RefreshPlatformInfo();
        }

        /// <summary>
        /// The episode plays its downloaded file when there is one the player can read (DownloadedItem table)
        /// </summary>
        private async Task SetDownloadInfoAsync(PlayQueueItemViewModel toPlay)
        {
            var item = toPlay.Data;
            try
            {
                var downloaded = await new GetDownloadedItemOfPodcastEpisodeLocalQuery(item.Id).ExecuteAsync();
                // The path must be set and readable by the player, or the episode streams.
                var isDownloaded = !string.IsNullOrEmpty(downloaded?.LocalPath) && await CanPlayLocalFileAsync(downloaded.LocalPath);

                // If the query throws, the item keeps its earlier download info.
                item.LocalMediaUrl = isDownloaded ? downloaded.LocalPath : null;
                item.IsDownloaded = isDownloaded;
                await OnMainThreadAsync(() => toPlay.IsDownloaded = isDownloaded);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AudioServiceBase), nameof(SetDownloadInfoAsync));
            }
        }

        /// <summary>
        /// Nothing is current anymore; the queue stays
        /// </summary>
        private void StopPlaying()
        {
            _isWaitingToStream = false;
            _loadedItem = null;
            IsReallyPaused = false;

            StopInternal();

            CurrentlyPlaying = null;
            CurrentlyPlayingPosition = 0;
            CurrentlyPlayingDuration = 0;
            LocalPlayingStatus = PlayingState.Stopped;

            // Once the queue is empty, a queue-end or episode-count sleep timer is cleared; a
            // time-based one goes on.
            if ((_automaticShutdown == AutomaticShutdown.AtPlayqueueEnd || _episodesBeforeAutomaticStop > 0) && PlayQueue.Count == 0)
            {
                SelectAutoShutdown(AutomaticShutdown.None);
            }

            ServiceLocatorPodcast.MessageService?.HideNotificationStreamingNotAllowedAsync().FireAndForgetSafeAsync();
            RefreshPlatformInfo();
        }

        /// <summary>
        /// The episode is the current one, paused at its position, not loaded in the player yet
        /// </summary>
        private void ShowAsCurrentWithoutPlaying(PlayQueueItemViewModel current)
        {
            // No platform player is kept: ResumeAsync loads the episode on demand.
            StopInternal();
            _loadedItem = null;
            IsReallyPaused = true;

            CurrentlyPlaying = current;
            CurrentlyPlayingPosition = current.Data.CurrentPosition;
            CurrentlyPlayingDuration = current.Data.Duration;
            LocalPlayingStatus = PlayingState.Loaded;
            RefreshPlatformInfo();
        }

        protected void SetOnError(ErrorType error)
        {
            if (CurrentlyPlaying == null)
            {
                return; // stopped meanwhile: the error is of nothing current
            }

            // The episode must be loaded again on the next resume.
            _loadedItem = null;
            _errorText = string.Format(Translations.CurrentlyPlaying_ErrorToast_ContentFormat, error);
            ServiceLocatorPodcast.AnalyticsService?.TrackAction("audioService", "error " + error);

            // Already Error: the setter raises nothing, so the new message is shown here.
            if (LocalPlayingStatus == PlayingState.Error)
            {
                RefreshBufferingReason();
            }

            LocalPlayingStatus = PlayingState.Error;
            // Not awaited; the position is read before the first await.
            SaveCurrentPositionAsync().FireAndForgetSafeAsync();
        }

        private async Task SaveCurrentPositionAsync()
        {
            var item = CurrentlyPlaying?.Data;
            if (item == null)
            {
                return;
            }

            // UTC drives the save throttle; LastCurrentPositionSave is local time.
            _lastPositionSave = DateTime.UtcNow;
            item.LastCurrentPositionSave = DateTime.Now;
            try
            {
                await new SavePlayQueueItemPositionQuery().SaveAsync(item.Id, item.CurrentPosition);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AudioServiceBase), nameof(SaveCurrentPositionAsync));
            }
        }

        private void OnPlayingStatusChanged()
        {
            RaisePropertyChanged(nameof(PlayingStatus));
            RaisePropertyChanged(nameof(CanBePaused));
            RaisePropertyChanged(nameof(CanBeStopped));
            RefreshBufferingReason();
            RefreshPlatformInfo();
        }

        private void RefreshBufferingReason()
        {
            if (_isWaitingToStream)
            {
                return; // WaitToStream tells why
            }

            if (PlayingStatus == PlayingState.Error && !string.IsNullOrEmpty(_errorText))
            {
                BufferingReason = _errorText;
                BufferingReasonLevel = BufferingReasonLevel.Important;
            }
            else
            {
                BufferingReason = PlayingStatus == PlayingState.Buffering ? Translations.Global_Buffering : string.Empty;
                BufferingReasonLevel = BufferingReasonLevel.Normal;
            }
        }

        private void RefreshPlatformInfo()
        {
            try
            {
                UpdateCurrentlyInfo();
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AudioServiceBase), nameof(UpdateCurrentlyInfo));
            }
        }

        private async Task RefreshLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(REFRESH_DELAY_MS, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation ends the loop.
                    return;
                }

                try
                {
                    await RefreshAsync();
                }
                catch (Exception ex)
                {
                    // One failing tick does not end the loop.
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AudioServiceBase), nameof(RefreshLoopAsync));
                }
            }
        }

        /// <summary>
        /// Every second: the position from the player, the sleep timer, the streaming rule
        /// </summary>
        private async Task RefreshAsync()
        {
            CheckAutomaticStopTime();

            if (_isWaitingToStream)
            {
                // Wi-Fi is back, or the episode's download ended (PlayQueueItemViewModel.DownloadAsync)
                if (CurrentlyPlaying != null && (IsStreamingAllowed() || CurrentlyPlaying.Data.IsDownloaded))
                {
                    _isWaitingToStream = false;
                    await ResumeAsync();
                }

                return;
            }

            // Only a loaded episode playing locally is polled.
            if (IsCasting || CurrentlyPlaying == null || _loadedItem != CurrentlyPlaying.Data || LocalPlayingStatus != PlayingState.Playing)
            {
                return;
            }

            // The network changed while streaming (Wi-Fi lost, say): the player pauses and waits.
            if (!IsPlayingFromLocalFile && !IsStreamingAllowed())
            {
                await PauseInternalAsync();
                WaitToStream();
                return;
            }

            var duration = await GetCurrentlyPlayingDurationInSecondsAsync();
            // A known player duration replaces the stored one.
            if (duration > 0 && duration != CurrentlyPlayingDuration)
            {
                CurrentlyPlaying.Data.Duration = duration;
                CurrentlyPlayingDuration = duration;
            }

            await UpdateWithNewCurrentlyPlayingPositionAsync(await GetCurrentlyPlayingPositionInSecondsAsync());
            RefreshPlatformInfo();
        }

        #endregion

        #region Streaming rule

        /// <summary>
        /// SettingsService.AllowedStreamingMode: streaming on any network, on Wi-Fi only, or never (downloaded episodes only)
        /// </summary>
        private static bool IsStreamingAllowed()
        {
            switch (SettingsService.AllowedStreamingMode)
            {
                case StreamingModes.DownloadedItems:
                    return false;
                case StreamingModes.Wifi_DownloadedItems:
                    var profiles = Connectivity.ConnectionProfiles;
                    // Ethernet counts as Wi-Fi here.
                    return profiles.Contains(ConnectionProfile.WiFi) || profiles.Contains(ConnectionProfile.Ethernet);
                default:
                    return true;
            }
        }

        private void WaitToStream()
        {
            var current = CurrentlyPlaying;
            if (current == null)
            {
                return;
            }

            _isWaitingToStream = true;

            var downloadedOnly = SettingsService.AllowedStreamingMode == StreamingModes.DownloadedItems;
            var reason = downloadedOnly ? Translations.BufferingReason_WaitingForDownloadedItem : Translations.BufferingReason_WaitingForWifi;
            var mode = downloadedOnly ? Translations.StreamingModes_DownloadedItems : Translations.StreamingModes_Wifi_DownloadedItems;

            BufferingReason = reason;
            BufferingReasonLevel = BufferingReasonLevel.Important;
            // _isWaitingToStream is set first, so this status change's RefreshBufferingReason
            // keeps the reason above.
            LocalPlayingStatus = PlayingState.WaitingForPlayerLoad;

            ServiceLocatorPodcast.MessageService?.DisplayNotificationStreamingNotAllowedAsync(reason, $"{Translations.Settings_AllowedStreamingModeHeader}: {mode}").FireAndForgetSafeAsync();

            // Only in downloaded-only mode, and only when no download is already running.
            if (downloadedOnly && current.CurrentDownload == null)
            {
                current.DownloadAsync("waiting for the downloaded episode to play it").FireAndForgetSafeAsync();
            }
        }

        #endregion

        #region Sleep timer

        public void SelectAutoShutdown(AutomaticShutdown selected)
        {
            // Each choice replaces the previous timer.
            _automaticShutdown = selected;
            _automaticStopTime = null;
            _episodesBeforeAutomaticStop = 0;

            switch (selected)
            {
                case AutomaticShutdown.AfterCurrent:
                    _episodesBeforeAutomaticStop = 1;
                    break;
                case AutomaticShutdown.AfterNextOne:
                    _episodesBeforeAutomaticStop = 2;
                    break;
                default:
                    // None and AtPlayqueueEnd set no stop time.
                    if (GetAutomaticStopMinutes(selected) is int minutes)
                    {
                        _automaticStopTime = DateTime.UtcNow.AddMinutes(minutes);
                    }
                    break;
            }

            if (selected != AutomaticShutdown.None)
            {
                ServiceLocatorPodcast.AnalyticsService?.TrackAction("audioService", "automaticShutdown " + selected);
            }

            RaisePropertyChanged(nameof(DisplayableAutomaticStop));
        }

        private static int? GetAutomaticStopMinutes(AutomaticShutdown selected)
        {
            switch (selected)
            {
                case AutomaticShutdown.In5minutes: return 5;
                case AutomaticShutdown.In10minutes: return 10;
                case AutomaticShutdown.In15minutes: return 15;
                case AutomaticShutdown.In20minutes: return 20;
                case AutomaticShutdown.In25minutes: return 25;
                case AutomaticShutdown.In30minutes: return 30;
                case AutomaticShutdown.In35minutes: return 35;
                case AutomaticShutdown.In40minutes: return 40;
                case AutomaticShutdown.In45minutes: return 45;
                case AutomaticShutdown.In60minutes: return 60;
                default: return null;
            }
        }

        private void CheckAutomaticStopTime()
        {
            if (_automaticStopTime == null)
            {
                return;
            }

            if (DateTime.UtcNow < _automaticStopTime)
            {
                // Each tick before the stop time refreshes the countdown.
                RaisePropertyChanged(nameof(DisplayableAutomaticStop));
                return;
            }

            // The timer is cleared whether or not something plays; only a playing episode is
            // paused.
            SelectAutoShutdown(AutomaticShutdown.None);
            if (CanBePaused)
            {
                Pause();
            }
        }

        /// <summary>
        /// Called when an episode ended: true when the sleep timer says to stop now
        /// </summary>
        private bool IsAutomaticStopReachedAfterAnEpisode()
        {
            if (_episodesBeforeAutomaticStop <= 0)
            {
                return false;
            }

            // AfterNextOne starts at 2: the first end leaves 1 and goes on, the second returns
            // true and the next episode waits paused.
            _episodesBeforeAutomaticStop--;
            if (_episodesBeforeAutomaticStop > 0)
            {
                RaisePropertyChanged(nameof(DisplayableAutomaticStop));
                return false;
            }

            SelectAutoShutdown(AutomaticShutdown.None);
            return true;
        }

        #endregion

        #region Helpers

        private static string ToDisplayableTime(int seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            // 3725 s gives 1:02:05, 125 s gives 02:05.
            return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
        }

        /// <summary>
        /// The queue is bound by the player page: it changes on the UI thread
        /// </summary>
        private static Task OnMainThreadAsync(Action action)
        {
            // Continuations run asynchronously, so awaiting code doesn't run inline on the main
            // thread; an exception from the action faults the task.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise nothing and return false.
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Posted to the main thread, so handlers run after the setter has returned.
            MainThread.BeginInvokeOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }

        #endregion
    }
}
