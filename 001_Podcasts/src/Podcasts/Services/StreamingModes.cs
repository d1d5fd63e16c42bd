/*
 * Streaming allowed on mobile and Wi-Fi, on Wi-Fi only, or for downloaded items only, with values
 * 1 to 3.
 */
namespace Podcasts.Services
{
    public enum StreamingModes
    {
        Mobile_Wifi_DownloadedItems = 1,
        Wifi_DownloadedItems = 2,
        DownloadedItems = 3,
    }
}
