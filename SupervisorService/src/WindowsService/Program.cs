/*
 * Runs the supervisor hosted service under the shared service host.
 */
using ServiceLibrary;

namespace WindowsService
{
    class Program
    {
        static async Task Main(string[] args)
        {
            await DorterelService.Init<SupervisorService.DorterelPrintSupervisorService>();
        }
    }
}
