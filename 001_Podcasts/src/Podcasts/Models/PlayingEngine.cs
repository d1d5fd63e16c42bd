namespace Podcasts.Models
{
    public enum PlayingEngine
    {
		Android, // android.media.MediaPlayer wich had too many regression over the years
        ExoPlayer, // androidX.Media3 whichhas become the default audio player for Android
        // Other names of the same engines (the value is stored in the settings)
        Legacy = Android,
        Exo = ExoPlayer,
	}
}
