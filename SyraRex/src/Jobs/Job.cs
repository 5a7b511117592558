/*
 * Abstract base for queued jobs that carry a locale, request id and action, with one static
 * Progress event that every job raises through OnProgress.
 */
using System;
using System.Collections.Generic;


namespace SyraRex.Jobs
{
    public abstract class Job
    {
        public string Locale { get; set; }
        public string Id { get; set; }
        public string Action { get; set; }

        /// <summary>
        /// Static, so progress notifications from all job instances are raised one at a time.
        /// </summary>
        private static Object progressLock = new Object();
        public static event EventHandler<JobProgressEventArgs> Progress;

        public abstract void Execute();
        public abstract string GetChannel();

        /// <summary>
        /// By default nothing is added to the results.
        /// </summary>
        public virtual void PublishResults(Dictionary<string, object> results)
        {
        }

        protected void OnProgress(Dictionary<string, object> data)
        {
            lock (progressLock)
            {
                // With no subscribers the progress data is simply dropped.
                if (Progress != null)
                {
                    Progress(this, new JobProgressEventArgs(data));
                }
            }
        }
    }

    public class JobProgressEventArgs : EventArgs
    {
        public JobProgressEventArgs(Dictionary<string, object> progressData)
        {
            this.ProgressData = progressData;
        }

        public Dictionary<string, object> ProgressData { get; set; }
    }
}
