/*
 * Decides whether the Release value of the Full v4 setup key reaches 461808, and runs an installer
 * when it does not. Install skips the installer if the check already passes. Otherwise it waits
 * for the process and repeats the check to decide the result. GetInstalledVersion returns the raw
 * Release number, not a version string.
 */
using System;
using System.Diagnostics;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;
// ReSharper disable InconsistentNaming

namespace MachineSetup {
    public static class Dotnet472 {
        private static readonly ILog Log = Globals.Log;

        private const string Subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        public static bool IsInstalled() {
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Subkey)) {

                if (ndpKey?.GetValue("Release") != null) {
                    // For example, Release 461814 gives true and 461807 gives false. Since 461808
                    // is above 394802, any machine passing this check also passes
                    // Dotnet462.IsInstalled, which reads the same key.
                    return ((int) ndpKey.GetValue("Release")) >= 461808;
                } else return false;
            }
        }

        public static int? GetInstalledVersion() {
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Subkey)) {
                if (ndpKey?.GetValue("Release") != null) {
                    return (int) ndpKey.GetValue("Release");
                } else
                    return null;
            }
        }

        public static string GetInstallPath() {
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Subkey)) {

                if (ndpKey?.GetValue("InstallPath") != null) {
                    // The cast assumes InstallPath is stored as a string value.
                    return (string) ndpKey.GetValue("InstallPath");
                }
            }

            return null;
        }

        /// <summary>
        /// Install
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="parameters">Parameters</param>
        public static bool Install(string path, string parameters = null) {
            if (path== null)
                throw new ArgumentNullException(nameof(path));

            if (IsInstalled()) {
                Log.DebugFormat(".NET 4.7.2 is already installed. Skipping install");
                return true;
            }

            Log.DebugFormat("Starting install of {0}", path);
            var process = OsUtils.StartProcess(path, parameters);

            process.WaitForExit();
            // The exit code is only logged. The Release check below decides success.
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (IsInstalled()) {
                Log.DebugFormat("Install of {0} was sucessfull", path);
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return IsInstalled();
        }
    }
}
