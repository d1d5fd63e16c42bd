// Stand-in for ExoPlayer 2 (Com.Google.Android.Exoplayer2 and its Audio/Metadata/Text/Trackselection/Video
// namespaces): a player with ExoPlayer's states (idle/buffering/ready/ended), the media's duration (MediaProbe), a
// clock-driven position and speed, no sound; listeners are called on the player's application looper thread.
using Android.Content;
using Android.OS;
using Android.StandIn;

namespace Com.Google.Android.Exoplayer2
{
    public static class C
    {
        public const int ContentTypeMusic = 2;
        public const int UsageMedia = 1;
        public const int WakeModeNetwork = 2;
    }

    public sealed class MediaItem : Java.Lang.Object
    {
        internal readonly string Uri;
        MediaItem(string uri) => Uri = uri;
        public static MediaItem FromUri(string uri) => new(uri);
    }

    public class PlaybackException : Java.Lang.Exception
    {
        public const int ErrorCodeRemoteError = 1001;
        public const int ErrorCodeTimeout = 1003;
        public const int ErrorCodeIoNetworkConnectionFailed = 2001;
        public const int ErrorCodeIoNetworkConnectionTimeout = 2002;
        public const int ErrorCodeIoInvalidHttpContentType = 2003;
        public const int ErrorCodeIoBadHttpStatus = 2004;
        public const int ErrorCodeIoFileNotFound = 2005;
        public const int ErrorCodeIoNoPermission = 2006;
        public const int ErrorCodeIoCleartextNotPermitted = 2007;
        public const int ErrorCodeParsingContainerMalformed = 3001;
        public const int ErrorCodeParsingManifestMalformed = 3002;
        public const int ErrorCodeParsingContainerUnsupported = 3003;
        public const int ErrorCodeParsingManifestUnsupported = 3004;
        public const int ErrorCodeDecoderInitFailed = 4001;
        public const int ErrorCodeDecoderQueryFailed = 4002;
        public const int ErrorCodeDecodingFailed = 4003;
        public const int ErrorCodeDecodingFormatExceedsCapabilities = 4004;
        public const int ErrorCodeDecodingFormatUnsupported = 4005;

        internal PlaybackException(int errorCode, string name, System.Exception? inner) : base(name, inner)
        {
            ErrorCode = errorCode;
            ErrorCodeName = name;
        }

        public int ErrorCode { get; }
        public string ErrorCodeName { get; }
    }

    // Parameter types of the listener methods the app implements; nothing of them is read.
    public sealed class PlayerCommands : Java.Lang.Object { }
    public sealed class DeviceInfo : Java.Lang.Object { }
    public sealed class PlayerEvents : Java.Lang.Object { }
    public sealed class MediaMetadata : Java.Lang.Object { }
    public sealed class PlaybackParameters : Java.Lang.Object { }
    public sealed class Timeline : Java.Lang.Object { }
    public sealed class Tracks : Java.Lang.Object { }

    public interface IPlayerListener
    {
        void OnPlaybackStateChanged(int playbackState);
        void OnPlayerError(PlaybackException error);
        void OnIsPlayingChanged(bool isPlaying);
    }

    public interface IPlayer
    {
        const int StateIdle = 1;
        const int StateBuffering = 2;
        const int StateReady = 3;
        const int StateEnded = 4;
    }

    public interface IExoPlayer : IPlayer, IDisposable
    {
        bool PlayWhenReady { get; set; }
        Looper ApplicationLooper { get; }
        long CurrentPosition { get; }
        long Duration { get; }
        bool IsPlaying { get; }
        int AudioSessionId { get; }
        int PlaybackState { get; }
        void SetAudioAttributes(Audio.AudioAttributes? audioAttributes, bool handleAudioFocus);
        void AddListener(IPlayerListener listener);
        void SetWakeMode(int wakeMode);
        void SetMediaItem(MediaItem mediaItem);
        void Prepare();
        void Play();
        void Pause();
        void SeekTo(long positionMs);
        void SetPlaybackSpeed(float speed);
        void Release();
    }

    public sealed class ExoPlayerBuilder : Java.Lang.Object
    {
        public ExoPlayerBuilder(Context context) { }
        /// <summary>
        /// The context is ignored. Every build gives a player that makes no sound and only tracks
        /// its state and a clock-driven position.
        /// </summary>
        public IExoPlayer Build() => new StandInExoPlayer();
    }

    sealed class StandInExoPlayer : Java.Lang.Object, IExoPlayer
    {
        static readonly Lazy<Looper> SharedLooper = new(() => new Looper("ExoPlayer"));
        static int _lastSessionId = 1000;

        readonly object _lock = new();
        readonly List<IPlayerListener> _listeners = new();
        readonly PlaybackClock _clock;
        MediaItem? _item;
        int _state = IPlayer.StateIdle;
        int _publishedState = IPlayer.StateIdle; // the state as the looper has announced it (what the app thread reads)
        bool _playWhenReady, _released;
        CancellationTokenSource? _preparing;

        public StandInExoPlayer()
        {
            _clock = new PlaybackClock(OnClockEnded);
            // This stub numbers audio session ids upward from 1001. ExoPlayer gets them from the
            // Android audio system instead.
            AudioSessionId = Interlocked.Increment(ref _lastSessionId);
        }

        public Looper ApplicationLooper => SharedLooper.Value;
        public int AudioSessionId { get; }
        public int PlaybackState { get { lock (_lock) return _publishedState; } }
        public long CurrentPosition => _clock.PositionMs;
        public long Duration => _clock.DurationMs;
        public bool IsPlaying { get { lock (_lock) return _state == IPlayer.StateReady && _playWhenReady; } }

        public bool PlayWhenReady
        {
            get { lock (_lock) return _playWhenReady; }
            set
            {
                bool wasPlaying, isPlaying;
                lock (_lock)
                {
                    wasPlaying = _state == IPlayer.StateReady && _playWhenReady;
                    _playWhenReady = value;
                    isPlaying = _state == IPlayer.StateReady && _playWhenReady;
                    if (isPlaying) _clock.Start(); else _clock.Pause();
                }
                if (wasPlaying != isPlaying)
                    Notify(l => l.OnIsPlayingChanged(isPlaying));
            }
        }

        /// <summary>
        /// This stub ignores the attributes and the flag, so no audio focus is ever requested or
        /// given up. ExoPlayer handles audio focus itself when handleAudioFocus is true.
        /// </summary>
        public void SetAudioAttributes(Audio.AudioAttributes? audioAttributes, bool handleAudioFocus) { }
        /// <summary>
        /// This stub ignores the mode, so no lock is taken. ExoPlayer holds a wake lock while
        /// playing, and with the network mode also a Wi-Fi lock.
        /// </summary>
        public void SetWakeMode(int wakeMode) { }
        public void AddListener(IPlayerListener listener) { lock (_lock) _listeners.Add(listener); }
        public void SetMediaItem(MediaItem mediaItem) { lock (_lock) _item = mediaItem; }
        public void Play() => PlayWhenReady = true;
        public void Pause() => PlayWhenReady = false;
        public void SetPlaybackSpeed(float speed) => _clock.Speed = speed;

        public void Prepare()
        {
            MediaItem? item;
            CancellationTokenSource cts;
            lock (_lock)
            {
                if (_released || _item == null || _state != IPlayer.StateIdle)
                    return;
                item = _item;
                _preparing?.Cancel();
                _preparing = cts = new CancellationTokenSource();
            }
            SetState(IPlayer.StateBuffering);
            Task.Run(async () =>
            {
                try
                {
                    var duration = await MediaProbe.DurationMsAsync(item.Uri, cts.Token);
                    lock (_lock)
                    {
                        if (cts.IsCancellationRequested || _released)
                            return;
                        _clock.Reset(duration);
                    }
                    SetState(IPlayer.StateReady);
                }
                catch (MediaProbeException e)
                {
                    if (cts.IsCancellationRequested)
                        return;
                    var error = e.Failure switch
                    {
                        ProbeFailure.HttpStatus => new PlaybackException(PlaybackException.ErrorCodeIoBadHttpStatus, "ERROR_CODE_IO_BAD_HTTP_STATUS", e),
                        ProbeFailure.NotFound => new PlaybackException(PlaybackException.ErrorCodeIoFileNotFound, "ERROR_CODE_IO_FILE_NOT_FOUND", e),
                        ProbeFailure.Timeout => new PlaybackException(PlaybackException.ErrorCodeIoNetworkConnectionTimeout, "ERROR_CODE_IO_NETWORK_CONNECTION_TIMEOUT", e),
                        _ => new PlaybackException(PlaybackException.ErrorCodeIoNetworkConnectionFailed, "ERROR_CODE_IO_NETWORK_CONNECTION_FAILED", e),
                    };
                    Notify(l => l.OnPlayerError(error));
                    SetState(IPlayer.StateIdle);
                }
                catch (OperationCanceledException) { }
            });
        }

        // As ExoPlayer: a seek while ready goes through buffering and back to ready.
        public void SeekTo(long positionMs)
        {
            int state;
            lock (_lock)
            {
                _clock.Seek(positionMs);
                state = _state;
                if (state == IPlayer.StateEnded && _clock.PositionMs < _clock.DurationMs)
                    state = IPlayer.StateReady;
            }
            if (state is IPlayer.StateReady or IPlayer.StateBuffering)
            {
                SetState(IPlayer.StateBuffering);
                SetState(IPlayer.StateReady);
            }
        }

        public void Release()
        {
            lock (_lock)
            {
                _released = true;
                _preparing?.Cancel();
                _clock.Pause();
                _listeners.Clear();
            }
        }

        void OnClockEnded()
        {
            lock (_lock)
                if (_state != IPlayer.StateReady)
                    return;
            SetState(IPlayer.StateEnded);
        }

        void SetState(int state)
        {
            lock (_lock)
            {
                if (_released)
                    return;
                _state = state;
                if (state == IPlayer.StateReady && _playWhenReady) _clock.Start(); else _clock.Pause();
            }
            Notify(l => l.OnPlaybackStateChanged(state), () => { lock (_lock) _publishedState = state; });
        }

        void Notify(Action<IPlayerListener> call, Action? publish = null)
        {
            IPlayerListener[] listeners;
            lock (_lock)
                listeners = _listeners.ToArray();
            ApplicationLooper.Post(() =>
            {
                publish?.Invoke();
                foreach (var listener in listeners)
                    call(listener);
            });
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Audio
{
    public sealed class AudioAttributes : Java.Lang.Object
    {
        public sealed class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Content type and usage are dropped here, so Build gives an AudioAttributes that
            /// carries neither.
            /// </summary>
            public Builder SetContentType(int contentType) => this;
            public Builder SetUsage(int usage) => this;
            public AudioAttributes Build() => new();
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Metadata
{
    public sealed class Metadata : Java.Lang.Object { }
}

namespace Com.Google.Android.Exoplayer2.Text
{
    public sealed class CueGroup : Java.Lang.Object { }
}

namespace Com.Google.Android.Exoplayer2.Trackselection
{
    public sealed class TrackSelectionParameters : Java.Lang.Object { }
}

namespace Com.Google.Android.Exoplayer2.Video
{
    public sealed class VideoSize : Java.Lang.Object { }
}
