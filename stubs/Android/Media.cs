// Stand-in for Android.Media (MediaPlayer, AudioManager, audio attributes/focus, metadata), Android.Media.Audiofx,
// Android.Media.Browse, Android.Media.Session and Android.Service.Media. MediaPlayer keeps Android's state machine,
// a duration taken from the media (MediaProbe) and a clock-driven position; it plays no sound. Audio focus, calls
// and recordings are simulated by the host.
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.Media
{
    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }
    public enum AudioFocus { None = 0, Gain = 1, GainTransient = 2, Loss = -1, LossTransient = -2, LossTransientCanDuck = -3 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1, Delayed = 2 }
    public enum AudioUsageKind { Unknown = 0, Media = 1 }
    public enum AudioContentType { Unknown = 0, Speech = 1, Music = 2 }
    public enum AudioSource { Default = 0, Mic = 1, VoiceRecognition = 6, VoiceCommunication = 7 }

    public enum MediaError
    {
        Unknown = 1, ServerDied = 100, NotValidForProgressivePlayback = 200,
        TimedOut = -110, Io = -1004, Malformed = -1007, Unsupported = -1010,
    }

    public class AudioAttributes : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Each setter on this builder ignores its argument, and Build returns empty
            /// attributes; Android's builder records usage, content type and legacy stream type.
            /// </summary>
            public Builder SetLegacyStreamType(Stream streamType) => this;
            public Builder SetUsage(AudioUsageKind usage) => this;
            public Builder SetContentType(AudioContentType contentType) => this;
            public AudioAttributes Build() => new();
        }
    }

    public sealed class PlaybackParams : Java.Lang.Object
    {
        internal float Speed = 1f;
        public PlaybackParams SetSpeed(float speed) { Speed = speed; return this; }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        public interface IOnErrorListener { bool OnError(MediaPlayer? mp, [GeneratedEnum] MediaError what, int extra); }
        public interface IOnSeekCompleteListener { void OnSeekComplete(MediaPlayer? mp); }
        public interface IOnCompletionListener { void OnCompletion(MediaPlayer? mp); }

        enum State { Idle, Initialized, Preparing, Prepared, Started, Paused, Stopped, Completed, Error, End }
        const int InvalidOperation = -38;
        static int _lastSessionId;

        readonly object _lock = new();
        readonly PlaybackClock _clock;
        State _state = State.Idle;
        string? _source;
        IOnErrorListener? _onError;
        IOnSeekCompleteListener? _onSeekComplete;
        IOnCompletionListener? _onCompletion;

        public MediaPlayer()
        {
            _clock = new PlaybackClock(OnClockEnded);
            AudioSessionId = Interlocked.Increment(ref _lastSessionId);
        }

        public int AudioSessionId { get; }
        public bool IsPlaying { get { lock (_lock) return _state == State.Started; } }
        public int CurrentPosition => (int)_clock.PositionMs;
        public int Duration => (int)_clock.DurationMs;

        public PlaybackParams PlaybackParams
        {
            get => new() { Speed = _clock.Speed };
            set => _clock.Speed = value.Speed;
        }

        /// <summary>
        /// This setter and the next two ignore their arguments. On Android they set the output's
        /// attributes or stream type, and they keep a wake lock while playback runs.
        /// </summary>
        public void SetAudioAttributes(AudioAttributes? attributes) { }
        public void SetAudioStreamType(Stream streamtype) { }
        public void SetWakeMode(Context? context, WakeLockFlags mode) { }
        public void SetOnErrorListener(IOnErrorListener? listener) => _onError = listener;
        public void SetOnSeekCompleteListener(IOnSeekCompleteListener? listener) => _onSeekComplete = listener;
        public void SetOnCompletionListener(IOnCompletionListener? listener) => _onCompletion = listener;

        public Task SetDataSourceAsync(string path)
        {
            lock (_lock)
            {
                if (_state != State.Idle)
                    return Task.FromException(new Java.Lang.Exception("IllegalStateException: setDataSource in state " + _state));
                if (!MediaProbe.IsHttp(path) && !File.Exists(MediaProbe.LocalPath(path)))
                    return Task.FromException(new Java.IO.FileNotFoundException(path));
                _source = path;
                _state = State.Initialized;
            }
            return Task.CompletedTask;
        }

        // Synchronous, as Android's prepare(): reads the media's length to know its duration.
        public void Prepare()
        {
            string source;
            lock (_lock)
            {
                if (_state is not (State.Initialized or State.Stopped))
                    throw new Java.Lang.Exception("IllegalStateException: prepare in state " + _state);
                _state = State.Preparing;
                source = _source!;
            }
            long duration;
            try
            {
                duration = MediaProbe.DurationMsAsync(source, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (MediaProbeException e)
            {
                lock (_lock)
                    if (_state == State.Preparing)
                        _state = State.Error;
                throw new Java.IO.IOException("Prepare failed.: status=0x1", e);
            }
            lock (_lock)
            {
                if (_state != State.Preparing)
                    return;
                _clock.Reset(duration);
                _state = State.Prepared;
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_state is not (State.Prepared or State.Started or State.Paused or State.Completed))
                {
                    RaiseError(InvalidOperation);
                    return;
                }
                if (_state == State.Completed)
                    _clock.Seek(0);
                _state = State.Started;
                _clock.Start();
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (_state is not (State.Started or State.Paused))
                {
                    RaiseError(InvalidOperation);
                    return;
                }
                _clock.Pause();
                _state = State.Paused;
            }
        }

        public void SeekTo(int msec)
        {
            lock (_lock)
            {
                if (_state is not (State.Prepared or State.Started or State.Paused or State.Completed))
                {
                    RaiseError(InvalidOperation);
                    return;
                }
                if (_state == State.Completed)
                    _state = State.Paused;
                _clock.Seek(msec);
            }
            Task.Run(() => _onSeekComplete?.OnSeekComplete(this));
        }

        public void Release()
        {
            lock (_lock)
            {
                _state = State.End;
                _clock.Pause();
                _onError = null;
                _onSeekComplete = null;
                _onCompletion = null;
            }
        }

        protected override void Dispose(bool disposing) => Release();

        void OnClockEnded()
        {
            lock (_lock)
            {
                if (_state != State.Started)
                    return;
                _state = State.Completed;
            }
            _onCompletion?.OnCompletion(this);
        }

        void RaiseError(int what)
        {
            var listener = _onError;
            Task.Run(() => listener?.OnError(this, (MediaError)what, 0));
        }
    }

    public sealed class AudioRecordingConfiguration : Java.Lang.Object
    {
        internal AudioRecordingConfiguration(AudioSource source) => ClientAudioSource = source;
        public AudioSource ClientAudioSource { get; }
    }

    public sealed class AudioFocusRequestClass : Java.Lang.Object
    {
        internal AudioManager.IOnAudioFocusChangeListener? Listener;

        public sealed class Builder : Java.Lang.Object
        {
            readonly AudioFocusRequestClass _request = new();
            public Builder(AudioFocus focusGain) { }
            /// <summary>
            /// The focus-gain hint passed to this builder's constructor is not kept, and this call
            /// and the next are ignored. Only the listener reaches the request. On Android all of
            /// them shape how focus is granted and ducked.
            /// </summary>
            public Builder SetAudioAttributes(AudioAttributes? attributes) => this;
            public Builder SetWillPauseWhenDucked(bool pauseOnDuck) => this;
            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener) { _request.Listener = listener; return this; }
            public AudioFocusRequestClass Build() => _request;
        }
    }

    // Audio focus goes to the last requester; the host takes it away (AndroidHost.SimulateAudioFocusChange).
    public sealed class AudioManager : Java.Lang.Object
    {
        public const string ActionAudioBecomingNoisy = "android.media.AUDIO_BECOMING_NOISY";

        public interface IOnAudioFocusChangeListener { void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange); }

        public abstract class AudioRecordingCallback : Java.Lang.Object
        {
            protected AudioRecordingCallback() { }
            protected AudioRecordingCallback(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
            public virtual void OnRecordingConfigChanged(IList<AudioRecordingConfiguration>? configs) { }
        }

        internal IOnAudioFocusChangeListener? FocusHolder;
        internal readonly List<AudioRecordingCallback> RecordingCallbacks = new();

        /// <summary>
        /// This returns a fixed volume of 10 for any stream, and the next line returns a fixed
        /// maximum of 15. Android reports the device's current and maximum levels for the given
        /// stream.
        /// </summary>
        public int GetStreamVolume(Stream streamType) => 10;
        public int GetStreamMaxVolume(Stream streamType) => 15;

        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass? focusRequest) => Request(focusRequest?.Listener);
        /// <summary>
        /// The stream type and duration hint are ignored here. The result is only Granted or Failed
        /// as the host decides, while Android also weighs them and can return Delayed.
        /// </summary>
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener? l, Stream streamType, AudioFocus durationHint) => Request(l);

        AudioFocusRequest Request(IOnAudioFocusChangeListener? listener)
        {
            if (AndroidHost.AudioFocusDenied)
                return AudioFocusRequest.Failed;
            FocusHolder = listener;
            return AudioFocusRequest.Granted;
        }

        public int AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest) => Abandon(focusRequest.Listener);
        public int AbandonAudioFocus(IOnAudioFocusChangeListener? l) => Abandon(l);

        int Abandon(IOnAudioFocusChangeListener? listener)
        {
            if (FocusHolder == listener)
                FocusHolder = null;
            return (int)AudioFocusRequest.Granted;
        }

        /// <summary>
        /// The handler is ignored, unlike Android, which posts the callback's calls to it.
        /// </summary>
        public void RegisterAudioRecordingCallback(AudioRecordingCallback cb, Handler? handler)
        {
            lock (RecordingCallbacks)
                RecordingCallbacks.Add(cb);
        }
    }

    public sealed class MediaMetadata : Java.Lang.Object
    {
        public const string MetadataKeyTitle = "android.media.metadata.TITLE";
        public const string MetadataKeyAlbum = "android.media.metadata.ALBUM";
        public const string MetadataKeyArtist = "android.media.metadata.ARTIST";
        public const string MetadataKeyDuration = "android.media.metadata.DURATION";
        public const string MetadataKeyAlbumArt = "android.media.metadata.ALBUM_ART";
        public const string MetadataKeyDisplayIcon = "android.media.metadata.DISPLAY_ICON";

        internal readonly Dictionary<string, object?> Values = new();

        public sealed class Builder : Java.Lang.Object
        {
            readonly MediaMetadata _metadata = new();
            public Builder PutText(string key, string? value) { _metadata.Values[key] = value; return this; }
            public Builder PutLong(string key, long value) { _metadata.Values[key] = value; return this; }
            public Builder PutBitmap(string key, Bitmap? value) { _metadata.Values[key] = value; return this; }
            public MediaMetadata Build() => _metadata;
        }
    }

    public sealed class MediaDescription : Java.Lang.Object
    {
        internal string? Title, Subtitle, Description, MediaId;
        internal Android.Net.Uri? MediaUri, IconUri;

        public sealed class Builder : Java.Lang.Object
        {
            readonly MediaDescription _d = new();
            public Builder SetTitle(string? title) { _d.Title = title; return this; }
            public Builder SetSubtitle(string? subtitle) { _d.Subtitle = subtitle; return this; }
            public Builder SetDescription(string? description) { _d.Description = description; return this; }
            /// <summary>
            /// Extras are dropped in this stub, whereas Android keeps them in the description.
            /// </summary>
            public Builder SetExtras(Bundle? extras) => this;
            public Builder SetMediaId(string? mediaId) { _d.MediaId = mediaId; return this; }
            public Builder SetMediaUri(Android.Net.Uri? mediaUri) { _d.MediaUri = mediaUri; return this; }
            public Builder SetIconUri(Android.Net.Uri? iconUri) { _d.IconUri = iconUri; return this; }
            public MediaDescription Build() => _d;
        }
    }
}

namespace Android.Media.Audiofx
{
    public sealed class LoudnessEnhancer : Java.Lang.Object
    {
        /// <summary>
        /// The session, gain and enabled flag are all ignored, so no loudness change happens.
        /// SetEnabled always returns 0, Android's success code, where Android can also return an
        /// error.
        /// </summary>
        public LoudnessEnhancer(int audioSession) { }
        public void SetTargetGain(int gainmB) { }
        public int SetEnabled(bool enabled) => 0;
    }
}

namespace Android.Media.Browse
{
    [Flags]
    public enum MediaItemFlags { Browsable = 1, Playable = 2 }

    public sealed class MediaBrowser
    {
        MediaBrowser() { }

        public sealed class MediaItem : Java.Lang.Object
        {
            internal readonly MediaDescription Description;
            internal readonly MediaItemFlags Flags;
            public MediaItem(MediaDescription description, MediaItemFlags flags) { Description = description; Flags = flags; }
        }
    }
}

namespace Android.Media.Session
{
    [Flags]
    public enum MediaSessionFlags { HandlesMediaButtons = 1, HandlesTransportControls = 2 }

    public enum PlaybackStateCode { None = 0, Stopped = 1, Paused = 2, Playing = 3, FastForwarding = 4, Rewinding = 5, Buffering = 6, Error = 7 }

    // A media session: the host reads its metadata and state and sends it the system's commands
    // (AndroidHost.MediaSessions, AndroidHost.GetMediaSessionCallback).
    public sealed class MediaSession : Java.Lang.Object
    {
        internal Callback? CallbackValue;
        internal MediaMetadata? Metadata;
        internal PlaybackState? State;

        public MediaSession(Context context, string tag) => AndroidHost.AddMediaSession(this);

        public Token SessionToken { get; } = new();
        public bool Active { get; set; }
        /// <summary>
        /// This call and SetFlags ignore their arguments. On Android they set the activity to
        /// launch and which controls the session handles.
        /// </summary>
        public void SetSessionActivity(Android.App.PendingIntent? pi) { }
        public void SetCallback(Callback? callback) => CallbackValue = callback;
        public void SetFlags(MediaSessionFlags flags) { }
        public void SetMetadata(MediaMetadata? metadata) => Metadata = metadata;
        public void SetPlaybackState(PlaybackState? state) => State = state;

        protected override void Dispose(bool disposing) => AndroidHost.RemoveMediaSession(this);

        /// <summary>
        /// The token carries nothing here, unlike Android, whose token identifies the session to
        /// controllers.
        /// </summary>
        public sealed class Token : Java.Lang.Object { }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnCustomAction(string action, Bundle? extras) { }
            public virtual bool OnMediaButtonEvent(Intent mediaButtonIntent) => false;
            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnStop() { }
            public virtual void OnPlayFromSearch(string? query, Bundle? extras) { }
            public virtual void OnPlayFromMediaId(string? mediaId, Bundle? extras) { }
            public virtual void OnSeekTo(long pos) { }
            public virtual void OnRewind() { }
            public virtual void OnFastForward() { }
            public virtual void OnSkipToNext() { }
        }
    }

    public sealed class PlaybackState : Java.Lang.Object
    {
        public const long ActionRewind = 0x8;
        public const long ActionPause = 0x2;
        public const long ActionPlay = 0x4;
        public const long ActionSkipToNext = 0x20;
        public const long ActionFastForward = 0x40;
        public const long ActionSeekTo = 0x100;

        internal PlaybackStateCode Code;
        internal long Position, Actions;
        internal float Speed;
        internal string? ErrorMessage;
        internal readonly List<string> CustomActions = new();

        public sealed class Builder : Java.Lang.Object
        {
            readonly PlaybackState _state = new();
            public Builder SetState(PlaybackStateCode state, long position, float playbackSpeed) { _state.Code = state; _state.Position = position; _state.Speed = playbackSpeed; return this; }
            public Builder SetActions(long actions) { _state.Actions = actions; return this; }
            public Builder AddCustomAction(CustomAction customAction) { _state.CustomActions.Add(customAction.Action); return this; }
            public Builder SetErrorMessage(string? error) { _state.ErrorMessage = error; return this; }
            public PlaybackState Build() => _state;
        }

        public sealed class CustomAction : Java.Lang.Object
        {
            internal readonly string Action;
            CustomAction(string action) => Action = action;

            public sealed class Builder : Java.Lang.Object
            {
                readonly string _action;
                /// <summary>
                /// The name and icon are dropped, and only the action string reaches the built
                /// action; Android keeps all three for display.
                /// </summary>
                public Builder(string action, string name, int icon) => _action = action;
                public CustomAction Build() => new(_action);
            }
        }
    }
}

namespace Android.Service.Media
{
    // The browsable media service; the host browses it as Android Auto would (AndroidHost.BrowseAsync).
    public abstract class MediaBrowserService : Android.App.Service
    {
        public Android.Media.Session.MediaSession.Token? SessionToken { get; set; }
        public abstract BrowserRoot? OnGetRoot(string clientPackageName, int clientUid, Bundle? rootHints);
        public abstract void OnLoadChildren(string parentId, Result result);

        public sealed class BrowserRoot : Java.Lang.Object
        {
            internal readonly string RootId;
            /// <summary>
            /// Extras are ignored here, while Android passes them to the browsing client with the
            /// root id.
            /// </summary>
            public BrowserRoot(string rootId, Bundle? extras) => RootId = rootId;
        }

        public sealed class Result : Java.Lang.Object
        {
            internal readonly TaskCompletionSource<IList<Android.Media.Browse.MediaBrowser.MediaItem>?> Sent = new(TaskCreationOptions.RunContinuationsAsynchronously);
            internal bool Detached;
            public void Detach() => Detached = true;
            public void SendResult(IList<Android.Media.Browse.MediaBrowser.MediaItem>? result) => Sent.TrySetResult(result);
        }
    }
}
