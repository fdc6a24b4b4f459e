// Stand-in for the agent's Windows service and System.ServiceProcess.ServiceController,
// which Mono doesn't implement on Linux. The service's state is the last line of a file
// named after the service in the temporary folder (no file: Running); Stop and Start append to it.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string _stateFile;

        public ServiceController(string name, string machineName)
        {
            _stateFile = Path.Combine(Path.GetTempPath(), name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(_stateFile)) { return ServiceControllerStatus.Running; }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllLines(_stateFile).Last());
            }
        }

        public bool CanStop
        {
            get { return Status != ServiceControllerStatus.Stopped; }
        }

        public void Stop()
        {
            File.AppendAllText(_stateFile, ServiceControllerStatus.Stopped + "\n");
        }

        public void Start()
        {
            File.AppendAllText(_stateFile, ServiceControllerStatus.Running + "\n");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus) { Thread.Sleep(100); }
        }

        public void Dispose()
        {
        }
    }
}
