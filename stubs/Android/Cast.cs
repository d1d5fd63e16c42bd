// Stand-in for Google Cast (Android.Gms.Cast, .Framework, .Framework.Media, Android.Gms.Common.Images): the cast
// context reads the app's IOptionsProvider; no device exists until the host adds one (AndroidHost.AddCastDevice)
// and starts a session on it (AndroidHost.StartCastSession). A RemoteMediaClient keeps the loaded media's state and
// a moving position until a stop ends the receiver's media session (then it has no item), and reports them to its
// listeners on background threads. Play services are there; a cast button set up by CastButtonFactory opens, when
// clicked, the chooser of the host's devices (none: it says so).
using Android.Content;
using Android.StandIn;
using Java.Util.Concurrent;

namespace Android.Gms.Extensions
{
    // Only imported by the app (its awaiters for Google Play tasks); GetSharedInstance returns a .NET Task here.
    static class NamespaceAnchor { }
}

namespace Android.Gms.Common.Images
{
    public sealed class WebImage : Java.Lang.Object
    {
        internal readonly Android.Net.Uri Url;
        public WebImage(Android.Net.Uri url) => Url = url;
    }
}

namespace Android.Gms.Cast
{
    public sealed class CastDevice : Java.Lang.Object
    {
        internal CastDevice(string friendlyName) => FriendlyName = friendlyName;
        public string FriendlyName { get; }
    }

    public sealed class MediaMetadata : Java.Lang.Object
    {
        public const int MediaTypeMusicTrack = 3;
        public const string KeyTitle = "com.google.android.gms.cast.metadata.TITLE";
        public const string KeyAlbumTitle = "com.google.android.gms.cast.metadata.ALBUM_TITLE";
        public const string KeyArtist = "com.google.android.gms.cast.metadata.ARTIST";

        internal readonly Dictionary<string, string?> Values = new();
        /// <summary>
        /// The media type is not kept, whereas the Cast SDK's MediaMetadata stores it.
        /// </summary>
        public MediaMetadata(int mediaType) { }
        public IList<Android.Gms.Common.Images.WebImage> Images { get; } = new List<Android.Gms.Common.Images.WebImage>();
        public void PutString(string key, string? value) => Values[key] = value;
    }

    public sealed class MediaInfo : Java.Lang.Object
    {
        public const int StreamTypeBuffered = 1;
        internal string ContentId = "";
        internal string? ContentType;
        internal long StreamDuration;
        internal MediaMetadata? Metadata;

        public sealed class Builder : Java.Lang.Object
        {
            readonly MediaInfo _info = new();
            public Builder(string contentId) => _info.ContentId = contentId;
            /// <summary>
            /// The stream type is ignored; MediaInfo here has no stream type at all.
            /// </summary>
            public Builder SetStreamType(int streamType) => this;
            public Builder SetContentType(string contentType) { _info.ContentType = contentType; return this; }
            public Builder SetStreamDuration(long duration) { _info.StreamDuration = duration; return this; }
            public Builder SetMetadata(MediaMetadata? metadata) { _info.Metadata = metadata; return this; }
            public MediaInfo Build() => _info;
        }
    }

    public sealed class MediaStatus : Java.Lang.Object
    {
        public const int PlayerStateUnknown = 0;
        public const int PlayerStateIdle = 1;
        public const int PlayerStatePlaying = 2;
        public const int PlayerStatePaused = 3;
        public const int PlayerStateBuffering = 4;
        public const int IdleReasonNone = 0;
        public const int IdleReasonFinished = 1;
        public const int IdleReasonCanceled = 2;
        public const int IdleReasonError = 4;

        internal MediaStatus(int playerState, int idleReason) { PlayerState = playerState; IdleReason = idleReason; }
        public int PlayerState { get; }
        public int IdleReason { get; }
    }
}

namespace Android.Gms.Cast.Framework
{
    using Android.Gms.Cast.Framework.Media;

    public static class CastStates
    {
        public const int NoDevicesAvailable = 1;
        public const int NotConnected = 2;
        public const int Connecting = 3;
        public const int Connected = 4;
    }

    public sealed class CastOptions : Java.Lang.Object
    {
        internal string? ReceiverApplicationId;

        public sealed class Builder : Java.Lang.Object
        {
            readonly CastOptions _options = new();
            public Builder SetReceiverApplicationId(string applicationId) { _options.ReceiverApplicationId = applicationId; return this; }
            public CastOptions Build() => _options;
        }
    }

    public abstract class SessionProvider : Java.Lang.Object { }

    public interface IOptionsProvider
    {
        CastOptions GetCastOptions(Context appContext);
        IList<SessionProvider>? GetAdditionalSessionProviders(Context appContext);
    }

    public interface ISessionManagerListener
    {
        void OnSessionStarting(Java.Lang.Object session);
        void OnSessionStarted(Java.Lang.Object session, string sessionId);
        void OnSessionEnding(Java.Lang.Object session);
        void OnSessionEnded(Java.Lang.Object session, int error);
    }

    public sealed class CastContext : Java.Lang.Object
    {
        static readonly object Lock = new();
        internal static CastContext? Shared;
        internal readonly CastOptions Options;

        CastContext(CastOptions options) => Options = options;

        public SessionManager SessionManager { get; } = new();

        /// <summary>
        /// Connecting is never reported, because a session here starts in one step.
        /// </summary>
        public int CastState =>
            SessionManager.CurrentCastSession != null ? CastStates.Connected
            : AndroidHost.CastDevicesInternal.Count > 0 ? CastStates.NotConnected
            : CastStates.NoDevicesAvailable;

        // Like the real one, it needs the app's options provider (the manifest names it; here it is found by type).
        public static Task<Java.Lang.Object> GetSharedInstance(Context context, IExecutor executor)
        {
            lock (Lock)
            {
                if (Shared == null)
                {
                    var providerType = AndroidHost.AppTypes().FirstOrDefault(t => typeof(IOptionsProvider).IsAssignableFrom(t) && !t.IsAbstract);
                    if (providerType == null)
                        return Task.FromException<Java.Lang.Object>(new Java.Lang.Exception("IllegalStateException: no OptionsProvider in the app"));
                    var provider = (IOptionsProvider)Activator.CreateInstance(providerType, nonPublic: true)!;
                    Shared = new CastContext(provider.GetCastOptions(context));
                }
                return Task.FromResult<Java.Lang.Object>(Shared);
            }
        }

        internal static void ResetShared()
        {
            lock (Lock)
            {
                Shared?.SessionManager.End(0);
                Shared = null;
            }
        }
    }

    public sealed class SessionManager : Java.Lang.Object
    {
        readonly List<ISessionManagerListener> _listeners = new();
        int _lastSessionId;

        public CastSession? CurrentCastSession { get; private set; }

        public void AddSessionManagerListener(ISessionManagerListener listener) { lock (_listeners) if (!_listeners.Contains(listener)) _listeners.Add(listener); }
        public void RemoveSessionManagerListener(ISessionManagerListener listener) { lock (_listeners) _listeners.Remove(listener); }
        /// <summary>
        /// stopCasting is ignored and the session always ends the same way, while the Cast SDK
        /// stops the receiver app only when it is true.
        /// </summary>
        public void EndCurrentSession(bool stopCasting) => End(0);

        internal CastSession Start(Android.Gms.Cast.CastDevice device)
        {
            End(0);
            var session = new CastSession(device);
            var id = "session-" + Interlocked.Increment(ref _lastSessionId);
            Each(l => l.OnSessionStarting(session));
            CurrentCastSession = session;
            Each(l => l.OnSessionStarted(session, id));
            return session;
        }

        internal void End(int error)
        {
            var session = CurrentCastSession;
            if (session == null)
                return;
            Each(l => l.OnSessionEnding(session));
            CurrentCastSession = null;
            session.RemoteMediaClient.Shutdown();
            Each(l => l.OnSessionEnded(session, error));
        }

        void Each(Action<ISessionManagerListener> call)
        {
            ISessionManagerListener[] listeners;
            lock (_listeners)
                listeners = _listeners.ToArray();
            foreach (var listener in listeners)
                AndroidHost.RunOnMainThread(() => call(listener));
        }
    }

    public sealed class CastSession : Java.Lang.Object
    {
        double _volume = 0.5;
        internal CastSession(Android.Gms.Cast.CastDevice device) => CastDevice = device;

        public Android.Gms.Cast.CastDevice CastDevice { get; }
        public RemoteMediaClient RemoteMediaClient { get; } = new();
        public double Volume { get => _volume; set => _volume = Math.Clamp(value, 0, 1); }
    }
}

namespace Android.Gms.Cast.Framework.Media
{
    using Android.Gms.Cast;

    public sealed class RemoteMediaClient : Java.Lang.Object
    {
        public interface IProgressListener { void OnProgressUpdated(long progressMs, long durationMs); }
        public interface IListener { void OnStatusUpdated(); }

        readonly object _lock = new();
        readonly List<IListener> _listeners = new();
        readonly List<Timer> _progressTimers = new();
        readonly PlaybackClock _clock;
        int _playerState = MediaStatus.PlayerStateIdle, _idleReason = MediaStatus.IdleReasonNone;

        internal RemoteMediaClient() => _clock = new PlaybackClock(() => SetState(MediaStatus.PlayerStateIdle, MediaStatus.IdleReasonFinished));

        public MediaInfo? CurrentItem { get; private set; }
        public MediaStatus? MediaStatus { get { lock (_lock) return CurrentItem == null ? null : new MediaStatus(_playerState, _idleReason); } }
        public bool IsPlaying { get { lock (_lock) return _playerState == MediaStatus.PlayerStatePlaying; } }
        public bool IsPaused { get { lock (_lock) return _playerState == MediaStatus.PlayerStatePaused; } }
        public bool IsBuffering { get { lock (_lock) return _playerState == MediaStatus.PlayerStateBuffering; } }

        public void AddListener(IListener listener) { lock (_lock) _listeners.Add(listener); }

        public void AddProgressListener(IProgressListener listener, long updateIntervalMs)
        {
            lock (_lock)
                _progressTimers.Add(new Timer(_ =>
                {
                    bool loaded;
                    lock (_lock)
                        loaded = CurrentItem != null && _playerState != MediaStatus.PlayerStateIdle;
                    if (loaded)
                        listener.OnProgressUpdated(_clock.PositionMs, _clock.DurationMs);
                }, null, updateIntervalMs, Math.Max(updateIntervalMs, 100)));
        }

        public async Task<Java.Lang.Object?> LoadAsync(MediaInfo mediaInfo, bool autoplay, long playPosition)
        {
            lock (_lock)
            {
                _clock.Pause();
                CurrentItem = mediaInfo;
            }
            SetState(MediaStatus.PlayerStateBuffering, MediaStatus.IdleReasonNone);
            long duration;
            try
            {
                duration = mediaInfo.StreamDuration > 0 ? mediaInfo.StreamDuration : await MediaProbe.DurationMsAsync(mediaInfo.ContentId, CancellationToken.None);
            }
            catch (MediaProbeException e)
            {
                SetState(MediaStatus.PlayerStateIdle, MediaStatus.IdleReasonError);
                throw new Java.Lang.Exception("Load failed: " + e.Message, e);
            }
            lock (_lock)
            {
                if (CurrentItem != mediaInfo)
                    return MediaStatus;
                _clock.Reset(duration);
                _clock.Seek(playPosition);
            }
            SetState(autoplay ? MediaStatus.PlayerStatePlaying : MediaStatus.PlayerStatePaused, MediaStatus.IdleReasonNone);
            return MediaStatus;
        }

        public Task<Java.Lang.Object?> PlayAsync() => Change(MediaStatus.PlayerStatePlaying, MediaStatus.IdleReasonNone);
        public Task<Java.Lang.Object?> PauseAsync() => Change(MediaStatus.PlayerStatePaused, MediaStatus.IdleReasonNone);

        public Task<Java.Lang.Object?> StopAsync()
        {
            var stopped = Change(MediaStatus.PlayerStateIdle, MediaStatus.IdleReasonCanceled);
            lock (_lock)
                CurrentItem = null;
            return stopped;
        }

        public Task<Java.Lang.Object?> SeekAsync(long position)
        {
            _clock.Seek(position);
            Notify();
            return Task.FromResult<Java.Lang.Object?>(MediaStatus);
        }

        Task<Java.Lang.Object?> Change(int playerState, int idleReason)
        {
            if (CurrentItem != null)
                SetState(playerState, idleReason);
            return Task.FromResult<Java.Lang.Object?>(MediaStatus);
        }

        void SetState(int playerState, int idleReason)
        {
            lock (_lock)
            {
                _playerState = playerState;
                _idleReason = idleReason;
                if (playerState == MediaStatus.PlayerStatePlaying) _clock.Start(); else _clock.Pause();
            }
            Notify();
        }

        void Notify()
        {
            IListener[] listeners;
            lock (_lock)
                listeners = _listeners.ToArray();
            // Listeners are called on a thread-pool thread, whereas the Cast SDK calls
            // RemoteMediaClient listeners on the main thread.
            Task.Run(() =>
            {
                foreach (var listener in listeners)
                    listener.OnStatusUpdated();
            });
        }

        internal void Shutdown()
        {
            lock (_lock)
            {
                _clock.Pause();
                foreach (var timer in _progressTimers)
                    timer.Dispose();
                _progressTimers.Clear();
                _listeners.Clear();
            }
        }
    }
}

namespace Android.Gms.Common
{
    public enum ConnectionResult { Success = 0 }

    public sealed class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new();
        /// <summary>
        /// Always reports Success, while Android reports whether Google Play services are missing,
        /// disabled or out of date.
        /// </summary>
        public ConnectionResult IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
    }
}

namespace Android.Gms.Cast.Framework
{
    public static class CastButtonFactory
    {
        /// <summary>
        /// Only adds a click handler that opens the host's device list; the Cast SDK instead binds
        /// the button to Cast routes found on the network.
        /// </summary>
        public static void SetUpMediaRouteButton(Context context, AndroidX.MediaRouter.App.MediaRouteButton button) => button.SetUp();
    }
}

namespace AndroidX.MediaRouter.App
{
    public class MediaRouteButton : Android.Views.View
    {
        public MediaRouteButton(Context? context) : base(context) { }

        public Android.Graphics.Drawables.Drawable? RemoteIndicator { get; private set; }

        public void SetRemoteIndicatorDrawable(Android.Graphics.Drawables.Drawable? drawable) => RemoteIndicator = drawable;

        // The route chooser: a device chosen starts a cast session on it
        internal void SetUp() => Click += (_, _) =>
        {
            var devices = AndroidHost.CastDevices;
            var chooser = new Android.App.AlertDialog.Builder(Context!).SetTitle("Cast to");
            if (devices.Count == 0)
                chooser.SetMessage("No devices found");
            else
                chooser.SetItems(devices.Select(d => d.FriendlyName).ToArray(), (_, e) => AndroidHost.StartCastSession(devices[e.Which]));
            chooser.Show();
        };
    }
}
