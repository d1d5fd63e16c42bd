/*
 * Adapts an ExoPlayer instance to the IMediaPlayer contract used by the audio service. Every call
 * to the player passes through EnsureCorrectThreadUsed, which runs it directly on the player's
 * application looper thread or posts it there through a handler, and runs a default instead once
 * the player is released or disposed. Start, prepare and seek each store a TaskCompletionSource
 * that OnPlaybackStateChanged resolves when the player reaches the ready state. Each of those
 * returned tasks also completes when a timeout elapses. Player events reach the service through
 * the event manager passed to SetListeners.
 */
using System;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.OS;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Audio;
using Podcasts.Services;
using Podcasts.Helpers;
using System.Threading.Tasks;

namespace Podcasts.Droid.Services.Audio
{
    class ExoMediaPlayer :
        ExoListenerBase,
    IMediaPlayer
    {
        /// <summary>
        /// Upper wait, in milliseconds, for calls that only hand a value to the player (wake mode,
        /// data source).
        /// </summary>
        private const int DELAY_MAX_SMALL = 1000;
        /// <summary>
        /// Upper wait, in milliseconds, for calls that depend on a later state callback (start,
        /// prepare, seek).
        /// </summary>
        private const int DELAY_MAX_LONG = 15000;
        private readonly IExoPlayer _mediaPlayer;
        private readonly Handler _handler;
        private IMediaPlayerEventManager _eventManager;
        /// <summary>
        /// Pending seek, prepare and start completions; OnPlaybackStateChanged resolves and clears
        /// all three when the state becomes ready.
        /// </summary>
        private TaskCompletionSource<bool> _seekToTaskCompletionSource;
        private TaskCompletionSource<bool> _prepareTaskCompletionSource;
        /// <summary>
        /// Set under lock(this) by Dispose and Release; EnsureCorrectThreadUsed checks these flags
        /// to stop further player calls.
        /// </summary>
        private bool _disposed;
        private bool _released;
        private TaskCompletionSource<bool> _startTaskCompletionSource;

        public ExoMediaPlayer()
        {
            IExoPlayer exoPlayer;
            using (var playerBuilder = new ExoPlayerBuilder(Android.App.Application.Context))
            {
                exoPlayer = playerBuilder?.Build();
            }

            using (var builder = new AudioAttributes.Builder())
            {
                // Describes the content as music for media usage; the false argument tells
                // ExoPlayer not to handle audio focus itself.
                var audioAttributes = builder.SetContentType(C.ContentTypeMusic)?.SetUsage(C.UsageMedia)?.Build();

                if (exoPlayer != null)
                {
                    exoPlayer.SetAudioAttributes(audioAttributes, false);
                }
            }

            // Keeps Prepare from starting playback on its own; playback begins when StartAsync
            // calls Play.
            exoPlayer.PlayWhenReady = false;
            _mediaPlayer = exoPlayer;
            // Handler bound to the player's looper, used to post calls that arrive from other
            // threads.
            _handler = HandlerCompat.CreateAsync(exoPlayer.ApplicationLooper);
        }

        public Task<int> CurrentPosition
        {
            get
            {
                var tcs = new TaskCompletionSource<int>();
                // The read runs on the player thread, so the value arrives asynchronously; after
                // release or dispose the skipped callback yields 0.
                EnsureCorrectThreadUsed(() => { tcs.SetResult((int)(_mediaPlayer?.CurrentPosition ?? 0)); }, () => tcs.TrySetResult(0));
                return tcs.Task;
            }
        }

        public Task<bool> IsPlaying
        {
            get
            {
                var tcs = new TaskCompletionSource<bool>();
                EnsureCorrectThreadUsed(() => { tcs.SetResult(_mediaPlayer?.IsPlaying ?? false); }, () => tcs.TrySetResult(false));
                return tcs.Task;
            }
        }

        public Task<int> AudioSessionId
        {
            get
            {
                var tcs = new TaskCompletionSource<int>();
                EnsureCorrectThreadUsed(() => { tcs.SetResult(_mediaPlayer?.AudioSessionId ?? 0); }, () => tcs.TrySetResult(0));
                return tcs.Task;
            }
        }

        public Task<int> Duration
        {
            get
            {
                var tcs = new TaskCompletionSource<int>();
                EnsureCorrectThreadUsed(() =>
                {
                    try
                    {
                        // If reading Duration throws, the exception is logged and the finally
                        // block supplies 0; when SetResult already ran, the TrySetResult there has
                        // no effect.
                        tcs.SetResult((int)(_mediaPlayer?.Duration ?? 0));
                    }
                    catch (Exception e)
                    {
                        Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(Duration));
                    }
                    finally
                    {
                        tcs.TrySetResult(0);
                    }
                }, () => tcs.TrySetResult(0));
                return tcs.Task;
            }
        }

        public object NativeInstance
        {
            get { return _mediaPlayer; }
        }

        public void SetListeners(DroidAudioService target, IMediaPlayerEventManager eventManager)
        {
            _eventManager = eventManager;
            // State callbacks only start after AddListener, so _eventManager is already set when
            // OnPlaybackStateChanged or OnPlayerError first uses it.
            _mediaPlayer.AddListener(this);
        }

        public Task StartAsync()
        {
            // A start still pending from an earlier call is resolved with false before it is
            // replaced, so its awaiter is not left waiting.
            _startTaskCompletionSource?.TrySetResult(false);
            var startTaskCompletionSource = _startTaskCompletionSource = new TaskCompletionSource<bool>();

            var delayTask = Task.Delay(DELAY_MAX_LONG);

            EnsureCorrectThreadUsed(() =>
            {
                try
                {
                    _mediaPlayer?.Play();
                    // If Play already reports playing, the start finishes at once; otherwise it
                    // waits for the ready state in OnPlaybackStateChanged or for the 15000 ms
                    // delay.
                    if (_mediaPlayer?.IsPlaying ?? false)
                    {
                        _startTaskCompletionSource.TrySetResult(true);
                        _startTaskCompletionSource = null;
                    }
                }
                catch (Exception e)
                {
                    Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(StartAsync));
                }
            });

            // WhenAny completes with whichever task finishes first and does not fault, so for the
            // caller a timeout ends the wait the same way success does.
            return Task.WhenAny(delayTask, startTaskCompletionSource.Task);
        }

        public void Pause()
        {
            EnsureCorrectThreadUsed(() => { _mediaPlayer?.Pause(); });
        }

        public Task SetWakeModeAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            var delayTask = Task.Delay(DELAY_MAX_SMALL);

            EnsureCorrectThreadUsed(() =>
            {
                try
                {
                    _mediaPlayer?.SetWakeMode(C.WakeModeNetwork);
                }
                catch (Exception e)
                {
                    Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(SetWakeModeAsync));
                }
                finally
                {
                    // Completes whether or not SetWakeMode threw, so the returned task ends when
                    // the action has run or after 1000 ms.
                    tcs.TrySetResult(true);
                }
            });

            return Task.WhenAny(delayTask, tcs.Task);
        }

        public Task SetDataSourceAsync(string mediaUrl)
        {
            var tcs = new TaskCompletionSource<bool>();
            var delayTask = Task.Delay(DELAY_MAX_SMALL);

            EnsureCorrectThreadUsed(() =>
            {
                try
                {
                    var mediaItem = MediaItem.FromUri(mediaUrl);

                    _mediaPlayer?.SetMediaItem(mediaItem);
                }
                catch (Exception e)
                {
                    Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(SetDataSourceAsync));
                }
                finally
                {
                    // Any exception from building or setting the item is logged, and this still
                    // completes the task.
                    tcs.TrySetResult(true);
                }
            });

            return Task.WhenAny(delayTask, tcs.Task);
        }

        public Task PrepareAsync()
        {
            // As in StartAsync, an earlier pending prepare is resolved with false; success is
            // signalled only by the ready state.
            _prepareTaskCompletionSource?.TrySetResult(false);
            var prepareTaskCompletionSource = _prepareTaskCompletionSource = new TaskCompletionSource<bool>();

            var delayTask = Task.Delay(DELAY_MAX_LONG);

            EnsureCorrectThreadUsed(() =>
            {
                try
                {
                    _mediaPlayer?.Prepare();
                }
                catch (Exception e)
                {
                    Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(PrepareAsync));
                }
            });

            return Task.WhenAny(delayTask, prepareTaskCompletionSource.Task);
        }

        public Task SeekToAsync(int posInMsSec)
        {
            // An earlier pending seek is resolved with true, unlike start and prepare, so its
            // awaiter goes on as if it had completed.
            _seekToTaskCompletionSource?.TrySetResult(true);
            var tcs = _seekToTaskCompletionSource = new TaskCompletionSource<bool>();

            var delayTask = Task.Delay(DELAY_MAX_LONG);

            EnsureCorrectThreadUsed(() =>
            {
                try
                {
                    _mediaPlayer?.SeekTo(posInMsSec);
                }
                catch (Exception e)
                {
                    Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(SeekToAsync));
                    // A throwing SeekTo ends the wait at once instead of leaving it to the 15000
                    // ms delay.
                    tcs.TrySetResult(false);
                }
            });


            return Task.WhenAny(delayTask, tcs.Task);
        }

        public Task SetSpeedAsync(float playingSpeed)
        {
            // Completes after the player call has run, with no timeout attached.
            var tcs = new TaskCompletionSource<bool>();

            EnsureCorrectThreadUsed(() =>
            {
                try
                {
                    _mediaPlayer?.SetPlaybackSpeed(playingSpeed);
                }
                catch (Exception e)
                {
                    Podcasts.Services.ErrorManagementService.RecordExceptionForAnalytic(e, nameof(ExoMediaPlayer), nameof(SetSpeedAsync));
                }
                finally
                {
                    tcs.TrySetResult(true);
                }
            });


            return tcs.Task;
        }

        public override void OnPlaybackStateChanged(int newState)
        {
            // The state is read from the player rather than from the newState argument; the ended
            // state reports completion to the event manager.
            if (_mediaPlayer.PlaybackState == IPlayer.StateEnded)
            {
                _eventManager.OnCompletion();
            }
            else if (_mediaPlayer.PlaybackState == IPlayer.StateReady)
            {
                // Reaching ready resolves every pending prepare, start and seek, whichever call
                // triggered it, and reports a seek completion each time; for example, after
                // PrepareAsync the event manager also receives OnSeekCompleted.
                _prepareTaskCompletionSource?.TrySetResult(true);
                _prepareTaskCompletionSource = null;
                _startTaskCompletionSource?.TrySetResult(true);
                _startTaskCompletionSource = null;
                _seekToTaskCompletionSource?.TrySetResult(true);
                _seekToTaskCompletionSource = null;
                _eventManager.OnSeekCompleted();
            }
        }

        public override void OnPlayerError(PlaybackException playbackException)
        {
            Podcasts.Services.ErrorType errorType;
            // Groups codes into the app's error categories: I/O and HTTP failures count as
            // unreadable media, container or manifest parse failures as format errors, timeouts as
            // timeouts and decoder failures as audio logic errors; any other code, or a null
            // exception, is unclassifiable.
            switch (playbackException?.ErrorCode)
            {
                case PlaybackException.ErrorCodeIoNetworkConnectionFailed:
                case PlaybackException.ErrorCodeRemoteError:
                case PlaybackException.ErrorCodeIoNoPermission:
                case PlaybackException.ErrorCodeIoCleartextNotPermitted:
                case PlaybackException.ErrorCodeIoBadHttpStatus:
                case PlaybackException.ErrorCodeIoInvalidHttpContentType:
                case PlaybackException.ErrorCodeIoFileNotFound:
                    errorType = Podcasts.Services.ErrorType.MediaUnreadableError;
                    break;
                case PlaybackException.ErrorCodeParsingContainerMalformed:
                case PlaybackException.ErrorCodeParsingContainerUnsupported:
                case PlaybackException.ErrorCodeParsingManifestUnsupported:
                case PlaybackException.ErrorCodeParsingManifestMalformed:
                    errorType = Podcasts.Services.ErrorType.MediaFormatError;
                    break;
                case PlaybackException.ErrorCodeTimeout:
                case PlaybackException.ErrorCodeIoNetworkConnectionTimeout:
                    errorType = Podcasts.Services.ErrorType.MediaTimeoutError;
                    break;
                case PlaybackException.ErrorCodeDecodingFormatUnsupported:
                case PlaybackException.ErrorCodeDecodingFormatExceedsCapabilities:
                case PlaybackException.ErrorCodeDecoderInitFailed:
                case PlaybackException.ErrorCodeDecoderQueryFailed:
                case PlaybackException.ErrorCodeDecodingFailed:
                    errorType = Podcasts.Services.ErrorType.AudioLogicError;
                    break;
                default:
                    errorType = Podcasts.Services.ErrorType.UnclassifiableError;
                    break;
            }

            // The analytics label is the error code plus 95, followed by the code name.
            ServiceLocatorPodcast.AnalyticsService.TrackAction("ExoDroidAudioServiceError", (playbackException?.ErrorCode + 95).ToString() + playbackException?.ErrorCodeName);
            _eventManager.OnErrorAction(errorType);
        }

        public void Release()
        {
            EnsureCorrectThreadUsed(() =>
            {
                lock (this)
                {
                    // The flag is set inside the same lock EnsureCorrectThreadUsed takes, so calls
                    // that check the flags after this point are skipped.
                    _released = true;
                    _mediaPlayer?.Release();
                }
            });
        }

        public void Dispose()
        {
            EnsureCorrectThreadUsed(() =>
            {
                lock (this)
                {
                    _disposed = true;
                    _mediaPlayer?.Dispose();
                    // Disposes this listener's Java peer after the player.
                    base.Dispose();
                }
            });
        }

        private void EnsureCorrectThreadUsed(System.Action action, System.Action skipped = null)
        {
            // Quick check before taking the lock; it is repeated inside the lock because Release
            // or Dispose may set the flags in between.
            if (_disposed || _released)
            {
                skipped?.Invoke();
                return;
            }

            lock (this)
            {
                if (_disposed || _released)
                {
                    skipped?.Invoke();
                    return;
                }

                // Runs inline when already on the player's looper thread, keeping the order of
                // calls made there; from any other thread, or when the looper is null, the action
                // is posted to the handler and runs later.
                if (_mediaPlayer?.ApplicationLooper?.IsCurrentThread == true)
                {
                    action.Invoke();
                }
                else
                {
                    _handler.Post(action);
                }
            }
        }
    }
}
