/*
 * Runs a 7-Zip installer, waits for it and logs its exit code. Success is decided only by an
 * Add/Remove Programs entry whose name starts with "7-zip" in any letter case.
 */
using System;
using System.Linq;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup {
    public class SevenZip : IApplicationBase{
        private static readonly ILog Log = Globals.Log;
        public bool Install(string path, string parameters = null)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            // The exit code is only logged. The registry entry alone decides success.
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            
            if (this.IsInstalled()) {
                Log.InfoFormat("7-Zip is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return this.IsInstalled();
        }

        public string GetInstalledDisplayName()
        {
            // Returns the first entry in list order that matches, or null, which makes IsInstalled
            // false.
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("7-zip"));
        }
    }
}
