/*
 * Reads the .NET 4 Client and Full setup keys under HKLM and runs a given installer. The
 * Is*Installed checks report only whether a key exists. The getters return the key's Version or
 * InstallPath value as a string, or null when either the key or the value is missing. Install
 * neither checks beforehand nor verifies afterwards and returns nothing, so callers use the
 * getters to learn the outcome.
 */
using System;
using System.Diagnostics;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {
    public static class Dotnet40 {
        private static readonly ILog Log = Globals.Log;


        // See https://msdn.microsoft.com/en-us/library/hh925568%28v=vs.110%29.aspx
        const string Client = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client";
        const string Full = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        public static bool IsClientVersionInstalled() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Client);
            // The key is opened read-only and disposed by the using declaration.
            return ndpKey != null;
        }

        // ReSharper disable once InconsistentNaming
        public static bool IsFullVersionInstalled() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Full);
            return ndpKey != null;
        }

        public static string GetClientInstalledVersion() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Client);
            // The two null-conditionals cover a missing key and a missing value alike.
            return ndpKey?.GetValue("Version")?.ToString();
        }

        public static string GetClientInstallPath() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Client);
            return ndpKey?.GetValue("InstallPath")?.ToString();
        }

        // ReSharper disable once InconsistentNaming
        public static string GetFullInstalledVersion() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Full);
            return ndpKey?.GetValue("Version")?.ToString();
        }

        // ReSharper disable once InconsistentNaming
        public static string GetFullInstallPath() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(Full);
            return ndpKey?.GetValue("InstallPath")?.ToString();
        }


        public static void Install(string path, string parameters = null) {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            Log.DebugFormat("Starting install of {0}", path);
            var process = OsUtils.StartProcess(path, parameters);
            // Blocks until the installer exits. The exit code is logged and nothing more.
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            Log.DebugFormat("Install of {0} finished", path);
        }
    }
}
