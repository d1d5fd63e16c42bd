/*
 * Runs a podcast synchronization in the background: it migrates stored data if needed, cleans up
 * downloads, refreshes every podcast's episode list in batches of four, then sends new-episode
 * notifications, auto-downloads, auto-queues and keyword-based auto-listening. A single run goes
 * through StartAsync, which hands off to StartInternalAsync on a worker thread, and an AsyncLock
 * stops two runs from overlapping. Progress, start and end are reported through events that are
 * raised on the main thread. The last try, success and error are stored in Preferences as static
 * properties, and a later run reads them to decide whether the data is still fresh enough to skip
 * a sync. Each podcast's fetch is wrapped into a SyncOperationResult, and those results drive the
 * error counters kept in each podcast's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Podcasts.AsyncHelpers;
using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.DataAccess;
using Podcasts.Infra;
using Podcasts.DataAccess.Infra;
using Task = System.Threading.Tasks.Task;

namespace Podcasts.Services
{
    public class SynchronizationService
    {
        #region Events

        public event EventHandler SynchronisationStarted;
        /// <summary>
        /// Queues the handler call on the main thread and returns without waiting, so subscribers
        /// may run after the sync has already moved on.
        /// </summary>
        void RaiseSynchronisationStarted()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.SynchronisationStarted?.Invoke(this, EventArgs.Empty);
            });
        }

        public event EventHandler<bool> SynchronisationEnded;
        /// <summary>
        /// The bool argument is true only when the try block got to its end without collecting any
        /// failed podcast fetch.
        /// </summary>
        void RaiseSynchronisationEnded(bool success)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.SynchronisationEnded?.Invoke(null, success);
            });
        }

        public event EventHandler SynchronisationProgress;
        void RaiseSynchronisationProgress()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.SynchronisationProgress?.Invoke(null, EventArgs.Empty);
            });
        }

        #endregion
        
        /// <summary>
        /// Preference keys for the stored dates; the getters and setters of the static date
        /// properties below read and write them.
        /// </summary>
        static readonly string _lastSuccessFullSyncDateSettingsKey = nameof(LastSuccessFullSyncDate);
        static readonly string _LastSuccessFullBackgroundSyncDateKey = nameof(_LastSuccessFullBackgroundSyncDateKey);
        static readonly string _lastTryDateBackgroundSyncDateKey = "_LastTryDateBackgroundSyncDateKey";
        static readonly string _lastSyncTryDateSettingsKey = nameof(LastSyncTryDate);
        /// <summary>
        /// Backs Status; it only leaves None while a sync is actually running past the freshness
        /// check.
        /// </summary>
        SynchronizationStatus _status;
        /// <summary>
        /// Serializes the body of StartInternalAsync, because the Status check in StartAsync
        /// happens before any lock is taken.
        /// </summary>
        readonly AsyncLock _synchronizationServiceAsyncLock = new AsyncLock();
        /// <summary>
        /// Batch size for parallel episode list fetches; it also sets the step in the progress
        /// calculation.
        /// </summary>
        const int _ToTakeForSmallBatchTreatments = 4;
        int _currentSyncProgress;

        public SynchronizationService() { }
        
        /// <summary>
        /// Percentage shown to the UI, from 0 to 100; cleaning uses 1 and 2, loading podcasts uses
        /// 3 and 4, and the batches fill the rest.
        /// </summary>
        public int CurrentSyncProgress
        {
            get { return _currentSyncProgress; }
            private set
            {
                // The batch formula can go past 100 on the last batch, so the value is clamped
                // here before it is stored and the event is raised.
                if (value > 100)
                    value = 100;
                _currentSyncProgress = value;
                RaiseSynchronisationProgress();
            }
        }
        
        public SynchronizationStatus Status
        {
            get { return _status; }
            private set { _status = value; }
        }

        /// <summary>
        /// Returns a completed task straight away if a sync is already in progress; otherwise the
        /// work runs on the thread pool so the caller's thread is not blocked by database and
        /// network calls.
        /// </summary>
        public Task StartAsync(string reason, bool force = false, bool fromBackground = false)
        {
            if (Status != SynchronizationStatus.None) { return Task.CompletedTask; }
            return Task.Run(() => StartInternalAsync(force, fromBackground, reason));
        }

        async Task StartInternalAsync(bool force, bool fromBackground, string reason)
        {
            // Checked again because Status may have changed between StartAsync and the start of
            // this task on the pool.
            if (Status != SynchronizationStatus.None) { return; }

            // Background runs record every attempt, even one that is later skipped as not fresh
            // enough.
            if (fromBackground)
            {
                LastBackgroundSyncTryDate = DateTime.UtcNow;
            }

            // In the foreground, waits at most 8 seconds for the audio service to initialize;
            // WhenAny does not rethrow a fault from prepareTask, so a failed initialization does
            // not stop the sync.
            var tasksTimeout = Task.Delay(8000);
            Task prepareTask = !fromBackground ? ServiceLocatorPodcast.AudioService?.EnsureInitializedAsync() ?? Task.CompletedTask : Task.CompletedTask;
            _ = await Task.WhenAny(tasksTimeout, prepareTask);

            bool isDebugSynchro = SettingsService.IsDebugSynchroEnabled;
            // Passed as the logger to every episode list query; it writes to the debug output
            // only.
            void debugMessage(string message) { System.Diagnostics.Debug.WriteLine(message); }
            bool needAFullRefresh = false;

            // Everything below, including the freshness check, runs under the lock, so a second
            // caller waits and then usually finds the data fresh enough and returns.
            using (await _synchronizationServiceAsyncLock.LockAsync())
            {
                var messageService = ServiceLocatorPodcast.MessageService;

                // Migration de la base SQLite ; les requêtes des migrations boucleront tant que les migrations auront des évolutions à gérer
                switch (SettingsService.TechnicalDataMigrationIteration)
                {
                    // Iterations 0 and 1 force a full refresh and jump to default, so the episode
                    // id migration in case 2 is not run for them; iteration 2 runs only that
                    // migration. The iteration is raised to the last value only after a fully
                    // successful sync, so this switch takes effect again on every run until one
                    // succeeds.
                    case 0:
                        {
                            needAFullRefresh = true;
                            force = true;
                            goto default;
                        }
                    case 1:
                        {
                            needAFullRefresh = true;
                            force = true;
                            goto default;
                        }
                    case 2:
                        {
                            // 04/11/2022 : Ajout de PodcastId dans la Key de la ligne
                            await Podcasts.DataAccess.Infra.StandardQueryBase.MigrateEpisodeIdToIncludePodcastIdHashesAsync();
                        }
                        break;
                    default:
                        break;
                }

                if (isDebugSynchro)
                {
                    if (fromBackground)
                        messageService.DisplayDebugNotificationAsync($"Synchro start {DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}", $"fromBackground={fromBackground}, force={force}");
                    else
                        messageService.DisplayDebugNotificationAsync($"Synchro start {DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}", $"fromBackground={fromBackground}, force={force}, needAFullRefresh={needAFullRefresh}");
                }

                // Skips the sync when not forced and the elapsed hours are within the configured
                // interval; foreground runs measure from the last try and background runs from the
                // last success. Example: an interval of 2 and a last try 1.5 hours ago gives 1.5
                // <= 2, so the sync is skipped. A stored date of MinValue makes the gap very
                // large, so the check never skips in that case.
                if (!force &&
                    (DateTime.UtcNow - (!fromBackground ? LastSyncTryDate : LastSuccessFullSyncDate)).TotalHours <= SettingsService.DurationBetween2AutomaticSynchronizations)
                {
                    // Even when skipped, a foreground run still does the download cleanup.
                    if (!fromBackground)
                    {
                        await DatabaseCleaningAsync();
                    }

                    if (isDebugSynchro && fromBackground)
                    {
                        messageService.DisplayDebugNotificationAsync($"Synchro stopped {DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}", $"pas assez frais");
                    }

                    if (!fromBackground)
                    {
                        ServiceLocatorPodcast.AnalyticsService.TrackAction("syncService", "sync avoided (not fresh enough)");
                    }

                    return; // no need to sync
                }
                else
                {
                    if (!fromBackground)
                    {
                        ServiceLocatorPodcast.AnalyticsService.TrackAction("syncService", force ? $"syncStarted forced (reason = {reason})" : $"syncStarted (reason = {reason})");
                    }
                }

                // Saved before the work starts, so a foreground run that fails still counts as a
                // try for the next freshness check.
                LastSyncTryDate = DateTime.UtcNow;

                Status = SynchronizationStatus.InProgress;
                RaiseSynchronisationStarted();

                // Setting the progress also raises the progress event, so the UI starts from an
                // empty bar.
                CurrentSyncProgress = 0;

                var errorsOccurred = false;
                // Only set once all podcasts are processed: it is true when errors occurred and at
                // least one podcast still succeeded, and it chooses the partial error message in
                // the catch block.
                var atLeastOneSyncHasBeenDone = false; // If no sync ie no need to refresh
                var syncOperationsResults = new List<SyncOperationResult>();

                try
                {
                    // Get SynchronizationSettings of all podcasts
                    var allPodcastsSettings = await new GetAllPodcastSettingsLocalQuery().ExecuteAsync();

                    if (!fromBackground)
                    {
                        await DatabaseCleaningAsync();
                        await new CreateInfoOnHomeQuery().ExecuteAsync().ConfigureAwait(false);
                    }

                    // Get podcasts
                    CurrentSyncProgress = 3;
                    var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync().ConfigureAwait(false);

                    List<InfoOnHome> lastAiredEpisodesAtStart = null;
                    // Each feature counts as enabled if it is on globally or for at least one
                    // podcast; the per-podcast decision is made again later inside the loops.
                    var isAutoDownloadEnabled = SettingsService.IsAutoDownloadOfNewEpisodesEnabled || allPodcastsSettings.Any(s => s.IsAutoDownloadOfNewEpisodesEnabled.GetValueOrDefault(false));
                    var isAutoAddToPlayqueueEnabled = SettingsService.IsAutoAddToPlayqueueOfNewEpisodesEnabled || allPodcastsSettings.Any(s => s.IsAutoAddToPlayqueueOfNewEpisodesEnabled.GetValueOrDefault(false));
                    var isNotificationsEnabled = SettingsService.NotificationsForNewEpisodesFound || allPodcastsSettings.Any(s => s.IsNotificationsForNewEpisodesFoundEnabled.GetValueOrDefault(false));
                    var isAnyKeywordDefined = allPodcastsSettings.Any(s => !string.IsNullOrWhiteSpace(s.AutoSetAsListenedIfTitleContains));

                    // The last-aired snapshot is taken before any fetch, but only when some later
                    // step will compare against it; otherwise it stays null and those steps are
                    // skipped.
                    if (isNotificationsEnabled || isAutoDownloadEnabled || isAutoAddToPlayqueueEnabled || isAnyKeywordDefined)
                    {
                        lastAiredEpisodesAtStart = await new GetLastAiredEpisodeByPodcastLocalQuery().ExecuteAsync();
                    }

                    var infoOnHomesAtStart = await new GetInfoOnHomeLocalQuery().ExecuteAsync();
                    // Sorts podcasts by most recent last-seen episode time first, then by
                    // ascending LastSeenTrackCount. Podcasts with no home info give a null key,
                    // which sorts last in descending order.
                    podcasts = podcasts.
                                        Select(podcast => new { Podcast = podcast, InfoOnHome = infoOnHomesAtStart.FirstOrDefault(ioh => ioh.PodcastId == podcast.Id) }).
                                        OrderByDescending(ano => ano.InfoOnHome?.LastSeenEpisodeTime.GetValueOrDefault(DateTime.MinValue)).
                                        ThenBy(ano => ano.Podcast.LastSeenTrackCount).
                                        Select(ano => ano.Podcast).
                                        ToList();

                    // Update new episode
                    CurrentSyncProgress = 4;

                    var progressStep = 4; // take in consideration the steps to fetch podcasts
                    // Fetches four podcasts at a time in parallel. Example with 10 podcasts: i
                    // takes the values 0, 4 and 8, and the last batch holds two podcasts.
                    for (int i = 0; i < podcasts.Count; i += _ToTakeForSmallBatchTreatments)
                    {
                        var operationsTasks = podcasts
                            .Skip(i)
                            .Take(_ToTakeForSmallBatchTreatments)
                            .Select(p => GetEpisodeListForPodcastAsync(p, debugMessage, allPodcastsSettings, needAFullRefresh))
                            .ToArray();

                        // WhenAll does not throw here because GetEpisodeListForPodcastAsync turns
                        // every exception into a failed result.
                        var syncResults = await Task.WhenAll(operationsTasks).ConfigureAwait(false);

                        // Each podcast in the batch is notified separately, with its own try, so
                        // one failing subscriber does not stop the others or the sync.
                        foreach (var p in podcasts.Skip(i).Take(_ToTakeForSmallBatchTreatments)) // Any podcast which has been synchronized in the previous step
                        {
                            try { Mediator.RaisePodcastRefreshNeeded(p.Id); } // notify all ui objects that have a job to update themselves
                            catch (Exception ex2) { ex2.WriteLineIfDebuggerAttached(); }
                        }

                        // Rebuilding the home data after each batch lets the UI show new episodes
                        // before the whole sync ends; a failure here is only written to the
                        // debugger output.
                        try { _ = await new CreateInfoOnHomeQuery().ExecuteAsync(); } catch (Exception ex2) { ex2.WriteLineIfDebuggerAttached(); }

                        if (syncResults.Any(r => !r.Success))
                        {
                            errorsOccurred = true;
                        }

                        syncOperationsResults.AddRange(syncResults);

                        var progress = i + _ToTakeForSmallBatchTreatments;
                        // Example with 10 podcasts: i=0 gives 4 + (int)(0.4*96) = 42, i=4 gives 4
                        // + (int)(0.8*96) = 80, and i=8 gives 4 + (int)(1.2*96) = 119, which the
                        // setter clamps to 100.
                        CurrentSyncProgress = progressStep + (int)(((float)progress / podcasts.Count) * 96);
                        syncResults = null; // To be sure to free memory that is no more used
                    }

                    // Update infoOnHomes
                    _ = await new CreateInfoOnHomeQuery().ExecuteAsync().ConfigureAwait(false);

                    // Shared by the notification and auto-action steps, so the after snapshot is
                    // queried at most once when both run.
                    List<InfoOnHome> lastAiredEpisodesAfter = null;

                    // NOTIFICATIONS
                    if (isNotificationsEnabled && (lastAiredEpisodesAtStart != null))
                    {
                        // Any failure in the notification step is only recorded for analytics, so
                        // the auto-download step and the result handling still run.
                        try
                        {
                            lastAiredEpisodesAfter = await new GetLastAiredEpisodeByPodcastLocalQuery().ExecuteAsync();
                            foreach (var after in lastAiredEpisodesAfter)
                            {
                                // Podcasts that had no last-aired entry at start are skipped, so a
                                // podcast's first episodes never raise a notification.
                                var before = lastAiredEpisodesAtStart.FirstOrDefault(i => i.PodcastId == after.PodcastId);
                                if (before is null) { continue; }
                                // Podcasts without stored settings fall back to generated
                                // defaults, so the per-podcast flags below can be read without a
                                // null check on the settings.
                                var currentSettings = allPodcastsSettings.FirstOrDefault(s => s.Id == after.PodcastId) ?? GetOrCreatePodcastSettingsLocalQuery.GenerateDefaultSettings(after.PodcastId);
                                bool isNotificationsForNewEpisodesFoundEnabled = currentSettings?.IsNotificationsForNewEpisodesFoundEnabled ?? false;
                                bool isAnyKeywordInEpisodeTitle = !string.IsNullOrWhiteSpace(currentSettings.AutoSetAsListenedIfTitleContains);
                                // A notification needs either the per-podcast flag or the global
                                // setting.
                                if (!isNotificationsForNewEpisodesFoundEnabled && !SettingsService.NotificationsForNewEpisodesFound) { continue; }

                                // An unchanged last-aired date means no new episode for this
                                // podcast, and the query for new episodes is not made.
                                if (before.Date == after.Date) { continue; }

                                var newEpisodes = await new GetNewEpisodesOfPodcastSinceDateLocalQuery(after.PodcastId, before.Date).ExecuteAsync();
                                var count = newEpisodes.Count;
                                if (count > 0)
                                {
                                    string content;
                                    // One new episode uses the singular text with the title from
                                    // the after snapshot; several use the plural text followed by
                                    // one title per line.
                                    var oneNewEpisodeOnly = count == 1;
                                    if (oneNewEpisodeOnly)
                                    {
                                        // With a single new episode, one that matches a keyword is
                                        // not announced at all.
                                        if (isAnyKeywordInEpisodeTitle && IsAnyKeywordInEpisodeTitle(currentSettings, after)) { continue; }
                                        content = string.Format(Podcasts.i18n.Translations.Notification_NewEpisodeFound_ContentSingularFormat, after.Title);
                                    }
                                    else
                                    {
                                        if (isAnyKeywordInEpisodeTitle)
                                        {
                                            // With several episodes, only those matching a keyword
                                            // are dropped; if none are left, no notification is
                                            // shown.
                                            newEpisodes = newEpisodes.Where(ep => !IsAnyKeywordInEpisodeTitle(currentSettings, ep)).ToList();
                                        }

                                        if (newEpisodes.Count == 0) { continue; }

                                        content = string.Format(Podcasts.i18n.Translations.Notification_NewEpisodeFound_ContentPluralFormat, newEpisodes.Count);
                                        content += "\n" + string.Join("\n", newEpisodes.Select(ep => ep.Title));
                                    }

                                    // The episode Guid is passed only for the single-episode case;
                                    // the multi-episode notification gets null.
                                    messageService.DisplayNewEpisodeFoundAsync(after.PodcastTitle, content, oneNewEpisodeOnly ? after.Guid : null);
                                }
                            }
                        }
                        catch (Exception ex2) { ErrorManagementService.RecordExceptionForAnalytic(ex2, nameof(SynchronizationService), "NotificationsForNewEpisodesFound"); }
                    }

                    // AUTODOWNLOAD, AUTOPLAYQUEUE
                    if ((isAutoDownloadEnabled || isAutoAddToPlayqueueEnabled || isAnyKeywordDefined) && (lastAiredEpisodesAtStart != null))
                    {
                        try
                        {
                            // Reuses the after snapshot from the notification step when that step
                            // ran and got it.
                            if (lastAiredEpisodesAfter == null)
                            {
                                lastAiredEpisodesAfter = await new GetLastAiredEpisodeByPodcastLocalQuery().ExecuteAsync();
                            }

                            foreach (var after in lastAiredEpisodesAfter)
                            {
                                var before = lastAiredEpisodesAtStart.FirstOrDefault(i => i.PodcastId == after.PodcastId);
                                if (before is null) { continue; }
                                var currentSettings = allPodcastsSettings.FirstOrDefault(s => s.Id == after.PodcastId) ?? GetOrCreatePodcastSettingsLocalQuery.GenerateDefaultSettings(after.PodcastId);
                                var isAutoDownloadForCurrentPodcast = currentSettings.IsAutoDownloadOfNewEpisodesEnabled.GetValueOrDefault(false) || SettingsService.IsAutoDownloadOfNewEpisodesEnabled;
                                var isAutoAddToPlayqueueForCurrentPodcast = currentSettings.IsAutoAddToPlayqueueOfNewEpisodesEnabled.GetValueOrDefault(false) || SettingsService.IsAutoAddToPlayqueueOfNewEpisodesEnabled;
                                bool isAnyKeywordInEpisodeTitle = !string.IsNullOrWhiteSpace(currentSettings.AutoSetAsListenedIfTitleContains);
                                // Skips a podcast when none of auto-download, auto-queue or
                                // keywords applies to it; download and queue use either the
                                // podcast flag or the global setting.
                                if (!isAutoDownloadForCurrentPodcast && !isAutoAddToPlayqueueForCurrentPodcast && !isAnyKeywordInEpisodeTitle) { continue; }

                                if (before.Date == after.Date) { continue; }

                                var newEpisodes = await new GetNewEpisodesOfPodcastSinceDateLocalQuery(after.PodcastId, before.Date).ExecuteAsync();
                                if (newEpisodes.Count > 0)
                                {
                                    var audioService = ServiceLocatorPodcast.AudioService;

                                    foreach (var newEpisode in newEpisodes)
                                    {
                                        try
                                        {
                                            // Keyword matches are marked as listened and skip both
                                            // download and queueing; that step runs even when
                                            // auto-download and auto-queue are both off for this
                                            // podcast.
                                            if (isAnyKeywordInEpisodeTitle && IsAnyKeywordInEpisodeTitle(currentSettings, newEpisode))
                                            {
                                                ServiceLocatorPodcast.AnalyticsService.TrackAction("syncService", "autoSetAsSeenEpisode");
                                                await new SetEpisodeAsListenedQuery(new SeenEpisode(newEpisode.Guid, newEpisode.PodcastId, Podcasts.Domain.Enums.ListenedOrigin.AutomaticallyFromKeyWord)).ExecuteAsync();
                                                continue;
                                            }

                                            // Download and queueing are independent, so one
                                            // episode can be both downloaded and added to the
                                            // queue.
                                            if (isAutoDownloadForCurrentPodcast)
                                            {
                                                ServiceLocatorPodcast.AnalyticsService.TrackAction("syncService", "autoDownloadOfNewEpisode");
                                                await EpisodeDownloadService.Instance.StartDownloadAsync(newEpisode, false);
                                            }

                                            // Ajout en tete de file
                                            if (isAutoAddToPlayqueueForCurrentPodcast)
                                            {
                                                ServiceLocatorPodcast.AnalyticsService.TrackAction("syncService", "isAutoAddToPlayqueueForCurrentPodcast");
                                                // Looked up in the sorted podcast list loaded at the
                                                // start; FirstOrDefault gives null if the episode's
                                                // podcast is not there.
                                                var podcast = podcasts.FirstOrDefault(p => p.Id == newEpisode.PodcastId);
                                                var playqueueItem = new PlayQueueItem(podcast, newEpisode, false);
                                                // The queue change is posted to the main thread and
                                                // not awaited, so its exceptions are not caught by
                                                // the try around it.
                                                MainThread.BeginInvokeOnMainThread(() => audioService?.AddToQueueAsync(playqueueItem, true));
                                            }
                                        }
                                        catch (Exception ex2) { ErrorManagementService.RecordExceptionForAnalytic(ex2, nameof(SynchronizationService), "AutoDownloadOfNewEpisodesFound:InLoop"); }
                                    }
                                }
                            }
                        }
                        catch (Exception ex2) { ErrorManagementService.RecordExceptionForAnalytic(ex2, nameof(SynchronizationService), "AutoDownloadOfNewEpisodesFound"); }
                    }

                    // Evaluated after all batches and the auto steps, from the full list of fetch
                    // results.
                    atLeastOneSyncHasBeenDone = errorsOccurred ? syncOperationsResults.Any(sor => sor.Success) : false; // if atLeastOneSyncHasBeenDone = false : no need to refresh the podcasts

                    // Update SynchronizationSettings in case errors occured
                    allPodcastsSettings = await new GetAllPodcastSettingsLocalQuery().ExecuteAsync();
                    // Settings are read again here so the saved values start from the current
                    // stored state, not from the snapshot taken at the start of the run.
                    foreach (var syncR in syncOperationsResults)
                    {
                        var currentSettings = allPodcastsSettings.FirstOrDefault(s => s.Id == syncR.Podcast.Id) ?? GetOrCreatePodcastSettingsLocalQuery.GenerateDefaultSettings(syncR.Podcast.Id);
                        // On success the error count goes back to 0 and the error text is cleared;
                        // on failure the count goes up by one and the exception text is stored.
                        // Paused podcasts count as successes, so their count resets to 0 while
                        // they stay paused.
                        currentSettings.SyncConsecutiveError = syncR.Success ? 0 : currentSettings.SyncConsecutiveError + 1;
                        currentSettings.LastSyncError = syncR.Success ? string.Empty : $"{syncR.Exception} : {syncR.Exception.Message}";

                        // If error count is too high, we block the synchronization of this podcast
                        if (SettingsService.HowMuchErrorBeforeSynchronizationIsPaused >= 0 && currentSettings.SyncConsecutiveError >= SettingsService.HowMuchErrorBeforeSynchronizationIsPaused)
                        {
                            // Example: a threshold of 3 and two earlier failures followed by one
                            // more gives 3 >= 3, so the podcast is paused. A negative threshold
                            // turns pausing off, and a threshold of 0 pauses every podcast handled
                            // here, since the count is never below 0.
                            currentSettings.IsSynchronizationPaused = true;
                        }

                        // Save
                        await new SavePodcastSettingsLocalQuery(currentSettings, true).ExecuteAsync().ConfigureAwait(false);
                    }


                    // The number of home entries rebuilt at the end is stored as the podcast
                    // count.
                    SettingsService.HowMuchPodcast = (await new CreateInfoOnHomeQuery().ExecuteAsync()).Count;

                    // Throws only after all podcasts, notifications and settings are handled, so
                    // the catch below reports the first failed podcast's exception without losing
                    // the other work.
                    if (errorsOccurred)
                    {
                        var e = syncOperationsResults.FirstOrDefault(sor => !sor.Success)?.Exception;
                        if (e != null)
                            throw new Exception($"Error when updating podcast episode list : {e}", e);
                        throw new Exception("Error when updating podcast episode list");
                    }

                    // All is fine
                    else
                    {
                        LastSuccessFullSyncDate = DateTime.UtcNow;
                        // The migration iteration moves forward only here, so a failed sync will
                        // run the same migration case again next time.
                        SettingsService.TechnicalDataMigrationIteration = SettingsService.TechnicalDataMigrationLastIteration;

                        if (fromBackground)
                        {
                            LastSuccessFullBackgroundSyncDate = DateTime.UtcNow;
                        }

                        RaiseSynchronisationEnded(true);

                        if (isDebugSynchro && fromBackground)
                        {
                            messageService.DisplayDebugNotificationAsync($"Synchro stoppe {DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}", $"tout bon");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Stored for foreground runs as well, despite the property name.
                    LastBackgroundSyncError = ex.ToString();

                    if (isDebugSynchro && fromBackground)
                    {
                        messageService.DisplayDebugNotificationAsync($"Synchro stoppe {DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()}", $"{ex}");
                    }

                    // The home data is rebuilt after a failure too, so the UI shows whatever was
                    // fetched before the error.
                    try { _ = await new CreateInfoOnHomeQuery().ExecuteAsync(); } catch (Exception ex2) { ex2.WriteLineIfDebuggerAttached(); }

                    RaiseSynchronisationEnded(false);
                    // Set after the end event is queued, but the finally block sets Status back to
                    // None, so a later StartAsync is not blocked.
                    Status = SynchronizationStatus.Error;

                    string stringEx = ex.ToString();
                    // Exceptions whose text mentions an HTTP request error, a WebException or a
                    // request timeout are not sent to analytics; the error is still shown to the
                    // user below.
                    if (!(stringEx.IndexOf("httprequestexception", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        stringEx.IndexOf("WebException", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        stringEx.IndexOf("net_http_request_timedout", StringComparison.OrdinalIgnoreCase) >= 0)) // HttpConnectTimeout or HttpRequestTimeout on Android
                        ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SynchronizationService), nameof(StartInternalAsync));


                    // If at least one podcast succeeded, the message lists the titles of the
                    // failed podcasts; otherwise the generic error text is used.
                    string content = atLeastOneSyncHasBeenDone ? string.Format(Podcasts.i18n.Translations.Synchronisation_PartialErrorMessage, string.Join(", ", syncOperationsResults.Where(sor => !sor.Success).Select(sor => sor.Podcast?.Title))) : Podcasts.i18n.Translations.Synchronisation_ErrorMessage;
                    // Waits for the error display and for at least 3 seconds, so the lock is held
                    // at least that long after a failure.
                    await Task.WhenAll(
                        Task.Delay(3000),
                        ErrorManagementService.DisplayErrorAsync(ex, false, content, true)
                    );
                }
                finally
                {
                    // Runs for every path inside the try, success or failure, so Status always
                    // returns to None once the run reaches this point.
                    Status = SynchronizationStatus.None;
                }
            }
        }

        static bool IsAnyKeywordInEpisodeTitle(PodcastSettings currentSettings, PodcastEpisode newEpisode)
        {
            // The keyword setting is split on ';' with empty entries removed, and each part is
            // matched as a case-insensitive substring under the current culture. Entries are not
            // trimmed. Example: "bonus;trailer" matches a title containing "Trailer". A null
            // setting or a null title gives false.
            return currentSettings.AutoSetAsListenedIfTitleContains?.Split(";", StringSplitOptions.RemoveEmptyEntries).Any(keyword => newEpisode.Title?.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ?? false) ?? false;
        }

        /// <summary>
        /// Sets progress to 1 and then 2 while it works; it is called before the fetch for
        /// foreground runs and on the skip path.
        /// </summary>
        async Task DatabaseCleaningAsync()
        {
            // delete seen downloaded items
            if (SettingsService.DeleteDownloadOfListenedEpisodes)
            {
                try
                {
                    // Any exception that escapes is ignored here; the method reports its own
                    // errors itself.
                    await DeleteDownloadedAndSeenItemsAsync().ConfigureAwait(false);
                }
                catch (Exception) { }
            }

            CurrentSyncProgress = 1;

            // delete downloaded items that are not in the playqueue
            if (SettingsService.DeleteDownloadOfEpisodesNotInPlayqueue)
            {
                try
                {
                    await DeleteDownloadOfEpisodesNotInPlayqueueAsync().ConfigureAwait(false);
                }
                catch (Exception) { }
            }

            CurrentSyncProgress = 2;
            // delete downloads that have no file in the AppData folder
            if (SettingsService.DeleteDownloadOfListenedEpisodes || SettingsService.DeleteDownloadOfEpisodesNotInPlayqueue)
            {
                // Runs only when at least one of the deletion settings is on; it drops download
                // records whose file is gone, including files removed by the two steps above.
                await CleanUpDownloadedItemsAsync();
            }
        }

        /// <summary>
        /// Dans le try, ne pas utiliser ui
        /// </summary>
        static async Task<SyncOperationResult> GetEpisodeListForPodcastAsync(Podcast p, Action<string> logger, List<PodcastSettings> allPodcastsSettings, bool needAFullRefresh)
        {
            // Never throws: a paused podcast counts as a success with nothing fetched, and any
            // exception becomes a failed result holding that exception. The query is built to
            // refresh the stored data, not to return it: cache reads are off and its result is not
            // used.
            try
            {
                var localPodcastSettings = allPodcastsSettings.FirstOrDefault(ps => ps.Id == p.Id) ?? GetOrCreatePodcastSettingsLocalQuery.GenerateDefaultSettings(p.Id);
                if (localPodcastSettings.IsSynchronizationPaused)
                    return new SyncOperationResult(p);

                else
                {
                    // Uses the podcast's own sort choice and the full-refresh flag decided by the
                    // migration switch.
                    var query = new GetEpisodesListQuery(p, localPodcastSettings.SortChoice, 0, 50, logger, needAFullRefresh)
                    {
                        NoNeedToDeserializeOnASeparateThread = true, // to display information before the treatment is completelly finished
                        DisableReadFromCache = true,
                        DisableMemoryCache = true,
                        ResultWillBeIgnored = true
                    };
                    await query.ExecuteAsync().ConfigureAwait(false);
                    return new SyncOperationResult(p);
                }
            }
            catch (Exception ex)
            {
                return new SyncOperationResult(p, ex);
            }
        }

        /// <summary>
        /// Deletes the file and then the download record for every downloaded item whose Guid
        /// matches no play queue item Id. A null play queue counts as empty, so all downloads are
        /// deleted.
        /// </summary>
        static async Task DeleteDownloadOfEpisodesNotInPlayqueueAsync()
        {
            Exception exception = null;
            List<DownloadedItem> dldItems;
            try
            {
                dldItems = await new GetDownloadedItemsOfPodcast(null).ExecuteAsync().ConfigureAwait(false);
                var inThePlayqueue = await new GetPlayQueueQuery().ExecuteAsync() ?? new List<PlayQueueItem>();
                // TrueForAll on an empty queue returns true, so every item passes this filter when
                // nothing is queued.
                dldItems = dldItems.Where(it => inThePlayqueue.TrueForAll(pqi => pqi.Id != it.Guid)).ToList();
                
                var fileService = ServiceLocatorPodcast.FilesService;
                foreach (var item in dldItems)
                {
                    try
                    {
                        // The file is deleted before its record, so if the file deletion throws
                        // the record stays and a later cleanup can try again.
                        fileService.DeleteLocalFile(item.LocalPath);
                        await new DeleteDownloadItemQuery(item.Guid).ExecuteAsync();
                    }
                    catch (Exception ex2)
                    {
                        // Only the last failure is kept, and one failing item does not stop the
                        // loop; a single error is shown and recorded after the loop.
                        exception = ex2;
                    }
                }
            }
            catch (Exception ex) { exception = ex; }

            if (exception != null)
            {
                // Not awaited, so the method can finish before the error is shown.
                ErrorManagementService.DisplayErrorAsync(exception, false, exception.Message, false);
                ErrorManagementService.RecordExceptionForAnalytic(exception, nameof(SynchronizationService), nameof(DeleteDownloadOfEpisodesNotInPlayqueueAsync));
            }
        }

        /// <summary>
        /// Deletes the files and records of episodes that are both listened and downloaded, using
        /// the same file-then-record order and last-error reporting as the method above.
        /// </summary>
        static async Task DeleteDownloadedAndSeenItemsAsync()
        {
            Exception exception = null;

            try
            {
                var toDelete = await new GetSeenAndDownloadedItemsQuery().ExecuteAsync().ConfigureAwait(false);

                // When the not-in-queue deletion is off, listened episodes that are still in the
                // play queue keep their download; when it is on, the queue check is left to that
                // other step.
                if (!SettingsService.DeleteDownloadOfEpisodesNotInPlayqueue)
                {
                    var inThePlayqueue = await new GetPlayQueueQuery().ExecuteAsync() ?? new List<PlayQueueItem>();
                    toDelete = toDelete.Where(it => inThePlayqueue.TrueForAll(pqi => pqi.Id != it.Guid)).ToList();
                }
                
                var fileService = ServiceLocatorPodcast.FilesService;
                foreach (var item in toDelete)
                {
                    try
                    {
                        fileService.DeleteLocalFile(item.LocalPath);
                        await new DeleteDownloadItemQuery(item.Guid).ExecuteAsync();
                    }
                    catch (Exception ex2)
                    {
                        exception = ex2;
                    }
                }
            }
            catch (Exception ex) { exception = ex; }

            if (exception != null)
            {
                ErrorManagementService.DisplayErrorAsync(exception, false, exception.Message, false);
                ErrorManagementService.RecordExceptionForAnalytic(exception, nameof(SynchronizationService), nameof(DeleteDownloadedAndSeenItemsAsync));
            }
        }

        /// <summary>
        /// Removes download records whose local file no longer exists; it never deletes files
        /// itself.
        /// </summary>
        async Task CleanUpDownloadedItemsAsync()
        {
            Exception exception = null;
            try
            {
                var dldItems = await new GetDownloadedItemsOfPodcast(null).ExecuteAsync();
                var fileService = ServiceLocatorPodcast.FilesService;
                foreach (var item in dldItems)
                {
                    try
                    {
                        // Only the database record is removed, because the file is already
                        // missing.
                        if (!fileService.IsLocalFileExisting(item.LocalPath))
                            await new DeleteDownloadItemQuery(item.Guid).ExecuteAsync();
                    }
                    catch (Exception ex2)
                    {
                        exception = ex2;
                    }
                }
            }
            catch (Exception ex) { exception = ex; }

            if (exception != null)
            {
                ErrorManagementService.DisplayErrorAsync(exception, false, exception.Message, false);
                ErrorManagementService.RecordExceptionForAnalytic(exception, nameof(SynchronizationService), nameof(CleanUpDownloadedItemsAsync));
            }
        }

        /// <summary>
        /// Stored as a UTC file time in a long preference; a missing value or one that is not
        /// positive reads as DateTime.MinValue.
        /// </summary>
        public static DateTime LastSuccessFullSyncDate
        {
            get
            {
                long fileTime = Preferences.Default.Get(_lastSuccessFullSyncDateSettingsKey, -1L);
                if (fileTime <= 0)
                    return DateTime.MinValue;

                return DateTime.FromFileTimeUtc(fileTime);
            }
            private set
            {
                try
                {
                    // ToFileTimeUtc throws for dates before 1601, and the catch then stores -1,
                    // which the getter reads back as MinValue.
                    Preferences.Default.Set(_lastSuccessFullSyncDateSettingsKey, value.ToFileTimeUtc());
                }
                catch (Exception)
                {
                    Preferences.Default.Set(_lastSuccessFullSyncDateSettingsKey, -1);
                }
            }
        }

        /// <summary>
        /// Set only after a fully successful background run.
        /// </summary>
        public static DateTime LastSuccessFullBackgroundSyncDate
        {
            get
            {
                long fileTime = Preferences.Default.Get(_LastSuccessFullBackgroundSyncDateKey, -1L);
                if (fileTime <= 0)
                    return DateTime.MinValue;

                return DateTime.FromFileTimeUtc(fileTime);
            }
            private set
            {
                try
                {
                    Preferences.Default.Set(_LastSuccessFullBackgroundSyncDateKey, value.ToFileTimeUtc());
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SynchronizationService), $"{nameof(LastSuccessFullBackgroundSyncDate)} > Set");
                    Preferences.Default.Set(_LastSuccessFullBackgroundSyncDateKey, -1);
                }
            }
        }
        /// <summary>
        /// Written at the start of every background run, before any freshness check, lock or
        /// migration.
        /// </summary>
        public static DateTime LastBackgroundSyncTryDate
        {
            get
            {
                long fileTime = Preferences.Default.Get(_lastTryDateBackgroundSyncDateKey, -1L);
                if (fileTime <= 0)
                    return DateTime.MinValue;

                return DateTime.FromFileTimeUtc(fileTime);
            }
            private set
            {
                try
                {
                    Preferences.Default.Set(_lastTryDateBackgroundSyncDateKey, value.ToFileTimeUtc());
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SynchronizationService), $"{nameof(LastBackgroundSyncTryDate)} > Set");
                    Preferences.Default.Set(_lastTryDateBackgroundSyncDateKey, -1);
                }
            }
        }
        /// <summary>
        /// Holds the ToString of the last exception caught by a sync; it is not cleared after a
        /// successful run.
        /// </summary>
        public static string LastBackgroundSyncError
        {
            get => Preferences.Default.Get(nameof(LastBackgroundSyncError), string.Empty);
            set => Preferences.Default.Set(nameof(LastBackgroundSyncError), value);
        }

        /// <summary>
        /// Used as the freshness reference for foreground runs; it is written after the check
        /// passes, before the sync starts.
        /// </summary>
        public static DateTime LastSyncTryDate
        {
            get
            {
                long fileTime = Preferences.Default.Get(_lastSyncTryDateSettingsKey, -1L);
                if (fileTime <= 0)
                    return DateTime.MinValue;

                return DateTime.FromFileTimeUtc(fileTime);
            }
            private set
            {
                try
                {
                    Preferences.Default.Set(_lastSyncTryDateSettingsKey, value.ToFileTimeUtc());
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(SynchronizationService), $"{nameof(LastSyncTryDate)} > Set");
                    Preferences.Default.Set(_lastSyncTryDateSettingsKey, -1);
                }
            }
        }

        
        /// <summary>
        /// The outcome of one podcast's episode list fetch; Exception is set only by the failure
        /// constructor.
        /// </summary>
        class SyncOperationResult
        {
            public SyncOperationResult(Podcast podcast, Exception ex)
            {
                this.Podcast = podcast;
                this.Success = false;
                this.Exception = ex;
            }

            /// <summary>
            /// The success constructor leaves Exception null, so callers read Exception only when
            /// Success is false.
            /// </summary>
            public SyncOperationResult(Podcast podcast)
            {
                this.Podcast = podcast;
                this.Success = true;
            }

            public Exception Exception { get; set; }

            public bool Success { get; set; }

            public Podcast Podcast { get; set; }
        }
    }
}
