using Podcasts.Pages;

namespace Podcasts.Controls
{
    /// <summary>
    /// A view model showing one episode that can be shared as a picture (ScreenshotableContent)
    /// </summary>
    public interface ISelectedEpisodeHolder
    {
        PodcastEpisodeViewModel SelectedEpisode { get; set; }
    }

    public interface IAdControl
    {
        bool IsAdVisible { get; }
    }
}
