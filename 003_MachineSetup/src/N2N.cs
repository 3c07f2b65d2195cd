/*
 * Installs the N2N edge client by copying its executable, and registers, queries, starts, stops
 * and removes it as a Windows service through nssm. InstallService runs "nssm install", then sets
 * service properties with one "nssm set" call each, and finally confirms the service appears in
 * ServiceHelper's service list. Lookups match the given name case-insensitively against that list.
 * The matched spelling is then used for registry and ServiceController access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {
    public static class N2N {
        private static readonly ILog Log = Globals.Log;

        private static bool IsInstalled(string path) {
            if (path == null) return false;
            return File.Exists(path);
        }

        /// <summary>
        /// Returns the file's folder only when that folder exists, and null otherwise.
        /// </summary>
        private static string InstallLocation(string path) {
            if (path == null) return null;
            var directory = Path.GetDirectoryName(path);
            return Directory.Exists(directory) ? directory : null;
        }


        /// <summary>
        /// Installs N2N client
        /// </summary>
        /// <param name="edgeSourcePath">Path to edge executable</param>
        /// <param name="edgeDestinationPath">Destination</param>
        public static bool Install(string edgeSourcePath, string edgeDestinationPath) {
            if (edgeSourcePath == null) throw new ArgumentNullException(nameof(edgeSourcePath));


            Log.InfoFormat("Starting install of {0}", edgeSourcePath);
            // File.Copy without overwrite throws if the destination already exists, so a repeat
            // install fails with an IOException instead of replacing the file.
            File.Copy(edgeSourcePath, edgeDestinationPath);

            // Here "installed" means only that the copied file exists.
            if (IsInstalled(edgeDestinationPath)) {
                Log.Info("N2N edge client is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", edgeSourcePath);
            return IsInstalled(edgeDestinationPath);

        }

        public static bool InstallService(string edgeExePath, string confPath, string nssmPath, string serviceName, string displayName) {
            if (edgeExePath == null) {
                throw new ArgumentNullException(nameof(edgeExePath));
            }
            if (confPath == null) {
                throw new ArgumentNullException(nameof(confPath));
            }
            if (serviceName == null) {
                throw new ArgumentNullException(nameof(serviceName));
            }
            if (nssmPath == null) throw new ArgumentNullException(nameof(nssmPath));

            // For example, serviceName "n2n", edge C:\n2n\edge.exe and conf C:\n2n\edge.conf give:
            // install n2n "C:\n2n\edge.exe" \"C:\n2n\edge.conf\". The backslash-escaped quotes
            // survive Windows command-line parsing as literal quotes around the config path.
            var process = OsUtils.StartProcess(nssmPath, $"install {serviceName} \"{edgeExePath}\" \\\"{confPath}\\\"");

            process.WaitForExit();
            Log.DebugFormat("Process 1 exit code is {0} ", process.ExitCode);

            // A non-zero exit returns before any properties are set.
            if (process.ExitCode != 0) {
                Log.Error($"Instalacija N2N servisa neuspješna. Proces je završio statusnim kodom {process.ExitCode}");
                return false;
            }

            // Property failures are only logged. The result depends solely on whether the service
            // is now listed.
            SetNssmProperties(nssmPath, serviceName, displayName);

            return IsServiceInstalled(serviceName);
        }

        private static void SetNssmProperties(string nssmPath, string serviceName, string displayName) {
            // Values go onto the nssm command line unchanged. The log path is therefore wrapped in
            // quotes so that a temp path containing spaces stays one argument. Stdout and stderr
            // share one file.
            var properties = new List<Tuple<string, string>>() {
                Tuple.Create<string, string>("Start", "SERVICE_AUTO_START"),
                Tuple.Create<string, string>("AppThrottle", "5000"),
                Tuple.Create<string, string>("AppRestartDelay","5000"),
                Tuple.Create<string, string>("AppStopMethodConsole", "5000"),
                Tuple.Create<string, string>("AppStopMethodWindow", "5000"),
                Tuple.Create<string, string>("AppStopMethodThreads", "5000"),
                Tuple.Create<string, string>("AppStdout", $"\"{Path.Combine(Path.GetTempPath(), "calriza_n2n_service.log")}\"" ),
                Tuple.Create<string, string>("AppStderr", $"\"{Path.Combine(Path.GetTempPath(), "calriza_n2n_service.log")}\"" )
            };

            // The display name is set only when it is non-empty, and it is quoted for the same
            // reason as the log path.
            if (!string.IsNullOrEmpty(displayName)) {
                properties.Add(Tuple.Create("DisplayName", $"\"{displayName}\""));
            }


            // Every property is attempted, even after an earlier one has failed.
            foreach (var property in properties) {
                int exitCode = SetServiceProperty(nssmPath, serviceName, property.Item1, property.Item2);
                if (exitCode != 0) {
                    Log.Warn($"Podešavanje parametra {property.Item1} N2N servisa neuspješno. Proces je završio statusnim kodom {exitCode}");
                }
            }
        }

        private static int SetServiceProperty(string nssmPath, string serviceName, string property, string value) {
            // Service name, property and value are joined with spaces and no quoting, so any part
            // containing spaces must carry its own quotes.
            using var process = OsUtils.StartProcess(nssmPath, $"set {serviceName} {property} {value}");
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            return process.ExitCode;
        }


        public static string GetServiceDisplayName(string serviceName) {
            // Returns the list's own spelling for a case-insensitive exact match, or null when
            // nothing matches.
            return ServiceHelper.ListAllServices().FirstOrDefault(x => x.ToLower() == serviceName.ToLower());
        }

        public static string GetServiceImagePath(string serviceName) {
            // If no service matches, the concatenation leaves the path ending at the services key
            // itself.
            var regKeyName = @"SYSTEM\CurrentControlSet\services\" + GetServiceDisplayName(serviceName);
            Log.DebugFormat("Looking for a registry key {0}", GetServiceDisplayName(serviceName));

            using (var key = Registry.LocalMachine.OpenSubKey(regKeyName)) {
                if (key == null) return null;
                Log.DebugFormat("Found registry key {0}", GetServiceDisplayName(serviceName));

                var binPath = key.GetValue("ImagePath")?.ToString();

                // An ImagePath with no ".exe" anywhere in it, compared case-insensitively, is
                // treated as unusable.
                if (String.IsNullOrEmpty(binPath) || binPath.ToLower().IndexOf(".exe", StringComparison.InvariantCultureIgnoreCase) == -1) {
                    Log.Warn("ImagePath is empty.");
                    return null;
                }

                // Only quotes at the two ends are removed. "C:\n2n\edge.exe" in quotes becomes
                // C:\n2n\edge.exe, but arguments after the executable, together with the quote
                // that closes it, stay in the result.
                binPath = binPath.Trim('"').Trim();

                return binPath.Trim();
            }
        }

        public static bool IsServiceInstalled(string serviceName) {
            return GetServiceDisplayName(serviceName) != null;
        }

        public static bool IsServiceStarted(string serviceName) {
            var displayName = GetServiceDisplayName(serviceName);
            if (displayName == null) return false;

            using var sc = new ServiceController(displayName);

            // Only Running counts. StartPending or Paused give false.
            return sc.Status == ServiceControllerStatus.Running;

        }

        public static bool StartService(string serviceName, int secondsToTimeout = 0) {
            var displayName = GetServiceDisplayName(serviceName);
            // displayName is null when the service is not listed, and it is passed on as it is.
            return ServiceHelper.StartService(displayName, secondsToTimeout);
        }

        public static bool StopService(string serviceName, int secondsToTimeout = 0) {
            // Unlike StartService, the name goes to ServiceHelper exactly as given, without the
            // case-insensitive lookup.
            return ServiceHelper.StopService(serviceName, secondsToTimeout);
        }

        public static bool RemoveService(string nssmPath, string serviceName) {
            if (serviceName == null) {
                throw new ArgumentNullException(nameof(serviceName));
            }
            if (nssmPath == null) throw new ArgumentNullException(nameof(nssmPath));

            // The result of the stop is not checked. Removal is attempted either way.
            StopService(serviceName);

            var process = OsUtils.StartProcess(nssmPath, $"remove {serviceName} confirm");
            process.WaitForExit();
            Log.DebugFormat("Process 1 exit code is {0} ", process.ExitCode);

            if (process.ExitCode != 0) {
                Log.Error($"Deinstalacija N2N servisa neuspješna. Proces je završio statusnim kodom {process.ExitCode}");
                return false;
            }

            // Success means the service no longer appears in the list.
            return !IsServiceInstalled(serviceName);
        }
    }
}
