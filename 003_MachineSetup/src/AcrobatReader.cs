/*
 * Runs an Acrobat Reader installer and confirms the install by looking for a matching Add/Remove
 * Programs entry. Install starts the process, waits for it to exit and logs the exit code. Success
 * then depends only on the IsInstalled extension, which is true when GetInstalledDisplayName
 * returns a name.
 */
using System;
using System.Linq;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup {

    /// <summary>
    /// AcrobatReader
    /// </summary>
    public class AcrobatReader : IApplicationBase {
        private static readonly ILog Log = Globals.Log;

        /// <summary>
        /// Installs Acrobat reader
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="parameters">Parameters</param>
        public bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            // The exit code is only logged. An installer that exits with 0 but registers no entry
            // still counts as a failure.
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (this.IsInstalled()) {
                Log.InfoFormat("Acrobat Reader is installed");
                return true;
            }
            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return this.IsInstalled();
        }

        /// <summary>
        /// Get display name in Add/Remove programs
        /// </summary> 
        public string GetInstalledDisplayName() {
            // Lowercases each entry and matches on its prefix, so "Adobe Acrobat Reader DC"
            // matches. Returns the first match in list order, or null when none matches, which
            // makes IsInstalled false.
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("adobe acrobat reader"));
        }
    }
}
