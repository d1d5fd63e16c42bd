/*
 * Exports and imports backups on Android. Export shares a finished backup file through the system
 * share chooser, using a content-provider URI with read access granted to the receiving app. The
 * two import methods only open a file picker on the current activity and return at once. The
 * chosen file comes back through that activity's result callback, where the request code tells a
 * full backup apart from an OPML one.
 */
using Android.Content;
using Uri = Android.Net.Uri;
using Podcasts.Services;
using Podcasts.Droid.Infra;
using Podcasts.i18n;
using System;
using System.Threading.Tasks;
using global::Android.OS;

namespace Podcasts.Droid.Services
{
    public class DroidBackupAndRestoreService : BackupAndRestoreServiceBase
    {
        /// <summary>
        /// Request codes passed to StartActivityForResult, so the activity result can tell which
        /// import the user started.
        /// </summary>
        public const int FILE_CHOOSER_OPML_REQUEST_CODE = 444;
        public const int FILE_CHOOSER_FULL_REQUEST_CODE = 445;

        /// <summary>
        /// Only the file name is kept, so the provider must resolve files by bare name;
        /// "/x/y/backup 1.opml" becomes CONTENT_URI + "/backup%201.opml". A null or empty path, or
        /// any failure while appending, yields null.
        /// </summary>
        private Uri GenerateContentProviderUri(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            var fileName = System.IO.Path.GetFileName(url);
            Uri uri = null;
            try
            {
                uri = Uri.WithAppendedPath(FileContentProvider.CONTENT_URI, System.Uri.EscapeDataString(fileName));
            }
            catch (Exception)
            {
            }

            return uri;
        }

        protected override void ShareFile(string title, string completeFileName, string mimeType = "*/*")
        {
            Uri uri = GenerateContentProviderUri(completeFileName);
            var sharingIntent = new Intent();
            sharingIntent.SetFlags(ActivityFlags.ClearTop);
            sharingIntent.SetFlags(ActivityFlags.NewTask);

            sharingIntent.SetAction(Intent.ActionSend);
            sharingIntent.SetType(mimeType);
            sharingIntent.PutExtra(Intent.ExtraStream, uri);
            // Lets the app picked in the chooser read the content URI it is handed.
            sharingIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            Intent chooserIntent = Intent.CreateChooser(sharingIntent, title);
            chooserIntent.SetFlags(ActivityFlags.ClearTop);
            chooserIntent.SetFlags(ActivityFlags.NewTask);

            // Started from the application context rather than an activity, which is why the
            // chooser carries NewTask.
            global::Android.App.Application.Context.StartActivity(chooserIntent);
        }

        public override Task ImportFullBackupAsync()
        {
            var chooseFile = new Intent(Intent.ActionGetContent);
            chooseFile.SetType("*/*");
            chooseFile.AddCategory(Intent.CategoryOpenable);
            Intent intent = Intent.CreateChooser(chooseFile, Translations.Import_Full_SelectABackupTitle);
            // Fire-and-return: the completed task means only that the picker was shown, not that a
            // file was imported.
            Platform.CurrentActivity.StartActivityForResult(intent, FILE_CHOOSER_FULL_REQUEST_CODE);
            return Task.CompletedTask;
        }

        public override Task ImportOpmlBackupAsync()
        {
            var chooseFile = new Intent(Intent.ActionGetContent);
            chooseFile.SetType("*/*");
            chooseFile.AddCategory(Intent.CategoryOpenable);
            Intent intent = Intent.CreateChooser(chooseFile, Translations.Import_Opml_SelectABackupTitle);
            Platform.CurrentActivity.StartActivityForResult(intent, FILE_CHOOSER_OPML_REQUEST_CODE);
            return Task.CompletedTask;
        }
    }
}
