/*
 * Handles DownloadManager completion broadcasts for episode downloads. The Android download id is
 * mapped to an episode Guid through the "DroidDownloadServiceMappings" settings group. The
 * matching Download is found in EpisodeDownloadService, and the DownloadManager row for that id is
 * queried. ManageDownloadStatusAsync turns the row's status into the Download's state. On success
 * it moves the file into the app's folder, and on failure or success it removes the
 * DownloadManager entry and the mapping.
 */
using Android.App;
using Android.Content;
using Android.Database;

using Plugin.Settings;

using Podcasts.Droid.Services;
using Podcasts.Helpers;
using Podcasts.Services;

using System;
using System.Linq;
using System.Threading.Tasks;


namespace Podcasts.Droid.Infra
{

    [BroadcastReceiver(Exported = true)]
    [IntentFilter(new[] { DownloadManager.ActionDownloadComplete })]
    public class DownloadServiceBroadcastReceiver : BroadcastReceiver
    {
        public DownloadServiceBroadcastReceiver()
        {
        }

        // Static, so every receiver instance shares it. It serializes file moves when several
        // downloads complete at once.
        private static readonly object _Lock = new object();

        public async override void OnReceive(Context context, Intent intent)
        {
            // The finally block finishes the pending result on every path, including the early
            // returns and swallowed exceptions.
            var pendingResult = GoAsync(); // the broadcast is over at Finish, not at the first await
            try
            {
                // Without a running application the download services are not available, so the
                // broadcast is dropped.
                if (global::Microsoft.Maui.Controls.Application.Current is null)
                {
                    return;
                }

                // Yields -1 when the intent or the extra is missing. Any negative id is ignored.
                var androidDownloadId = intent?.GetLongExtra(DownloadManager.ExtraDownloadId, -1) ?? -1;
                if (androidDownloadId < 0)
                {
                    return;
                }

                // The mapping key is the download id as text, for example id 42 gives key "42",
                // and the value is the episode Guid. An empty result means the download was not
                // started through this mapping.
                var targetEpisodeId = CrossSettings.Current.GetValueOrDefault(androidDownloadId.ToString(), string.Empty, "DroidDownloadServiceMappings");
                if (string.IsNullOrEmpty(targetEpisodeId))
                {
                    return;
                }

                var downloadService = EpisodeDownloadService.Instance;
                // If several Downloads target the same episode, the last one in the list is
                // updated.
                var targetDld = downloadService.Downloads.LastOrDefault(dld => dld.TargetEpisode.Guid == targetEpisodeId);


                if (targetDld == null)
                {
                    return;
                }

                var downloadManager = (DownloadManager?)context?.GetSystemService(Context.DownloadService);
                if (downloadManager == null)
                {
                    return;
                }
                var query = new DownloadManager.Query();
                query.SetFilterById(androidDownloadId);
                using var queryResult = downloadManager.InvokeQuery(query);
                // A missing row for the id is reported as failure code -1.
                if (queryResult == null ||
                    queryResult.Count <= 0 ||
                    !queryResult.MoveToFirst())
                {
                    targetDld.SetAsFailed(DownloadErrorReason.InternalManagementIssue, -1);
                    return;
                }
                var statusIndexInQueryResult = queryResult.GetColumnIndex(DownloadManager.ColumnStatus);
                var status = (DownloadStatus)queryResult.GetInt(statusIndexInQueryResult);

                await ManageDownloadStatusAsync(androidDownloadId, targetDld, downloadManager, queryResult, status);
            }
            catch (Exception)
            {
            }
            finally
            {
                pendingResult?.Finish();
            }
        }

        // Returns without changes if any of the three references is null. Otherwise the status
        // decides the Download's new state. Any exception marks the download failed with code -2
        // and cleans up the entry and mappings.
        internal static async Task ManageDownloadStatusAsync(long androidDownloadId, Download targetDld, DownloadManager downloadManager, ICursor queryResult, DownloadStatus status)
        {
            if (downloadManager == null)
            {
                return;
            }
            if (targetDld == null)
            {
                return;
            }
            if (queryResult == null)
            {
                return;
            }
            try
            {
                switch (status)
                {
                    case DownloadStatus.Failed:
                        {
                            var columnIndex = queryResult.GetColumnIndex(DownloadManager.ColumnReason);
                            // For failed downloads this column holds either an HTTP status or a
                            // DownloadManager error constant. Only 403 is mapped from the HTTP
                            // range, and every other unlisted value becomes Unknown.
                            var reason = queryResult.GetInt(columnIndex);
                            DownloadErrorReason enumReason;
                            switch (reason)
                            {
                                case 403:
                                    enumReason = DownloadErrorReason.Forbidden;
                                    break;
                                case DownloadManager.ErrorHttpDataError:
                                    enumReason = DownloadErrorReason.HttpDataError;
                                    break;
                                case DownloadManager.ErrorCannotResume:
                                    enumReason = DownloadErrorReason.CannotResume;
                                    break;
                                case DownloadManager.ErrorDeviceNotFound:
                                    enumReason = DownloadErrorReason.DeviceNotFound;
                                    break;
                                case DownloadManager.ErrorFileAlreadyExists:
                                    enumReason = DownloadErrorReason.FileAlreadyExists;
                                    break;
                                case DownloadManager.ErrorFileError:
                                    enumReason = DownloadErrorReason.FileError;
                                    break;
                                case DownloadManager.ErrorInsufficientSpace:
                                    enumReason = DownloadErrorReason.InsufficientSpace;
                                    break;
                                case DownloadManager.ErrorTooManyRedirects:
                                    enumReason = DownloadErrorReason.TooManyRedirects;
                                    break;
                                case DownloadManager.ErrorUnhandledHttpCode:
                                    enumReason = DownloadErrorReason.UnhandledHttpCode;
                                    break;
                                case DownloadManager.ErrorUnknown:
                                case DownloadManager.PausedUnknown:
                                default:
                                    enumReason = DownloadErrorReason.Unknown;
                                    break;
                            }

                            // Both the mapped reason and the raw code are kept, for example 403
                            // gives Forbidden with code 403.
                            targetDld.SetAsFailed(enumReason, reason);
                            // Removing the entry and the mapping means a later broadcast for the
                            // same id finds no mapping and returns early.
                            downloadManager.Remove(androidDownloadId);
                            CrossSettings.Current.Remove(androidDownloadId.ToString(), "DroidDownloadServiceMappings");
                        }
                        break;
                    // Download gets no separate pending state here, so a queued download is shown
                    // as paused.
                    case DownloadStatus.Pending:
                        targetDld.SetAsPaused();
                        break;
                    case DownloadStatus.Paused:
                        targetDld.SetAsPaused();
                        break;
                    case DownloadStatus.Running:
                        targetDld.SetAsRunning();
                        break;
                    case DownloadStatus.Successful:
                        {
                            var fileUriLocalColumnIndex = queryResult.GetColumnIndex(DownloadManager.ColumnLocalUri);
                            var fileDownloadedPath = queryResult.GetString(fileUriLocalColumnIndex);
                            // The mapping is removed before the move, so this id no longer
                            // resolves even if the move fails.
                            CrossSettings.Current.Remove(androidDownloadId.ToString(), "DroidDownloadServiceMappings");

                            var filesService = ServiceLocatorPodcast.FilesService;
                            string? targetFilePath;
                            lock (_Lock)
                            {
                                targetFilePath = filesService.MoveToLocalFolder(fileDownloadedPath);
                            }
                            // DownloadManager.Remove deletes the downloaded file, so it has to
                            // follow the move into the local folder.
                            downloadManager.Remove(androidDownloadId);
                            if (!string.IsNullOrEmpty(targetFilePath))
                            {
                                await targetDld.SetAsSuccessfulAsync(targetFilePath!);
                            }
                            else
                            {
                                // An empty destination path from the move is treated as an
                                // internal failure with code -2.
                                targetDld.SetAsFailed(DownloadErrorReason.InternalManagementIssue, -2);
                            }

                        }
                        break;
                }
            }
            catch (Exception)
            {
                targetDld.SetAsFailed(DownloadErrorReason.InternalManagementIssue, -2);
                downloadManager.Remove(androidDownloadId);
                // Each removal has its own guard so that a failure on the id key does not prevent
                // clearing the key stored under the episode Guid.
                try
                {
                    CrossSettings.Current.Remove(androidDownloadId.ToString(), "DroidDownloadServiceMappings");
                }
                catch { }
                try
                {
                    CrossSettings.Current.Remove(targetDld.TargetEpisode.Guid, "DroidDownloadServiceMappings");
                }
                catch { }
            }
        }
    }
}
