/*
 * Defines the playback contract: a play queue of view models, the current item, playing and
 * casting state, display strings for position, duration and automatic stop, and commands to play,
 * pause, seek, reorder and remove queue items. PlayingState gives the shared player states and
 * aliases the Android state names onto them. Because the interface extends INotifyPropertyChanged,
 * bound views can refresh when these values change.
 */
using Podcasts.Domain;
using Podcasts.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Podcasts.Services
{
    /// <summary>
    /// Loading and WaitingForPlayerLoad equal Buffering, and Loaded equals Paused, so a loaded
    /// player that has not started reads as Paused.
    /// </summary>
    public enum PlayingState
    {
        Unknown,
        
        Buffering,
        Playing,
        
        Paused,
        Stopped,
        
        Error,

        // Other names of the same states, used by the Android player (not stored)
        Loading = Buffering,
        WaitingForPlayerLoad = Buffering,
        Loaded = Paused,
    }

    /// <summary>
    /// Severity that goes with the BufferingReason text.
    /// </summary>
    public enum BufferingReasonLevel
    {
        Normal,
        Important
    }

    public interface IAudioService : INotifyPropertyChanged
    {
        PlayQueueItemViewModel CurrentlyPlaying { get; set; }
        Task PlayAsync(PlayQueueItem ep);
        Task AddToQueueAsync(PlayQueueItem ep, bool autoPlay = true);

        /// <summary>
        /// This list overload enqueues several items in one call and has no autoPlay flag.
        /// </summary>
        Task AddToQueueAsync(List<PlayQueueItem> episodes);

        Task UpdateWithNewCurrentlyPlayingPositionAsync(int currentlyPlayingPosition);

        Task SetEpisodeAsPlayedAsync(PlayQueueItemViewModel endedPlay);

        /// <summary>
        /// PlayQueue is the observable collection for binding, and PlayQueueReadOnly exposes the
        /// queue as a read-only list of the same view model type.
        /// </summary>
        ObservableCollection<PlayQueueItemViewModel> PlayQueue { get; }

        IReadOnlyList<PlayQueueItemViewModel> PlayQueueReadOnly { get; }

        void Stop();

        void Pause();

        Task ResumeAsync();

        Task FinishedPlayingAsync(bool autoCompletionDetected = false);

        void SetPlaybackSpeed();

        /// <summary>
        /// CastingPlayingStatus can be set from outside, whereas PlayingStatus is read-only.
        /// </summary>
        PlayingState CastingPlayingStatus { get; set; }

        PlayingState PlayingStatus { get; }

        bool CanBeStopped { get; }

        bool CanBePaused { get; }

        bool CanBackStep{ get; }

        bool IsCasting { get; set; }

        bool IsInitializing { get; set; }

        bool IsNotInitializing { get; }

        string DisplayableCurrentlyPlayingDuration { get; }

        string DisplayableCurrentlyPlayingPosition { get; }

        string DisplayableAutomaticStop { get; }

        bool IsEmpty { get; }

        bool IsNotEmpty { get; }

        string BufferingReason { get; }

        BufferingReasonLevel BufferingReasonLevel { get; }

        int CurrentlyPlayingDuration { get; set; }

        int CurrentlyPlayingPosition { get; }

        bool IsPlayRateSpeedChangeAllowed { get; }

        /// <summary>
        /// The position is given in whole seconds as an int.
        /// </summary>
        Task SeekToAsync(int positionInSeconds);

        Task PlayAfterCurrentAsync(PlayQueueItem playQueueItem);
        Task PlayAfterCurrentAsync(List<PlayQueueItem> playQueueItem);

        void Play();

        Task RemoveAsync(PlayQueueItem episode);

        void SelectAutoShutdown(AutomaticShutdown selected);

        /// <summary>
        /// UpEpisodeAsync and DownEpisodeAsync move one queue entry up or down.
        /// </summary>
        Task UpEpisodeAsync(PlayQueueItemViewModel episode);

        Task DownEpisodeAsync(PlayQueueItemViewModel episode);

        Task EnsureInitializedAsync();

        Task ClearPlayQueueAsync();

        Task SetVolumeAmplificationAsync();

        /// <summary>
        /// Returns whether Android audio focus was obtained.
        /// </summary>
        bool TryToRequestAudioFocus();
    }
}
