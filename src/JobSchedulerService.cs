/*
 * Runs a periodic background sync through the Android JobScheduler. ScheduleJob registers a
 * persisted job that needs a network connection. When the system starts the job, it records the
 * run time, awaits the sync and then marks the job finished.
 */
#region

using System;
using System.Linq;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Java.Lang;

#endregion

namespace SubTotal
{
    [Service(Permission = "android.permission.BIND_JOB_SERVICE")]
    public class JobSchedulerService : JobService
    {
        private const int JOB_ID = 123;
        /// <summary>
        /// In milliseconds, so the job repeats every 15 minutes.
        /// </summary>
        private const long JOB_INTERVAL = 900000;

        public override bool OnStartJob(JobParameters param)
        {
            this.DoJob(param);
            // Returning true tells the system the work keeps running after return. DoJob ends it
            // with JobFinished.
            return true;
        }

        private async void DoJob(JobParameters param)
        {
            // Stored before syncing. CheckBlockedBackgroundTask compares the current time against
            // this value.
            Settings.LastBackgroundTaskExecution = DateTimeOffset.Now;

            await SyncManager.Sync(false, null);

            // false means this run is not rescheduled as a failure; the periodic schedule
            // continues.
            this.JobFinished(param, false);
        }

        public override bool OnStopJob(JobParameters param)
        {
            // false asks the system not to retry a job that it stopped.
            return false;
        }

        public static void ScheduleJob()
        {
            var serviceComponent = new ComponentName(Application.Context, Class.FromType(typeof(JobSchedulerService)));
            // Scheduling again with the same JOB_ID replaces the existing job instead of adding a
            // second one.
            var builder = new JobInfo.Builder(JOB_ID, serviceComponent);
            builder.SetPeriodic(JOB_INTERVAL);
            builder.SetRequiredNetworkType(NetworkType.Any);
            builder.SetPersisted(true);
            var jobInfo = builder.Build();

            var jobScheduler = (JobScheduler) Application.Context.GetSystemService(Context.JobSchedulerService);

            jobScheduler.Schedule(jobInfo);
        }
    }
}
