/*
 * Names the two storage areas, internal and external to the app, used as download locations.
 */
namespace Podcasts.Models
{
    public enum DownloadLocation
    {
        AppInternalStorage,
        AppExternalStorage,
    }
}
