/*
 * Installs the Remotely agent and manages its Windows service and processes. Install runs the
 * installer and judges success by whether a service with the "remotely_service" prefix now exists,
 * not by the Add/Remove entry that GetInstalledDisplayName reads for the IApplicationBase
 * extensions. The static service helpers all resolve the service through
 * GetServiceDisplayNameStatic, so they act on the first listed service with that prefix.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {
    public class Remotely : IApplicationBase, IService {
        private static readonly ILog Log = Globals.Log;
        private const string ExeName = "Remotely_Agent.exe";
        private const string AgentProcessName = "Remotely_Agent";
        private const string ClientProcessName = "Remotely_Desktop";
        /// <summary>
        /// Installs Remotely
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="parameters">Parameters</param>
        public static bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) {
                Log.InfoFormat("Parameters: {0}", parameters);
            }

            // The using declaration disposes the Process handle once the exit code has been read.
            using var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (IsServiceInstalled()) {
                Log.InfoFormat("Remotely agent is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            // A failed check returns false directly, without reading the state again.
            return false;
        }

        /// <summary>
        /// Get display name in Add/Remove programs
        /// </summary> 
        public string GetInstalledDisplayName() {
            // Matches only an entry whose whole name lowercases to "remotely".
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower() == "remotely");
        }

        public string GetServiceDisplayName() {
            return GetServiceDisplayNameStatic();
        }

        public static string GetServiceDisplayNameStatic() {
            // The prefix match ignores case, so "Remotely_Service" matches. Returns the first
            // match in list order, or null when none matches.
            return ServiceHelper.ListAllServices().FirstOrDefault(x => x.ToLower().StartsWith("remotely_service"));
        }

        public static string GetServiceImagePath(){
            var serviceName = GetServiceDisplayNameStatic();
            // When no service matches, serviceName is null and the path ends at the services key
            // itself.
            var regKeyName = @"SYSTEM\CurrentControlSet\services\" + serviceName;
            Log.DebugFormat("Looking for a registry key {0}", serviceName);

            using (var key = Registry.LocalMachine.OpenSubKey(regKeyName)) {
                if (key == null) return null;
                Log.DebugFormat("Found registry key {0}", serviceName);

                var binPath = key.GetValue("ImagePath")?.ToString();

                // An ImagePath with no ".exe" anywhere in it, compared case-insensitively, is
                // treated as unusable.
                if (String.IsNullOrEmpty(binPath) || binPath.ToLower().IndexOf(".exe", StringComparison.InvariantCultureIgnoreCase) == -1) {
                    Log.Warn("ImagePath is empty.");
                    return null;
                }

                // Only quotes at the two ends are removed. Arguments after the executable,
                // together with the quote that closes it, stay in the result.
                binPath = binPath.Trim('"').Trim();

                return binPath.Trim();
            }
        }

        public static Process GetRunningAgentProcess() {
            // GetProcessesByName takes the name without ".exe". If several processes run, the
            // first one is returned. Returns null when none runs.
            Process[] remotelyAgentProcesses = Process.GetProcessesByName(AgentProcessName);
            return remotelyAgentProcesses.FirstOrDefault();
        }
        public static Process GetRunningClientProcess() {
            // Returns the first Remotely_Desktop process, or null when none is running.
            Process[] remotelyClientProcesses = Process.GetProcessesByName(ClientProcessName);
            return remotelyClientProcesses.FirstOrDefault();
        }

        public static bool IsServiceInstalled() {
            return GetServiceDisplayNameStatic() != null;
        }

        public static bool IsServiceStarted() {
            var remotelyDisplayName = GetServiceDisplayNameStatic();
            if (remotelyDisplayName == null) return false;
            using var sc = new ServiceController(remotelyDisplayName);

            // Only Running counts. Any pending or paused state gives false.
            return sc.Status == ServiceControllerStatus.Running;
        }

        public static bool StartService(int secondsToTimeout = 0) {
            var remotelyDisplayName = GetServiceDisplayNameStatic();
            // The name is null when no matching service exists, and it is passed on as it is.
            return ServiceHelper.StartService(remotelyDisplayName, secondsToTimeout);
        }

        public static bool StopService(int secondsToTimeout = 0) {
            var remotelyDisplayName = GetServiceDisplayNameStatic();
            return ServiceHelper.StopService(remotelyDisplayName, secondsToTimeout);
        }
    }
}
