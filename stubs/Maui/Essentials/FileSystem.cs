// Stand-in for Microsoft.Maui.Storage.FileSystem (MAUI Essentials): the app data folder is the environment
// variable PODCASTS_DATA_DIR, else a folder under the user's local application data.
namespace Microsoft.Maui.Storage;

public static class FileSystem
{
    public static string AppDataDirectory
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("PODCASTS_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PodcastsTracker");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
