/*
 * Names the two reactions, Pause or Duck, that playback can take when a notification arrives.
 */
namespace Podcasts.Models
{
    public enum NotificationReaction
    {
        Pause,
        Duck,
    }
}
