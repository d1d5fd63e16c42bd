/*
 * Theme choices: forced light, forced dark, or following the operating system's theme.
 */
namespace Podcasts.Services
{
    public enum AvailableTheme
    {
        Light,
        Dark,
        FollowOsTheme
    }
}
