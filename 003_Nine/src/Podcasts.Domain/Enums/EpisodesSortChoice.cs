namespace Podcasts.Domain.Enums
{
    public enum EpisodesSortChoice
    {
        DateAsc,
        DateDsc,
        DurationAsc,
        DurationDsc,
        NameAsc,
        NameDsc,
        // Other names of the same choices (values are stored in PodcastSettings)
        Date = DateDsc,
        FollowNewEpisodes = DateDsc,
        DESC = DateDsc,
        NewestFirst = DateDsc,
        EpisodeReleaseDateDescending = DateDsc,
        DateAscending = DateAsc,
        DateDescending = DateDsc,
        DurationAscending = DurationAsc,
        DurationDescending = DurationDsc,
        NameAscending = NameAsc,
        NameDescending = NameDsc,
    }
}
