/*
 * Sync state: idle, running or failed.
 */
namespace Podcasts.Services
{
    public enum SynchronizationStatus
    {
        None,
        InProgress,
        Error,
    }
}
