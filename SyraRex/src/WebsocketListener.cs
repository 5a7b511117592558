using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using SystemEx;

using WampSharp.Core.Serialization;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.PubSub;

using SyraRex.Jobs;

namespace SyraRex
{
    /// <summary>
    /// Subscribes to raw topic events, turns each request into a Job and runs queued jobs one at a
    /// time; the job at the head of the queue is the one running, and it stays there until its
    /// results are published.
    /// </summary>
    public abstract class WebsocketListener : IWampRawTopicClientSubscriber, IDisposable
    {
        private IWampTopicProxy topicProxy = null;
        private ConcurrentQueue<Job> jobs = new ConcurrentQueue<Job>();
        // True while a worker runs ProcessJobs; read and written under the queue's lock.
        private bool processing = false;
        public IAsyncDisposable Subscription { get; set; }

        public WebsocketListener(IWampTopicProxy topicProxy)
        {
            this.topicProxy = topicProxy;
        }

        public bool IsBusy
        {
            // Busy while any job is queued, including the one currently executing, since it is
            // only dequeued in OnJobDone.
            get { return !jobs.IsEmpty; }
        }

        //dequeue jobs until the list is empty
        private void ProcessJobs()
        {
            while (HasMoreJobs())
            {
                Job jobInProgress = null;

                // Peek, not dequeue: the running job must stay at the head so OnCommandExecuted
                // can find it and IsBusy holds while it runs.
                if (!jobs.TryPeek(out jobInProgress))
                    continue;

                var publishData = new Dictionary<string, object>();
                publishData["requestId"] = jobInProgress.Id;
                publishData["jobStatus"] = "started";

                try
                {
                    // Execute throws to report failure; reaching the next line means the job
                    // succeeded.
                    jobInProgress.Execute();

                    publishData["jobStatus"] = "done";
                }
                catch (PrinterCommandException ex)
                {
                    publishData["errors"] = ex.Command.Errors;
                    publishData["statuses"] = ex.Command.Statuses;

                    var rawStatusPerByte = new List<string>();
                    // Each status byte is written in binary without leading zeros, e.g. 5 becomes
                    // "101", joined as "101, 0, 11".
                    foreach (var b in ex.Command.RawStatus)
                        rawStatusPerByte.Add(Convert.ToString(b, 2));
                    publishData["rawStatus"] = String.Join(", ", rawStatusPerByte);

                    publishData["event"] = ex.Command.Name;

                    publishData["jobStatus"] = "failed";

                    Logger.LogError(ex);
                }
                catch (Exception ex)
                {
                    publishData["errors"] = new[] { ex.Message };
                    publishData["jobStatus"] = "failed";

                    Logger.LogError(ex);
                }

                // OnJobDone dequeues the job; without it this loop would run the same job forever.
                OnJobDone(publishData);
            }
        }

        /// <summary>
        /// Checked under the same lock as Event's start of a worker, so a request that arrives
        /// while the last job is being published is run by this worker and not by a second one.
        /// </summary>
        private bool HasMoreJobs()
        {
            lock (jobs)
            {
                processing = !jobs.IsEmpty;
                return processing;
            }
        }

        protected abstract Job CreateJobCore<TMessage>(string action, IWampFormatter<TMessage> formatter, IDictionary<string, TMessage> args);

        private Job CreateJob<TMessage>(string action, IWampFormatter<TMessage> formatter, IDictionary<string, TMessage> args)
        {
            //common properties
            var locale = formatter.Deserialize<string>(args["locale"]);
            // A missing "locale" or "requestId" key throws here, and Event then reports the
            // failure through an EmptyJob.
            var requestId = formatter.Deserialize<string>(args["requestId"]);

            //create job
            var job = CreateJobCore(action, formatter, args);

            //complete job's general properties
            job.Locale = locale;
            // Set after CreateJobCore so these common values win over anything the subclass
            // assigned.
            job.Id = requestId;
            job.Action = action;

            return job;
        }

        /// <summary>
        /// async void: exceptions after the first await are not seen by the caller. Requests marked
        /// isService are this listener's own publications echoed back on the topic and are ignored.
        /// </summary>
        public async void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, WampSharp.V2.Core.Contracts.EventDetails details, TMessage[] arguments, IDictionary<string, TMessage> argumentsKeywords)
        {
            var isService = formatter.Deserialize<bool>(argumentsKeywords["isService"]);
            if (isService)
                return;

            // Set before the job is created so that errors logged during creation are also
            // buffered and returned in the "log" field.
            Logger.BufferLogs = formatter.Deserialize<bool>(argumentsKeywords["shouldReturnLog"]);

            Job newJob = null;
            string action = formatter.Deserialize<string>(argumentsKeywords["action"]);
            try
            {
                // Handlers are attached per request and detached in OnJobDone; a request that
                // arrives while another job runs adds a second subscription before the first is
                // removed.
                PrinterCommand.CommandExecuted += OnCommandExecuted;
                Job.Progress += OnJobProgress;

                newJob = CreateJob(action, formatter, argumentsKeywords);
            }
            catch (Exception ex)
            {
                var errors = new List<string>() { ex.Message };
                var publishArgs = new Dictionary<string, object>() { { "errors", errors }, { "jobStatus", "failed" } };

                // newJob is only assigned when CreateJob returns, so this is always true inside
                // the catch.
                if (newJob == null)
                {   //failed job creation, create an empty job that will just pass errors to the publisher

                    newJob = new EmptyJob(topicProxy.TopicUri);
                    newJob.Action = action;
                    // Either key may be the one whose absence failed the creation.
                    newJob.Id = argumentsKeywords.TryGetValue("requestId", out var requestId) ? formatter.Deserialize<string>(requestId) : null;
                    newJob.Locale = argumentsKeywords.TryGetValue("locale", out var locale) ? formatter.Deserialize<string>(locale) : null;
                }

                Logger.LogError(ex);

                // Not queued: a job still running stays at the head until its own OnJobDone.
                OnJobDone(publishArgs, newJob);

                return;
            }
            
            // Only the request that finds no worker running starts one; later ones are picked up
            // by the running ProcessJobs loop.
            bool processJobs;
            lock (jobs)
            {
                jobs.Enqueue(newJob);
                processJobs = !processing;
                processing = true;
            }

            if (processJobs)
                await Task.Factory.StartNew(ProcessJobs);
        }

        private void OnJobProgress(object sender, JobProgressEventArgs e)
        {
            Publish(e.ProgressData);
        }

        private void OnCommandExecuted(object sender, CommandExecutedEventArgs eventArgs)
        {
            Job currentJob = null;
            // The head of the queue is the job in progress; with an empty queue currentJob stays
            // null and the lines below throw.
            jobs.TryPeek(out currentJob);

            var publishData = eventArgs.Command.GetPublishData();

            publishData["channel"] = currentJob.GetChannel();
            publishData["requestId"] = currentJob.Id;
            publishData["jobStatus"] = "progress";
            publishData["event"] = eventArgs.Command.Name;
            publishData["action"] = currentJob.Action;
  
            this.Publish(publishData);
        }

        //unsubscribe from events and publish data
        private void OnJobDone(Dictionary<string, object> publishArgs, Job failedJob = null)
        {
            //crucially, unsubscribe events but do not remove job from queue until all data is publish
            //not doing so will allow the client to create events while adding job results to this message
            PrinterCommand.CommandExecuted -= OnCommandExecuted;

            //remove current job from queue
            Job currentJob = failedJob;
            // The dequeued job is the one that just ran, because ProcessJobs only peeks; a job
            // whose creation failed was never queued.
            if (currentJob == null)
                jobs.TryDequeue(out currentJob);

            publishArgs["requestId"] = currentJob.Id;
            publishArgs["channel"] = currentJob.GetChannel();
            publishArgs["action"] = currentJob.Action;
            publishArgs["log"] = Logger.FlushLogBuffer();
            // Buffering is turned off after each job, so only the next request's "shouldReturnLog"
            // turns it on again.
            Logger.BufferLogs = false;

            // Runs before Publish so the job can add its own results to the same message.
            currentJob.PublishResults(publishArgs);

            Job.Progress -= OnJobProgress;

            Publish(publishArgs);
        }

        protected void Publish(Dictionary<string, object> data)
        {
            // Marks outgoing messages so Event skips them when they come back on the same topic.
            data["isService"] = true;
            topicProxy.Publish(new PublishOptions(), new object[0], data);
        }

        public void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, WampSharp.V2.Core.Contracts.EventDetails details)
        {
            //do-nothing
        }

        public void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, WampSharp.V2.Core.Contracts.EventDetails details, TMessage[] arguments)
        {
            //do-nothing
        }

        /// <summary>
        /// Only the subscription is released; the topic proxy and queued jobs are left as they are.
        /// </summary>
        public void Dispose()
        {
            Subscription.DisposeAsync();
        }
    }
}
