using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ServiceLibrary
{
    /// <summary>
    /// Runs a hosted service as a Windows service, or as a console process elsewhere, until the host stops.
    /// </summary>
    public static class DorterelService
    {
        public static Task Init<T>() where T : class, IHostedService
        {
            return Host.CreateDefaultBuilder()
                .UseWindowsService()
                .ConfigureServices(services => services.AddHostedService<T>())
                .Build()
                .RunAsync();
        }
    }
}
