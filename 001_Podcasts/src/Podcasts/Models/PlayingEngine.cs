namespace Podcasts.Models
{
    public enum PlayingEngine
    {
		/// <summary>
		/// Being the first member, Android is the default value of this enum.
		/// </summary>
		Android, // android.media.MediaPlayer wich had too many regression over the years
        ExoPlayer, // androidX.Media3 whichhas become the default audio player for Android
	}
}
