/*
 * Re-exposes the Droid.Resource members under the Podcasts namespace.
 */
namespace Podcasts;

public class Resource : Droid.Resource
{
}
