/*
 * Drives episode downloads through Android's DownloadManager. DownloadAsync follows redirects to a
 * final URL and skips URLs the system already holds unless they failed. It then enqueues a request
 * and stores a two-way mapping between the app's download identifier and the Android download id
 * in one named settings container. InitAsync walks the system's download list at startup. It
 * removes entries with no mapping and rebuilds a Download for each of the rest from its stored
 * episode. UpdateDownloadProgressAsync polls the system every 600 ms under an async lock until no
 * download is loading. Cancel removes the system download and both mapping entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Database;
using Android.OS;
using Plugin.Settings;
using Podcasts.AsyncHelpers;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Droid.Infra;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Services;

namespace Podcasts.Droid.Services
{
    public class DroidDownloadService : IDownloadService
    {
        /// <summary>
        /// Subfolder inside the app's external files directory; the caller's target name is
        /// appended to it.
        /// </summary>
        private const string AppFolderInExternalStorageDirectory = "/PodcastTracker/";

        /// <summary>
        /// Settings container holding both directions of the mapping: app identifier to Android id,
        /// and Android id to app identifier.
        /// </summary>
        internal const string DroidDownloadServiceMappingsSettingsName = "DroidDownloadServiceMappings";

        private readonly EpisodeDownloadService _episodeDownloadService;
        private readonly DownloadManager _downloadManager;
        /// <summary>
        /// Held for the whole polling loop, so a second start waits until the running poller
        /// returns and then begins its own loop rather than polling in parallel.
        /// </summary>
        private readonly AsyncLock _updateDownloadProgressAsyncLock = new AsyncLock();

        public DroidDownloadService()
        {
            _episodeDownloadService = EpisodeDownloadService.Instance;
            _downloadManager = (DownloadManager)global::Android.App.Application.Context.GetSystemService("download");
        }

        public Task InitAsync()
        {
            // Runs on the thread pool so the cursor walk and the database lookups do not block the
            // caller.
            return Task.Run(async () =>
            {
                EpisodeDownloadService episodeDownloadService = EpisodeDownloadService.Instance;
                var query = new DownloadManager.Query();
                using ICursor cursor = _downloadManager.InvokeQuery(query);
                // An empty system list skips the whole rebuild, including starting the poller.
                if (cursor != null && cursor.Count > 0 && cursor.MoveToFirst())
                {
                    int idColumnIdx = cursor.GetColumnIndex("_id");
                    int statusColumnIdx = cursor.GetColumnIndex("status");

                    while (!cursor.IsAfterLast)
                    {
                        var androidDldId = cursor.GetLong(idColumnIdx);

                        Download download = null;
                        try
                        {
                            // The stored value is used directly as the episode lookup key, and the
                            // poller compares it with an episode Guid.
                            var downloadId = CrossSettings.Current.GetValueOrDefault(androidDldId.ToString(), string.Empty, DroidDownloadServiceMappingsSettingsName);
                            if (string.IsNullOrEmpty(downloadId))
                            {
                                // Downloads the app has no mapping for are dropped from the
                                // system; the continue still passes through finally, which
                                // advances the cursor.
                                _downloadManager.Remove(androidDldId);
                                continue;
                            }

                            PodcastEpisode targetEpisode = await new GetPodcastEpisodeLocalQuery(downloadId).ExecuteAsync();
                            download = episodeDownloadService.CreateExistingDownload(targetEpisode);
                            // The raw status column is cast to DownloadStatus and handed to the
                            // receiver logic together with the live cursor.
                            var status = (DownloadStatus)cursor.GetInt(statusColumnIdx);
                            await DownloadServiceBroadcastReceiver.ManageDownloadStatusAsync(androidDldId, download, _downloadManager, cursor, status);
                        }
                        catch (Exception ex)
                        {
                            // Any failure drops the system download, and it marks the rebuilt
                            // Download failed with code -2 if creation got that far.
                            ErrorManagementService.RecordExceptionForAnalytic(ex, "DroidDownloadService", "InitAsync innerLoop");
                            _downloadManager.Remove(androidDldId);
                            download?.SetAsFailed(DownloadErrorReason.InternalManagementIssue, -2);
                        }
                        finally
                        {
                            // Advancing in finally is what moves every continue and every
                            // exception on to the next row; without it the loop would spin on one
                            // entry.
                            cursor.MoveToNext();
                        }
                    }

                    // Not awaited: progress polling runs in the background once all existing
                    // downloads are rebuilt.
                    UpdateDownloadProgressAsync().FireAndForgetSafeAsync();
                }
            });
        }

        private async Task UpdateDownloadProgressAsync()
        {
            using (await _updateDownloadProgressAsyncLock.LockAsync())
            {
                await Task.Run(async () =>
                {
                    while (true)
                    {
                        // Polling interval; ConfigureAwait(false) keeps the loop off any captured
                        // context.
                        await Task.Delay(600).ConfigureAwait(continueOnCapturedContext: false);

                        // Snapshot of the current downloads; the loop ends once none is loading,
                        // which includes an empty list since All is true on it.
                        List<Download> downloads = _episodeDownloadService.Downloads.ToList();
                        if (downloads.All(dl => dl.IsNotLoading))
                        {
                            return;
                        }

                        var query = new DownloadManager.Query();
                        using ICursor cursor = _downloadManager.InvokeQuery(query);
                        if (cursor == null || cursor.Count <= 0 || !cursor.MoveToFirst())
                        {
                            return;
                        }

                        int idColumnIdx = cursor.GetColumnIndex("_id");
                        int statusColumnIdx = cursor.GetColumnIndex("status");
                        int bytesSoFarColumnIdx = cursor.GetColumnIndex("bytes_so_far");
                        int totalSizeColumnIdx = cursor.GetColumnIndex("total_size");

                        while (!cursor.IsAfterLast)
                        {
                            var androidDldId = cursor.GetLong(idColumnIdx);
                            try
                            {
                                var episodeGuid = CrossSettings.Current.GetValueOrDefault(androidDldId.ToString(),
                                    string.Empty, DroidDownloadServiceMappingsSettingsName);
                                if (string.IsNullOrEmpty(episodeGuid))
                                {
                                    continue;
                                }

                                // When several Download objects target the same episode, the last
                                // one gets the progress.
                                Download download = downloads.LastOrDefault(d => d.TargetEpisode.Guid == episodeGuid);
                                if (download == null)
                                {
                                    continue;
                                }

                                var status = (DownloadStatus)cursor.GetInt(statusColumnIdx);
                                switch (status)
                                {
                                    case DownloadStatus.Pending:
                                    case DownloadStatus.Paused:
                                    case DownloadStatus.Running:
                                        var totalSize = cursor.GetLong(totalSizeColumnIdx);
                                        // A negative total means the size is not known yet, so
                                        // this row is skipped rather than divided by.
                                        if (totalSize < 0)
                                        {
                                            continue;
                                        }

                                        var bytesSoFar = cursor.GetLong(bytesSoFarColumnIdx);
                                        // The product is taken in long before the division;
                                        // 3,000,000 of 12,000,000 bytes gives 300,000,000 /
                                        // 12,000,000 = 25.
                                        download.Progress = (int)((double)(bytesSoFar * 100) / totalSize);
                                        break;
                                    // Failed downloads keep their last progress here.
                                    case DownloadStatus.Failed:
                                        break;
                                    case DownloadStatus.Successful:
                                        download.Progress = 100;
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorManagementService.RecordExceptionForAnalytic(ex, "DroidDownloadService", "UpdateDownloadProgressAsync innerLoop");
                            }
                            finally
                            {
                                cursor.MoveToNext();
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// The first parameter is ignored; downloadIdentifier is the key stored in the mapping.
        /// </summary>
        public async Task DownloadAsync(Download unused, string downloadIdentifier, string from, string to, string title, bool evenMobile)
        {
            try
            {
                var finalUrl = from;
                try
                {
                    // Reading headers only lets HttpClient follow redirects and report the final
                    // URI without pulling the episode body.
                    using (var httpClient = new HttpClient())
                    using (HttpResponseMessage message = await httpClient.GetAsync(from, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        finalUrl = message.RequestMessage.RequestUri.AbsoluteUri;
                        httpClient.CancelPendingRequests();
                    }
                }
                catch (Exception error)
                {
                    // On failure the original URL is used unchanged.
                    error.WriteLineIfDebuggerAttached();
                }

                var downloadManager = (DownloadManager)global::Android.App.Application.Context.GetSystemService("download");
                if (downloadManager == null)
                {
                    return;
                }

                var query = new DownloadManager.Query();
                using ICursor c = downloadManager.InvokeQuery(query);
                if (c == null)
                {
                    return;
                }

                // On an empty cursor IsAfterLast is already true, so the duplicate check does not
                // run.
                c.MoveToFirst();
                var uriColumnIdx = c.GetColumnIndex("uri");
                var statusColumnIdx = c.GetColumnIndex("status");
                while (!c.IsAfterLast)
                {
                    try
                    {
                        var status = (DownloadStatus)c.GetInt(statusColumnIdx);
                        // Failed entries do not block a new attempt at the same URL.
                        if (status == DownloadStatus.Failed)
                        {
                            continue;
                        }

                        var uri = c.GetString(uriColumnIdx);
                        // The same URL is already queued, running or done, so nothing is enqueued
                        // and no mapping is written.
                        if (uri == finalUrl)
                        {
                            return;
                        }
                    }
                    finally
                    {
                        c.MoveToNext();
                    }
                }

                // Mobile data is allowed when the user setting permits it or the caller forces it
                // with evenMobile; otherwise only Wi-Fi.
                var allowedNetworkTypes = SettingsService.IsDownloadAllowedOverMobile || evenMobile
                    ? DownloadNetwork.Mobile | DownloadNetwork.Wifi
                    : DownloadNetwork.Wifi;

                var dldRequest = new DownloadManager.Request(global::Android.Net.Uri.Parse(finalUrl));
                dldRequest.SetAllowedOverMetered(true);
                dldRequest.SetAllowedNetworkTypes(allowedNetworkTypes);
                dldRequest.SetTitle(title);
                dldRequest.SetNotificationVisibility(DownloadVisibility.Visible);

                // SetVisibleInDownloadsUi is called only below Android 10, as the inline note says
                // it is not available there.
                if (Build.VERSION.SdkInt < BuildVersionCodes.Q) //android 10
                {
                    dldRequest.SetVisibleInDownloadsUi(isVisible: false); //not available on android 10
                }

                // Target path relative to the app's external files directory; a "to" of "ep.mp3"
                // lands at "/PodcastTracker/ep.mp3".
                dldRequest.SetDestinationInExternalFilesDir(global::Android.App.Application.Context, null, AppFolderInExternalStorageDirectory + to);

                long androidDldId = downloadManager.Enqueue(dldRequest);

                try
                {
                    // When downloads are limited to Wi-Fi and no Wi-Fi profile is active, the user
                    // is told the download will wait; errors here only get logged.
                    if (!SettingsService.IsDownloadAllowedOverMobile && !evenMobile)
                    {
                        IEnumerable<ConnectionProfile> profiles = Connectivity.ConnectionProfiles;

                        if (!profiles.Contains(ConnectionProfile.WiFi)
                            && ServiceLocator.TryResolve(out IMessageService messageService)
                        )
                        {
                            await messageService.DisplayToastAsync(Translations.Download_DownloadWillStartOnWifi);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "DroidDownloadService", "DownloadAsync::WifiDetection");
                }

                // The mapping is written both ways: Cancel reads identifier to Android id, while
                // InitAsync and the poller read Android id to identifier.
                CrossSettings.Current.AddOrUpdateValue(downloadIdentifier, androidDldId.ToString(),
                    DroidDownloadServiceMappingsSettingsName);
                CrossSettings.Current.AddOrUpdateValue(androidDldId.ToString(), downloadIdentifier,
                    DroidDownloadServiceMappingsSettingsName);
                // Starts the poller; if one is already running, this call waits on the lock behind
                // it.
                UpdateDownloadProgressAsync().FireAndForgetSafeAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A missing or non-numeric mapping makes this a no-op; otherwise the system download and
        /// both mapping keys are removed.
        /// </summary>
        public void Cancel(string downloadIdentifier)
        {
            var androidIdString = CrossSettings.Current.GetValueOrDefault(downloadIdentifier, string.Empty,
                DroidDownloadServiceMappingsSettingsName);
            if (string.IsNullOrEmpty(androidIdString))
            {
                return;
            }

            if (!long.TryParse(androidIdString, out var downloadId))
            {
                return;
            }

            var downloadManager = (DownloadManager)global::Android.App.Application.Context.GetSystemService("download");
            if (downloadManager == null)
            {
                return;
            }

            downloadManager.Remove(downloadId);
            CrossSettings.Current.Remove(androidIdString, DroidDownloadServiceMappingsSettingsName);
            CrossSettings.Current.Remove(downloadIdentifier, DroidDownloadServiceMappingsSettingsName);
        }
    }
}
