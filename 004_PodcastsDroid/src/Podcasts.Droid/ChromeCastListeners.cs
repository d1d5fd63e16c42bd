/*
 * Connects a Cast session to the app's audio service. PodcastSessionManagerListener reacts to
 * session start, resume and end by setting IsCasting. On start or resume it attaches one progress
 * listener and one status listener to the session's RemoteMediaClient. On start it also hands
 * playback to the remote device. ChromeCastProgressListener pushes position and duration to the
 * service in whole seconds. ChromeCastRemoteMediaClientListener maps the remote player's state to
 * CastingPlayingStatus and reports the end of an episode.
 */
using Android.Gms.Cast;
using Android.Gms.Cast.Framework;
using Android.Gms.Cast.Framework.Media;
using Android.Runtime;
using Android.Widget;
using Podcasts.Helpers;
using Podcasts.Services;

namespace Podcasts.Droid
{
    public class ChromeCastProgressListener : Java.Lang.Object, RemoteMediaClient.IProgressListener
    {
        public ChromeCastProgressListener(IAudioService targetService)
        {
            TargetService = targetService;
        }

        private IAudioService TargetService { get; set; }
        /// <summary>
        /// Both values arrive in milliseconds and are truncated to seconds, so 61500 ms gives 61.
        /// The position update task is not awaited, so the duration is set without waiting for it.
        /// </summary>
        public void OnProgressUpdated(long progressMs, long durationMs)
        {
            _ = TargetService.UpdateWithNewCurrentlyPlayingPositionAsync((int)(progressMs / 1000));
            TargetService.CurrentlyPlayingDuration = (int)(durationMs / 1000);
        }
    }

    public class ChromeCastRemoteMediaClientListener : Java.Lang.Object, RemoteMediaClient.IListener
    {
        /// <summary>
        /// This is the same client the listener is registered on, so the status flags read in
        /// OnStatusUpdated describe the session that raised the event.
        /// </summary>
        private readonly RemoteMediaClient? _mediaClient;
        public ChromeCastRemoteMediaClientListener(RemoteMediaClient mediaClient)
        {
            _mediaClient = mediaClient;
        }

        private IAudioService? _targetService;
        /// <summary>
        /// Set once a finished-playing call has been made for the current idle period, so repeated
        /// idle status events trigger FinishedPlayingAsync only once.
        /// </summary>
        private bool _mediaFinishedSent;

        /// <summary>
        /// Resolved lazily from the service locator on first use. If the locator returns null, the
        /// field stays null and the lookup runs again on the next access.
        /// </summary>
        private IAudioService? TargetService
        {
            get
            {
                if (_targetService == null)
                {
                    _targetService = ServiceLocatorPodcast.AudioService;
                }
                return _targetService;
            }
        }

        public void OnAdBreakStatusUpdated()
        {
        }

        public void OnMetadataUpdated()
        {
        }

        public void OnPreloadStatusUpdated()
        {
        }

        public void OnQueueStatusUpdated()
        {
        }

        public void OnSendingRemoteMediaRequest()
        {
        }

        /// <summary>
        /// The checks run in a fixed priority: buffering, then paused, then playing. The finished
        /// case is reached only when none of those flags is set, the player is idle, and the idle
        /// reason is "finished".
        /// </summary>
        public void OnStatusUpdated()
        {
            IAudioService? audioService = TargetService;
            if (audioService == null)
            {
                return;
            }

            if (_mediaClient!.IsBuffering)
            {
                audioService.CastingPlayingStatus = PlayingState.Buffering;
            }
            else if (_mediaClient!.IsPaused)
            {
                audioService.CastingPlayingStatus = PlayingState.Paused;
            }
            else if (_mediaClient!.IsPlaying)
            {
                audioService.CastingPlayingStatus = PlayingState.Playing;
                _mediaFinishedSent = false;
            }
            else if (_mediaClient?.MediaStatus?.PlayerState == MediaStatus.PlayerStateIdle &&
                     _mediaClient?.MediaStatus?.IdleReason == MediaStatus.IdleReasonFinished &&
                    !_mediaFinishedSent)
            {
                _mediaFinishedSent = true;
                _ = audioService.FinishedPlayingAsync(true);
            }
            // Any state other than idle re-arms the flag, so the next episode that finishes on the
            // receiver is reported again.
            if (_mediaClient?.MediaStatus?.PlayerState != MediaStatus.PlayerStateIdle)
            {
                //Setting back to false, handling multiple occurences of the same event
                _mediaFinishedSent = false;
            }
        }
    }

    public class PodcastSessionManagerListener : Java.Lang.Object, ISessionManagerListener
    {
        public PodcastSessionManagerListener()
        {
        }

        /// <summary>
        /// Must be assigned before the session manager delivers events, because every handler that
        /// uses it dereferences it without a check.
        /// </summary>
        public IAudioService TargetService { get; set; }
        public void OnSessionEnded(Java.Lang.Object session, [GeneratedEnum] int error)
        {
            TargetService.IsCasting = false;
            Toast.MakeText(global::Android.App.Application.Context, "Session ended", ToastLength.Short)?.Show();
        }

        public void OnSessionEnding(Java.Lang.Object session)
        {
        }

        public void OnSessionResumeFailed(Java.Lang.Object session, [GeneratedEnum] int error)
        {
            TargetService.IsCasting = false;
        }

        public void OnSessionResumed(Java.Lang.Object session, bool wasSuspended)
        {
            TargetService.IsCasting = true;
            if (session is CastSession castSession)
            {
                MainActivity.ComputeCastPlayingState(castSession.RemoteMediaClient);
                // Uses a 1000 ms progress interval on resume, while a fresh start uses 500 ms.
                castSession.RemoteMediaClient.AddProgressListener(new ChromeCastProgressListener(TargetService), 1000);
                castSession.RemoteMediaClient.AddListener(new ChromeCastRemoteMediaClientListener(castSession.RemoteMediaClient));
            }
        }

        public void OnSessionResuming(Java.Lang.Object session, string sessionId)
        {
        }

        public void OnSessionStartFailed(Java.Lang.Object session, [GeneratedEnum] int error)
        {
        }

        public void OnSessionStarted(Java.Lang.Object session, string sessionId)
        {
            // Read before IsCasting is set. It records whether local playback was playing or
            // buffering at that moment, and the value is passed to StartPlayingToRemoteCastAsync.
            var encoreOn = TargetService.PlayingStatus == PlayingState.Buffering || TargetService.PlayingStatus == PlayingState.Playing;
            Toast.MakeText(global::Android.App.Application.Context, "Session started", ToastLength.Short).Show();
            TargetService.IsCasting = true;
            if (session is CastSession castSession)
            {
                MainActivity.ComputeCastPlayingState(castSession.RemoteMediaClient);

                castSession.RemoteMediaClient.AddProgressListener(new ChromeCastProgressListener(TargetService), 500);
                castSession.RemoteMediaClient.AddListener(new ChromeCastRemoteMediaClientListener(castSession.RemoteMediaClient));

                // The remote start runs without being awaited, so the callback returns at once.
                TaskUtilities
                    .FireAndForgetSafeAsync(Services.DroidCastService.StartPlayingToRemoteCastAsync(castSession, encoreOn), null);
            }
        }

        public void OnSessionStarting(Java.Lang.Object session)
        {
        }

        public void OnSessionSuspended(Java.Lang.Object session, [GeneratedEnum] int reason)
        {
        }
    }
}
