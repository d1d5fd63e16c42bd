/*
 * An empty interface: it declares no members for implementers to provide.
 */
namespace Podcasts.Helpers.TimeZones
{
    public interface IDateConverterService
    {
    }
}
