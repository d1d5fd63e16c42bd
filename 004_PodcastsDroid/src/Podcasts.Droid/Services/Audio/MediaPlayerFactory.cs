/*
 * Builds the IMediaPlayer for the engine chosen in settings: ExoMediaPlayer for ExoPlayer, and
 * otherwise, including for unknown values, LegacyMediaPlayer around a new MediaPlayer.
 */
using Android.Media;
using Podcasts.Services;

namespace Podcasts.Droid.Services.Audio
{
    class MediaPlayerFactory
    {
        public static IMediaPlayer Create()
        {
            switch (SettingsService.SelectedPlayingEngine)
            {
                case Podcasts.Models.PlayingEngine.ExoPlayer:
                    return new ExoMediaPlayer();
                case Podcasts.Models.PlayingEngine.Android:
                default:
                    return new LegacyMediaPlayer(new MediaPlayer());
            }
        }
    }
}
