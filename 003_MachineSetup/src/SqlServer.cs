using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using MachineSetup.Utils;
using Microsoft.Win32;

namespace MachineSetup {
    /// <summary>
    /// One SQL Server instance (MSSQLSERVER is the default one), found through the registry of
    /// both bitnesses: the 2008 R2 setup is 32-bit on every Windows.
    /// </summary>
    public class SqlServer : IApplicationBase, IService {
        private static readonly ILog Log = Globals.Log;
        public const string DefaultInstance = "MSSQLSERVER";
        private static readonly string[] SqlServerKeys = {
            @"SOFTWARE\Microsoft\Microsoft SQL Server",
            @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server"
        };

        private readonly string _instanceName;

        public SqlServer(string instanceName) {
            _instanceName = instanceName ?? DefaultInstance;
        }

        /// <summary>
        /// Names of the instances installed on this machine; never null.
        /// </summary>
        public static List<string> GetLocalSqlInstances() {
            var instances = new List<string>();
            foreach (var sqlServerKey in SqlServerKeys) {
                using (var key = Registry.LocalMachine.OpenSubKey(sqlServerKey + @"\Instance Names\SQL")) {
                    if (key != null)
                        instances.AddRange(key.GetValueNames().Where(x => !instances.Contains(x, StringComparer.OrdinalIgnoreCase)));
                }
            }
            return instances;
        }

        /// <summary>
        /// Full name of the instance's key, e.g. HKEY_LOCAL_MACHINE\...\MSSQL10_50.SQLEXPRESS, or null.
        /// </summary>
        private string InstanceKey() {
            foreach (var sqlServerKey in SqlServerKeys) {
                using (var key = Registry.LocalMachine.OpenSubKey(sqlServerKey + @"\Instance Names\SQL")) {
                    var name = key?.GetValueNames().FirstOrDefault(x => string.Equals(x, _instanceName, StringComparison.OrdinalIgnoreCase));
                    if (name != null)
                        return Registry.LocalMachine.Name + "\\" + sqlServerKey + "\\" + key.GetValue(name);
                }
            }
            return null;
        }

        private string ReadValue(string subKey, string valueName) {
            var instanceKey = InstanceKey();
            return instanceKey == null ? null : Registry.GetValue(instanceKey + "\\" + subKey, valueName, null) as string;
        }

        public bool IsInstalled() {
            return InstanceKey() != null;
        }

        public string GetInstalledDisplayName() {
            return IsInstalled() ? RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.StartsWith("Microsoft SQL Server")) ?? _instanceName : null;
        }

        /// <summary>
        /// MSSQLSERVER for the default instance, MSSQL$name for a named one; null when not listed.
        /// </summary>
        public string GetServiceDisplayName() {
            var serviceName = string.Equals(_instanceName, DefaultInstance, StringComparison.OrdinalIgnoreCase) ? DefaultInstance : "MSSQL$" + _instanceName;
            return ServiceHelper.ListAllServices().FirstOrDefault(x => string.Equals(x, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        public bool Install(string path, string parameters = null) {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);

            if (IsInstalled()) {
                Log.InfoFormat("SQL Server instance {0} is installed", _instanceName);
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return false;
        }

        /// <summary>
        /// Path of the instance's sqlservr.exe.
        /// </summary>
        public string InstallLocation() {
            var binRoot = ReadValue("Setup", "SQLBinRoot");
            return binRoot == null ? null : Path.Combine(binRoot, "sqlservr.exe");
        }

        /// <summary>
        /// The folder of new databases; setup leaves it unset until changed, and then the DATA
        /// folder of the instance is used.
        /// </summary>
        public string DefaultData() {
            var dataRoot = ReadValue("Setup", "SQLDataRoot");
            return ReadValue("MSSQLServer", "DefaultData") ?? (dataRoot == null ? null : Path.Combine(dataRoot, "DATA"));
        }

        public string BackupDirectory() {
            return ReadValue("MSSQLServer", "BackupDirectory");
        }

        public string Version() {
            return ReadValue("Setup", "Version");
        }

        public string Edition() {
            return ReadValue("Setup", "Edition");
        }

        private const string TcpAll = @"MSSQLServer\SuperSocketNetLib\Tcp\IPAll";

        private static int? ToPort(string value) {
            return int.TryParse(value?.Trim(), out var port) ? port : (int?)null;
        }

        public int? TcpPort() {
            return ToPort(ReadValue(TcpAll, "TcpPort"));
        }

        public int? TcpDynamicPorts() {
            return ToPort(ReadValue(TcpAll, "TcpDynamicPorts"));
        }

        /// <summary>
        /// A fixed TCP port for all addresses, with dynamic ports off; takes effect when the
        /// service restarts.
        /// </summary>
        public void SetTcpPort(int port) {
            var key = InstanceKey() + "\\" + TcpAll;
            Registry.SetValue(key, "TcpPort", port.ToString());
            Registry.SetValue(key, "TcpDynamicPorts", string.Empty);
        }

        /// <summary>
        /// Network DTC access with no authentication, inbound and outbound.
        /// </summary>
        public static bool AllowAnonymousMsdtc() {
            const string msdtc = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSDTC";
            try {
                foreach (var value in new[] { "NetworkDtcAccess", "NetworkDtcAccessClients", "NetworkDtcAccessInbound", "NetworkDtcAccessOutbound", "NetworkDtcAccessTransactions" })
                    Registry.SetValue(msdtc + @"\Security", value, 1, RegistryValueKind.DWord);
                Registry.SetValue(msdtc, "AllowOnlySecureRpcCalls", 0, RegistryValueKind.DWord);
                Registry.SetValue(msdtc, "TurnOffRpcSecurity", 1, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex) {
                Log.Error("MSDTC security was not set", ex);
                return false;
            }
        }
    }
}
