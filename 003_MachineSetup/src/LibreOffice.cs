using System;
using System.Linq;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {

    /// <summary>
    /// LibreOffice
    /// </summary>
    public class LibreOffice : IApplicationBase {
        private static readonly ILog Log = Globals.Log;
        private const string VCRUNTIMEDLL = "VCRUNTIME140.dll";

        /// <summary>
        /// Installs LibreOffice
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="parameters">Parameters</param>
        public bool Install(string path, string parameters = null) {
            // The exit code is only logged. Success means an Add/Remove entry starting with
            // "libreoffice" appears afterwards.
            if (path == null) throw new ArgumentNullException(nameof(path));

            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);

            var process = OsUtils.StartProcess(path, parameters);

            process.WaitForExit();

            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (this.IsInstalled()) {
                Log.InfoFormat("LibreOffice is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return this.IsInstalled();

        }

        /// <summary>
        /// Get display name in Add/Remove programs
        /// </summary> 
        public string GetInstalledDisplayName() {
            // Lowercased prefix match where the first hit wins. Returns null when nothing matches,
            // and IsInstalled tests for exactly that.
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("libreoffice"));
        }
    }

    /// <summary>
    /// Some generic Extender methods for IApplicationBase
    /// </summary>
    public static class ApplicationBase {
        /// <summary>
        /// Get value from Add-Remove Programs registry key
        /// </summary> 
        /// <param name="app">Application object</param>
        /// <param name="valueName">Registry key to search</param>
        public static object GetValue(this IApplicationBase app, string valueName) {
            // A null display name means not installed, so no registry lookup is attempted.
            var displayName = app.DisplayName();
            if (displayName == null) return null;

            var regkey = RegistryHelper.GetInstalledAppRegistrySubKey(displayName);

            // Registry.GetValue needs a full key name that starts with a hive such as
            // HKEY_LOCAL_MACHINE, so the helper's result must include one. A missing key or value
            // yields null.
            return Registry.GetValue(regkey, valueName, null);

        }

        /// <summary>
        /// Is installed?
        /// </summary> 
        public static bool IsInstalled(this IApplicationBase app) {
            // Installed only means an Add/Remove entry was found. Nothing on disk is checked.
            return app.DisplayName() != null;
        }

        /// <summary>
        /// Get Display name in Add-Remove Programs
        /// </summary>
        public static string DisplayName(this IApplicationBase app) {
            return app.GetInstalledDisplayName();
        }

        /// <summary>
        /// Get InstallLocation registry key
        /// </summary>
        public static string InstallLocation(this IApplicationBase app) {
            var val = app.GetValue("InstallLocation");
            return val == null ? null : val.ToString();
        }

        /// <summary>
        /// Get DisplayVersion registry key
        /// </summary>
        public static string DisplayVersion(this IApplicationBase app) {
            return app.GetValue("DisplayVersion")?.ToString();
        }
    }
}
