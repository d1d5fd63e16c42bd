/*
 * Episode list orders by date, duration or name, ascending or descending.
 */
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
    }
}
