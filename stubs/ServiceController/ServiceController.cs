// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager, absent off Windows),
// compiled into the supervisor in place of the package's types when it is not built on Windows. It keeps a status
// per service name in the supervisor's own process; a service not seen before counts as Running, as an
// installed print service is when the supervisor starts. Only the members the supervisor calls.
using System.Collections.Concurrent;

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

    public class ServiceController
    {
        private static readonly ConcurrentDictionary<string, ServiceControllerStatus> statuses = new ConcurrentDictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status => statuses.GetOrAdd(serviceName, ServiceControllerStatus.Running);

        public bool CanStop => Status == ServiceControllerStatus.Running;

        public void Start()
        {
            statuses[serviceName] = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            statuses[serviceName] = ServiceControllerStatus.Stopped;
        }
    }
}
