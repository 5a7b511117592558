using Microsoft.Extensions.Hosting;
using ServiceLibrary;
using SyraRex;

namespace WindowsService {
    public class DorterelPrintService : IHostedService, IDisposable {
        /// <summary>
        /// Returns a completed task, so the host treats startup as done once DorterelPrinter.Run
        /// returns.
        /// </summary>
        public Task StartAsync(System.Threading.CancellationToken cancellationToken) {
            DorterelPrinter.Run();
            return Task.CompletedTask;
        }

        public Task StopAsync(System.Threading.CancellationToken cancellationToken) {
            // The cancellation token is ignored, so shutdown takes as long as DorterelPrinter.Stop
            // does.
            DorterelPrinter.Stop();
            return Task.CompletedTask;
        }

        public void Dispose() {
            // no need to dispose anything
        }
    }

    class Program {
        static async Task Main(string[] args) {
            // Hands the hosted service type to DorterelService.Init as its generic argument.
            await DorterelService.Init<DorterelPrintService>();
        }
    }
}
