/*
 * Wraps Android's MediaPlayer in the IMediaPlayer contract. Calls go straight to the native player
 * on the caller's thread, and most return already completed tasks; only preparation moves to a
 * worker thread. Events reach the service through a LegacyMediaPlayerListener that is registered
 * for error, seek-complete and completion callbacks.
 */
using System;
using Android.App;
using Android.Media;
using Android.OS;
using Podcasts.Services;
using Podcasts.Models;
using System.Threading.Tasks;

namespace Podcasts.Droid.Services.Audio
{
    class LegacyMediaPlayer : IMediaPlayer
    {
        private readonly MediaPlayer _mediaPlayer;
        private bool _isDisposed;
        private LegacyMediaPlayerListener _listener;

        public LegacyMediaPlayer(MediaPlayer mediaPlayer)
        {
            _mediaPlayer = mediaPlayer;
            // From API 26 the stream is described with AudioAttributes (music content, media
            // usage); older versions fall back to the obsolete stream type setter.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                using (var builder = new AudioAttributes.Builder())
                {
                    var audioAttributes = builder
                                          .SetContentType(AudioContentType.Music)?
                                          .SetLegacyStreamType(Android.Media.Stream.Music)?
                                          .SetUsage(AudioUsageKind.Media)?
                                          .Build();
                    mediaPlayer.SetAudioAttributes(audioAttributes);
                }
            }
            else
            {
                #pragma warning disable CS0618 // Type or member is obsolete
                mediaPlayer.SetAudioStreamType(Android.Media.Stream.Music);
                #pragma warning restore CS0618 // Type or member is obsolete
            }
        }

        public Task<int> CurrentPosition => Task.FromResult(_mediaPlayer?.CurrentPosition ?? 0);

        public Task<bool> IsPlaying => Task.FromResult(_mediaPlayer?.IsPlaying ?? false);

        public Task<int> AudioSessionId => Task.FromResult(_mediaPlayer?.AudioSessionId ?? 0);

        public Task<int> Duration => Task.FromResult(_mediaPlayer?.Duration ?? 0);

        public object NativeInstance
        {
            get { return _mediaPlayer; }
        }

        public PlaybackParams PlaybackParams
        {
            get => _mediaPlayer?.PlaybackParams;
            set
            {
                if (_mediaPlayer != null)
                {
                    _mediaPlayer.PlaybackParams = value;
                }
            }
        }

        public void SetListeners(DroidAudioService target, IMediaPlayerEventManager eventManager)
        {
            // Calling again disposes the previous listener before registering a new one, so one
            // set of callbacks stays attached.
            _listener?.Dispose();
            _listener = new LegacyMediaPlayerListener(target, eventManager);
            _mediaPlayer?.SetOnErrorListener(_listener);
            _mediaPlayer?.SetOnSeekCompleteListener(_listener);
            _mediaPlayer?.SetOnCompletionListener(_listener);
        }

        public Task StartAsync()
        {
            _mediaPlayer?.Start();
            return Task.CompletedTask;
        }

        public void Pause()
        {
            _mediaPlayer?.Pause();
        }

        public Task SetWakeModeAsync()
        {
            // Holds a partial wake lock while playing, so the CPU keeps running when the screen is
            // off.
            _mediaPlayer?.SetWakeMode(Android.App.Application.Context, WakeLockFlags.Partial);
            return Task.CompletedTask;
        }

        public Task SetDataSourceAsync(string mediaUrl)
        {
            return _mediaPlayer?.SetDataSourceAsync(mediaUrl);
        }

        public Task PrepareAsync()
        {
            // Prepare blocks until the source is ready, so it runs on the thread pool; it is
            // skipped if Dispose ran before the task started.
            return Task.Run(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _mediaPlayer?.Prepare();
            });
        }

        public Task SeekToAsync(int posInMsSec)
        {
            _mediaPlayer?.SeekTo(posInMsSec);
            return Task.CompletedTask;
        }
        public Task SetSpeedAsync(float playingSpeed)
        {
            // Without PlaybackParams the speed is left unchanged.
            if (_mediaPlayer?.PlaybackParams == null)
            {
                return Task.CompletedTask;
            }

            // SetSpeed returns the updated parameters, which are assigned back so the player
            // applies them; if it returns null, the current parameters are reassigned instead.
            _mediaPlayer.PlaybackParams = _mediaPlayer.PlaybackParams.SetSpeed(playingSpeed) ?? _mediaPlayer.PlaybackParams;
            return Task.CompletedTask;
        }

        public void Release()
        {
            _mediaPlayer?.Release();
        }

        public void Dispose()
        {
            // Set first, so a PrepareAsync that has not started yet skips Prepare on the disposed
            // player.
            _isDisposed = true;
            _listener?.Dispose();
            _mediaPlayer?.Dispose();
        }
    }
}
