/*
 * Runs podcast playback as an Android media browser service. It drives a media player wrapper and
 * keeps a media session and a foreground notification in step with the play state inherited from
 * AudioServiceBase. It also answers browse requests from external media clients. PlayAsyncInternal
 * requests audio focus, prepares the player, seeks and starts. StopInternal releases the player
 * and builds a fresh one with a new event manager, while UpdateCurrentlyInfo rebuilds the
 * notification, session metadata and playback state from CurrentlyPlaying and PlayingStatus.
 * Nested callbacks for the media session, audio focus, recording and player events route outside
 * events back into Pause, ResumeAsync, SeekToAsync and SkipToNext. Delayed tasks let go of the
 * Wi-Fi lock and foreground mode once playback has stayed inactive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Media.Audiofx;
using Android.Media.Browse;
using Android.Media.Session;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Runtime;
using Android.Service.Media;
using Java.Interop;
using Podcasts.Domain;
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Droid.Infra;
using Podcasts.Droid.Services.Audio;
using Podcasts.Services;
using Podcasts.i18n;
using Square.Picasso;
using Podcasts.Pages;
using Object = Java.Lang.Object;
using MediaMetadata = Android.Media.MediaMetadata;
using Stream = Android.Media.Stream;

namespace Podcasts.Droid.Services
{
    /// <summary>
    /// Exported with the MediaBrowserService intent filter so external media browsers can bind to
    /// it; OnGetRoot and OnLoadChildren answer those clients.
    /// </summary>
    [Service(Exported = true)]
    [IntentFilter(new[] { "android.media.browse.MediaBrowserService" })]
    class DroidAudioService : AudioServiceBase, AudioManager.IOnAudioFocusChangeListener
    {
        // Static, so stops serialize across every instance of the service and two StopInternal
        // calls cannot interleave releasing and replacing _mediaPlayer.
        private static readonly object _StopInternalLock = new object();


        // On API 26 and later every player notification is built on this channel by
        // CreateNotificationBuilder, and CreatePlayerNotificationChannelIfNeeded registers it.
        const string CHANNEL_ID = "PODCASTS TRACKER PLAYER NOTIF"; //the one the players are bind to
        const string CHANNEL_ID_ERROR = "PODCASTS TRACKER ERROR NOTIF";

        // Cached per instance so the system channel lookup runs at most once after it succeeds.
        bool _notificationChannelExists = false;
        // True once a non-playing notification has been posted with StartForeground. While it
        // stays true, later paused refreshes skip Notify and call StopForeground(false), unless
        // forced or the notification key changed.
        bool _pausedNotificationSet = false;
        // Key of the last notification built; UpdateCurrentlyInfo compares the freshly composed
        // key against it to skip unchanged refreshes.
        string _lastNotifHash = null;

        // One id shared by the loading placeholder and the real player notification, so posting
        // either replaces the other.
        const int NOTIF_ID = 2222;
        // Extra key read from intents delivered to NotificationBroadcastReceiver; its value is one
        // of the ACTION_PARAM_* strings that ManageActionFromNotification dispatches. The backward
        // and forward values double as custom action ids in the media session.
        public const string ACTION_PARAM_NAME = "PAUSE_OR_PLAY";
        const string ACTION_PARAM_PAUSE = "PAUSE";
        const string ACTION_PARAM_PLAY = "PLAY";
        const string ACTION_PARAM_NEXT = "NEXT";
        const string ACTION_PARAM_FORWARD = "FORWARD";
        const string ACTION_PARAM_BACKWARD = "BACKWARD";
        // Boolean extra put on MainActivity intents, both for the notification tap and for the
        // error notification.
        public const string OPEN_PLAYER_PARAM_NAME = "openPlayerPage";

        // Extra keys and values sent to media browser clients in OnGetRoot and OnLoadChildren to
        // ask for a list or grid layout of items.
        public static readonly string CONTENT_STYLE_SUPPORTED = "android.media.browse.CONTENT_STYLE_SUPPORTED";
        public static readonly string CONTENT_STYLE_PLAYABLE_HINT = "android.media.browse.CONTENT_STYLE_PLAYABLE_HINT";
        public static readonly string CONTENT_STYLE_BROWSABLE_HINT = "android.media.browse.CONTENT_STYLE_BROWSABLE_HINT";

        public static readonly int CONTENT_STYLE_LIST_ITEM_HINT_VALUE = 1;
        public static readonly int CONTENT_STYLE_GRID_ITEM_HINT_VALUE = 2;

        // Root id handed out by OnGetRoot; OnLoadChildren lists podcasts for this id and treats
        // any other parent id as a podcast id.
        private const string MY_MEDIA_ROOT_ID = @"DroidMediaRootId";

        private const string EXTRA_IS_EXPLICIT = "android.media.IS_EXPLICIT";
        private const string EXTRA_IS_DOWNLOADED = "android.media.extra.DOWNLOAD_STATUS";
        private const long EXTRA_METADATA_ENABLED_VALUE = 1L;
        private const string EXTRA_PLAY_COMPLETION_STATE = "android.media.extra.PLAYBACK_STATUS";
        private const int STATUS_NOT_PLAYED = 0;
        private const int STATUS_PARTIALLY_PLAYED = 1;
        private const int STATUS_FULLY_PLAYED = 2;

        // Resolved on first use, which is the first CurrentVolume read.
        private readonly Lazy<AudioManager> _audioManager = new Lazy<AudioManager>(() => (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService));
        // Player wrapper, replaced in OnStartCommand and StopInternal and nulled in OnDestroy.
        // PlayAsyncInternal and SeekAsync compare a captured player against this field after
        // awaits to detect that the player was swapped underneath them.
        internal IMediaPlayer _mediaPlayer = MediaPlayerFactory.Create();
        // 200x200 artwork from DownloadPodcastImageAsync, used as the notification large icon and
        // session album art; disposed and cleared when nothing plays or on stop.
        private Bitmap _podcastArtImage;
        private MediaSession _mediaSession;
        // Registered on play and resume, unregistered on pause and stop; reacts to the
        // audio-becoming-noisy broadcast.
        private BecomingNoisyReceiver _myNoisyAudioStreamReceiver;
        readonly IntentFilter _becomingNoisyIntentFilter = new IntentFilter(AudioManager.ActionAudioBecomingNoisy);
        // Set on a transient focus loss when playback was active, so that the next focus gain
        // resumes; cleared when that resume is issued.
        private bool _resumeOnFocusAgain;
        // Kept so StopInternal can abandon the same focus request on API 26 and later.
        private AudioFocusRequestClass _audioFocusRequest;
        // Event manager bound to the current player; SeekToInternalAsync routes seeks through it.
        // It is briefly null inside StopInternal, and seeks made then do nothing.
        private IMediaPlayerEventManager _currentMediaEventManager;
        readonly object _seekLock = new object();
        // Latest requested seek in seconds; a seek that finds a newer value here once it holds
        // _seekLock drops itself.
        int _lastSeekAsk = -1;
        const int NOTIF_ID_ERROR = 9887;
        // Set by each PlayAsyncInternal call from whether the local downloaded file is used;
        // exposed through IsPlayingFromLocalFile.
        bool _isPlayingFromLocalFile = false;

        // True from the start of PlayAsyncInternal until preparation finishes, or until it fails
        // while the item is still current. SeekToInternalAsync ignores seeks while it is set.
        bool _isPreparing = false;

        // Gain effect bound to the player's audio session; replaced on each amplification call and
        // disabled and disposed in StopInternal.
        private LoudnessEnhancer _loudnessEnhancer;

        // Created lazily by AcquireWifiLock and reused afterwards;
        // ReleaseWifiLockIfNotPlayingAfterDelayAsync releases it.
        WifiManager.WifiLock _wifiLock;

        // Set in the constructor and cleared in OnDestroy; static callbacks such as
        // SetErrorOnPlaybackState reach the service through it.
        public static DroidAudioService Instance { get; private set; }

        // True once the service has posted a foreground notification, or immediately below API 26.
        // Until then UpdateCurrentlyInfo never skips a refresh.
        internal bool FirstNotifSet { get; set; }

        readonly NotificationManager _notificationManager;
        readonly WifiManager _WifiManager;
        // Raised first thing in OnDestroy, before any teardown.
        internal event EventHandler Killed;
        // Bound to the session token. The constructor sets compact view to action index 1, which
        // is play or pause because backward is always added first.
        readonly Notification.MediaStyle _mediaStyle;
        readonly PendingIntent _pendingOpenIntent;
        // Mutable plus UpdateCurrent: a PendingIntent requested again with the same request code
        // and target replaces the stored extras instead of keeping the old ones.
        const PendingIntentFlags PENDING_INTENT_FLAGS = PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable;

        // Built once in the constructor and added to each player notification in the order
        // backward, play or pause, forward, then next.
        readonly Notification.Action _pauseNotificationAction;
        readonly Notification.Action _playNotificationAction;
        readonly Notification.Action _backwardNotificationAction;
        readonly Notification.Action _forwardNotificationAction;
        readonly Notification.Action _nextNotificationAction;

        // Shown in the session playback state on API 33 and later; their ids come back through
        // MediaSessionCallback.OnCustomAction.
        private readonly PlaybackState.CustomAction _forwardCustomMediaAction;
        private readonly PlaybackState.CustomAction _backwardCustomMediaAction;

        // Both callbacks get TargetService pointed at this service in the constructor.
        readonly MediaSessionCallback _mediaSessionCallback = new MediaSessionCallback();
        readonly AudioListener _audioListener = new AudioListener();

        protected override void UpdateCurrentlyInfo()
        {
            // Unforced refresh: an unchanged notification is skipped once FirstNotifSet is true.
            UpdateCurrentlyInfo(false);
        }

        protected override float CurrentVolume
        {
            get
            {
                try
                {
                    // Music stream volume as a fraction of its maximum, for example 6 of 15 gives
                    // 0.4; any exception falls back to full volume, 1.
                    var volume = _audioManager.Value.GetStreamVolume(Stream.Music);
                    var maxVolume = _audioManager.Value.GetStreamMaxVolume(Stream.Music);
                    return (float)volume / (float)maxVolume;
                }
                catch (Exception ex)
                {
                    ex.WriteLineIfDebuggerAttached();
                    return 1f;
                }
            }
        }

        // Rebuilds, in order, the foreground notification, then session metadata, then session
        // playback state. Force bypasses the unchanged-key skip and reposts even after a paused
        // notification was already shown.
        private void UpdateCurrentlyInfo(bool force)
        {
            var currentlyPlaying = CurrentlyPlaying;

            // Local copy so the whole method works on one session even if OnDestroy nulls the
            // field meanwhile.
            var mediaSession = _mediaSession;

            if (mediaSession == null)
            {
                return;
            }

            // Nothing is playing: the placeholder keeps the service in foreground, the player
            // notification is cancelled, and metadata and art are cleared.
            if (currentlyPlaying == null)
            {
                SetFakeFirstNotifIfNeeded();
                _notificationManager.Cancel(NOTIF_ID);
                mediaSession.SetMetadata(null);
                _podcastArtImage?.Dispose();
                _podcastArtImage = null;
                return;
            }

            // The property is read again; if it turned null after the local copy was taken, the
            // same cleanup runs and a delayed foreground exit is also scheduled.
            if (CurrentlyPlaying == null)
            {
                SetFakeFirstNotifIfNeeded();
                _notificationManager.Cancel(NOTIF_ID);
                mediaSession.SetMetadata(null);
                _podcastArtImage?.Dispose();
                _podcastArtImage = null;
                StopForegroundServiceIfNotPlayingAfterDelayAsync().FireAndForgetSafeAsync();
                return;
            }


            // Buffering counts as playing, so the notification stays ongoing with a running
            // chronometer and a pause action while the player loads.
            var isPlaying = this.PlayingStatus == PlayingState.Playing || this.PlayingStatus == PlayingState.WaitingForPlayerLoad;

            CreatePlayerNotificationChannelIfNeeded();

            #region Notification

            using var builder = CreateNotificationBuilder();

            var factorToUse = 1;
            // A negative stored position is clamped to 0 before it feeds the chronometer and the
            // session state.
            int actualPosition = currentlyPlaying.Data.CurrentPosition;

            if (actualPosition < 0)
            {
                actualPosition = 0;
            }

            // Concatenated key of everything shown: titles, duration, position, art byte count,
            // status and the paused flag. Any change yields a different key and a rebuild.
            var hashNotif = currentlyPlaying.Data.Title + currentlyPlaying.Data.PodcastTitle + CurrentlyPlayingDuration.ToString() + CurrentlyPlayingPosition.ToString() + (_podcastArtImage?.ByteCount).ToString() + PlayingStatus.ToString() + _pausedNotificationSet;

            var isDifferent = _lastNotifHash != hashNotif;

            if (isDifferent)
            {
                _pausedNotificationSet = false; //to force if needed. Bug if : playing > paused > Waiting for internet : to show the stop button and to be able to stop the service and stop the waiting for internet
            }

            // The skip applies only when unforced, a first notification exists and nothing
            // changed; before the first notification every call goes through.
            if (!force && (FirstNotifSet && !isDifferent))
            {
                return;
            }

            _lastNotifHash = hashNotif;
            
            // Ongoing and chronometer only while playing, so a paused notification can be
            // dismissed and shows no running clock.
            builder.SetSmallIcon(Resource.Drawable.podcast_notification)
                .SetContentTitle(currentlyPlaying.Data.Title)
                .SetContentText($"{currentlyPlaying.Data.PodcastTitle} - {currentlyPlaying.Data.PodcastAuthor}")
                .SetVisibility(NotificationVisibility.Public)
                .SetProgress(CurrentlyPlayingDuration, CurrentlyPlayingPosition, false)
                .SetUsesChronometer(isPlaying)
                .SetContentIntent(_pendingOpenIntent)
                .SetOngoing(isPlaying)
                .SetStyle(_mediaStyle);

            if (_podcastArtImage != null)
            {
                builder.SetLargeIcon(_podcastArtImage);
            }

            // Chronometer base is now minus the position. DateTime ticks count from year 1, so the
            // seconds between year 1 and 1970 are subtracted and ticks are turned into Unix
            // milliseconds. Example: at 90 s the base is 90 s ago and the chronometer reads 1:30.
            var offset = actualPosition * factorToUse * -1;
            var date = DateTime.UtcNow.AddSeconds(offset);
            var epochOffsetInSeconds = (new DateTime(1970, 1, 1) - DateTime.MinValue).TotalSeconds;
            var notifTimestamp = date.AddSeconds(-epochOffsetInSeconds).Ticks / TimeSpan.TicksPerMillisecond;

            builder.SetWhen(notifTimestamp);

            // Order matters: compact view shows index 1, so play or pause must be the second
            // action.
            builder.AddAction(_backwardNotificationAction);
            if (PlayingStatus == PlayingState.Playing || PlayingStatus == PlayingState.WaitingForPlayerLoad)
            {
                builder.AddAction(_pauseNotificationAction);
            }
            else
            {
                builder.AddAction(_playNotificationAction);
            }
            builder.AddAction(_forwardNotificationAction);
            // Next is offered only when the queue has an item.
            if (PlayQueue.Any())
            {
                builder.AddAction(_nextNotificationAction);
            }

            using (var notif = builder.Build())
            {

                // Posts while playing, on the first non-playing build, or when forced; later
                // identical paused states are not reposted.
                if (isPlaying || !_pausedNotificationSet || force)
                {
                    _notificationManager.Notify(NOTIF_ID, notif);
                }

                // Playing keeps the service in foreground. The first paused build also enters
                // foreground once and sets the flag. Further paused builds leave foreground but
                // keep the notification visible, with StopForeground(false).
                if (isPlaying)
                {
                    FirstNotifSet = true;
                    _pausedNotificationSet = false;
                    StartForeground(NOTIF_ID, notif);
                }
                else if (!_pausedNotificationSet)
                {
                    _pausedNotificationSet = true;
                    StartForeground(NOTIF_ID, notif);
                }
                else
                {
                    StopForeground(false);
                }
            }

            #endregion

            #region Media session

            using (var metadataBuilder = new MediaMetadata.Builder())
            {
                metadataBuilder.PutText(MediaMetadata.MetadataKeyTitle, currentlyPlaying.Data.Title);
                metadataBuilder.PutText(MediaMetadata.MetadataKeyAlbum, currentlyPlaying.Data.PodcastTitle);
                metadataBuilder.PutText(MediaMetadata.MetadataKeyArtist, currentlyPlaying.Data.PodcastAuthor);
                // Duration is stored in seconds and the session wants milliseconds, e.g. 1800
                // becomes 1800000; unknown durations of 0 or less are left out.
                if (currentlyPlaying.Data.Duration > 0)
                {
                    metadataBuilder.PutLong(MediaMetadata.MetadataKeyDuration,
                        currentlyPlaying.Data.Duration * 1000);
                }

                if (_podcastArtImage != null)
                {
                    metadataBuilder.PutBitmap(MediaMetadata.MetadataKeyAlbumArt, _podcastArtImage);
                    metadataBuilder.PutBitmap(MediaMetadata.MetadataKeyDisplayIcon, _podcastArtImage);
                }

                using (var metadata = metadataBuilder.Build())
                {
                    mediaSession.SetMetadata(metadata);
                }
            }

            // Maps the app state to the session state: loaded means paused, waiting for load means
            // buffering, and any unlisted state becomes None.
            var stateName =
                PlayingStatus == PlayingState.WaitingForPlayerLoad ? PlaybackStateCode.Buffering :
                PlayingStatus == PlayingState.Loaded ? PlaybackStateCode.Paused :
                PlayingStatus == PlayingState.Playing ? PlaybackStateCode.Playing :
                PlayingStatus == PlayingState.Stopped ? PlaybackStateCode.Stopped :
                PlayingStatus == PlayingState.Error ? PlaybackStateCode.Error :
                PlaybackStateCode.None;

            // Available actions indicate which media buttons or transport controls are currently enabled
            var availableActions = 
                  PlaybackState.ActionPlay|PlaybackState.ActionPause|//base controls
                  PlaybackState.ActionSeekTo|PlaybackState.ActionFastForward|PlaybackState.ActionRewind
                ;

            // Skip-to-next is enabled only with a non-empty queue, matching the notification's
            // next action.
            if (PlayQueue.Any())
            {
                availableActions |= PlaybackState.ActionSkipToNext;
            }


            using (var stateBuilder = new PlaybackState.Builder())
            {
                // Position goes to the session in milliseconds at speed 1, e.g. 75 s becomes
                // 75000.
                var tmpStateBuilder = stateBuilder
                    .SetState(stateName, actualPosition * 1000, 1)
                    ?.SetActions(availableActions); //Supported action list

                // Custom backward and forward buttons are added only on API 33 and later.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                {
                    tmpStateBuilder = tmpStateBuilder?
                        .AddCustomAction(_backwardCustomMediaAction)?
                        .AddCustomAction(_forwardCustomMediaAction);
                }

                if (stateName == PlaybackStateCode.Error)
                {
                    tmpStateBuilder = tmpStateBuilder?.SetErrorMessage(Translations.Global_Toast_Error);
                }

                using (var playbackState = tmpStateBuilder?.Build())
                {
                    mediaSession.SetPlaybackState(playbackState);
                }

                // Loaded marks the paused notification as shown. Because the flag is part of the
                // key, the next refresh in the same state rebuilds once with the new key and then
                // later refreshes are skipped.
                if (PlayingStatus == PlayingState.Loaded)
                {
                    _pausedNotificationSet = true;
                }
            }
            #endregion
        }

        // On API 26 and later the builder is tied to the player channel; earlier versions get no
        // default sound, vibration or lights.
        private static Notification.Builder CreateNotificationBuilder()
        {
            Notification.Builder builder;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                builder = new Notification.Builder(Android.App.Application.Context, CHANNEL_ID);
            }
            else
            {
                builder = new Notification.Builder(Android.App.Application.Context).SetDefaults(NotificationDefaults.None);
            }

            return builder;
        }

        // Registers the player channel once per instance: low importance, no vibration, lights or
        // badge, public on the lock screen. An existing channel is kept as it is.
        private void CreatePlayerNotificationChannelIfNeeded()
        {
            if (_notificationChannelExists || Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }

            var manager = (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);
            var playerNotificationChannel = manager?.GetNotificationChannel(CHANNEL_ID);

            if (playerNotificationChannel == null)
            {
                playerNotificationChannel = new NotificationChannel(CHANNEL_ID, "Player notification", NotificationImportance.Low);
                playerNotificationChannel.EnableVibration(false);
                playerNotificationChannel.EnableLights(false);
                playerNotificationChannel.SetShowBadge(false);
                playerNotificationChannel.LockscreenVisibility = NotificationVisibility.Public;
                manager?.CreateNotificationChannel(playerNotificationChannel);
            }

            // Disposes only the managed wrapper of the channel; the registration with the system
            // remains.
            playerNotificationChannel.Dispose();

            _notificationChannelExists = true;
        }

        // Focus listener passed to legacy focus requests below API 26 and used to abandon focus.
        // Only a full loss is handled, by pausing; transient losses pass through without effect
        // here.
        class AudioListener : Object, AudioManager.IOnAudioFocusChangeListener
        {
            public DroidAudioService TargetService { get; internal set; }


            public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
            {
                switch (focusChange)
                {
                    case AudioFocus.Loss:
                        try
                        {
                            TargetService?.Pause();
                        }
                        catch (Exception ex)
                        {
                            ex.WriteLineIfDebuggerAttached();
                        }
                        break;
                }
            }
        }

        // On API 26 and later posts a secret loading placeholder and enters foreground before real
        // episode data exists; below that it only sets the flag. Runs at most once per instance,
        // since FirstNotifSet is set before building.
        private void SetFakeFirstNotifIfNeeded()
        {
            if (FirstNotifSet)
            {
                return;
            }

            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                FirstNotifSet = true;
                return;
            }
            
            FirstNotifSet = true;

            CreatePlayerNotificationChannelIfNeeded();

            using var builder = CreateNotificationBuilder();

            builder.SetSmallIcon(Resource.Drawable.podcast_notification)
                .SetContentTitle("Podcast Tracker")
                .SetContentText(Translations.Global_Loading).SetVisibility(NotificationVisibility.Secret)
                .SetUsesChronometer(false)
                .SetContentIntent(_pendingOpenIntent)
                .SetOngoing(false);

            using var notif = builder.Build();
            _notificationManager.Notify(NOTIF_ID, notif);
            StartForeground(NOTIF_ID, notif);
        }

        private void RaiseKilled()
        {
            Killed?.Invoke(this, EventArgs.Empty);
        }

        // A non-null intent gets the placeholder into foreground. NotSticky means the system does
        // not restart the service after it is killed.
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            if (intent != null)
            {
                SetFakeFirstNotifIfNeeded();
            }
            // The player wrapper is replaced on every start command.
            _mediaPlayer?.Dispose();
            _mediaPlayer = MediaPlayerFactory.Create();
            return StartCommandResult.NotSticky;
        }

        public override void SetPlaybackSpeed()
        {
            SetPlaybackSpeed(false);
        }


        // Speed applies on API 23 and later, when not casting, and only while playing or while the
        // user has paused. The forced call from PlayAsyncInternal applies it right after prepare
        // whatever the state.
        private void SetPlaybackSpeed(bool force)
        {
            if (IsCasting)
            {
                return; //speed control not available for cast 
            }

            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return;
            }

            var isPlaying = PlayingStatus == PlayingState.Playing;
            var isPausedOperatingSystem = PlayingStatus == PlayingState.Loaded && IsReallyPaused;

            if (!(isPausedOperatingSystem || isPlaying) && !force)
            {
                return;
            }

            var mp = _mediaPlayer;
            try
            {
                mp?.SetSpeedAsync(SettingsService.PlayingSpeed);
            }
            catch (Exception ex)
            {
                ex.WriteLineIfDebuggerAttached();
            }
        }


        // Mirrors the guards in SetPlaybackSpeed: API 23 or later and not casting.
        public override bool IsPlayRateSpeedChangeAllowed
        {
            get
            {
                return (Build.VERSION.SdkInt >= BuildVersionCodes.M && !IsCasting);
            }
        }

        // Schedules the delayed Wi-Fi release and drops the noisy receiver, then pauses only if
        // the player reports it is playing.
        protected override async Task PauseInternalAsync()
        {
            ReleaseWifiLockIfNotPlayingAfterDelayAsync().FireAndForgetSafeAsync();

            UnregisterNoisyReceiver();

            var isPlayingTask = _mediaPlayer?.IsPlaying;
            if (isPlayingTask != null && await isPlayingTask)
            {
                _mediaPlayer?.Pause();
            }
        }

        // Waits 800 ms, then loads the 600px image resized to 200x200 with a blocking Picasso call
        // on the thread pool. Failures are swallowed, leaving no art.
        private async Task DownloadPodcastImageAsync(PlayQueueItem item)
        {
            if (item == null)
            {
                return;
            }

            // delay to wait for preparation to be over
            await Task.Delay(800);

            await Task.Run(() =>
            {
                try
                {
                    var image = Picasso.Get()
                                     .Load(item.Image600)
                                     .Resize(200, 200)
                                     .Get();

                    // Applied only if the item is still the current one, and then the refresh is
                    // forced so the art shows at once.
                    if (CurrentlyPlaying.Data == item)
                    {
                        _podcastArtImage = image;
                        UpdateCurrentlyInfo(true);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        // Shows the battery optimization prompt once, on API 23 or later, when the app is not
        // already exempt. The done flag is saved right after the dialog is shown, so it is not
        // asked again whatever the user picks.
        private void AskForDisableBatteryOptimizationIfNecessary()
        {
            try
            {
                if (SettingsService.AskForDisableBatteryOptimizationDone)
                {
                    return;
                }

                if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                {
                    return;
                }//api 23 = marshmallow

                var powerManager = Android.App.Application.Context.GetSystemService(global::Android.Content.Context.PowerService) as Android.OS.PowerManager;
                var packageName = Android.App.Application.Context.PackageName;

                var isIgnoringBatteryOptimizations = powerManager.IsIgnoringBatteryOptimizations(packageName);

                if (isIgnoringBatteryOptimizations)
                {
                    return;
                }

                // The dialog is hosted by the current MAUI activity; the positive button opens the
                // system exemption request for this package.
                Android.App.Activity context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

                Android.App.AlertDialog.Builder alert = new AlertDialog.Builder(context);

                alert.SetTitle(Translations.BatteryOptim_AskToDisableTitle);
                alert.SetMessage(Translations.BatteryOptim_AskToDisableContent);

                var tcs = new TaskCompletionSource<bool>();

                alert.SetPositiveButton(Translations.Global_IDoIt, (sender, args) =>
                {
                    try
                    {
                        ServiceLocatorPodcast.AnalyticsService.TrackAction("audioService", "Go to disable battery optimization");
                    }
                    catch
                    { }

                    try
                    {
                        Android.Content.Intent intent = new Intent();
                        intent.SetAction("android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS");
                        intent.SetData(Android.Net.Uri.Parse("package:" + packageName));
                        context.StartActivity(intent);
                    }
                    catch (Exception ex)
                    {
                        ErrorManagementService.RecordExceptionForAnalytic(ex, "DroidAudioService", "AskForDisableBatteryOptimizationIfNecessary yes code");
                    }
                });

                alert.SetNegativeButton(Translations.Global_NotNow, (sender, args) =>
                {
                    tcs.SetResult(false);
                });

                var dialog = alert.Show();
                alert.Dispose();

                // Reached only after Show returned; exceptions before this leave the flag unset.
                SettingsService.AskForDisableBatteryOptimizationDone = true;
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, "DroidAudioService", "AskForDisableBatteryOptimizationIfNecessary");
            }
        }

        // Drops a seek while preparing. Example: seeks to 100 and then 130 arrive close together;
        // if 130 stores itself before 100 takes the lock, 100 returns without seeking. The lock
        // covers only starting the seek, not waiting for it.
        protected override Task SeekToInternalAsync(int positionInSeconds)
        {
            // Written before taking the lock so a waiting older call can see a newer request.
            _lastSeekAsk = positionInSeconds;
            lock (_seekLock)
            {
                if (_isPreparing)
                {
                    return Task.CompletedTask;
                }

                if (_lastSeekAsk != positionInSeconds)
                {
                    return Task.CompletedTask;
                }

                // Active or user-paused playback shows as buffering until SeekAsync resolves the
                // final state.
                if (PlayingStatus == PlayingState.Loaded && IsReallyPaused ||
                    PlayingStatus == PlayingState.Playing)
                {
                    LocalPlayingStatus = PlayingState.WaitingForPlayerLoad;
                }

                if (CurrentlyPlaying?.Data!=null)
                {
                    CurrentlyPlaying.Data.CurrentPosition = positionInSeconds;
                }

                return _currentMediaEventManager?.SeekAsync(_mediaPlayer, positionInSeconds) ?? Task.CompletedTask;
            }
        }

        // CurrentlyPlaying is cleared before the lock. Under the lock it lets go of Wi-Fi
        // (delayed), gain, noisy receiver, audio focus and cast, then swaps in a fresh player with
        // a fresh event manager. Finally the session is cleared and deactivated and the art is
        // disposed.
        protected override void StopInternal()
        {
            CurrentlyPlaying = null;

            lock (_StopInternalLock)
            {
                ReleaseWifiLockIfNotPlayingAfterDelayAsync().FireAndForgetSafeAsync();

                _loudnessEnhancer?.SetEnabled(false);
                _loudnessEnhancer?.Dispose();
                _loudnessEnhancer = null;

                UnregisterNoisyReceiver();

                // On API 26 and later with a stored request, that request is abandoned; otherwise
                // focus taken with the legacy listener is abandoned.
                var am = (AudioManager)Android.App.Application.Context?.GetSystemService(Context.AudioService);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O && _audioFocusRequest != null)
                {
                    if (am != null)
                    {
                        am.AbandonAudioFocusRequest(_audioFocusRequest);
                    }
                    _audioFocusRequest = null;
                }
                else
                {
                    if (am != null)
                    {
                        am.AbandonAudioFocus(_audioListener);
                    }
                }

                if (IsCasting)
                {
                    CastService?.StopAsync().FireAndForgetSafeAsync();
                }

                var oldMediaPlayer = _mediaPlayer;

                // Cleared before the old player is released so seeks during the swap find no
                // manager and do nothing.
                _currentMediaEventManager = null;

                oldMediaPlayer?.Release();
                oldMediaPlayer?.Dispose();

                var newMediaPlayer = MediaPlayerFactory.Create();
                _mediaPlayer = newMediaPlayer;

                var localMediaEventManager = _currentMediaEventManager = new MediaPlayerEventManager(this);

                newMediaPlayer.SetListeners(this, localMediaEventManager);

                _mediaSession?.SetMetadata(null);

                if (_mediaSession != null)
                {
                    _mediaSession.Active = false;
                }

                _podcastArtImage?.Dispose();
                _podcastArtImage = null;

                StopForegroundServiceIfNotPlayingAfterDelayAsync().FireAndForgetSafeAsync();
            }
        }

        // After two minutes, leaves foreground and removes the notification unless the cast or the
        // local player is then playing or buffering.
        private async Task StopForegroundServiceIfNotPlayingAfterDelayAsync()
        {
            await Task.Delay(120000);

            if (IsCasting && (CastingPlayingStatus == PlayingState.Playing ||
                              CastingPlayingStatus == PlayingState.WaitingForPlayerLoad))
            {
                return;
            }

            if (IsCasting == false && (LocalPlayingStatus == PlayingState.Playing ||
                                       LocalPlayingStatus == PlayingState.WaitingForPlayerLoad))
            {
                return;
            }

            StopForeground(true);
        }

        // Acquires Wi-Fi and the noisy receiver, then compares the player position (ms) with the
        // stored position (s). Example: player at 61500 ms gives 61 against a stored 75, so it
        // seeks to 75. The seek and start are not awaited against each other.
        protected override async Task ResumeInternalAsync()
        {
            AcquireWifiLock();
            RegisterNoisyReceiver();

            var currentpos = await _mediaPlayer.CurrentPosition;
            if (currentpos / 1000 != CurrentlyPlayingPosition)
            {
                SeekToAsync(CurrentlyPlayingPosition).FireAndForgetSafeAsync();
            }

            _mediaPlayer.StartAsync();
        }

        // Converts milliseconds to whole seconds by truncation, e.g. 61999 gives 61; returns 0
        // with no player or on failure.
        protected override async Task<int> GetCurrentlyPlayingPositionInSecondsAsync()
        {
            if (_mediaPlayer == null)
            {
                return 0;
            }

            try
            {
                int currentPosition = await _mediaPlayer.CurrentPosition;
                return currentPosition / 1000;
            }
            catch (Exception)
            {
            }

            return 0;
        }

        protected override async Task<int> GetCurrentlyPlayingDurationInSecondsAsync()
        {
            if (_mediaPlayer == null)
            {
                return 0;
            }

            try
            {
                int duration = await _mediaPlayer.Duration;
                return duration / 1000;
            }
            catch (Exception)
            {
            }

            return 0;
        }

        // Killed is raised first. UpdateCurrentlyInfo still runs while the session exists.
        // Instance is cleared next.
        public override void OnDestroy()
        {
            RaiseKilled();

            base.OnDestroy();
            UpdateCurrentlyInfo();

            Instance = null;

            // Fields are nulled before releasing so other code reading them sees null rather than
            // a released player or session.
            var oldMediaPlayer = _mediaPlayer;
            var oldMediaSession = _mediaSession;

            _mediaPlayer = null;
            _mediaSession = null;

            oldMediaPlayer?.Release();
            oldMediaPlayer?.Dispose();
            oldMediaSession?.Dispose();

            ReleaseWifiLockIfNotPlayingAfterDelayAsync().FireAndForgetSafeAsync();
            _notificationManager?.Cancel(NOTIF_ID);
        }

        // Uses its own id so the player notification stays. A later successful start or seek
        // cancels it, and tapping it opens MainActivity with the player flag.
        private void DisplayErrorNotification(ErrorType error)
        {
            var intent = new Intent(Android.App.Application.Context, typeof(MainActivity));

            intent.PutExtra(OPEN_PLAYER_PARAM_NAME, true);
            // Request code 99 with the same MainActivity target as the constructor's intents, so
            // with UpdateCurrent they resolve to one PendingIntent.
            var pendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, 99, intent, PENDING_INTENT_FLAGS);

            var message = string.Format(Translations.CurrentlyPlaying_ErrorToast_ContentFormat, error);

            Notification.Builder eBuilder;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                DroidMessageService.EnsureChannelExists("ERROR", CHANNEL_ID_ERROR);
                eBuilder = new Notification.Builder(Android.App.Application.Context, CHANNEL_ID_ERROR);
            }
            else
            {
                eBuilder = new Notification.Builder(Android.App.Application.Context).SetDefaults(NotificationDefaults.None);
            }

            eBuilder.SetSmallIcon(Resource.Drawable.podcast_notification)
                    .SetContentTitle(Translations.CurrentlyPlaying_ErrorToast_Title)
                    .SetStyle(new Notification.BigTextStyle().BigText(message))
                    .SetContentText(message)
                    .SetVisibility(NotificationVisibility.Public)
                    .SetContentIntent(pendingIntent);

            if (_podcastArtImage != null)
            {
                eBuilder.SetLargeIcon(_podcastArtImage);
            }

            _notificationManager.Notify(NOTIF_ID_ERROR, eBuilder.Build());
        }

        //Set up the broadcast receiver for noisy audio
        private void RegisterNoisyReceiver()
        {
            // Each call creates and registers a new receiver; the field holds the most recent one.
            _myNoisyAudioStreamReceiver = new BecomingNoisyReceiver();
            RegisterReceiver(_myNoisyAudioStreamReceiver, _becomingNoisyIntentFilter);
        }

        // Failures are swallowed; the field is cleared only after a successful unregister.
        private void UnregisterNoisyReceiver()
        {
            try
            {
                if (_myNoisyAudioStreamReceiver != null)
                {
                    UnregisterReceiver(_myNoisyAudioStreamReceiver);
                    _myNoisyAudioStreamReceiver = null;
                }
            }
            catch (Exception)
            {
            }
        }


        // Focus listener for API 26 and later requests. While casting, focus events are ignored.
        // Gain resumes only if a transient loss paused active playback; a permanent loss pauses
        // with no later resume.
        public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
        {
            if (IsCasting)
            {
                //can't manage audioFocus while casting
                return;
            }

            switch (focusChange)
            {
                case AudioFocus.Gain:
                    if (_resumeOnFocusAgain)
                    {
                        _resumeOnFocusAgain = false;
                        ResumeAsync().FireAndForgetSafeAsync();
                    }
                    break;
                case AudioFocus.Loss:
                    Pause();
                    break;
                case AudioFocus.LossTransient:
                case AudioFocus.LossTransientCanDuck:
                    // Ducking is treated like a transient loss: pause now, resume on gain if audio
                    // was active.
                    _resumeOnFocusAgain = this.LocalPlayingStatus == PlayingState.Playing || this.LocalPlayingStatus == PlayingState.WaitingForPlayerLoad;
                    Pause();
                    break;
            }
        }


        // After 20 s, releases the lock unless the cast or local player is playing or buffering by
        // then.
        private async Task ReleaseWifiLockIfNotPlayingAfterDelayAsync()
        {
            // Returns at once only for an existing lock that is not held; with no lock yet it
            // still waits and then finds nothing to release.
            if (_wifiLock?.IsHeld == false)
            {
                return;
            }

            await Task.Delay(20000);

            if (IsCasting && (CastingPlayingStatus == PlayingState.Playing ||
                              CastingPlayingStatus == PlayingState.WaitingForPlayerLoad))
            {
                return;
            }

            if (IsCasting == false && (LocalPlayingStatus == PlayingState.Playing ||
                                       LocalPlayingStatus == PlayingState.WaitingForPlayerLoad))
            {
                return;
            }

            try
            {
                if (_wifiLock?.IsHeld == true)
                {
                    var wifi = _wifiLock;
                    wifi?.Release();
                }
            }
            catch (Exception)
            {

            }
        }

        // Creates a high-performance lock once and acquires it on every call. Errors surface as a
        // debug notification only when debug mode is on.
        private void AcquireWifiLock()
        {
            try
            {
                _wifiLock ??= _WifiManager?.CreateWifiLock(WifiMode.FullHighPerf, "PodcastTrackerWifiLock");
                _wifiLock?.Acquire();
            }
            catch (Exception ex)
            {
                if (SettingsService.IsDebugEnabled)
                {
                    var messageService = new DroidMessageService();
                    messageService.DisplayDebugNotificationAsync("Error acquiring wifi lock",
                                DateTime.Now.ToShortDateString() + " " + ex).FireAndForgetSafeAsync();
                }
            }
        }

        protected override bool IsPlayingFromLocalFile => _isPlayingFromLocalFile;

        // Maps the multiplication factor to millibel gain: (factor - 1) * 600, so 1.5 gives 300 mB
        // (3 dB) and 1.0 gives 0. A factor within 0.001 of zero disables the effect instead.
        public override async Task SetVolumeAmplificationAsync()
        {
            var mp = _mediaPlayer;
            if (mp == null)
            {
                return;
            }

            if (Math.Abs(SettingsService.VolumeIncreaseMultiplicationFactor) > 0.001)
            {
                var gain = (int)((SettingsService.VolumeIncreaseMultiplicationFactor - 1) * 600); // gain unit is millibel (1/100th of decibel)

                // A session id of 0 or less means the player has no session yet, so nothing is
                // attached; PlayAsyncInternal calls again after prepare.
                var audioSessionId = await mp.AudioSessionId;
                if (audioSessionId <= 0)
                {
                    return;
                }

                // The new effect is enabled before the old one is turned off and disposed.
                var oldEffect = _loudnessEnhancer;
                _loudnessEnhancer = new LoudnessEnhancer(audioSessionId);
                _loudnessEnhancer.SetTargetGain(gain);
                _loudnessEnhancer.SetEnabled(true);

                oldEffect?.SetEnabled(false);
                oldEffect?.Dispose();
            }
            else
            {
                _loudnessEnhancer?.SetEnabled(false);
            }
        }


        // Probes the path with a throwaway MediaPlayer; any failure setting the data source,
        // including a missing file, gives false.
        protected override async Task<bool> CanPlayLocalFileAsync(string localPath)
        {

            try
            {
                using (var mp = new MediaPlayer())
                {
                    try
                    {
                        await mp.SetDataSourceAsync(localPath);
                    }
                    catch(Java.IO.FileNotFoundException)
                    {
                        return false;
                    }                    
                    catch(System.IO.FileNotFoundException)
                    {
                        return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        // Each await is followed by checks that the item is still current and the player has not
        // been swapped. A newer play or a stop therefore ends this call quietly instead of
        // starting stale audio.
        protected override async Task PlayAsyncInternal(PlayQueueItem item)
        {
            try
            {
                // Set before anything else so seeks arriving during preparation are ignored.
                _isPreparing = true;

                RegisterNoisyReceiver();

                // True means focus was denied; playback stops here with an error state.
                var cantGetAudioFocus = TryToRequestAudioFocus();

                if (cantGetAudioFocus)
                {
                    SetOnError(ErrorType.AudioFocusDenied);
                    return;
                }

                // Positions 0 and 1 count as the start, where the podcast's skip setting applies,
                // e.g. 45 makes playback begin at 45 s.
                if (item.CurrentPosition <= 1)
                {
                    // We check if skipsecondFirst parameter is set inside podcast settings
                    var podcastSettings = await new GetPodcastSettingsLocalQuery(item.PodcastId).ExecuteAsync(CancellationToken.None);
                    if (podcastSettings.AutoSkipSecondsAtStart >= 1)
                    {
                        item.CurrentPosition = podcastSettings.AutoSkipSecondsAtStart;
                    }
                }

                var seekToInSeconds = item.CurrentPosition;
                CurrentlyPlayingPosition = seekToInSeconds;

                DownloadPodcastImageAsync(item).FireAndForgetSafeAsync();

                AcquireWifiLock();

                _mediaSession.Active = true;

                var mp = _mediaPlayer;

                await mp.SetWakeModeAsync();

                // Local playback needs both a local path and the downloaded flag; otherwise the
                // remote URL is streamed.
                var isPlayingFromLocalFile = !string.IsNullOrEmpty(item.LocalMediaUrl) && item.IsDownloaded;
                _isPlayingFromLocalFile = isPlayingFromLocalFile;
                var mediaUrl = isPlayingFromLocalFile ? item.LocalMediaUrl : item.MediaUrl;

                await mp.SetDataSourceAsync(mediaUrl);

                // Checked right after setting the source, since a newer item may have started
                // meanwhile.
                if (CurrentlyPlaying?.Data != item)
                {
                    // If current media is no longer the one we want to used. Abort
                    return;
                }

                if (mp != _mediaPlayer) //for example if the stop button is pressed
                {
                    return;
                }

                // First attempt runs before prepare without being awaited; the awaited call after
                // prepare covers a session id that was not ready yet.
                _ = SetVolumeAmplificationAsync();

                await mp.PrepareAsync();

                if (mp != _mediaPlayer)
                {
                    // If current media is no longer the one we want to used. Abort
                    return;
                }

                if (CurrentlyPlaying?.Data != item)
                {
                    // If current media is no longer the one we want to used. Abort
                    return;
                }

                await SetVolumeAmplificationAsync();

                // Cleared before the seek below, otherwise SeekToInternalAsync would drop it.
                _isPreparing = false;

                SetPlaybackSpeed(true);

                var duration = await mp.Duration;

                // Player duration in milliseconds becomes seconds on both the item and the
                // service, e.g. 1800500 gives 1800.
                item.Duration = CurrentlyPlayingDuration = duration / 1000;

                if (CurrentlyPlaying?.Data != item)
                {
                    // If current media is no longer the one we want to used. Abort
                    return;
                }

                // Seeks only within the known duration: 45 with 1800 seeks, while 2000 past 1800
                // starts from 0.
                if (seekToInSeconds > 0 && seekToInSeconds <= item.Duration)
                {
                    await SeekToInternalAsync(seekToInSeconds);
                    CurrentlyPlayingPosition = seekToInSeconds;
                }

                await mp.StartAsync();

                // Duration is read again after starting and stored again on the item and the
                // service.
                duration = await mp.Duration;

                item.Duration = CurrentlyPlayingDuration = duration / 1000;

                LocalPlayingStatus = PlayingState.Playing;

                _notificationManager.Cancel(NOTIF_ID_ERROR);

                // If the user paused during loading, playback is paused right after starting.
                if (IsReallyPaused)
                {
                    mp.Pause();
                }
            }
            catch (Exception ex)
            {
                ServiceLocatorPodcast.AnalyticsService.TrackAction("ERROR_PlayAsyncInternal", ex.ToString());
                ErrorManagementService.RecordExceptionForAnalytic(ex, "DroidAudioService", "PlayAsyncInternal");
                SetOnError(ErrorType.AudioManagerUnable);

                // The flag is cleared only when the failed item is still current, so a newer
                // play's preparation state is left alone.
                if (CurrentlyPlaying?.Data == item)
                {
                    _isPreparing = false;
                }
            }
        }

        // On API 26 and later builds a speech media request whose pause-when-ducked follows the
        // notification reaction setting, with this service as listener. Below that the legacy call
        // with AudioListener is used.
        public override bool TryToRequestAudioFocus()
        {

            var am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);

            AudioFocusRequest focusRequestResult;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var audioAttributes = new AudioAttributes.Builder()
                    ?.SetLegacyStreamType(Stream.Music)
                    ?.SetUsage(AudioUsageKind.Media)
                    ?.SetContentType(AudioContentType.Speech)
                    ?.Build();

                if (audioAttributes != null)
                {
                    _audioFocusRequest = new AudioFocusRequestClass.
                        Builder(AudioFocus.Gain)
                        .SetAudioAttributes(audioAttributes)
                        .SetWillPauseWhenDucked(SettingsService.SelectedNotificationReaction == NotificationReaction.Pause)
                        .SetOnAudioFocusChangeListener(this)
                        .Build();
                }

                focusRequestResult = am.RequestAudioFocus(_audioFocusRequest);
            }
            else
            {
                focusRequestResult = am.RequestAudioFocus(_audioListener, Stream.Music, AudioFocus.Gain);
            }

            // Inverted result: true means not granted.
            return focusRequestResult != AudioFocusRequest.Granted;
        }

        // Builds the session, media style, pending intents and notification actions once, and
        // points the callbacks at this instance.
        public DroidAudioService()
        {
            Instance = this;

            _notificationManager = (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);

            try
            {
                _WifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(Context.WifiService);
            }
            catch (Exception ex)
            {
                ex.WriteLineIfDebuggerAttached();
            }

            _mediaSessionCallback.TargetService = this;
            _audioListener.TargetService = this;


            var activityIntent = new Intent(Android.App.Application.Context, typeof(MainActivity));
            // Same request code and target as _pendingOpenIntent below, so with UpdateCurrent the
            // session activity intent also receives the player-page extra.
            var pendingActivityIntent = PendingIntent.GetActivity(Android.App.Application.Context, 99, activityIntent, PENDING_INTENT_FLAGS);

            _mediaSession = new MediaSession(Android.App.Application.Context, nameof(DroidAudioService));
            _mediaSession.SetSessionActivity(pendingActivityIntent);
            _mediaSession.SetCallback(_mediaSessionCallback);
            _mediaSession.SetFlags(MediaSessionFlags.HandlesMediaButtons | MediaSessionFlags.HandlesTransportControls);
            
            // The notification style is bound to this session so system media controls drive it.
            _mediaStyle = new Notification.MediaStyle().SetMediaSession(_mediaSession.SessionToken);

            try
            {
                _mediaStyle = _mediaStyle?.SetShowActionsInCompactView(1);
            }
            catch (Exception)
            {

            }

            var intent = new Intent(Android.App.Application.Context, typeof(MainActivity));

            intent.PutExtra(OPEN_PLAYER_PARAM_NAME, true);
            _pendingOpenIntent = PendingIntent.GetActivity(Android.App.Application.Context, 99, intent, PENDING_INTENT_FLAGS);

            // Each broadcast action uses a different request code (0, 5, 6, 3, 2). Otherwise the
            // intents would collapse into one PendingIntent and UpdateCurrent would overwrite the
            // action extra.
            var pauseIntent = new Intent(Android.App.Application.Context, typeof(NotificationBroadcastReceiver));
            pauseIntent.PutExtra(ACTION_PARAM_NAME, ACTION_PARAM_PAUSE);
            var pendingIntentPause = PendingIntent.GetBroadcast(Android.App.Application.Context, 0, pauseIntent, PENDING_INTENT_FLAGS);
            _pauseNotificationAction = new Notification.Action(Resource.Drawable.pause, Translations.Global_Pause, pendingIntentPause);

            var playIntent = new Intent(Android.App.Application.Context, typeof(NotificationBroadcastReceiver));
            playIntent.PutExtra(ACTION_PARAM_NAME, ACTION_PARAM_PLAY);
            var pendingIntentPlay = PendingIntent.GetBroadcast(Android.App.Application.Context, 5, playIntent, PENDING_INTENT_FLAGS);
            _playNotificationAction = new Notification.Action(Resource.Drawable.play, Translations.Global_Play, pendingIntentPlay);

            _backwardCustomMediaAction = new PlaybackState.CustomAction.Builder(ACTION_PARAM_BACKWARD, "Fast rewind", Resource.Drawable.podcastsbackward).Build();
            var backwardIntent = new Intent(Android.App.Application.Context, typeof(NotificationBroadcastReceiver));
            backwardIntent.PutExtra(ACTION_PARAM_NAME, ACTION_PARAM_BACKWARD);
            var pendingIntentBackward = PendingIntent.GetBroadcast(Android.App.Application.Context, 6, backwardIntent, PENDING_INTENT_FLAGS);
            _backwardNotificationAction = new Notification.Action(Resource.Drawable.podcastsbackward, Translations.Global_Stop, pendingIntentBackward);

            _forwardCustomMediaAction = new PlaybackState.CustomAction.Builder(ACTION_PARAM_FORWARD, "Fast forward", Resource.Drawable.podcastsforward).Build();
            var forwardIntent = new Intent(Android.App.Application.Context, typeof(NotificationBroadcastReceiver));
            forwardIntent.PutExtra(ACTION_PARAM_NAME, ACTION_PARAM_FORWARD);
            var pendingIntentForward = PendingIntent.GetBroadcast(Android.App.Application.Context, 3, forwardIntent, PENDING_INTENT_FLAGS);
            _forwardNotificationAction = new Notification.Action(Resource.Drawable.podcastsforward, Translations.Global_Stop, pendingIntentForward);

            var nextIntent = new Intent(Android.App.Application.Context, typeof(NotificationBroadcastReceiver));
            nextIntent.PutExtra(ACTION_PARAM_NAME, ACTION_PARAM_NEXT);
            var pendingIntentNext = PendingIntent.GetBroadcast(Android.App.Application.Context, 2, nextIntent, PENDING_INTENT_FLAGS);
            _nextNotificationAction = new Notification.Action(Resource.Drawable.next, Translations.Global_Stop, pendingIntentNext);

            // Publishes the session to media browser clients.
            SessionToken = _mediaSession.SessionToken;

            // Recording callbacks are registered on API 24 and later; their events arrive on the
            // main thread because the handler is null.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                var audioManager = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                var recordingCallback = new PodcastAudioRecordingCallback
                {
                    TargetService = this
                };
                audioManager.RegisterAudioRecordingCallback(recordingCallback, null);
            }
        }

        // Pauses playback while another app records and resumes afterwards if it did the pausing.
        internal class PodcastAudioRecordingCallback : AudioManager.AudioRecordingCallback
        {
            public bool IsRecording { get; set; }
            public bool IsPausedBecauseOfRecording { get; set; }

            /// <summary>
            /// Only the latest instance reacts; a new instance copies the recording flags from the
            /// previous one and disposes it.
            /// </summary>
            private static PodcastAudioRecordingCallback LastInstance { get; set; }

            public DroidAudioService TargetService { get; internal set; }


            /// <summary>
            /// Constructor used by the runtime when it wraps an existing Java object; it runs the
            /// same handover as the default one.
            /// </summary>
            public PodcastAudioRecordingCallback(nint javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            {
                Init();
            }

            public PodcastAudioRecordingCallback()
            {
                Init();
            }

            private void Init()
            {
                var old = LastInstance;
                LastInstance = this;

                if (old != null)
                {
                    IsPausedBecauseOfRecording = old.IsPausedBecauseOfRecording;
                    IsRecording = old.IsRecording;

                    old.Dispose();
                }
            }

            public override void OnRecordingConfigChanged(IList<AudioRecordingConfiguration> configs)
            {
                try
                {
                    // Events reaching a replaced instance are ignored.
                    if (LastInstance != this)
                    {
                        return;
                    }

                    if (configs == null)
                    {
                        return;
                    }

                    // Voice communication and voice recognition sources do not count, so calls and
                    // voice assistants do not pause; any other source, such as the microphone,
                    // does.
                    var realRecordDone = configs.Any(c => c.ClientAudioSource != AudioSource.VoiceCommunication && c.ClientAudioSource != AudioSource.VoiceRecognition);
                    IsRecording = realRecordDone;

                    if (realRecordDone)
                    {
                        var audioService = TargetService ?? ServiceLocatorPodcast.AudioService;
                        if (audioService == null)
                        {
                            return;
                        }

                        // Pauses only local playback that is playing or buffering, and remembers
                        // that it did.
                        if (!audioService.IsCasting && (audioService.PlayingStatus == PlayingState.Playing ||
                                                        audioService.PlayingStatus == PlayingState.WaitingForPlayerLoad))
                        {
                            IsPausedBecauseOfRecording = true;
                            audioService.Pause();
                        }
                    }
                    else
                    {
                        // Resumes only when the pause came from this callback.
                        if (IsPausedBecauseOfRecording)
                        {
                            var audioService = TargetService ?? ServiceLocatorPodcast.AudioService;
                            if (audioService == null)
                            {
                                return;
                            }

                            IsPausedBecauseOfRecording = false;
                            audioService.Play();
                        }
                    }

                    base.OnRecordingConfigChanged(configs);
                }
                catch (Exception)
                {
                }
            }
        }

        // One per player, created in StopInternal; forwards player errors and completion to the
        // service and awaits seek completion.
        class MediaPlayerEventManager : IMediaPlayerEventManager
        {
            private readonly DroidAudioService _targetService;
            private TaskCompletionSource<bool> _seekTcs;

            public MediaPlayerEventManager(DroidAudioService targetService)
            {
                _targetService = targetService;
            }
            public void OnErrorAction(ErrorType error)
            {
                _targetService.DisplayErrorNotification(error);
                _targetService.SetOnError(error);
            }

            public void OnCompletion()
            {
                var targetService = _targetService;
                if (targetService == null)
                {
                    return;
                }

                targetService.FinishedPlayingAsync(true).FireAndForgetSafeAsync();
            }

            /// <summary>
            /// A still-pending seek wait is finished with false, the seek is sent in milliseconds,
            /// and the completion signal is awaited. Afterwards the state is settled only if the
            /// same player is still current.
            /// </summary>
            public async Task SeekAsync(IMediaPlayer mediaPlayer, int posInSec)
            {
                _seekTcs?.TrySetResult(false);
                _seekTcs = new TaskCompletionSource<bool>();

                await mediaPlayer.SeekToAsync(posInSec * 1000);
                await Task.WhenAny(_seekTcs.Task, Task.Delay(15000)); // a seek the player never completes does not hold its caller

                // Playing after the seek becomes Playing and clears the error notification; a user
                // pause then turns it back to Loaded.
                if (_targetService?._mediaPlayer == mediaPlayer)
                {
                    var isPlaying = await mediaPlayer.IsPlaying;
                    if (isPlaying)
                    {
                        _targetService.LocalPlayingStatus = PlayingState.Playing;
                        _targetService._notificationManager.Cancel(NOTIF_ID_ERROR);
                    }
                }

                if (_targetService?._mediaPlayer == mediaPlayer && _targetService.IsReallyPaused)
                {
                    _targetService.LocalPlayingStatus = PlayingState.Loaded;
                    _targetService._notificationManager.Cancel(NOTIF_ID_ERROR);
                }
            }

            public void OnSeekCompleted()
            {
                _seekTcs?.TrySetResult(true);
            }
        }

        // Receives transport controls from the session: buttons, car clients and voice commands.
        class MediaSessionCallback : MediaSession.Callback
        {
            public DroidAudioService TargetService { get; internal set; }


            /// <summary>
            /// Handles the custom action ids published in the playback state, plus next; other ids
            /// are ignored.
            /// </summary>
            public override void OnCustomAction(string action, Bundle extras)
            {
                System.Diagnostics.Debug.WriteLine($"OnCustomAction action {action}");

                if (action == ACTION_PARAM_BACKWARD)
                {
                    OnRewind();
                    return;
                }

                if (action == ACTION_PARAM_FORWARD)
                {
                    OnFastForward();
                    return;
                }

                if (action == ACTION_PARAM_NEXT)
                {
                    OnSkipToNext();
                    return;
                }
            }

            public override void OnPause()
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnPause");
                    TargetService?.Pause();
                }
                catch (System.Exception)
                {

                }

                base.OnPause();
            }

            public override bool OnMediaButtonEvent(Intent mediaButtonIntent)
            {
                System.Diagnostics.Debug.WriteLine($"OnMediaButtonEvent from Android");
                return base.OnMediaButtonEvent(mediaButtonIntent);
            }

            /// <summary>
            /// Resumes only when an item is current; otherwise nothing starts.
            /// </summary>
            public override void OnPlay()
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnPlay");
                    if (TargetService?.CurrentlyPlaying != null)
                    {
                        TargetService.ResumeAsync().FireAndForgetSafeAsync();
                    }
                }
                catch (Exception)
                {
                    SetErrorOnPlaybackState();
                }

                base.OnPlay();
            }

            public override void OnPlayFromSearch(string query, Bundle extras)
            {
                System.Diagnostics.Debug.WriteLine($"OnPlayFromSearch : {query}");
                PlayFromSearchAsync(query).FireAndForgetSafeAsync();
            }



            /// <summary>
            /// With no saved podcasts, plays from the top chart. Otherwise each query word credits
            /// the first podcast whose title contains it, ignoring case. Example: with "daily tech
            /// news" and titles "Tech Daily" and "News Hour", Tech Daily scores 2 and wins, and its
            /// latest episode plays.
            /// </summary>
            private static async Task PlayFromSearchAsync(string query)
            {
                try
                {
                    Setup.Init(true, true);

                    ServiceLocatorPodcast.MessageService.DisplayToastAsync("Starting play from search for : " + query).FireAndForgetSafeAsync();

                    var audioServiceClosure = ServiceLocatorPodcast.AudioService;

                    if (SettingsService.HowMuchPodcast <= 0)
                    {
                        await PlaySomethingFromTopPodcastAsync();
                        return;
                    }

                    var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();

                    // Words are split on single spaces; empty pieces from double spaces are kept.
                    var keywords = query.Split(' ');
                    var podcastKeywordCount = podcasts.ToDictionary(p => p.Id, p => 0);

                    foreach (var subQuery in keywords)
                    {
                        var matching = podcasts.FirstOrDefault(p => p.Title.IndexOf(subQuery, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (matching != null)
                        {
                            podcastKeywordCount[matching.Id]++;
                        }
                    }

                    // Podcasts with no matching word are dropped; the highest count wins, and null
                    // means no match.
                    var matchingPodcastId = podcastKeywordCount
                        .Where(kvp => kvp.Value > 0)
                        .OrderByDescending(kvp => kvp.Value)
                        .Select(kvp => kvp.Key)
                        .FirstOrDefault();

                    Podcast matchingPodcast = null;
                    if (matchingPodcastId != null)
                    {
                        matchingPodcast = podcasts.FirstOrDefault(p => p.Id == matchingPodcastId);
                    }

                    if (matchingPodcast != null)
                    {
                        var latest = await new GetLatestsEpisodesOfPodcastLocalQuery(matchingPodcast.Id, 1, true).ExecuteAsync();
                        if (latest.Any())
                        {
                            await audioServiceClosure.PlayAsync(new PlayQueueItem(matchingPodcast, latest.First(), false));
                        }
                        else
                        {
                            await PlaySomethingAsync();
                        }
                    }
                    else
                    {
                        await PlaySomethingAsync();
                    }
                }
                catch (Exception ex)
                {
                    ErrorManagementService.DisplayErrorAsync(ex).FireAndForgetSafeAsync();
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "MediaSessionCallback", "OnPlayFromSearch");
                    SetErrorOnPlaybackState();
                }
            }

            /// <summary>
            /// Marks the service in error and posts an error playback state at position 0.
            /// </summary>
            private static void SetErrorOnPlaybackState()
            {
                DroidAudioService.Instance.SetOnError(ErrorType.AudioManagerUnable);

                using var stateBuilder = new PlaybackState.Builder();
                using var playError = stateBuilder.SetState(PlaybackStateCode.Error, 0, 1.0f)
                    ?.SetErrorMessage(Translations.Global_Toast_Error)?.Build();
                DroidAudioService.Instance?._mediaSession?.SetPlaybackState(playError);
            }

            /// <summary>
            /// Plays the queue if it has items. Otherwise it takes the chart for the UI language,
            /// falling back to US. The first of 30 top podcasts that has episodes gets its newest
            /// played and the others of its 20 newest added after the current one. Returns false
            /// when none has episodes.
            /// </summary>
            private static async Task<bool> PlaySomethingFromTopPodcastAsync()
            {
                var audioServiceClosure = ServiceLocatorPodcast.AudioService;
                if (audioServiceClosure == null)
                {
                    return false;
                }

                if (audioServiceClosure?.PlayQueue?.Any() == true)
                {
                    //if a podcast was queued... play that one !
                    audioServiceClosure.Play();
                    return true;
                }

                var availableLanguages = Constants.AvailableLanguages;

                AvailableLanguage language;

                try
                {
                    //we need to setup the app before using the current culture
                    App.SetupLanguage();
                    // English maps to the US chart code.
                    var languageCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName?.ToUpper();
                    if (languageCode == "EN")
                    {
                        languageCode = "US";
                    }

                    language = availableLanguages.FirstOrDefault(it => it.Code == languageCode);
                }
                catch (Exception)
                {
                    language = availableLanguages.FirstOrDefault(it => it.Code == "US");
                }

                if (language == null)
                {
                    language = availableLanguages.FirstOrDefault(it => it.Code == "US");
                }

                // The empty string is passed as the genre argument.
                var top30Podcasts = await new GetTopPodcastInGenreQuery("", language.Code, 30).ExecuteAsync();

                foreach (var p in top30Podcasts)
                {
                    var itunesId = PodcastDetailsViewModel.ExtractItunesId(p.Id);

                    var podcastsFound = await new GetPodcastFeedUrlFromIdQuery(itunesId).ExecuteAsync();
                    var podcast = podcastsFound.First();

                    var topEpisodes = await new GetEpisodesListQuery(podcast, Domain.Enums.EpisodesSortChoice.DateDsc, 0, 20).ExecuteAsync();

                    if (topEpisodes.Any() == true)
                    {
                        await audioServiceClosure.PlayAsync(new PlayQueueItem(podcast, topEpisodes.First(), false));

                        if (topEpisodes.Count > 1)
                        {
                            //Then we add the other episodes
                            foreach (var item in topEpisodes.Skip(1))
                            {
                                await audioServiceClosure.PlayAfterCurrentAsync(new PlayQueueItem(podcast, item, false));
                            }
                           
                        }

                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Plays the current item or the queue if either exists. Otherwise it picks from local
            /// episodes, falling back from the filtered list to the full one and then to the top
            /// chart.
            /// </summary>
            private static async Task PlaySomethingAsync()
            {
                var audioService = ServiceLocatorPodcast.AudioService;

                if (audioService == null)
                {
                    return;
                }

                if (audioService.CurrentlyPlaying != null || audioService?.PlayQueue?.Any() == true)
                {
                    audioService.Play();
                    return;
                }

                //lets find something to play 
                var allPodcast = await new GetAllPodcastLocalQuery().ExecuteAsync();
                var podcastsDic = allPodcast.ToDictionary(p => p.Id, p => p);

                // The query with true is tried first; its empty result falls back to the query
                // with false.
                var episodes = await new GetAllEpisodesListLocalQuery(true).ExecuteAsync();

                if (episodes.Any() != true)
                {
                    episodes = await new GetAllEpisodesListLocalQuery(false).ExecuteAsync();
                }

                if (episodes.Any() != true)
                {
                    PlaySomethingFromTopPodcastAsync().FireAndForgetSafeAsync();
                    return;
                }

                var latestEpisode = episodes.First();

                if (podcastsDic.TryGetValue(latestEpisode.PodcastId, out var podcast))
                {
                    await audioService.PlayAsync(new PlayQueueItem(podcast, latestEpisode, false));
                }

                // The first ten episodes of the list are added to the queue, each only if its
                // podcast is known.
                foreach (var item in episodes.Take(10))
                {
                    if (podcastsDic.TryGetValue(item.PodcastId, out var p))
                    {
                        await audioService.AddToQueueAsync(new PlayQueueItem(p, item, false));
                    }
                }

            }

            /// <summary>
            /// The media id is the episode Guid handed out by OnLoadChildren. The episode and its
            /// podcast are looked up locally and played through the episode view model; a missing
            /// one gives a not-found toast.
            /// </summary>
            public override async void OnPlayFromMediaId(string mediaId, Bundle extras)
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine($"OnPlayFromMediaId from Android");
                    Setup.Init(true, true);

                    var episode = await new GetPodcastEpisodeLocalQuery(mediaId).ExecuteAsync();
                    if (episode == null)
                    {
                        ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Global_EpisodeNotFound).FireAndForgetSafeAsync();
                        return;
                    }

                    var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();

                    var podcast = podcasts.FirstOrDefault(p => p.Id == episode.PodcastId);

                    if (podcast == null)
                    {
                        ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Global_EpisodeNotFound).FireAndForgetSafeAsync();
                        return;
                    }

                    var viewModel = new PodcastEpisodeViewModel(
                        parent: podcast,
                        episode: episode,
                        isDownloaded: false);

                    await viewModel.PlayAsync(true);
                }
                catch (Exception ex)
                {
                    ErrorManagementService.DisplayErrorAsync(ex).FireAndForgetSafeAsync();
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "MediaSessionCallback", "OnPlayFromMediaId");
                }

                base.OnPlayFromMediaId(mediaId, extras);
            }

            /// <summary>
            /// Stop from the session is handled as a pause, so the player and current item are
            /// kept.
            /// </summary>
            public override void OnStop()
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnStop");
                    TargetService?.Pause();
                }
                catch (System.Exception)
                {

                }
                base.OnStop();
            }

            public override void OnSeekTo(long pos)
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnSeekTo");
                    // Session position arrives in milliseconds and is turned into whole seconds.
                    TargetService.SeekToAsync((int)pos / 1000).FireAndForgetSafeAsync();
                }
                catch (Exception)
                {

                }

                base.OnSeekTo(pos);
            }

            public override void OnRewind()
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnRewind");
                    // Session rewind and fast-forward move a fixed 30 s, while the notification
                    // actions use the step settings.
                    TargetService?.SeekToAsync(TargetService.CurrentlyPlayingPosition - 30).FireAndForgetSafeAsync();
                }
                catch (Exception)
                {

                }

                base.OnRewind();
            }

            public override void OnFastForward()
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnFastForward");
                    TargetService?.SeekToAsync(TargetService.CurrentlyPlayingPosition + 30).FireAndForgetSafeAsync();
                }
                catch (Exception)
                {

                }

                base.OnFastForward();
            }

            public override void OnSkipToNext()
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine("OnSkipToNext");
                    TargetService.SkipToNext().FireAndForgetSafeAsync();
                }
                catch (Exception)
                {

                }

                base.OnSkipToNext();
            }
        }

        // Stores the time of the action in _LastActionFromNotificationCenter, then dispatches; an
        // unknown action only updates that time.
        internal void ManageActionFromNotification(string action)
        {
            _LastActionFromNotificationCenter = DateTime.UtcNow;
            switch (action)
            {
                case ACTION_PARAM_PAUSE:
                    Pause();
                    break;
                case ACTION_PARAM_NEXT:
                    SkipToNext().FireAndForgetSafeAsync();
                    break;
                case ACTION_PARAM_PLAY:
                    ResumeAsync().FireAndForgetSafeAsync();
                    break;
                case ACTION_PARAM_FORWARD:

                    System.Diagnostics.Debug.WriteLine("OnFastForward");
                    this.SeekToAsync(CurrentlyPlayingPosition + SettingsService.FastForwardStepInSeconds).FireAndForgetSafeAsync();
                    break;
                case ACTION_PARAM_BACKWARD:
                    System.Diagnostics.Debug.WriteLine("OnRewind");
                    this.SeekToAsync(CurrentlyPlayingPosition - SettingsService.FastBackwardStepInSeconds).FireAndForgetSafeAsync();
                    break;
            }
        }

        #region Android auto

        // No platform work before the base initialization.
        protected override void BeginPlatformInit()
        {

        }

        // Fetches art for the item restored during initialization.
        protected override void FinishPlatformInit()
        {
            DownloadPodcastImageAsync(CurrentlyPlaying?.Data).FireAndForgetSafeAsync();
        }

        // Every client gets the same root, with browsable children shown as a grid.
        public override MediaBrowserService.BrowserRoot OnGetRoot(string clientPackageName, int clientUid,
            Bundle rootHints)
        {
            Bundle extras = new Bundle();
            extras.PutBoolean(CONTENT_STYLE_SUPPORTED, true);
            extras.PutInt(CONTENT_STYLE_BROWSABLE_HINT, CONTENT_STYLE_GRID_ITEM_HINT_VALUE);
            return new MediaBrowserService.BrowserRoot(MY_MEDIA_ROOT_ID, extras);
        }

        // Detach lets the result be sent after the awaits. The root yields one browsable grid item
        // per podcast, sorted by sort title. Any other id yields up to 300 latest episodes of that
        // podcast as playable items keyed by Guid.
        public override async void OnLoadChildren(string parentId, MediaBrowserService.Result result)
        {
            if (parentId == MY_MEDIA_ROOT_ID)
            {
                // Must come before the first await, or the framework expects the result
                // synchronously.
                result.Detach();

                var infoOnHome = await new GetInfoOnHomeLocalQuery().ExecuteAsync();

                var mediaItems = new JavaList<MediaBrowser.MediaItem>();

                foreach (var item in infoOnHome.OrderBy(i => i.PodcastTitleForSort))
                {
                    // 0 or fewer uses the no-episode text, 1 the singular format, more the plural
                    // with "s"; e.g. 3 gives the plural format filled with 3 and "s".
                    var episodesLeft = item.EpisodeLeft <= 0
                        ? Translations.Podcast_Home_NoEpisodeToListen
                        : string.Format(
                            item.EpisodeLeft == 1
                                ? Translations.Podcast_Home_HowMuchToSeeFormat
                                : Translations.Podcast_Home_HowMuchToSeeFormatPlural,
                            item.EpisodeLeft,
                            item.EpisodeLeft > 1 ? "s" : string.Empty
                        );

                    var extras = new Bundle();

                    extras.PutInt(CONTENT_STYLE_BROWSABLE_HINT, CONTENT_STYLE_GRID_ITEM_HINT_VALUE);

                    var builder = new MediaDescription.Builder()
                        .SetTitle(item.PodcastTitle)
                        .SetSubtitle(episodesLeft)
                        .SetDescription(episodesLeft)
                        .SetExtras(extras)
                        .SetMediaId(item.PodcastId);

                    // The image URL becomes the icon URI; a parse failure leaves the item without
                    // an icon.
                    if (!string.IsNullOrEmpty(item.Image600))
                    {
                        try
                        {
                            var iconUri = Android.Net.Uri.Parse(item.Image600);

                            builder?.SetIconUri(iconUri);
                        }
                        catch
                        { }
                    }

                    var metadata = builder?.Build();
                    var mediaItem = new MediaBrowser.MediaItem(metadata, MediaItemFlags.Browsable);
                    mediaItems.Add(mediaItem);
                }

                result.SendResult(mediaItems);
            }
            else
            { //Get the episodes from a podcast

                result.Detach();

                // Here parentId is a podcast id taken from a root item's media id.
                var podcastEpisodes = await new GetLatestsEpisodesOfPodcastLocalQuery(parentId, 300, true).ExecuteAsync();

                var mediaItems = new JavaList<MediaBrowser.MediaItem>();

                foreach (var item in podcastEpisodes)
                {
                    var builder = new MediaDescription.Builder()
                        .SetTitle(item.Title)
                        .SetSubtitle(item.Subtitle)
                        .SetDescription(item.Description)
                        .SetMediaId(item.Guid);

                    if (!string.IsNullOrEmpty(item.MediaUrl))
                    {
                        try
                        {
                            var mediaUri = Android.Net.Uri.Parse(item.MediaUrl);
                            builder.SetMediaUri(mediaUri);
                        }
                        catch
                        {
                            //oops something wrong with the url
                        }
                    }

                    var metadata = builder.Build();
                    var mediaItem = new MediaBrowser.MediaItem(metadata, MediaItemFlags.Playable);
                    mediaItems.Add(mediaItem);
                }

                result.SendResult(mediaItems);
            }
        }

        #endregion

    }
}
