/*
 * Wraps the Google Cast framework so the podcast app can play, pause, seek, stop and change volume
 * on a cast device. Each operation first awaits GetSharedInstanceAsync, which reuses a cached
 * CastContext while it is connected and otherwise fetches it again. The operation then acts on the
 * current session's remote media client and stays silent when any link in that chain is null. The
 * connected device name is refreshed every four seconds by a background loop, on each property
 * read and after play, pause or refresh. Loads of the name are serialized by an async lock and
 * published through change notification.
 */
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Gms.Cast;
using Android.Gms.Cast.Framework;
using Android.Gms.Cast.Framework.Media;
using Android.Gms.Common.Images;
using Android.Gms.Extensions;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Java.Util.Concurrent;
using Podcasts.AsyncHelpers;
using Podcasts.Droid.Services;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.MVVM;
using Podcasts.Services;
using System;
using System.Threading.Tasks;
using BroadcastReceiver = Android.Content.BroadcastReceiver;


namespace Podcasts.Droid.Services
{
    public class DroidCastService : BindableBase, ICastService
    {
        /// <summary>
        /// Fallback device name, used when casting is unsupported or the current session reports no
        /// friendly name.
        /// </summary>
        private const string DEFAULT_DEVICE_NAME = "Google Home";

        public bool IsSupported { get; private set; }
        /// <summary>
        /// Starts at the fallback and is replaced only by LoadConnectedDeviceNameAsync, which
        /// raises the change notification for ConnectedDeviceName.
        /// </summary>
        string _ConnectedDeviceName = DEFAULT_DEVICE_NAME;
        /// <summary>
        /// Serializes name loads, since the getter, the refresh loop, play, pause and refresh can
        /// all start a load at once.
        /// </summary>
        readonly AsyncLock _LoadConnectedDeviceNameAsyncLock = new AsyncLock();

        public string ConnectedDeviceName
        {
            // Returns the cached name at once and starts a background reload, so the newer name
            // reaches bindings later through the property-change event.
            get
            {
                if (!IsSupported)
                    return DEFAULT_DEVICE_NAME;

                TaskUtilities.FireAndForgetSafeAsync(LoadConnectedDeviceNameAsync());

                return _ConnectedDeviceName;
            }
        }
        /// <summary>
        /// Cached context, reused only while its cast state is Connected; it is cleared by refresh,
        /// stop and stop-casting to force a new fetch.
        /// </summary>
        Android.Gms.Cast.Framework.CastContext _previousCastContextInstance;
        /// <summary>
        /// Single-thread executor handed to CastContext.GetSharedInstance for its initialization
        /// work.
        /// </summary>
        readonly IExecutorService _castContextExecutor = Executors.NewSingleThreadExecutor();

        IAudioService _targetService;
        /// <summary>
        /// Resolved lazily on first use.
        /// </summary>
        IAudioService TargetService => _targetService ?? (_targetService = ServiceLocatorPodcast.AudioService);

        public DroidCastService()
        {
            Instance = this;

            try
            {
                // Set before the context is requested because a failed request inside
                // GetSharedInstanceAsync calls NotSupported, which turns it back to false.
                IsSupported = true;
                _ = GetSharedInstanceAsync();
                RaisePropertyChanged(nameof(IsSupported));
            }
            catch (Exception ex)
            {
                ex.WriteLineIfDebuggerAttached();
                IsSupported = false;
            }

            // The loop runs for the life of the process, whatever the outcome above.
            TaskUtilities.FireAndForgetSafeAsync(LoopConnectedDeviceRefreshAsync());
        }

        async Task LoopConnectedDeviceRefreshAsync()
        {
            while (true)
            {
                try
                {
                    // Wait four seconds between polls; an exception in one pass is logged and the
                    // loop continues.
                    await Task.Delay(4_000);

                    if (IsSupported)
                        await LoadConnectedDeviceNameAsync();
                }
                catch (Exception ex)
                {
                    ex.WriteLineIfDebuggerAttached();
                }
            }
        }

        async Task LoadConnectedDeviceNameAsync()
        {
            using (var releaser = await _LoadConnectedDeviceNameAsyncLock.LockAsync())
            {
                var castContext =
                    await GetSharedInstanceAsync();
                // Any null along the session chain yields null, so with no session the name falls
                // back to the default.
                var friendlyName =
                    castContext?.SessionManager?.CurrentCastSession?.CastDevice?.FriendlyName;
                string deviceName =
                    string.IsNullOrEmpty(friendlyName)
                        ? DEFAULT_DEVICE_NAME
                        : friendlyName;
                SetProperty(ref _ConnectedDeviceName, deviceName, nameof(ConnectedDeviceName));
            }
        }

        /// <summary>
        /// This method completes the cast context an control initialization 
        /// </summary>
        /// <returns>The shared instance async.</returns>
        async Task<CastContext> GetSharedInstanceAsync()
        {
            try
            {
                // Reading CastState on a stale instance can throw; the catch below drops the cache
                // and falls through to a fresh fetch.
                if (_previousCastContextInstance != null&&  _previousCastContextInstance.CastState == Android.Gms.Cast.Framework.CastStates.Connected)
                    return _previousCastContextInstance;
            }
            catch (Exception e)
            {
                e.WriteLineIfDebuggerAttached();
                _previousCastContextInstance = null;
            }

            try
            {
                var task = CastContext.GetSharedInstance(Android.App.Application.Context, _castContextExecutor);

                // On any failure the catch marks casting unsupported and the method returns null,
                // which callers handle with null-conditional chains.
                _previousCastContextInstance = (await task) as CastContext;
                return _previousCastContextInstance;
            }
            catch (Exception e)
            {
                NotSupported();
            }

            return null;
        }

        CancellationTokenSource _volumeCancellationTokenSource;

        public async Task PlayAsync()
        {
            try
            {
                var context = await GetSharedInstanceAsync();
                var remoteMediaClient = context?.SessionManager?.CurrentCastSession?.RemoteMediaClient;

                // Acts only when not already playing, so repeated calls do nothing.
                if (remoteMediaClient != null && !remoteMediaClient.IsPlaying)
                {
                    // With nothing loaded on the receiver, the local episode is loaded with
                    // autoplay; otherwise the loaded item resumes.
                    if (remoteMediaClient.CurrentItem == null)
                        await StartPlayingToRemoteCastAsync(context.SessionManager?.CurrentCastSession, true);
                    else
                        _ = await remoteMediaClient.PlayAsync();

                    TaskUtilities.FireAndForgetSafeAsync(LoadConnectedDeviceNameAsync());
                }
            }

            // This was thrown from the user clicking on the castWidget before the remote content was loaded
            // - as a workaround, store a copy of the 'CastContext'
            catch (NullReferenceException ex)
            {
            }
        }

        /// <summary>
        /// Builds Cast media info from the audio service's current episode and loads it on the
        /// session, starting at the episode's saved position. Any error is shown as a short toast
        /// instead of being thrown.
        /// </summary>
        public static async Task StartPlayingToRemoteCastAsync(CastSession sessionCasted, bool autoPlay)
        {
            try
            {
                var audioService = ServiceLocatorPodcast.AudioService;

                // Nothing is sent when there is no episode URL to play.
                if (string.IsNullOrEmpty(audioService?.CurrentlyPlaying.Data.MediaUrl))
                    return;

                var episodeMetadata = audioService.CurrentlyPlaying;
                var mediaMetadata = new Android.Gms.Cast.MediaMetadata(MediaMetadata.MediaTypeMusicTrack);
                mediaMetadata.PutString(MediaMetadata.KeyTitle, episodeMetadata.Data.Title);
                mediaMetadata.PutString(MediaMetadata.KeyAlbumTitle, episodeMetadata.Data.PodcastTitle);
                mediaMetadata.PutString(MediaMetadata.KeyArtist, episodeMetadata.Data.PodcastAuthor);
                mediaMetadata.Images.Add(new WebImage(Android.Net.Uri.Parse(episodeMetadata.Data.Image600)));
                mediaMetadata.Images.Add(new WebImage(Android.Net.Uri.Parse(episodeMetadata.Data.Image600)));

                var mediaInfo = new MediaInfo.Builder(episodeMetadata.Data.MediaUrl)
                                .SetStreamType(MediaInfo.StreamTypeBuffered)
                                .SetContentType("audio/mpeg") // MimeTypeMpeg 
                                .SetStreamDuration(episodeMetadata.Data.Duration * 1000)
                                .SetMetadata(mediaMetadata)
                                .Build();

                await sessionCasted.RemoteMediaClient.LoadAsync(mediaInfo, autoPlay, episodeMetadata.Data.CurrentPosition * 1000);
            }
            catch (Exception x)
            {
                Toast.MakeText(Android.App.Application.Context, "Error " + x.Message, ToastLength.Short)?.Show();
            }
        }

        public async Task PauseAsync()
        {
            try
            {
                var context = await GetSharedInstanceAsync();
                var remoteMediaClient = context?.SessionManager?.CurrentCastSession?.RemoteMediaClient;

                // Pauses only active playback; a paused or idle receiver is left untouched.
                if (remoteMediaClient != null && !remoteMediaClient.IsPaused)
                {
                    if (remoteMediaClient.IsPlaying || remoteMediaClient.IsBuffering)
                    {
                        _ = await remoteMediaClient.PauseAsync();

                        TaskUtilities.FireAndForgetSafeAsync(LoadConnectedDeviceNameAsync());
                    }
                }
            }

            // This was thrown from the user clicking on the castWidget before the remote content was loaded
            // - as a workaround, store a copy of the 'CastContext'
            catch (NullReferenceException ex)
            {
            }
        }

        /// <summary>
        /// The argument is in seconds; e.g. 75 is sent as a seek to 75000 ms.
        /// </summary>
        public async Task SeekToAsync(int where)
        {
            try
            {
                var context = await GetSharedInstanceAsync();
                var remoteMediaClient = context?.SessionManager?.CurrentCastSession?.RemoteMediaClient;

                if (remoteMediaClient != null)
                {
                    _ = await remoteMediaClient.SeekAsync(where * 1000);
                }
            }

            // This was thrown from the user clicking on the castWidget before the remote content was loaded
            // - as a workaround, store a copy of the 'CastContext'
            catch (NullReferenceException ex)
            {
            }
        }

        public async Task RefreshAsync()
        {
            try
            {
                // to force a refresh
                _previousCastContextInstance = null;

                var context = await GetSharedInstanceAsync();
                var remoteMediaClient = context?.SessionManager?.CurrentCastSession?.RemoteMediaClient;

                // No remote client means no active cast session, so the audio service is told it
                // is no longer casting.
                if (remoteMediaClient == null)
                {
                    TargetService.IsCasting = false;
                }

                TaskUtilities.FireAndForgetSafeAsync(LoadConnectedDeviceNameAsync());
            }

            // This was thrown from the user clicking on the castWidget before the remote content was loaded
            // - as a workaround, store a copy of the 'CastContext'
            catch (NullReferenceException ex)
            {
            }
        }


        static DroidCastService Instance { get; set; }

        public async Task StopCastingAsync()
        {
            try
            {
                var context = await GetSharedInstanceAsync();
                // Ends the whole session, passing true so the receiver stops as well. A null
                // context throws here and is reported by the toast below.
                context.SessionManager.EndCurrentSession(true);
                _previousCastContextInstance = null;
                return;
            }
            catch (Exception x)
            {
                Toast.MakeText(Android.App.Application.Context, "Error " + x.Message, ToastLength.Short)?.Show();
            }
        }

        public async Task StopAsync()
        {
            try
            {
                var context = await GetSharedInstanceAsync();
                // Stops remote playback but keeps the session, unlike StopCastingAsync.
                var remoteMediaClient = context?.SessionManager?.CurrentCastSession?.RemoteMediaClient;

                if (remoteMediaClient != null)
                {
                    _ = await remoteMediaClient.StopAsync();
                }

                _previousCastContextInstance = null;
            }

            // This was thrown from the user clicking on the castWidget before the remote content was loaded
            // - as a workaround, store a copy of the 'CastContext'
            catch (NullReferenceException ex)
            {
            }
        }

        /// <summary>
        /// Marks casting unsupported and notifies bindings; ConnectedDeviceName then always returns
        /// the fallback and the loop skips its loads.
        /// </summary>
        public void NotSupported()
        {
            IsSupported = false;
            RaisePropertyChanged(nameof(IsSupported));
        }

        /// <summary>
        /// Raises volume by 0.1 on the session's scale, e.g. 0.5 becomes 0.6.
        /// </summary>
        public Task<bool> VolumeUpAsync()
        {
            return
                ChangeVolumeAsync((curr) => curr + 0.1);
        }
        public Task<bool> VolumeDownAsync()
        {
            return
                ChangeVolumeAsync((curr) => curr - 0.1);
        }
        /// <summary>
        /// Applies the given function to the current session volume and returns true only when a
        /// session existed to change. A null context, which occurs when GetSharedInstanceAsync
        /// fails, leaves session null and yields false.
        /// </summary>
        private async Task<bool> ChangeVolumeAsync(Func<double, double> changeVolume)
        {
            try
            {
                var context = await GetSharedInstanceAsync();

                // Locks so that cancelling the previous toast token and creating the new one
                // happen together when volume presses come quickly.
                lock (this)
                {
                    // Cancels the toast from the previous press so only the latest volume message
                    // is shown.
                    _volumeCancellationTokenSource?.Cancel();
                    _volumeCancellationTokenSource = new CancellationTokenSource();

                    var session = context?.SessionManager?.CurrentCastSession;
                    if (session != null)
                    {
                        double currentValue = session.Volume;
                        session.Volume = changeVolume(currentValue);

                        // Show visual feedback
                        if (ServiceLocator.TryResolve(out IMessageService messageService))
                        {
                            // Volume is read back from the session after setting it, so the
                            // message shows what the session reports, e.g. 0.6 displays as 60.
                            string message = string.Format(Translations.Cast_VolumeSetToPercentFormat, (int)(session.Volume * 100));
                            TaskUtilities.FireAndForgetSafeAsync(
                                messageService.DisplayToastAsync(message, cancellationToken: _volumeCancellationTokenSource.Token));
                        }

                        return true;
                    }
                }
            }

            // This was thrown from the user clicking on the castWidget before the remote content was loaded
            // - as a workaround, store a copy of the 'CastContext'
            catch (NullReferenceException ex)
            {

            }

            return false;
        }
    }
}
