/*
 * Runs a Chrome installer, waits for it and logs its exit code. It then judges success only by
 * whether the Add/Remove Programs list holds an entry named exactly "google chrome" after
 * lowercasing and trimming.
 */
using System;
using System.Linq;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup {
    public class Chrome : IApplicationBase {
        private static readonly ILog Log = Globals.Log;

        /// <summary>
        /// Installs Chrome
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="parameters">Parameters</param>
        public bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            // The exit code is only logged. The registry check below alone decides the result.
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (this.IsInstalled()) {
                Log.InfoFormat("Google Chrome is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return this.IsInstalled();

        }

        /// <summary>
        /// Get display name in Add/Remove programs
        /// </summary> 
        public string GetInstalledDisplayName() {
            // The match is exact, so " Google Chrome " matches but "Google Chrome Beta" does not.
            // Returns null when nothing matches.
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().Trim() == "google chrome");
        }
    }
}
