namespace Podcasts.Models
{
    public enum DownloadLocation
    {
        AppInternalStorage,
        AppExternalStorage,
        // the names of an older version
        Phone = AppInternalStorage,
        SDCard = AppExternalStorage,
    }
}
