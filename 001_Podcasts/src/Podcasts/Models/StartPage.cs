/*
 * Lists the five pages the app can be set to open on.
 */
namespace Podcasts.Models
{
    public enum StartPage
    {
        PodcastsList,
        EpisodeList,
        Discover,
        Player,
        Stats
    }
}
