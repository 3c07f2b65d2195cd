using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using Microsoft.Win32;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Windows settings and processes. Settings go through the registry and Windows' own
    /// command-line tools (net, netsh).
    /// </summary>
    public static class OsUtils
    {
        private static readonly ILog Log = Globals.Log;

        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string SessionManagerKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string LsaKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Lsa";
        private const string PoliciesSystemKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string PrintersRpcKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC";
        private const string TrustZoneDomain = "vendor.example";
        private const int TrustedSitesZone = 2;

        /// <summary>
        /// Starts the file (an exe, or a document such as an .msi through its handler) and returns
        /// at once.
        /// </summary>
        public static Process StartProcess(string fileName, string arguments = null, string workingDirectory = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty);
            if (workingDirectory != null)
                startInfo.WorkingDirectory = workingDirectory;

            // The arguments may hold a password: they are not logged.
            Log.DebugFormat("Starting {0}", fileName);
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Runs a command-line tool without a window, waits for it and returns its exit code.
        /// </summary>
        internal static int RunTool(string fileName, string arguments, out string output)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            Log.DebugFormat("{0} {1}", fileName, arguments);
            using (var process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Log.DebugFormat("{0} exit code {1}", fileName, process.ExitCode);
                return process.ExitCode;
            }
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Key: the product name (caption), Value: the version as major.minor.build, e.g.
        /// 10.0.19045. Windows 10 and later keep "6.3" in CurrentVersion, so their major and minor
        /// numbers are read first.
        /// </summary>
        public static KeyValuePair<string, string> GetOsVersionAndCaption()
        {
            var caption = Registry.GetValue(CurrentVersionKey, "ProductName", null) as string;
            var major = Registry.GetValue(CurrentVersionKey, "CurrentMajorVersionNumber", null);
            var minor = Registry.GetValue(CurrentVersionKey, "CurrentMinorVersionNumber", null);
            var currentVersion = Registry.GetValue(CurrentVersionKey, "CurrentVersion", null) as string;
            var build = Registry.GetValue(CurrentVersionKey, "CurrentBuildNumber", null) as string
                        ?? Registry.GetValue(CurrentVersionKey, "CurrentBuild", null) as string;

            string version;
            if (major != null && minor != null)
                version = string.Format("{0}.{1}.{2}", major, minor, build);
            else if (currentVersion != null)
                version = string.Format("{0}.{1}", currentVersion, build);
            else
                version = Environment.OSVersion.Version.ToString(3);

            return new KeyValuePair<string, string>(caption ?? Environment.OSVersion.VersionString, version);
        }

        /// <summary>
        /// The machine's PATH variable; empty when it is not set.
        /// </summary>
        public static string ReadPath()
        {
            return Registry.GetValue(SessionManagerKey + @"\Environment", "Path", null) as string ?? string.Empty;
        }

        /// <summary>
        /// Creates the folder if it is missing and gives Everyone full control of it and of all
        /// that it holds.
        /// </summary>
        public static void CreatePublicDirectory(string path)
        {
            var directory = Directory.CreateDirectory(path);
            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }

        public static void SetDirectoryOwnerEveryone(string path)
        {
            var directory = new DirectoryInfo(path);
            var security = directory.GetAccessControl();
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.WorldSid, null));
            directory.SetAccessControl(security);
        }

        /// <summary>
        /// A restart is pending after servicing, Windows Update, or file renames queued for the
        /// next start.
        /// </summary>
        public static bool GetRestartPending()
        {
            using (var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            using (var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            {
                if (cbs != null || wu != null) return true;
            }

            var renames = Registry.GetValue(SessionManagerKey, "PendingFileRenameOperations", null) as string[];
            return renames != null && renames.Any(x => !string.IsNullOrEmpty(x));
        }

        /// <summary>
        /// The program that opens files of the extension (e.g. ".pdf"), or null when none does.
        /// </summary>
        public static string GetFileAssociation(string extension)
        {
            var progId = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\UserChoice", "ProgId", null) as string
                         ?? Registry.GetValue(@"HKEY_CLASSES_ROOT\" + extension, null, null) as string;
            if (string.IsNullOrEmpty(progId)) return null;

            var command = Registry.GetValue(@"HKEY_CLASSES_ROOT\" + progId + @"\shell\open\command", null, null) as string;
            if (string.IsNullOrEmpty(command)) return null;

            command = Environment.ExpandEnvironmentVariables(command).Trim();
            if (command.StartsWith("\""))
                return command.Substring(1, command.IndexOf('"', 1) - 1);

            var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe < 0 ? command.Split(' ')[0] : command.Substring(0, exe + 4);
        }

        public static void DisableUacNotifications()
        {
            Registry.SetValue(PoliciesSystemKey, "ConsentPromptBehaviorAdmin", 0, RegistryValueKind.DWord);
            Registry.SetValue(PoliciesSystemKey, "PromptOnSecureDesktop", 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Lets the network reach shares without a password: the Guest account is active, anonymous
        /// users count as Everyone and null sessions may open shares.
        /// </summary>
        public static bool TurnOffPasswordProtectedSharing(out bool requiresRestart)
        {
            var everyoneIncludesAnonymous = Registry.GetValue(LsaKey, "everyoneincludesanonymous", null);
            requiresRestart = !(everyoneIncludesAnonymous is int value && value == 1);

            Registry.SetValue(LsaKey, "everyoneincludesanonymous", 1, RegistryValueKind.DWord);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "restrictnullsessaccess", 0, RegistryValueKind.DWord);

            return EnableGuestAccess();
        }

        /// <summary>
        /// Activates the Guest account (found by its well-known RID 501, as its name is localized).
        /// </summary>
        public static bool EnableGuestAccess()
        {
            // The computer's name looks up its account domain, which holds the local accounts.
            var machine = (SecurityIdentifier)new NTAccount(Environment.MachineName).Translate(typeof(SecurityIdentifier));
            var guest = new SecurityIdentifier(WellKnownSidType.AccountGuestSid, machine);
            var name = guest.Translate(typeof(NTAccount)).Value.Split('\\').Last();
            return RunTool("net", string.Format("user \"{0}\" /active:yes", name), out _) == 0;
        }

        public static bool AllowInsecureGuestAuth()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
            Registry.SetValue(key, "AllowInsecureGuestAuth", 1, RegistryValueKind.DWord);
            return Registry.GetValue(key, "AllowInsecureGuestAuth", null) is int value && value == 1;
        }

        /// <summary>
        /// Windows 10 delivery optimization downloads updates only from Microsoft.
        /// </summary>
        public static void DisableP2PUpdates()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 0, RegistryValueKind.DWord);
        }

        // Firewall rule groups by resource id, so that localized Windows finds them too.
        public static void EnableNetworkDiscovery() { EnableFirewallGroup("@FirewallAPI.dll,-32752"); }
        public static void EnableFilePrinterSharing() { EnableFirewallGroup("@FirewallAPI.dll,-28502"); }
        public static void EnableDTCFirewallRulles() { EnableFirewallGroup("@FirewallAPI.dll,-33502"); }

        private static void EnableFirewallGroup(string group)
        {
            if (RunTool("netsh", string.Format("advfirewall firewall set rule group=\"{0}\" new enable=Yes", group), out var output) != 0)
                throw new InvalidOperationException(output);
        }

        public static void EnableRpcServerOverNamedPipes()
        {
            Registry.SetValue(PrintersRpcKey, "RpcProtocols", 7, RegistryValueKind.DWord);
        }

        public static void EnableRpcClientOverNamedPipes()
        {
            Registry.SetValue(PrintersRpcKey, "RpcUseNamedPipeProtocol", 1, RegistryValueKind.DWord);
        }

        public static void DisableRpcAuth()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print", "RpcAuthnLevelPrivacyEnabled", 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// ClickOnce applications may ask to be trusted from every zone.
        /// </summary>
        public static void EnableClickOnceTrust()
        {
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NETFramework\Security\TrustManager\PromptingLevel";
            foreach (var zone in new[] { "MyComputer", "LocalIntranet", "Internet", "TrustedSites", "UntrustedSites" })
                Registry.SetValue(key, zone, "Enabled", RegistryValueKind.String);
        }

        /// <summary>
        /// Puts the vendor's domain among the trusted sites.
        /// </summary>
        public static void SetTrustZone()
        {
            const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + TrustZoneDomain;
            foreach (var scheme in new[] { "http", "https", "file" })
                Registry.SetValue(key, scheme, TrustedSitesZone, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Shares the folder on the network with full access for Everyone.
        /// </summary>
        public static void ShareFolder(string path, string name, string description)
        {
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).Value;
            if (RunTool("net", string.Format("share \"{0}\"=\"{1}\" /GRANT:\"{2}\",FULL /REMARK:\"{3}\"", name, path.TrimEnd('\\'), everyone, description), out var output) != 0)
                throw new InvalidOperationException(string.Format("Sharing {0} as {1} failed. {2}", path, name, output));
        }
    }
}
