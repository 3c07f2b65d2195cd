using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Windows services: the list comes from the services' registry keys, the start and stop from
    /// the service control manager, and configuration from Windows' sc tool.
    /// </summary>
    public static class ServiceHelper
    {
        private static readonly ILog Log = Globals.Log;
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const int Win32ServiceTypes = 0x10 | 0x20; // own process, shared process

        /// <summary>
        /// The (key) names of the installed Win32 services; never null.
        /// </summary>
        public static IEnumerable<string> ListAllServices()
        {
            var services = new List<string>();
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (key == null) return services;

                foreach (var name in key.GetSubKeyNames())
                {
                    using (var service = key.OpenSubKey(name))
                    {
                        if (service?.GetValue("Type") is int type && (type & Win32ServiceTypes) != 0)
                            services.Add(name);
                    }
                }
            }
            return services;
        }

        /// <summary>
        /// Starts the service and waits until it runs, at most secondsToTimeout (0 = no limit).
        /// </summary>
        public static bool StartService(string serviceName, int secondsToTimeout)
        {
            return ChangeStatus(serviceName, secondsToTimeout, ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops the service and waits until it has stopped, at most secondsToTimeout (0 = no limit).
        /// </summary>
        public static bool StopService(string serviceName, int secondsToTimeout)
        {
            return ChangeStatus(serviceName, secondsToTimeout, ServiceControllerStatus.Stopped);
        }

        private static bool ChangeStatus(string serviceName, int secondsToTimeout, ServiceControllerStatus wanted)
        {
            if (serviceName == null) return false;

            using (var controller = new ServiceController(serviceName))
            {
                try
                {
                    if (controller.Status == wanted) return true;

                    if (wanted == ServiceControllerStatus.Running)
                        controller.Start();
                    else
                        controller.Stop();

                    if (secondsToTimeout > 0)
                        controller.WaitForStatus(wanted, TimeSpan.FromSeconds(secondsToTimeout));
                    else
                        controller.WaitForStatus(wanted);

                    return controller.Status == wanted;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is System.ServiceProcess.TimeoutException)
                {
                    Log.ErrorFormat("Service {0} did not reach the status {1}: {2}", serviceName, wanted, ex.Message);
                    return false;
                }
            }
        }

        public static void ChangeServiceStartupType(string serviceName, ServiceStartMode mode)
        {
            if (serviceName == null) return;

            var start = mode == ServiceStartMode.Automatic ? "auto" : mode == ServiceStartMode.Manual ? "demand" : mode.ToString().ToLower();
            RunSc(string.Format("config \"{0}\" start= {1}", serviceName, start));
        }

        /// <summary>
        /// Installs the exe as an automatically started service of its own process and starts it.
        /// </summary>
        public static bool InstallAndStartService(string serviceName, string displayName, string exePath)
        {
            if (RunSc(string.Format("create \"{0}\" binPath= \"\\\"{1}\\\"\" DisplayName= \"{2}\" start= auto type= own", serviceName, exePath, displayName)) != 0)
                return false;

            return StartService(serviceName, 30);
        }

        private static int RunSc(string arguments)
        {
            return OsUtils.RunTool("sc", arguments, out _);
        }
    }
}
