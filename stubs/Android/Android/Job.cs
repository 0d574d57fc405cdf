// Stand-in for Mono.Android (Android.App.Job): the device keeps scheduled jobs; its "jobs" command runs them.
using System;
using System.Collections.Generic;
using Android.Content;
using StandIn;

namespace Android.App.Job
{
    public enum NetworkType { None = 0, Any = 1, Unmetered = 2 }

    public class JobInfo : Java.Lang.Object
    {
        internal JobInfo(Builder b) { Id = b.id; Service = b.service; IntervalMillis = b.interval; }
        public int Id { get; }
        public ComponentName Service { get; }
        public long IntervalMillis { get; }

        public class Builder : Java.Lang.Object
        {
            internal readonly int id;
            internal readonly ComponentName service;
            internal long interval;
            public Builder(int jobId, ComponentName jobService) { id = jobId; service = jobService; }
            public Builder SetPeriodic(long intervalMillis) { interval = intervalMillis; return this; }
            public Builder SetRequiredNetworkType(NetworkType networkType) => this;
            public Builder SetPersisted(bool isPersisted) => this;
            public JobInfo Build() => new JobInfo(this);
        }
    }

    public class JobParameters : Java.Lang.Object
    {
        internal JobParameters(JobInfo job) { JobId = job.Id; }
        public int JobId { get; }
    }

    public class JobScheduler : Java.Lang.Object
    {
        public const int ResultSuccess = 1;
        public int Schedule(JobInfo job)
        {
            Device.Current.Jobs[job.Id] = job;
            return ResultSuccess;
        }
        public void Cancel(int jobId) => Device.Current.Jobs.Remove(jobId);
    }

    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters @params);
        public abstract bool OnStopJob(JobParameters @params);
        public void JobFinished(JobParameters @params, bool wantsReschedule) => Device.Current.Notice("job " + @params.JobId + ": finished" + (wantsReschedule ? " (reschedule)" : ""));
    }
}
