/*
 * Receives error, seek-complete and completion callbacks from an Android MediaPlayer and forwards
 * them to an IMediaPlayerEventManager. Along the way it translates MediaError values into the
 * app's ErrorType. Completion is forwarded only when the reporting player is the one
 * DroidAudioService currently holds, so callbacks from any other player are dropped.
 */
using System;
using Android.Media;
using Android.Runtime;
using Java.Lang;
using AndroidMediaPlayer = Android.Media.MediaPlayer;
using Podcasts.Helpers;
using Podcasts.Services;

namespace Podcasts.Droid.Services
{
	internal class LegacyMediaPlayerListener : Java.Lang.Object, AndroidMediaPlayer.IOnErrorListener, AndroidMediaPlayer.IOnSeekCompleteListener, AndroidMediaPlayer.IOnCompletionListener
	{
        readonly IMediaPlayerEventManager _eventManager;

        DroidAudioService? TargetService { get; }

		public LegacyMediaPlayerListener(DroidAudioService service, IMediaPlayerEventManager eventManager)
		{
            _eventManager = eventManager;
            TargetService = service;
		}

        /// <summary>
        /// Always returns true to mark the error handled; by the MediaPlayer contract, OnCompletion
        /// is then not called for this error.
        /// </summary>
        public bool OnError(AndroidMediaPlayer? mp, [GeneratedEnum] MediaError what, int extra) 
		{
            // To be resilient to stream url that cannot be open
            // https://developer.android.com/reference/android/media/MediaPlayer.OnErrorListener#onError(android.media.MediaPlayer,%20int,%20int)
            // MEDIA_ERROR_UNSUPPORTED = -1010, MEDIA_ERROR_IO = -1004, MEDIA_ERROR_UNKNOWN = 1, MEDIA_ERROR_MALFORMED = -1007, MEDIA_ERROR_TIMED_OUT = -110
			ErrorType code;
			switch (what)
			{
				case MediaError.NotValidForProgressivePlayback:
					code = ErrorType.MEDIA_ERROR_NOT_VALID;
					break;
				case MediaError.Unknown:
					code = ErrorType.MEDIA_ERROR_UNKNOWN;
					break;
				// This code returns before both the analytics action and the error action, so it
				// is fully ignored.
				case (MediaError)(-38):
                    // MEDIA_ERROR_INVALID_OPERATION 100% sure to be when seeking
					return true;
				case MediaError.Malformed:
					code = ErrorType.MEDIA_ERROR_MALFORMED;
					break;
				case MediaError.TimedOut:
					code = ErrorType.MEDIA_ERROR_TIMED_OUT;
					break;
				case MediaError.Unsupported:
					code = ErrorType.MEDIA_ERROR_UNSUPPORTED;
					break;
				case MediaError.Io:
					code = ErrorType.MEDIA_ERROR_IO;
					break;
				case MediaError.ServerDied:
					code = ErrorType.MEDIA_ERROR_SERVER_DIED;
					break;
				// Any value not listed above is reported as unknown.
				default:
					code = ErrorType.MEDIA_ERROR_UNKNOWN;
					break;
			}

			// The "G" format gives the enum name, or just the number for a value with no defined
			// name.
			ServiceLocatorPodcast.AnalyticsService.TrackAction("DroidAudioServiceError", what.ToString("G"));
            _eventManager.OnErrorAction(code);

			return true;
		}

		public void OnSeekComplete(AndroidMediaPlayer? mp)
		{
			_eventManager.OnSeekCompleted();
		}

		public void OnCompletion(AndroidMediaPlayer? mp)
		{
            // Compares native player instances. A completion from a player that is no longer the
            // service's current one, or one that fires when the service or its player is null, is
            // ignored.
            if (TargetService?._mediaPlayer?.NativeInstance != mp)
            {
                return;
            }
			_eventManager.OnCompletion();
		}
	}
}
