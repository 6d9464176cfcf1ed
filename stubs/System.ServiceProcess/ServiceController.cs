// Stand-in for the Windows service manager's System.ServiceProcess, which Mono does not implement.
// Referenced off Windows only. Each service, by name, is Running until stopped; Stop and Start change
// that state at once, and WaitForStatus waits for it.
using System.Collections.Concurrent;
using System.Threading;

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
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        static readonly ConcurrentDictionary<string, ServiceControllerStatus> states =
            new ConcurrentDictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get { return states.GetOrAdd(ServiceName, ServiceControllerStatus.Running); } }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running) throw new InvalidOperationException("Cannot stop " + ServiceName + ": it is not running.");
            states[ServiceName] = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running) throw new InvalidOperationException("Cannot start " + ServiceName + ": it is already running.");
            states[ServiceName] = ServiceControllerStatus.Running;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(10);
            }
        }

        public void Dispose() { }
    }
}
