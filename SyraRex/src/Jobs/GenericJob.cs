/*
 * Wraps caller-supplied delegates as a job. Execute runs the callback, PublishResults forwards
 * results to the optional publish callback, and the channel is whatever the caller passed. When a
 * delegate is null, the matching call does nothing.
 */
using System;
using System.Collections.Generic;

namespace SyraRex.Jobs
{
    public class GenericJob : Job
    {
        private Action callback;
        private Action<Dictionary<string, object>> publishCallback;
        private string channel;

        public GenericJob(string channel, Action callback, Action<Dictionary<string, object>> publishCallback = null)
        {
            this.callback = callback;
            this.publishCallback = publishCallback;
            this.channel = channel;
        }

        public override string GetChannel()
        {
            return channel;
        }

        public override void PublishResults(Dictionary<string, object> results)
        {
            publishCallback?.Invoke(results);
        }

        public override void Execute()
        {
            callback?.Invoke();
        }

    }
}
