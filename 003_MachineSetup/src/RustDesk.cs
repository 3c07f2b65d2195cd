using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup
{
    /// <summary>
    /// Drives the client through its command-line switches and looks up its install and service
    /// state in the registry and service list.
    /// </summary>
    public class RustDesk : IApplicationBase, IService
    {
        private const string ExeName = "RustDesk.exe";
        private const string ClientProcessName = "RustDesk";
        private const string ConfigFileName = "RustDesk.toml";
        /// <summary>
        /// The service keeps its own config under the LocalService profile, separate from the
        /// per-user client config below.
        /// </summary>
        private const string ServiceConfigPath = @"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config\RustDesk.toml";
        private static readonly ILog Log = Globals.Log;
        /// <summary>
        /// Resolved once from the roaming AppData of the account running this process.
        /// </summary>
        private static string ClientConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "RustDesk.toml");

        /// <summary>
        /// Success needs exit code 0 and the service appearing within 60 one-second polls. The wait
        /// for Running is capped at 30 polls, and true is returned even if the service never
        /// starts. Worst case is about 60 + 30 + 5 = 95 seconds.
        /// </summary>
        public static bool Install(string path, string parameters = null)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null)
            {
                Log.InfoFormat("Parameters: {0}", parameters);
            }
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            var success = process.ExitCode == 0;
            if (success)
            {
                var secondsWaited = 0;
                while (!IsServiceInstalled() && secondsWaited < 60)
                {
                    Thread.Sleep(1000);
                    secondsWaited++;
                }

                if (IsServiceInstalled())
                {
                    Log.Debug("Waiting for service to start");
                    secondsWaited = 0;
                    while (!IsServiceStarted() && secondsWaited < 30)
                    {
                        Thread.Sleep(1000);
                        secondsWaited++;
                    }
                    Thread.Sleep(5000);
                    Log.InfoFormat(@"RustDesk is installed");
                    return true;
                }
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            return false;
        }

        /// <summary>
        /// Returns true without running anything when the service already exists.
        /// </summary>
        public static bool InstallService(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (IsServiceInstalled())
            {
                Log.InfoFormat(@"RustDesk service is installed");
                return true;
            }

            Log.InfoFormat("Starting install of RustDesk service {0}", path);
            var parameters = @"--install-service";
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            var success = process.ExitCode == 0;
            if (success)
            {
                var secondsWaited = 0;
                while (!IsServiceInstalled() && secondsWaited < 60)
                {
                    Thread.Sleep(1000);
                    secondsWaited++;
                }

                if (IsServiceInstalled())
                {
                    Log.InfoFormat(@"RustDesk service is installed");
                    return true;
                }
            }

            Log.WarnFormat("Install of RustDesk service {0} was NOT sucessfull", path);
            return false;
        }

        /// <summary>
        /// A missing DisplayIcon value counts as not installed, which is treated as success. After
        /// a zero exit, the value is polled for up to 60 seconds until it disappears.
        /// </summary>
        public static bool UnInstall()
        {
            var app = new RustDesk();
            var executePath = GetExecutablePath(app);
            if (executePath == null)
            {
                Log.Warn("RustDesk is not installed");
                return true;
            }
            Log.InfoFormat("Starting uninstall of {0}", executePath);
            var process = OsUtils.StartProcess(executePath, "--uninstall");
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            var success = process.ExitCode == 0;
            if (success)
            {
                var secondsWaited = 0;
                while (GetExecutablePath(app) != null && secondsWaited < 60)
                {
                    Thread.Sleep(1000);
                    secondsWaited++;
                }

                if (GetExecutablePath(app) == null)
                {
                    Log.InfoFormat("RustDesk is uninstalled");
                    return true;
                }
            }

            Log.WarnFormat("Uninstall of {0} was NOT sucessfull", executePath);
            return false;
        }

        public static bool SetDirectServer(bool enabled)
        {
            return SetOption("direct-server", enabled ? "Y" : "N");
        }

        /// <summary>
        /// loggedParameters replaces the arguments in the log so secrets are not written out.
        /// Returns false when not installed and true only for exit code 0.
        /// </summary>
        private static bool RunWithParameters(string parameters, string loggedParameters = null)
        {
            var executePath = GetExecutablePath(new RustDesk());
            if (executePath == null)
            {
                Log.Warn("RustDesk is not installed");
                return false;
            }

            Log.DebugFormat("Running {0} {1}", executePath, loggedParameters ?? parameters);
            var process = OsUtils.StartProcess(executePath, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            var success = process.ExitCode == 0;
            return success;
        }

        /// <summary>
        /// Applies the Windows argv quoting rules. Backslashes before a quote are doubled and the
        /// quote is escaped, so a\"b becomes "a\\\"b". Trailing backslashes are doubled so the
        /// closing quote stays literal, so C:\d\ becomes "C:\d\\". Null or empty comes back
        /// unchanged, leaving the switch with no value.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            value = Regex.Replace(value, @"(\\+)$", @"$1$1");
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Option and value are not quoted, so neither may contain spaces.
        /// </summary>
        private static bool SetOption(string option, string value)
        {
            var parameters = $@"--option {option} {value}";
            return RunWithParameters(parameters);
        }

        public static bool SetConfig(string value)
        {
            var parameters = $@"--config {QuoteArgument(value)}";
            return RunWithParameters(parameters);
        }

        public static bool SetPassword(string password)
        {
            var parameters = $@"--password {QuoteArgument(password)}";
            return RunWithParameters(parameters, "--password ***");
        }

        /// <summary>
        /// Returns the trimmed standard output, or null when not installed. Output is read to the
        /// end before WaitForExit so a full pipe cannot block the child.
        /// </summary>
        public static string GetId()
        {
            var executePath = GetExecutablePath(new RustDesk());
            if (executePath == null)
            {
                Log.Warn("RustDesk is not installed");
                return null;
            }

            var parameters = @"--get-id ^| more";
            Log.DebugFormat("Running {0} {1}", executePath, parameters);
            var process = new Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.FileName = executePath;
            process.StartInfo.Arguments = parameters;
            process.Start();
            var output = process.StandardOutput.ReadToEnd().Trim();
            // wait for the process to exit
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            return output;
        }

        /// <summary>
        /// The comparison ignores case, and an unchanged id returns at once. The service is
        /// stopped, with up to 60 seconds allowed, before its config is rewritten, and started
        /// again at the end. An early return leaves it stopped.
        /// </summary>
        public static bool SetId(string newId)
        {
            var oldId = GetId();
            if (oldId.ToLower() == newId.ToLower()) return true;
            const string encIdPrefix = "id = ";

            // Service id
            var serviceEncId = $"{encIdPrefix}'{newId}'";
            if (IsServiceInstalled())
            {
                if (IsServiceStarted())
                {
                    Log.Debug("RustDesk service is running, stopping it.");
                    StopService(60);
                }

                if (!File.Exists(ServiceConfigPath))
                {
                    Log.Warn("RustDesk service is installed but service config is missing.");
                    return false;
                }

                ReplaceEncIdLine(ServiceConfigPath, serviceEncId);
            }

            // Session id
            var executePath = GetExecutablePath(new RustDesk());
            if (executePath == null)
            {
                Log.Warn("RustDesk is not installed, cannot set id");
                return false;
            }
            if (!File.Exists(ClientConfigPath))
            {
                Log.Warn("RustDesk is installed but config is missing.");
                return false;
            }
            var clientEncId = $"{encIdPrefix}'{newId}'";

            ReplaceEncIdLine(ClientConfigPath, clientEncId);

            if (IsServiceInstalled())
            {
                if (!IsServiceStarted())
                {
                    Log.Debug("RustDesk service is not running, starting it.");
                    StartService(60);
                }
            }

            // Success is confirmed by reading the id back rather than by the file writes.
            return GetId().ToLower() == newId.ToLower();
        }

        /// <summary>
        /// Only the first line whose trimmed text starts with "enc_id =" is replaced, indentation
        /// included. If no line matches, the file is rewritten unchanged and nothing is appended.
        /// </summary>
        private static void ReplaceEncIdLine(string filePath, string newLine)
        {
            var lines = File.ReadAllLines(filePath);
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].TrimStart().StartsWith("enc_id ="))
                {
                    lines[i] = newLine;
                    break;
                }
            }
            File.WriteAllLines(filePath, lines);
        }

        public string GetInstalledDisplayName()
        {
            // Requires an exact, case-insensitive name match. IsInstalled only needs a prefix
            // match.
            return RegistryHelper.GetInstalledApplications().FirstOrDefault(x => x.ToLower() == "rustdesk");
        }

        public string GetServiceDisplayName()
        {
            return GetServiceDisplayNameStatic();
        }

        public static string GetServiceDisplayNameStatic()
        {
            return ServiceHelper.ListAllServices().FirstOrDefault(x => x.ToLower().StartsWith("rustdesk"));
        }

        /// <summary>
        /// Returns null when the service key is missing or ImagePath has no ".exe". Only quotes at
        /// the very start and end are stripped. Any arguments after the path remain.
        /// </summary>
        public static string GetServiceImagePath()
        {
            var name = GetServiceDisplayNameStatic();
            var path = @"SYSTEM\CurrentControlSet\services\" + name;
            Log.DebugFormat("Looking for a registry key {0}", name);
            using (var registryKey = Registry.LocalMachine.OpenSubKey(path))
            {
                if (registryKey == null) return null;
                Log.DebugFormat("Found registry key {0}", name);
                var result = registryKey.GetValue("ImagePath")?.ToString();

                if (string.IsNullOrEmpty(result) || result.ToLower().IndexOf(".exe", StringComparison.InvariantCultureIgnoreCase) == -1)
                {
                    Log.Warn("ImagePath is empty.");
                    return null;
                }
                result = result.Trim(new[] { '\"' }).Trim();
                return result.Trim();
            }
        }

        public static Process GetRunningProcess()
        {
            var processes = Process.GetProcessesByName(ClientProcessName);
            return processes.FirstOrDefault();
        }

        public static bool IsServiceInstalled()
        {
            return GetServiceDisplayNameStatic() != null;
        }

        /// <summary>
        /// An absent service reports false instead of throwing.
        /// </summary>
        public static bool IsServiceStarted()
        {
            var name = GetServiceDisplayNameStatic();
            if (name == null) return false;
            var controller = new ServiceController(name);
            return controller.Status == ServiceControllerStatus.Running;
        }

        public static bool StartService(int secondsToTimeout = 0)
        {
            var name = GetServiceDisplayNameStatic();
            return ServiceHelper.StartService(name, secondsToTimeout);
        }

        public static bool StopService(int secondsToTimeout = 0)
        {
            var name = GetServiceDisplayNameStatic();
            return ServiceHelper.StopService(name, secondsToTimeout);
        }

        /// <summary>
        /// The install path comes from the DisplayIcon value. Null is used throughout this class to
        /// mean not installed.
        /// </summary>
        public static string GetExecutablePath(IApplicationBase app)
        {
            return app.GetValue("DisplayIcon")?.ToString();
        }

        public static bool IsInstalled()
        {
            return RegistryHelper.GetInstalledApplications().Any(x => x.ToLower().StartsWith("rustdesk"));
        }
    }
}
