using System;
using System.IO;
using System.Linq;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {
    /// <summary>
    /// OpenVPN: the Add/Remove entry, the OpenVPNService service and the folders that the setup
    /// records under HKLM\SOFTWARE\OpenVPN.
    /// </summary>
    public static class OpenVpn {
        private static readonly ILog Log = Globals.Log;
        private const string ServiceName = "OpenVPNService";
        private const string RegistryKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\OpenVPN";

        public static bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (IsInstalled()) {
                Log.InfoFormat("OpenVPN is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return false;
        }

        /// <summary>
        /// OpenVPN's own entry in Add/Remove programs; the TAP driver has an entry of its own.
        /// </summary>
        public static bool IsInstalled() {
            return RegistryHelper.GetInstalledApplications().Any(x => x.ToLower().StartsWith("openvpn"));
        }

        public static string GetServiceDisplayName() {
            return ServiceHelper.ListAllServices().FirstOrDefault(x => string.Equals(x, ServiceName, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsServiceInstalled() {
            return GetServiceDisplayName() != null;
        }

        public static bool IsServiceStarted() {
            var serviceName = GetServiceDisplayName();
            if (serviceName == null) return false;
            using (var controller = new System.ServiceProcess.ServiceController(serviceName))
                return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
        }

        public static bool StartService(int secondsToTimeout = 0) {
            return ServiceHelper.StartService(GetServiceDisplayName(), secondsToTimeout);
        }

        public static bool StopService(int secondsToTimeout = 0) {
            return ServiceHelper.StopService(GetServiceDisplayName(), secondsToTimeout);
        }

        private static string ReadSetting(string valueName) {
            return Registry.GetValue(RegistryKeyName, valueName, null) as string;
        }

        /// <summary>
        /// The install folder, null when OpenVPN is not installed.
        /// </summary>
        public static string InstallLocation() {
            return ReadSetting(string.Empty);
        }

        public static string ConfigDir() {
            return ReadSetting("config_dir");
        }

        /// <summary>
        /// openvpn.exe in the bin folder.
        /// </summary>
        public static string ExePath() {
            return ReadSetting("exe_path");
        }

        public static string BinDir() {
            var exePath = ExePath();
            return exePath == null ? null : Path.GetDirectoryName(exePath);
        }

        /// <summary>
        /// The easy-rsa folder in the install folder, null until it is set up.
        /// </summary>
        public static string EasyRsaDir() {
            var installLocation = InstallLocation();
            if (installLocation == null) return null;
            var easyRsaDir = Path.Combine(installLocation, "easy-rsa");
            return Directory.Exists(easyRsaDir) ? easyRsaDir : null;
        }

        public static string KeysDir() {
            var easyRsaDir = EasyRsaDir();
            if (easyRsaDir == null) return null;
            var keysDir = Path.Combine(easyRsaDir, "keys");
            return Directory.Exists(keysDir) ? keysDir : null;
        }
    }
}
