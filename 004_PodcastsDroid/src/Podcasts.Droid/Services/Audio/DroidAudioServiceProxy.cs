using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Android.Content;
using Podcasts.Domain;
using Podcasts.Models;
using Podcasts.Services;

namespace Podcasts.Droid.Services.Audio
{
    /// <summary>
    /// The IAudioService the app registers at start (Setup.Init), before Android has created the player's service: it
    /// starts DroidAudioService, waits for it, forwards every call to it and raises its property changes as its own
    /// </summary>
    public class DroidAudioServiceProxy : IAudioService
    {
        /// <summary>
        /// Polling while the service starts: 10000 / 50 gives at most 200 checks, about ten seconds
        /// in all.
        /// </summary>
        const int WAIT_STEP_MS = 50;
        const int WAIT_MAX_MS = 10000;

        readonly object _serviceLock = new object();
        /// <summary>
        /// Returned while no service exists, so bindings always get a non-null, empty queue; it is
        /// the same instance every time.
        /// </summary>
        readonly ObservableCollection<PlayQueueItemViewModel> _emptyPlayQueue = new ObservableCollection<PlayQueueItemViewModel>();
        DroidAudioService _service;

        public event PropertyChangedEventHandler PropertyChanged;

        public DroidAudioServiceProxy()
        {
            // Starts the service at once, so it is more likely to be running by the time it is
            // first used.
            GetService();
        }

        /// <summary>
        /// The running service, started if needed; null while Android has not created it yet
        /// </summary>
        private DroidAudioService GetService()
        {
            var service = DroidAudioService.Instance;
            if (service == null)
            {
                var context = Android.App.Application.Context;
                context.StartService(new Intent(context, typeof(DroidAudioService)));
                // StartService is asynchronous and Android creates the service later, so Instance
                // may still be null here and every caller must handle null.
                service = DroidAudioService.Instance;
            }

            Attach(service);
            return service;
        }

        private async Task<DroidAudioService> GetServiceAsync()
        {
            var service = GetService();
            // Checks again every 50 ms until the service appears or 10000 ms have passed.
            for (var waited = 0; service == null && waited < WAIT_MAX_MS; waited += WAIT_STEP_MS)
            {
                await Task.Delay(WAIT_STEP_MS);
                service = DroidAudioService.Instance;
            }

            Attach(service);
            // After about ten seconds without a service, every awaited call fails with this
            // exception.
            return service ?? throw new InvalidOperationException("The audio service did not start.");
        }

        /// <summary>
        /// Listens to the service (a new one after Android destroyed the previous one); the bindings made on the proxy read it again
        /// </summary>
        private void Attach(DroidAudioService service)
        {
            lock (_serviceLock)
            {
                // A null or unchanged service leaves the subscriptions as they are, so the handler
                // is never attached twice.
                if (service == null || service == _service)
                {
                    return;
                }

                if (_service != null)
                {
                    // Detaches from the replaced service so its events no longer reach the proxy.
                    _service.PropertyChanged -= OnServicePropertyChanged;
                }

                _service = service;
                service.PropertyChanged += OnServicePropertyChanged;
            }

            // An empty property name tells bindings that all properties changed, so they read
            // everything again. It is raised outside the lock, on the main thread.
            MainThread.BeginInvokeOnMainThread(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)));
        }

        private void OnServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards the service's own event arguments, on whatever thread the service raises
            // them.
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Runs the action on the service, at once if it runs, else when it has started
        /// </summary>
        private void OnService(Action<DroidAudioService> action)
        {
            var service = GetService();
            if (service != null)
            {
                action(service);
                return;
            }

            // The action runs only if the service started; if the wait times out, the action is
            // dropped. Setters and void methods return before the action has run.
            GetServiceAsync().ContinueWith(t => action(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion).FireAndForgetSafeAsync();
        }

        public PlayQueueItemViewModel CurrentlyPlaying
        {
            get => GetService()?.CurrentlyPlaying;
            set => OnService(s => s.CurrentlyPlaying = value);
        }

        /// <summary>
        /// The shared empty queue is returned until the service exists.
        /// </summary>
        public ObservableCollection<PlayQueueItemViewModel> PlayQueue => GetService()?.PlayQueue ?? _emptyPlayQueue;

        public IReadOnlyList<PlayQueueItemViewModel> PlayQueueReadOnly => GetService()?.PlayQueueReadOnly ?? _emptyPlayQueue;

        public PlayingState CastingPlayingStatus
        {
            get => GetService()?.CastingPlayingStatus ?? PlayingState.Stopped;
            set => OnService(s => s.CastingPlayingStatus = value);
        }

        public PlayingState PlayingStatus => GetService()?.PlayingStatus ?? PlayingState.Stopped;

        public bool CanBeStopped => GetService()?.CanBeStopped ?? false;

        public bool CanBePaused => GetService()?.CanBePaused ?? false;

        public bool CanBackStep => GetService()?.CanBackStep ?? false;

        public bool IsCasting
        {
            get => GetService()?.IsCasting ?? false;
            set => OnService(s => s.IsCasting = value);
        }

        public bool IsInitializing
        {
            // Reports true while there is no service, so IsNotInitializing stays false until the
            // service answers.
            get => GetService()?.IsInitializing ?? true;
            set => OnService(s => s.IsInitializing = value);
        }

        public bool IsNotInitializing => !IsInitializing;

        public string DisplayableCurrentlyPlayingDuration => GetService()?.DisplayableCurrentlyPlayingDuration ?? string.Empty;

        public string DisplayableCurrentlyPlayingPosition => GetService()?.DisplayableCurrentlyPlayingPosition ?? string.Empty;

        public string DisplayableAutomaticStop => GetService()?.DisplayableAutomaticStop ?? string.Empty;

        public bool IsEmpty => GetService()?.IsEmpty ?? true;

        public bool IsNotEmpty => !IsEmpty;

        public string BufferingReason => GetService()?.BufferingReason ?? string.Empty;

        public BufferingReasonLevel BufferingReasonLevel => GetService()?.BufferingReasonLevel ?? BufferingReasonLevel.Normal;

        public int CurrentlyPlayingDuration
        {
            get => GetService()?.CurrentlyPlayingDuration ?? 0;
            set => OnService(s => s.CurrentlyPlayingDuration = value);
        }

        public int CurrentlyPlayingPosition => GetService()?.CurrentlyPlayingPosition ?? 0;

        public bool IsPlayRateSpeedChangeAllowed => GetService()?.IsPlayRateSpeedChangeAllowed ?? false;

        /// <summary>
        /// Each async member waits up to about ten seconds for the service before forwarding the
        /// call.
        /// </summary>
        public async Task PlayAsync(PlayQueueItem ep) => await (await GetServiceAsync()).PlayAsync(ep);

        public async Task AddToQueueAsync(PlayQueueItem ep, bool autoPlay = true) => await (await GetServiceAsync()).AddToQueueAsync(ep, autoPlay);

        public async Task AddToQueueAsync(List<PlayQueueItem> episodes) => await (await GetServiceAsync()).AddToQueueAsync(episodes);

        public async Task UpdateWithNewCurrentlyPlayingPositionAsync(int currentlyPlayingPosition) => await (await GetServiceAsync()).UpdateWithNewCurrentlyPlayingPositionAsync(currentlyPlayingPosition);

        public async Task SetEpisodeAsPlayedAsync(PlayQueueItemViewModel endedPlay) => await (await GetServiceAsync()).SetEpisodeAsPlayedAsync(endedPlay);

        public void Stop() => OnService(s => s.Stop());

        public void Pause() => OnService(s => s.Pause());

        public async Task ResumeAsync() => await (await GetServiceAsync()).ResumeAsync();

        public async Task FinishedPlayingAsync(bool autoCompletionDetected = false) => await (await GetServiceAsync()).FinishedPlayingAsync(autoCompletionDetected);

        public void SetPlaybackSpeed() => OnService(s => s.SetPlaybackSpeed());

        public async Task SeekToAsync(int positionInSeconds) => await (await GetServiceAsync()).SeekToAsync(positionInSeconds);

        public async Task PlayAfterCurrentAsync(PlayQueueItem playQueueItem) => await (await GetServiceAsync()).PlayAfterCurrentAsync(playQueueItem);

        public async Task PlayAfterCurrentAsync(List<PlayQueueItem> playQueueItem) => await (await GetServiceAsync()).PlayAfterCurrentAsync(playQueueItem);

        public void Play() => OnService(s => s.Play());

        public async Task RemoveAsync(PlayQueueItem episode) => await (await GetServiceAsync()).RemoveAsync(episode);

        public void SelectAutoShutdown(AutomaticShutdown selected) => OnService(s => s.SelectAutoShutdown(selected));

        public async Task UpEpisodeAsync(PlayQueueItemViewModel episode) => await (await GetServiceAsync()).UpEpisodeAsync(episode);

        public async Task DownEpisodeAsync(PlayQueueItemViewModel episode) => await (await GetServiceAsync()).DownEpisodeAsync(episode);

        public async Task EnsureInitializedAsync() => await (await GetServiceAsync()).EnsureInitializedAsync();

        public async Task ClearPlayQueueAsync() => await (await GetServiceAsync()).ClearPlayQueueAsync();

        public async Task SetVolumeAmplificationAsync() => await (await GetServiceAsync()).SetVolumeAmplificationAsync();

        /// <summary>
        /// Does not wait for the service; without one it returns false.
        /// </summary>
        public bool TryToRequestAudioFocus() => GetService()?.TryToRequestAudioFocus() ?? false;
    }
}
