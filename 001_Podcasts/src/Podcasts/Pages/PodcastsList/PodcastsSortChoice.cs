/*
 * Sort orders for the podcast list, with each key (date, episodes left, name, last listened)
 * ascending or descending.
 */
namespace Podcasts.Pages.PodcastsList
{
    public enum PodcastsSortChoice
    {
        DateAsc,
        DateDsc,
        EpisodeLeftAsc,
        EpisodeLeftDsc,
        NameAsc,
        NameDsc,
        LastListenedEpisodeAsc,
        LastListenedEpisodeDsc,
    }
}
