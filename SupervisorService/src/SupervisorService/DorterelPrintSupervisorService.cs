/*
 * Adapts the static supervisor to the .NET hosted-service lifecycle: host start launches it and
 * host stop shuts it down, both synchronously, returning completed tasks. Dispose has nothing to
 * release because all connection state lives in the static supervisor.
 */
using SyraRex;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.ServiceProcess;
using System.Threading.Tasks;
using WampSharp.Core.Serialization;
using WampSharp.V2;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.PubSub;

namespace SupervisorService
{
    public class DorterelPrintSupervisorService : IHostedService, IDisposable
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            DorterelPrinterSupervisor.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            DorterelPrinterSupervisor.Stop();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
