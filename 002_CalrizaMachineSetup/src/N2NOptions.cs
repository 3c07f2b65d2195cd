using MachineSetup;
using MachineSetup.Utils;
using System;
using System.IO;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Defaults for every setup step. EdgePath, EdgeConfPath and NssmPath are recomputed on each
    /// read, so changing InstallPath or a file name moves them.
    /// </summary>
    public class N2NOptions
    {
        /// <summary>
        /// On a 64-bit OS, %ProgramW6432% names the native Program Files folder even from a 32-bit
        /// process, while %ProgramFiles(x86)% names the 32-bit one.
        /// </summary>
        private static string ProgramFilesX86 = Environment.ExpandEnvironmentVariables(OsUtils.Is64BitOperatingSystem() ? "%ProgramFiles(x86)%" : "%programfiles%");
        private static string ProgramFiles = Environment.ExpandEnvironmentVariables(OsUtils.Is64BitOperatingSystem() ? "%ProgramW6432%" : "%programfiles%");
        private static string CalrizaDir = Path.Combine(ProgramFiles ?? ProgramFilesX86, "Calriza");

        public N2NOptions()
        {
            InstallPath = CalrizaDir;
            Nssmx86Exe = "nssm_X86.exe";
            Nssmx64Exe = "nssm_X64.exe";
            EdgeExe = "edge.exe";
            WebUrl = "https://downloads.example/setup/exe";
            ClientAdapterName = "OpenVPN";
            ServiceAdapterName = "N2N-SERVER";
            ServiceConf = "edge.conf";
            Community = null;
            CommunityKey = null;
            InstallN2NClient = false;
            InstallN2NService = false;
            SetupN2NService = false;
            SupernodeAddress = "n2n.example";
            SupernodePort = 7654;
            N2NServiceManagmentPort = 5643;
            N2NServiceName = "N2N";
            N2NServiceDisplayName = "Calriza N2N";
            RemoveTapAdapters = false;
            ListClientsManagmentPort = null;
        }

        /// <summary>
        /// Null when InstallPath or EdgeExe is empty. File.Exists then returns false, so callers
        /// see edge.exe as not installed.
        /// </summary>
        public string EdgePath
        {
            get
            {
                if (string.IsNullOrEmpty(InstallPath)) return null;
                if (string.IsNullOrEmpty(EdgeExe)) return null;
                return Path.Combine(InstallPath, EdgeExe);
            }
        }

        public string EdgeConfPath
        {
            get
            {
                if (string.IsNullOrEmpty(InstallPath)) return null;
                if (string.IsNullOrEmpty(ServiceConf)) return null;
                return Path.Combine(InstallPath, ServiceConf);
            }
        }

        public string NssmPath
        {
            get
            {
                if (string.IsNullOrEmpty(InstallPath)) return null;
                // Chooses the nssm build by the bitness of the OS, not of this process.
                return Path.Combine(InstallPath, OsUtils.Is64BitOperatingSystem() ? Nssmx64Exe : Nssmx86Exe);
            }
        }

        public string InstallPath { get; set; }

        public string Nssmx86Exe { get; set; }

        public string Nssmx64Exe { get; set; }

        public string EdgeExe { get; set; }

        public string WebUrl { get; set; }

        public string ClientAdapterName { get; set; }

        public string ServiceAdapterName { get; set; }

        public string ServiceConf { get; set; }

        public string Community { get; set; }

        public string CommunityKey { get; set; }

        public bool InstallN2NClient { get; set; }

        public bool InstallN2NService { get; set; }

        public bool SetupN2NService { get; set; }

        public string SupernodeAddress { get; set; }

        public int? SupernodePort { get; set; }

        public int N2NServiceManagmentPort { get; set; }

        public bool Uninstall { get; set; }

        public string N2NServiceName { get; set; }

        public string N2NServiceDisplayName { get; set; }

        public string N2NServiceIpAddress { get; set; }

        public bool RemoveTapAdapters { get; set; }

        /// <summary>
        /// Null makes ListConnectedClients use N2NServiceManagmentPort.
        /// </summary>
        public int? ListClientsManagmentPort { get; set; }
    }
}
