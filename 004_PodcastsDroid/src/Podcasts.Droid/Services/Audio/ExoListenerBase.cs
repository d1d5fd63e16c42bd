/*
 * Base class for ExoPlayer listeners that need only two callbacks. It implements IPlayerListener
 * with empty bodies for the other callbacks it declares, and leaves playback state changes and
 * errors abstract for subclasses such as ExoMediaPlayer. Deriving from Java.Lang.Object gives each
 * instance a Java peer, which is what lets it be passed to the player's AddListener.
 */
using System;
using Android.Runtime;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Audio;
using Com.Google.Android.Exoplayer2.Metadata;
using Com.Google.Android.Exoplayer2.Text;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Video;

namespace Podcasts.Droid.Services.Audio
{
    abstract class ExoListenerBase : Java.Lang.Object, IPlayerListener
    {
        /// <summary>
        /// Receives the player's new state constant; an implementation can compare the state with
        /// values such as IPlayer.StateReady and IPlayer.StateEnded.
        /// </summary>
        public abstract void OnPlaybackStateChanged(int playbackState);
        /// <summary>
        /// Receives the failure reported by the player; its ErrorCode identifies the cause.
        /// </summary>
        public abstract void OnPlayerError(PlaybackException error);

        public void OnMediaItemTransition(MediaItem mediaItem, int reason)
        {
        }

        public void OnAudioAttributesChanged(AudioAttributes audioAttributes)
        {
        }

        public void OnAudioSessionIdChanged(int audioSessionId)
        {
        }

        public void OnAvailableCommandsChanged(PlayerCommands availableCommands)
        {
        }

        public void OnCues(CueGroup cueGroup)
        {
        }

        public void OnDeviceInfoChanged(DeviceInfo deviceInfo)
        {
        }

        public void OnDeviceVolumeChanged(int volume, bool muted)
        {
        }

        /// <summary>
        /// Empty, like the other callbacks here, so events delivered together in one batch through
        /// this method are ignored.
        /// </summary>
        public void OnEvents(IPlayer player, PlayerEvents events)
        {
        }

        public void OnIsLoadingChanged(bool isLoading)
        {
        }

        /// <summary>
        /// Empty; play or pause state is read through the player's IsPlaying property when it is
        /// needed.
        /// </summary>
        public void OnIsPlayingChanged(bool isPlaying)
        {
        }

        public void OnLoadingChanged(bool isLoading)
        {
        }

        public void OnMaxSeekToPreviousPositionChanged(long maxSeekToPreviousPositionMs)
        {
        }

        public void OnMediaMetadataChanged(MediaMetadata mediaMetadata)
        {
        }

        public void OnMetadata(Com.Google.Android.Exoplayer2.Metadata.Metadata metadata)
        {
        }

        public void OnPlayWhenReadyChanged(bool playWhenReady, int reason)
        {
        }

        public void OnPlaybackParametersChanged(PlaybackParameters playbackParameters)
        {
        }

        public void OnPlaybackSuppressionReasonChanged(int playbackSuppressionReason)
        {
        }

        public void OnPlayerErrorChanged(PlaybackException error)
        {
        }

        /// <summary>
        /// Empty; state changes are handled only through OnPlaybackStateChanged.
        /// </summary>
        public void OnPlayerStateChanged(bool playWhenReady, int playbackState)
        {
        }

        public void OnPlaylistMetadataChanged(MediaMetadata mediaMetadata)
        {
        }

        public void OnPositionDiscontinuity(int reason)
        {
        }

        public void OnRenderedFirstFrame()
        {
        }

        public void OnRepeatModeChanged(int repeatMode)
        {
        }

        public void OnSeekBackIncrementChanged(long seekBackIncrementMs)
        {
        }

        public void OnSeekForwardIncrementChanged(long seekForwardIncrementMs)
        {
        }

        public void OnShuffleModeEnabledChanged(bool shuffleModeEnabled)
        {
        }

        public void OnSkipSilenceEnabledChanged(bool skipSilenceEnabled)
        {
        }

        public void OnSurfaceSizeChanged(int width, int height)
        {
        }

        public void OnTimelineChanged(Timeline timeline, int reason)
        {
        }

        public void OnTrackSelectionParametersChanged(TrackSelectionParameters parameters)
        {
        }

        public void OnTracksChanged(Com.Google.Android.Exoplayer2.Tracks tracks)
        {
        }

        public void OnVideoSizeChanged(VideoSize videoSize)
        {
        }

        public void OnVolumeChanged(float volume)
        {
        }
    }
}
