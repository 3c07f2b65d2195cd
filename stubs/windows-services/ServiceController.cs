// Stand-in for Windows' service control manager, as System.ServiceProcess (Mono's throws on Linux):
// the members the code calls. A service is a key under HKLM\SYSTEM\CurrentControlSet\Services,
// names compared without case. Which services run is kept in $HOME/services-running (the run
// folder), one name a line, so that it holds across the run's processes. No service's program is
// started.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController : IDisposable
    {
        private static readonly string RunningFile = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", "services-running");
        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                CheckInstalled();
                return ReadRunning().Contains(_name, StringComparer.OrdinalIgnoreCase) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Running)
                File.AppendAllLines(RunningFile, new[] { _name });
        }

        public void Stop()
        {
            CheckInstalled();
            File.WriteAllLines(RunningFile, ReadRunning().Where(n => !string.Equals(n, _name, StringComparison.OrdinalIgnoreCase)));
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(250);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException(string.Format("Time out has expired and the operation has not been completed (service {0}).", _name));
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private void CheckInstalled()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (services == null || !services.GetSubKeyNames().Contains(_name, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", _name));
            }
        }

        private static string[] ReadRunning()
        {
            return File.Exists(RunningFile) ? File.ReadAllLines(RunningFile) : new string[0];
        }
    }
}
