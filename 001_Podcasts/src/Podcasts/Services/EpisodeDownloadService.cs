/*
 * Tracks episode downloads in memory. StartDownloadAsync reuses a download still listed for the
 * episode, or lists a new Download and hands it to the platform's download service. Callers then
 * report state through SetAsRunning, SetAsPaused, SetAsSuccessfulAsync or SetAsFailed. When a
 * Download ends, OnEnded removes it from the shared list and raises DownloadCompleted or
 * DownloadFailed, and the task from WaitEndOfDownloadAsync completes. Deleting removes the saved
 * file and its record, then raises DownloadDeleted.
 */
using System.Security.Cryptography;
using System.Text;
using Podcasts.DataAccess;
using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Models;
using Podcasts.MVVM;

namespace Podcasts.Services
{
    /// <summary>
    /// Follows the downloads of episodes: starts them through the platform's IDownloadService, keeps them while they run,
    /// and deletes downloaded files
    /// </summary>
    public class EpisodeDownloadService
    {
        /// <summary>
        /// Set by every constructor call, so the last instance built is the one kept.
        /// </summary>
        private static EpisodeDownloadService _instance;
        private readonly List<Download> _downloads = new List<Download>();

        public EpisodeDownloadService()
        {
            _instance = this;
        }

        /// <summary>
        /// With no instance yet, a new one is built; its constructor stores it, so later calls
        /// return that same instance.
        /// </summary>
        public static EpisodeDownloadService Instance => _instance ?? new EpisodeDownloadService();

        /// <summary>
        /// The downloads not ended yet
        /// </summary>
        public IReadOnlyList<Download> Downloads
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate it while downloads
                // end on other threads.
                lock (_downloads)
                {
                    return _downloads.ToList();
                }
            }
        }

        public event EventHandler<string> DownloadDeleted;
        public event EventHandler<Download> DownloadCompleted;
        public event EventHandler<Download> DownloadFailed;

        public async Task<Download> StartDownloadAsync(PodcastEpisode episode, bool evenMobile)
        {
            // Matched by episode Guid; if several are listed, the last one is returned and no new
            // download starts.
            var running = Downloads.LastOrDefault(d => d.TargetEpisode.Guid == episode.Guid);
            if (running != null)
            {
                return running;
            }

            // Listed before the platform call, so a later start for the same episode during the
            // await finds this download.
            var download = CreateExistingDownload(episode);
            try
            {
                await ServiceLocatorPodcast.DownloadService.DownloadAsync(download, episode.Guid, episode.MediaUrl, GetFileName(episode), episode.Title, evenMobile);
                // Paused only when the caller didn't force mobile data, the settings don't allow
                // it, and no Wi-Fi connection profile is active.
                if (!evenMobile && !SettingsService.IsDownloadAllowedOverMobile && !Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
                    download.SetAsPaused(); // the platform waits for Wi-Fi: the user may force it on mobile data
            }
            catch (Exception e)
            {
                ErrorManagementService.RecordExceptionForAnalytic(e, nameof(EpisodeDownloadService), nameof(StartDownloadAsync));
                // A failure to hand the download to the platform ends it as failed with platform
                // reason -1. This removes it from the list, raises DownloadFailed and shows the
                // error toast; the download is still returned.
                download.SetAsFailed(DownloadErrorReason.InternalManagementIssue, -1);
            }

            return download;
        }

        /// <summary>
        /// Follows a download the platform already runs (after a restart of the app)
        /// </summary>
        public Download CreateExistingDownload(PodcastEpisode episode)
        {
            // Only builds and lists the Download; the platform is not asked for anything here.
            // StartDownloadAsync uses it too.
            var download = new Download(episode, this);
            lock (_downloads)
            {
                _downloads.Add(download);
            }

            return download;
        }

        public async Task<bool> TryDeleteDownloadAsync(string episodeId)
        {
            // With no saved record there is nothing to delete: returns false and raises no event.
            var downloadedItem = await new GetDownloadedItemOfPodcastEpisodeLocalQuery(episodeId).ExecuteAsync();
            if (downloadedItem == null)
            {
                return false;
            }

            // The file is deleted first, then the record, then DownloadDeleted is raised with the
            // episode id.
            ServiceLocatorPodcast.FilesService.DeleteLocalFile(downloadedItem.LocalPath);
            await new DeleteDownloadItemQuery(episodeId).ExecuteAsync();
            DownloadDeleted?.Invoke(this, episodeId);
            return true;
        }

        public void CancelDownload(string episodeId, bool noMessage = false)
        {
            // The platform is told to cancel even when no listed download matches the id.
            ServiceLocatorPodcast.DownloadService.Cancel(episodeId);
            foreach (var download in Downloads.Where(d => d.TargetEpisode.Guid == episodeId))
            {
                // Downloads returns a copy, so SetAsFailed removing entries during this loop
                // doesn't disturb it. The Canceled reason shows no failure toast.
                download.SetAsFailed(DownloadErrorReason.Canceled, 0);
            }

            if (!noMessage)
            {
                // The cancellation toast is shown unless noMessage is set, even when nothing
                // matched.
                ServiceLocatorPodcast.MessageService?.DisplayToastAsync(Translations.Download_CancellationSuccess);
            }
        }

        internal void OnEnded(Download download, bool success)
        {
            lock (_downloads)
            {
                // Removed under the lock before the event is raised, so handlers no longer find it
                // in Downloads.
                _downloads.Remove(download);
            }

            (success ? DownloadCompleted : DownloadFailed)?.Invoke(this, download);
        }

        /// <summary>
        /// The name of the episode's file: its id can't be one (it holds '/' and '='), so a hash of it, with the media's extension
        /// </summary>
        private static string GetFileName(PodcastEpisode episode)
        {
            // SHA-1 of the Guid's UTF-8 bytes as 40 upper-case hex characters, so the same episode
            // always gets the same file name.
            var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(episode.Guid)));
            var extension = Uri.TryCreate(episode.MediaUrl, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath) : null;
            return hash + (string.IsNullOrEmpty(extension) ? ".mp3" : extension);
        }
    }

    /// <summary>
    /// One episode being downloaded
    /// </summary>
    public class Download : BindableBase
    {
        private readonly EpisodeDownloadService _service;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inside
        /// SetAsSuccessfulAsync or SetAsFailed when they complete the task.
        /// </summary>
        private readonly TaskCompletionSource<bool> _end = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _progress;
        private bool _isWaitingForWifi;
        /// <summary>
        /// Starts true: a download counts as loading from its creation until it succeeds or fails.
        /// </summary>
        private bool _isLoading = true;

        public Download(PodcastEpisode targetEpisode, EpisodeDownloadService service)
        {
            TargetEpisode = targetEpisode;
            _service = service;
        }

        public PodcastEpisode TargetEpisode { get; }

        /// <summary>
        /// 0 to 100
        /// </summary>
        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public bool IsWaitingForWifi
        {
            get => _isWaitingForWifi;
            private set => SetProperty(ref _isWaitingForWifi, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // IsNotLoading has no field of its own, so its change is raised by hand, and only
                // when IsLoading actually changed.
                if (SetProperty(ref _isLoading, value))
                    RaisePropertyChanged(nameof(IsNotLoading));
            }
        }

        public bool IsNotLoading => !IsLoading;

        /// <summary>
        /// Ends when the file is downloaded; throws a DownloadException when the download failed or was canceled
        /// </summary>
        public Task WaitEndOfDownloadAsync() => _end.Task;

        public void SetAsRunning()
        {
            IsWaitingForWifi = false;
        }

        /// <summary>
        /// The platform waits for a network it may use (Wi-Fi when downloading on mobile data is not allowed)
        /// </summary>
        public void SetAsPaused()
        {
            IsWaitingForWifi = true;
        }

        public async Task SetAsSuccessfulAsync(string localPath)
        {
            // The record is saved before any state changes. If the save throws, the download stays
            // loading and listed, and its task does not complete.
            await new SaveDownloadQuery(new DownloadedItem { Guid = TargetEpisode.Guid, PodcastId = TargetEpisode.PodcastId, LocalPath = localPath }).ExecuteAsync();
            Progress = 100;
            IsWaitingForWifi = false;
            IsLoading = false;
            _service.OnEnded(this, true);
            // TrySetResult, because an earlier SetAsFailed may already have faulted the task.
            _end.TrySetResult(true);
        }

        public void SetAsFailed(DownloadErrorReason reason, int platformReason)
        {
            // A download that has already ended, whether it succeeded or failed, ignores later
            // failures. So OnEnded and the toast happen at most once for each failure.
            if (!IsLoading)
            {
                return;
            }

            IsWaitingForWifi = false;
            IsLoading = false;
            // Leaves the list and raises DownloadFailed before the toast is shown and the task is
            // faulted.
            _service.OnEnded(this, false);
            // the reasons the episode's view model tells itself
            if (reason is not (DownloadErrorReason.Canceled or DownloadErrorReason.CannotResume or DownloadErrorReason.InsufficientSpace or DownloadErrorReason.UnauthorizedAccess))
            {
                var message = string.Format(Translations.EpisodeDownload_ErrorTitleFormat, TargetEpisode.Title) + "\n" + Translations.EpisodeDownload_ErrorDescription;
                ServiceLocatorPodcast.MessageService?.DisplayToastAsync(message, longDisplay: true);
            }

            // Awaiters get a DownloadException carrying the reason, the platform's code and the
            // media url. Reading Exception on the next line keeps an unawaited failure from being
            // reported as an unobserved task exception.
            _end.TrySetException(new DownloadException(reason, $"Download failed: {reason} ({platformReason})", TargetEpisode.MediaUrl));
            _ = _end.Task.Exception; // observed: nobody may wait for it
        }
    }
}
