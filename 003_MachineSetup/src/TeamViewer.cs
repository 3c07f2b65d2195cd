using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {
    /// <summary>
    /// TeamViewer: the Add/Remove entry, its service, and the settings it keeps under
    /// HKLM\SOFTWARE\(WOW6432Node\)TeamViewer.
    /// </summary>
    public class TeamViewer : IApplicationBase, IService {
        private static readonly ILog Log = Globals.Log;
        private const string ProcessName = "TeamViewer";
        private static readonly string[] SettingsKeys = {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\TeamViewer"
        };

        public bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (this.IsInstalled()) {
                Log.InfoFormat("TeamViewer is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return false;
        }

        public string GetInstalledDisplayName() {
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower().StartsWith("teamviewer"));
        }

        public string GetServiceDisplayName() {
            return ServiceHelper.ListAllServices().FirstOrDefault(x => x.ToLower().StartsWith("teamviewer"));
        }

        private static object ReadSetting(string valueName) {
            return SettingsKeys.Select(key => Registry.GetValue(key, valueName, null)).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// TeamViewer.exe in the installation folder, null when it is not there.
        /// </summary>
        public string GetExecutablePath() {
            var directory = ReadSetting("InstallationDirectory") as string;
            if (directory == null) return null;
            var path = Path.Combine(directory, ProcessName + ".exe");
            return File.Exists(path) ? path : null;
        }

        public Process GetRunningProcess() {
            return Process.GetProcessesByName(ProcessName).FirstOrDefault();
        }

        public Process Start() {
            var path = GetExecutablePath();
            return path == null ? null : OsUtils.StartProcess(path);
        }

        /// <summary>
        /// Sets the password for unattended access with TeamViewer's own command line, after
        /// giving the started TeamViewer delay milliseconds to come up.
        /// </summary>
        public bool SetPassword(string password, int delay) {
            var path = GetExecutablePath();
            if (path == null) return false;

            Thread.Sleep(delay);
            var process = OsUtils.StartProcess(path, string.Format("setpassword \"{0}\"", password));
            process.WaitForExit();
            Log.DebugFormat("TeamViewer setpassword exit code is {0}", process.ExitCode);
            return process.ExitCode == 0;
        }

        /// <summary>
        /// The ID that partners connect to, 0 when TeamViewer has none yet.
        /// </summary>
        public long GetTeamViewerId() {
            var clientId = ReadSetting("ClientID");
            // The DWORD reads back as a signed int: an ID above int.MaxValue is its unsigned value.
            return clientId == null ? 0L : clientId is int dword ? (uint)dword : Convert.ToInt64(clientId);
        }
    }
}
