using Android.App;
using Android.Content;
using Android.Net;

using AndroidX.Core.Content;

namespace Podcasts.Droid.Infra
{
    [ContentProvider(
    new[] { AUTHORITY },
    Exported = false, 
    Enabled = true, 
    GrantUriPermissions = true)]
    [MetaData("android.support.FILE_PROVIDER_PATHS",
    Resource = "@xml/file_paths")]
    public class FileContentProvider : FileProvider
    {
        #region Constants

        private const string BASE_PATH = "backups";

        // The authority is the symbolic name for the provider class
        private const string AUTHORITY = "com.lorvavex.podcasts.fileprovider";

        // A content URI definition
        public static readonly Android.Net.Uri CONTENT_URI = Android.Net.Uri.Parse($"content://{AUTHORITY}/{BASE_PATH}");

        #endregion

    }
}
