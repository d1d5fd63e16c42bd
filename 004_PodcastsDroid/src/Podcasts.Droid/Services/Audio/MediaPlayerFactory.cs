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
                case Podcasts.Models.PlayingEngine.Exo:
                    return new ExoMediaPlayer();
                case Podcasts.Models.PlayingEngine.Legacy:
                default:
                    return new LegacyMediaPlayer(new MediaPlayer());
            }
        }
    }
}
