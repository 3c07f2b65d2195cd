using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using log4net;
using Microsoft.Win32;
using MachineSetup.Utils;

namespace MachineSetup
{
    /// <summary>
    /// Locates the TAP-Windows install and adds or removes its virtual adapters with
    /// tapinstall.exe.
    /// </summary>
    public class TapDriver
    {
        private const string TapRegistryPath = @"SOFTWARE\TAP-Windows";
        private const string TapRegistryWowPath = @"SOFTWARE\WOW6432Node\TAP-Windows";
        private const string TapInstallPath = @"bin\tapinstall.exe";
        private const string DriverPath = @"driver\OemVista.inf";
        private static readonly ILog Log = Globals.Log;

        /// <summary>
        /// Returns null when no installed-application entry starts with "tap-windows".
        /// </summary>
        private static object GetValue(string valueName)
        {
            var name = DisplayName();

            if (name == null) return null;

            var path = RegistryHelper.GetInstalledAppRegistrySubKey(name);

            return Registry.GetValue(path, valueName, null);
        }

        /// <summary>
        /// All four must hold: a resolvable location, an installed-application entry,
        /// tapinstall.exe and OemVista.inf.
        /// </summary>
        public static bool IsInstalled()
        {
            var installLocation = InstallLocation();
            if (installLocation == null) return false;
            if (DisplayName() == null) return false;
            if (!File.Exists(Path.Combine(installLocation, TapInstallPath))) return false;
            if (!File.Exists(Path.Combine(installLocation, DriverPath))) return false;

            return true;
        }

        public static string DisplayName()
        {
            return GetInstalledDisplayName();
        }

        /// <summary>
        /// The uninstall entry's InstallLocation wins and is returned without checking the
        /// directory. Next come the default values of the native key and then the WOW6432Node key,
        /// each accepted only if the directory exists.
        /// </summary>
        public static string InstallLocation()
        {
            var value = GetValue("InstallLocation")?.ToString();
            if (value != null) return value;
            var key = Registry.LocalMachine.OpenSubKey(TapRegistryPath);
            if (key != null)
            {
                value = key.GetValue(null)?.ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    if (Directory.Exists(value)) return value;
                }
            }
            key = Registry.LocalMachine.OpenSubKey(TapRegistryWowPath);
            if (key == null) return null;
            value = key.GetValue(null)?.ToString();

            if (string.IsNullOrEmpty(value)) return null;

            return Directory.Exists(value) ? value : null;
        }

        /// <summary>
        /// Call only when installed. GetValue returns null otherwise, and ToString on it throws.
        /// </summary>
        public static string DisplayVersion()
        {
            return GetValue("DisplayVersion").ToString();
        }

        /// <summary>
        /// The exit code is ignored. Success is judged by IsInstalled after the installer exits.
        /// </summary>
        public static bool Install(string path, string parameters = null)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            if (IsInstalled())
            {
                Log.InfoFormat(@"TAP Driver is installed", path);
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return IsInstalled();
        }

        public static string GetInstalledDisplayName()
        {
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("tap-windows"));
        }

        public static List<NetworkInterface> GetInstalledTapAdapters()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // Adapters are recognised by a case-insensitive "tap-windows" prefix on their
            // description.
            return interfaces.Where(adapter => adapter.Description.ToLower().StartsWith("tap-windows")).ToList();
        }

        /// <summary>
        /// Requires InstallLocation to be non-null, since Path.Combine throws on null. The new
        /// adapter is found by comparing adapter Ids before and after the install. Returns null if
        /// the files are missing or no new adapter appears.
        /// </summary>
        public static NetworkInterface AddTapAdapter()
        {
            var installationPath = InstallLocation();
            var tapPath = Path.Combine(installationPath, TapInstallPath);
            var driverPath = Path.Combine(installationPath, DriverPath);

            if (!File.Exists(tapPath))
            {
                Log.ErrorFormat("Failed to add Tap adapter. File {0} does not exist.", tapPath);
                return null;
            }

            if (!File.Exists(driverPath))
            {
                Log.ErrorFormat("Failed to add Tap adapter. File {0} does not exist.", driverPath);
                return null;
            }

            Log.Debug("Installing new TAP adapter");
            var networkInterfacesBefore = GetInstalledTapAdapters();

            if (networkInterfacesBefore.Count > 0)
                Log.DebugFormat("Found TAP adapters {0}",
                    string.Join(",", networkInterfacesBefore.Select(x => x.Name).ToArray()));
            else
                Log.Debug("No TAP adapters found");

            // The .inf path is quoted because the install folder may contain spaces.
            var parameters = $"install \"{driverPath}\" tap0901";

            Log.DebugFormat("Running {0} with parameters {1}", tapPath, parameters);
            var process = OsUtils.StartProcess(tapPath, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exited with code {0}", process.ExitCode);
            Log.DebugFormat("Sleeping...");
            // A fixed 5-second wait. An adapter that appears later is not found.
            Thread.Sleep(5000);
            var networkInterfacesAfter = GetInstalledTapAdapters();

            if (networkInterfacesAfter.Count > 0)
                Log.DebugFormat("Found TAP adapters {0}",
                    string.Join(",", networkInterfacesAfter.Select(x => x.Name).ToArray()));
            else
                Log.Debug("No TAP adapters found");

            foreach (var networkInterface in networkInterfacesAfter)
            {
                // Ids are compared rather than names, because names can be changed by the user.
                // Only the first new adapter is returned.
                if (networkInterfacesBefore.All(x => x.Id != networkInterface.Id))
                {
                    Log.DebugFormat("Found new TAP adapter Id: {0} Name: {1}", networkInterface.Id,
                        networkInterface.Name);
                    return networkInterface;
                }
            }

            Log.Debug("No new TAP adapters found. Failed to add TAP adapter");
            return null;
        }

        /// <summary>
        /// Removes every adapter for this driver in one call. With none present, returns true
        /// without running the tool. Success means none remain after the 5-second wait.
        /// </summary>
        public static bool RemoveTapAdapters()
        {
            var installationPath = InstallLocation();
            var tapPath = Path.Combine(installationPath, TapInstallPath);

            if (!File.Exists(tapPath))
            {
                Log.ErrorFormat("Failed to add Tap adapter. File {0} does not exist.", tapPath);
                return false;
            }

            Log.Debug("Removing TAP adapters");
            var networkInterfacesBefore = GetInstalledTapAdapters();

            if (networkInterfacesBefore.Count > 0)
                Log.DebugFormat("Found TAP adapters {0}",
                    string.Join(",", networkInterfacesBefore.Select(x => x.Name).ToArray()));
            else
            {
                Log.Debug("No TAP adapters found");
                return true;
            }

            var parameters = "remove tap0901";

            Log.DebugFormat("Running {0} with parameters {1}", tapPath, parameters);
            var process = OsUtils.StartProcess(tapPath, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exited with code {0}", process.ExitCode);
            Log.DebugFormat("Sleeping...");
            Thread.Sleep(5000);
            var networkInterfacesAfter = GetInstalledTapAdapters();

            if (networkInterfacesAfter.Count > 0)
            {
                Log.DebugFormat("Failed to remove all  TAP adapters. Installed TAP adapters are {0}",
                    string.Join(",", networkInterfacesAfter.Select(x => x.Name).ToArray()));
                return false;
            }

            return true;
        }
    }
}
