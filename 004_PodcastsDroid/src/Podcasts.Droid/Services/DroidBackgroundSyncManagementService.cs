/*
 * Keeps one periodic JobScheduler job in line with the background sync setting. When sync is
 * enabled it schedules BackgroundUpdateJobService at the interval from
 * GetDurationOfBackgroundTask; when it is disabled it cancels the app's jobs. Work happens only on
 * API 21 and later, and on older versions StartOrDisableAsync completes without doing anything. An
 * async lock serializes calls, and any exception is logged instead of thrown.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Java.Lang;
using Podcasts.AsyncHelpers;
using Podcasts.Services;
using Podcasts.Services.Background;
using com.lorvavex.podcasts.JobSchedulersServices;
using Application = Android.App.Application;
using ErrorManagementService = Podcasts.Services.ErrorManagementService;
using JobInfo = Android.App.Job.JobInfo;
using JobScheduler = Android.App.Job.JobScheduler;

namespace Podcasts.Droid.Services
{
    public class DroidBackgroundSyncManagementService : BackgroundSyncManagementServiceBase, IBackgroundSyncManagementService
    {
        /// <summary>
        /// Fixed job id, so scheduling again replaces the earlier job instead of adding a second
        /// one.
        /// </summary>
        private const int BackgroundJobId = 1100;

        private readonly AsyncLock _registerTasksAsyncLock = new AsyncLock();

        public DroidBackgroundSyncManagementService()
        {
        }

        public Task StartOrDisableAsync()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                return StartOrDisableUsingJobServiceAsync();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// it will be the job service which will fetch data
        /// but we could have forgotten to start it, so start if needed
        /// </summary>
        private async Task StartOrDisableUsingJobServiceAsync()
        {
            try
            {
                // Only one schedule or cancel runs at a time, so overlapping calls cannot
                // interleave.
                using (await _registerTasksAsyncLock.LockAsync())
                {
                    var newContext = Android.App.Application.Context.ApplicationContext;
                    var durationInMinute = GetDurationOfBackgroundTask();
                    // Converts minutes to milliseconds; for example, 30 minutes gives 1800000 ms.
                    var durationMsSec = 60000 * durationInMinute;
                    var jobScheduler = (JobScheduler)newContext.GetSystemService(Context.JobSchedulerService);
                    if (SettingsService.BackgroundSyncIsBackgroundSyncEnabled)
                    {
                        var jobClass = Java.Lang.Class.FromType(typeof(BackgroundUpdateJobService));
                        var componentName = new ComponentName(newContext, jobClass);

                        using (var builder = new JobInfo.Builder(BackgroundJobId, componentName))
                        {
                            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                            {
                                // The battery-not-low requirement exists only from API 26, hence
                                // the version check.
                                builder.SetRequiresBatteryNotLow(false);
                            }

                            // Persisted so the job survives a reboot; idle state, charging and any
                            // particular network type are not required.
                            using (var jobRequest = builder
                                                 .SetPersisted(true)
                                                 .SetRequiresDeviceIdle(false)
                                                 .SetRequiresCharging(false)
                                                 .SetPeriodic(durationMsSec)
                                                 .SetRequiredNetworkType(NetworkType.Any)
                                                 .Build())
                            {
                                var isScheduled = jobScheduler.Schedule(jobRequest) == JobScheduler.ResultSuccess;
                            }
                        }
                    }
                    else
                    {
                        // Cancels every job this app has scheduled, not only BackgroundJobId.
                        jobScheduler.CancelAll();
                    }
                }
            }
            catch (System.Exception exception)
            {
                ErrorManagementService.RecordExceptionForAnalytic(exception, "AndroidBackgroundSyncManagementService", nameof(StartOrDisableUsingJobServiceAsync));
            }
        }
    }
}
