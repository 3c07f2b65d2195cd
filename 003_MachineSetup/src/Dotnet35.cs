/*
 * Makes sure the .NET 3.5 setup key exists under HKLM, installing it either through DISM or by
 * running a given installer. Install returns early when the key is already present. Otherwise it
 * picks the route with NeedsDismInstall from the OS version string and reads the key again to
 * decide success. DismInstall handles the whole DISM sequence itself: initialize, open an online
 * session, enable NetFx3, then close the session and shut DISM down.
 */
using System;
using System.Diagnostics;
using log4net;
using Microsoft.Win32;
using MachineSetup.Utils;
using Microsoft.Dism;

namespace MachineSetup {
    public static class Dotnet35 {
        private static readonly ILog Log = Globals.Log;
        private const string RegistryKeyName = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";

        /// <summary>
        /// Checks if Dotnet 3.5 is installed.
        /// </summary>
        public static bool IsInstalled() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(RegistryKeyName);
            // Only the presence of the key counts here. None of its values are read.
            return ndpKey != null;
        }

        /// <summary>
        /// Gets the installed version. Returns null if not installed.
        /// </summary>
        public static string GetInstalledVersion() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(RegistryKeyName);
            return ndpKey?.GetValue("Version")?.ToString();
        }

        /// <summary>
        /// Gets install path. Returns null if not installed.
        /// </summary>
        public static string GetInstallPath() {
            using RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(RegistryKeyName);
            return ndpKey?.GetValue("InstallPath")?.ToString();
        }

        public static bool Install(string path, string parameters = null) {
            // path is required even though the DISM branch below never uses it.
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            
            if (IsInstalled()) {
                Log.DebugFormat(".NET 3.5 is already installed. Skipping install");
                return true;
            }
            
            // In the installer branch the exit code is only logged. In both branches the key check
            // that follows decides the result.
            if (NeedsDismInstall()) {
                DismInstall();
            } else {
                Log.DebugFormat("Starting install of {0}", path);
                var process = OsUtils.StartProcess(path, parameters);
                process.WaitForExit();
                Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            }

            if (IsInstalled()) {
                Log.Debug("Install of .NET 3.5 was sucessfull");
                return true;
            }

            Log.Warn("Install of .NET 3.5 was NOT sucessfull");
            return false;

        }

        public static bool NeedsDismInstall() {
            var version = OsUtils.GetOsVersionAndCaption().Value;

            // The "6.3"/"6.2" test must come before the bare "6" test, because those versions also
            // start with "6". For example, "6.1.7601" returns false, while "10.0.19045" falls
            // through to the last branch and returns true.
            if (version.StartsWith("6.3") || version.StartsWith("6.2")) { //Win 8.1 and win8
                return true;
            }
            else if (version.StartsWith("6") || version.StartsWith("5")) { //Vista and Win 7 and newer
                return false;
            }
            else {
                return true;
            } 
        }

        /// <summary>
        /// callback may be null and is passed unchanged to EnableFeatureByPackageName.
        /// </summary>
        public static void DismInstall(DismProgressCallback callback = null) {
            DismSession session = null;
            try {
                Log.Debug("Initializaing DISM");
                DismApi.Initialize(DismLogLevel.LogErrors);
                Log.Debug("DISM initialized");

                Log.Debug("Openning DISM Online session");
                session = DismApi.OpenOnlineSession();
                Log.Debug("DISM Online session oppened");

                Log.Debug("Enabling NetFx3 feature");
                if (callback == null) Log.Debug("No DismProgressCallback provided");
                DismApi.EnableFeatureByPackageName(session, "NetFx3", null, false, true, null,  callback);
                Log.Debug("NetFx3 successfully enabled");
            }  catch(Exception ex) {
                Log.Error("There was an error in attempt to DISM EnableFeature NetFx3");
                Log.Error(ex.Message, ex);
                // A bare throw rethrows with the original stack trace, so the caller still sees
                // the DISM failure after it has been logged.
                throw;
            }
            finally {
                // The session is closed only if it was opened and is still open. DismApi.Shutdown
                // runs on every path, including when Initialize or OpenOnlineSession threw.
                if (session != null && !session.IsClosed) {
                    Log.Info("Closing up DISM session");
                    session.Close();
                }

                DismApi.Shutdown();
            }
        }
    }
}
