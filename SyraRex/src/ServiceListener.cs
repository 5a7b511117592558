/*
 * Listens on the service topic, announces newly attached printers there and turns incoming service
 * actions into jobs.
 */
using System;
using System.Collections.Generic;
using CyroZa;
using SyraRex.Jobs;
using WampSharp.V2.Client;
using WampSharp.Core.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SystemEx;

namespace SyraRex
{
    /// <summary>
    /// In the phrase "reconfig" means "reconfigure."
    /// </summary>
    public class ServiceListener : WebsocketListener
    {
        IWampTopicProxy proxy;
        public ServiceListener(IWampTopicProxy topicProxy) : base(topicProxy)
        {
            proxy = topicProxy;
        }

        public void NotifyDeviceAttached(PrinterInfo info)
        {
            // Publishes the whole PrinterInfo under the printer key, with the printer-connected
            // action.
            Publish(new Dictionary<string, object>()
            {
                { "action", "printer-connected" },
                { "printer", info }
            });
        }

        protected override Job CreateJobCore<TMessage>(string action, IWampFormatter<TMessage> formatter, IDictionary<string, TMessage> args)
        {
            switch (action)
            {
                case "reconfig":
                    // The delegate only queues the restart on the thread pool and returns at once.
                    // After a 200 ms pause the restart disconnects, which drops this listener's
                    // own subscription, then connects again, creating a new ServiceListener.
                    return new GenericJob("service", delegate
                    {
                        Task.Run(async () =>
                        {
                            Thread.Sleep(200);
                            DorterelPrinter.Disconnect();
                            await DorterelPrinter.Connect();
                        });
                    }, null);
                case  "discover-printers":
                    return new DiscoverPrintersJob();
                default:
                    // An unknown action yields no job.
                    return null;

            }
        }
    }
}
