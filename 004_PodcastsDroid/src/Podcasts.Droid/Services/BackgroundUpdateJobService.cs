using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Podcasts.Droid;
using Podcasts.Helpers;
using Podcasts.Services;

namespace com.lorvavex.podcasts.JobSchedulersServices
{
    /// <summary>
    /// The periodic job DroidBackgroundSyncManagementService schedules: synchronizes the podcasts without the UI
    /// (new episodes, their notifications, automatic downloads) and tells the system when it is done.
    /// </summary>
    [Service(Name = "com.lorvavex.podcasts.JobSchedulersServices.BackgroundUpdateJobService",
        Permission = "android.permission.BIND_JOB_SERVICE",
        Exported = true)]
    public class BackgroundUpdateJobService : JobService
    {
        /// <summary>
        /// The running job service: a context when the app has no activity (DroidMessageService's notifications)
        /// </summary>
        public static BackgroundUpdateJobService Instance { get; private set; }

        /// <summary>
        /// Created anew for each started job. OnStopJob cancels it so that the task of a stopped
        /// run does not call JobFinished for a job the system has already ended.
        /// </summary>
        private CancellationTokenSource _stopTokenSource;

        public override void OnCreate()
        {
            base.OnCreate();
            Instance = this;
        }

        public override bool OnStartJob(JobParameters @params)
        {
            Instance = this;
            try
            {
                // Run from the job, the app may have no activity and no set-up services, so
                // initialization comes before any service lookup.
                Setup.Init(true);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(BackgroundUpdateJobService), nameof(OnStartJob));
                return false; // nothing runs: the job is over
            }

            // The task captures its own token source in a local, so a later start that replaces
            // the field does not change what this run checks.
            var stopTokenSource = _stopTokenSource = new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    var synchronizationService = ServiceLocatorPodcast.SynchronizationService;
                    if (synchronizationService != null)
                    {
                        await synchronizationService.StartAsync("background job", fromBackground: true);
                    }
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(BackgroundUpdateJobService), nameof(OnStartJob));
                }
                finally
                {
                    // JobFinished is called only for a run the system has not stopped, whether the
                    // synchronization succeeded or threw.
                    if (!stopTokenSource.IsCancellationRequested)
                    {
                        JobFinished(@params, false); // periodic: the scheduler runs it again at the next period
                    }
                }
            });

            return true; // the work goes on in the background until JobFinished
        }

        /// <summary>
        /// The system stops the job (constraints no longer met): the synchronization cannot be interrupted, it ends by
        /// itself; the job is not rescheduled earlier than its period.
        /// </summary>
        public override bool OnStopJob(JobParameters @params)
        {
            _stopTokenSource?.Cancel();
            return false;
        }

        public override void OnDestroy()
        {
            // Only the instance that is still current clears the static, so a newer service
            // instance stays reachable.
            if (Instance == this)
            {
                Instance = null;
            }

            base.OnDestroy();
        }
    }
}
