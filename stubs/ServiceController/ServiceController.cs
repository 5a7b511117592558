// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager, absent off Windows),
// compiled into the supervisor in place of the package's types when it is not built on Windows. It keeps a status
// per service name in the supervisor's own process; a service not seen before counts as Running, as an
// installed print service is when the supervisor starts. A stop leaves the service StopPending for
// $SERVICE_STOP_SECONDS (default 0), and a start refuses a service that is not Stopped, as the service manager
// does. Only the members the supervisor calls.
using System.Collections.Concurrent;
using System.Globalization;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class ServiceController : IDisposable
    {
        private static readonly ConcurrentDictionary<string, ServiceControllerStatus> statuses = new ConcurrentDictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, DateTime> stopsDue = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (stopsDue.TryGetValue(serviceName, out var due) && DateTime.UtcNow >= due && stopsDue.TryRemove(serviceName, out _))
                {
                    statuses[serviceName] = ServiceControllerStatus.Stopped;
                }
                return statuses.GetOrAdd(serviceName, ServiceControllerStatus.Running);
            }
        }

        public bool CanStop => Status == ServiceControllerStatus.Running;

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException($"Cannot start service {serviceName} on computer '.'.");
            }
            statuses[serviceName] = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            double.TryParse(Environment.GetEnvironmentVariable("SERVICE_STOP_SECONDS"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
            statuses[serviceName] = ServiceControllerStatus.StopPending;
            stopsDue[serviceName] = DateTime.UtcNow.AddSeconds(seconds);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
