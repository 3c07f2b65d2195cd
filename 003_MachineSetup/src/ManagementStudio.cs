/*
 * Installs SQL Server Management Studio and detects it in two ways: an ssms.exe in any PATH
 * directory, or an Add/Remove Programs entry. The class defines its own IsInstalled. Because
 * instance methods take precedence over extension methods, Install's check uses it and so includes
 * the PATH search.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup {
    public class ManagementStudio : IApplicationBase {
        private static readonly ILog Log = Globals.Log;


        /// <summary>
        /// Installs SSMS
        /// </summary>
        /// <param name="path">Path to executable</param>
        /// <param name="parameters">Parameters</param>
        public bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            // This calls the class's own IsInstalled, not the IApplicationBase extension.
            if (IsInstalled()) {
                Log.InfoFormat("SQL Managment studio is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return IsInstalled();

        }

        /// <summary>
        /// Get display name in Add/Remove programs
        /// </summary> 
        public string GetInstalledDisplayName() {
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("microsoft sql server management studio"));
        }

        /// <summary>
        /// SSMS also comes as part of SQL Express and MSSQL, so we 
        /// get that, too
        /// </summary>
        public bool IsInstalled() {
            // PATH is searched first. The registry is read only when ssms.exe is not found there.
            if (SSMSIntegratedInstalled()) return true;
            return SSMSApplicationInstalled();
        }

        private bool SSMSIntegratedInstalled() {
            string systemEnvironmentPath = OsUtils.ReadPath();
            string[] paths = systemEnvironmentPath.Split(';');
            // An empty entry, such as one left by a trailing ';', makes Path.Combine return just
            // "ssms.exe". File.Exists then resolves that name against the current directory.
            string ssmsIntegratedSQLServer = paths.Select(x => Path.Combine(x, "ssms.exe")).Where(x => File.Exists(x)).FirstOrDefault();
            if (ssmsIntegratedSQLServer != null) return true;
            return false;
        }

        private bool SSMSApplicationInstalled() {
            // This prefix match is case-sensitive, unlike the lowercased match in
            // GetInstalledDisplayName. An entry that differs only in letter case is found by one
            // method and not the other.
            return RegistryHelper.GetInstalledApplications().Any(x => x.StartsWith("Microsoft SQL Server Management Studio"));
        }

    }
}
