// Stand-in for Windows' service control (System.ServiceProcess), which Mono does not implement on
// Linux. It is not the real service manager: it holds only what AddPort64's SpoolerControll uses.
// A service starts Running, as the spooler does on Windows, and its state lasts for the process.
// Stop and Start change it at once and append a line to spooler.log in the current folder.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> states =
            new Dictionary<string, ServiceControllerStatus>(StringComparer.OrdinalIgnoreCase);

        private readonly string name;

        public ServiceController(string name, string machineName)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                ServiceControllerStatus status;
                return states.TryGetValue(name, out status) ? status : ServiceControllerStatus.Running;
            }
        }

        public void Stop()
        {
            Change("Stop", ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            Change("Start", ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(100);
            }
        }

        private void Change(string command, ServiceControllerStatus status)
        {
            states[name] = status;
            File.AppendAllText("spooler.log", command + " " + name + "\n");
        }
    }
}
