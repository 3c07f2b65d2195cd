/*
 * Works out where each setup file comes from, downloads it if needed, and picks a disk for
 * backups. Lookups go through ExeLocation, ConfigurationLocation or SqlScriptLocation, which check
 * three places in order: the download directory, then the local or LAN sources root, then a URL
 * built from the caller's web address. The answer may be a file path or a URL, so callers pass it
 * to the matching NeedsDownload method. When a download is needed, the matching Download method
 * creates the target folder and returns a DownloadClient. Two static flags cache whether the
 * download root and the sources root exist, so the first lookup fixes those answers for the rest
 * of the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using MachineSetup.Utils;
using Calriza.MachineSetup.Storage;
using log4net;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Static class, so the cached flags and DownloadFromNetworkShare are shared by every caller in
    /// the process.
    /// </summary>
    public static class FileLocations
    {
        /// <summary>
        /// Taken from Globals.Log in the static constructor, so log output goes wherever that
        /// logger is set up to write.
        /// </summary>
        private static readonly ILog Log;
        /// <summary>
        /// Null until LocalSourcesExists first runs, then holds that result for the rest of the
        /// process; nothing in this class sets it back to null.
        /// </summary>
        private static bool? _localSourcesExists;
        /// <summary>
        /// Null until DownloadPathExists first runs. CreateDownloadPathIfNotExist sets it back to
        /// null after creating the folder, so the next check looks at the disk again.
        /// </summary>
        private static bool? _downloadPathExists;

        static FileLocations()
        {
            Log = Globals.Log;
            // Defaults to true, so a source found on a network share is copied into the download
            // root unless a caller turns this off.
            DownloadFromNetworkShare = true;
        }

        public static bool DownloadFromNetworkShare { get; set; }

        private static string ExeSourcesLocalRoot()
        {
            // Each local and download root below resolves its base through ResolveActualPath on
            // every call, so environment variables are read fresh each time.
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.SourcesRoot), DirectoryOptions.ExeSubDirectory);
            return localPath;
        }

        public static string DeployTargetDirectory()
        {
            // Only resolves a leading %VAR%; it does not check that the folder exists.
            return ResolveActualPath(CalrizaOptions.DeployTargetDirectory);
        }

        public static string SqlDatabasesDirectory()
        {
            return ResolveActualPath(CalrizaOptions.SqlDatabasesDirectory);
        }

        private static string ConfigurationSourcesLocalRoot()
        {
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.SourcesRoot), DirectoryOptions.ConfigurationSubDirectory);
            return localPath;
        }

        private static string SqlScriptSourcesLocalRoot()
        {
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.SourcesRoot), DirectoryOptions.SqlScriptsSubDirectory);
            return localPath;
        }

        private static string ExeSourcesDownloadRoot()
        {
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.DownloadRoot), DirectoryOptions.ExeSubDirectory);
            return localPath;
        }

        private static string ConfigurationSourcesDownloadRoot()
        {
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.DownloadRoot), DirectoryOptions.ConfigurationSubDirectory);
            return localPath;
        }

        private static string SqlScriptSourcesDownloadRoot()
        {
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.DownloadRoot), DirectoryOptions.SqlScriptsSubDirectory);
            return localPath;
        }

        public static string DeploySourcesDownloadRoot()
        {
            // Public, unlike the other roots, because DownloadDeploy and DeployNeedsDownload use
            // it and there is no deploy lookup method here.
            var localPath = Path.Combine(ResolveActualPath(DirectoryOptions.DownloadRoot), DirectoryOptions.DeploySubDirectory);
            return localPath;
        }

        private static string ExeLocation(string fileNamex86, string fileNamex64, string webUrl)
        {
            if (fileNamex86 == null) throw new ArgumentNullException("fileNamex86");
            if (fileNamex64 == null) throw new ArgumentNullException("fileNamex64");
            if (webUrl == null) throw new ArgumentNullException("webUrl");

            // The download folder is checked first, so a file already downloaded wins over the LAN
            // copy and over the web.
            if (DownloadPathExists())
            {
                var downloadSource = OsUtils.Is64BitOperatingSystem() ? Path.Combine(ExeSourcesDownloadRoot(), fileNamex64) : Path.Combine(ExeSourcesDownloadRoot(), fileNamex86);
                if (FileExists(downloadSource))
                {
                    Log.DebugFormat("Exe found localy at {0}", downloadSource);
                    return downloadSource;
                }
            }

            // LocalSourcesExists checks only the Exe subfolder of the sources root. If that
            // subfolder is missing, the configuration and SQL script lookups skip the sources root
            // as well.
            if (LocalSourcesExists())
            {
                var lanSource = OsUtils.Is64BitOperatingSystem() ? Path.Combine(ExeSourcesLocalRoot(), fileNamex64) : Path.Combine(ExeSourcesLocalRoot(), fileNamex86);
                if (FileExists(lanSource))
                {
                    Log.DebugFormat("Exe found on local network {0}", lanSource);
                    return lanSource;
                }
            }

            var source = new Uri(new Uri(webUrl.TrimEnd('/') + "/"), OsUtils.Is64BitOperatingSystem() ? fileNamex64 : fileNamex86).ToString();
            Log.DebugFormat("Exe {0} not found locally", OsUtils.Is64BitOperatingSystem() ? fileNamex64 : fileNamex86);
            Log.DebugFormat("Download available from {0}", source);
            return source;
        }

        /// <summary>
        /// Same three-step search as ExeLocation, but under the Configuration subfolders and with a
        /// single file name for every architecture.
        /// </summary>
        private static string ConfigurationLocation(string fileName, string webUrl)
        {
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (webUrl == null) throw new ArgumentNullException("webUrl");
            if (DownloadPathExists())
            {
                var downloadSource = Path.Combine(ConfigurationSourcesDownloadRoot(), fileName);
                if (FileExists(downloadSource))
                {
                    Log.DebugFormat("Configuration file found localy at {0}", downloadSource);
                    return downloadSource;
                }
            }
            if (LocalSourcesExists())
            {
                var lanSource = Path.Combine(ConfigurationSourcesLocalRoot(), fileName);
                if (FileExists(lanSource))
                {
                    Log.DebugFormat("Configuration file found on local network {0}", lanSource);
                    return lanSource;
                }
            }
            // Returned without checking that the URL exists. The caller finds out only when the
            // download runs.
            var source = new Uri(new Uri(webUrl.TrimEnd('/') + "/"), fileName).ToString();
            Log.DebugFormat("Configuration file {0} not found localy", fileName);
            Log.DebugFormat("Download available from {0}", source);
            return source;
        }

        /// <summary>
        /// Same search under the SqlScripts subfolders, still gated by the Exe-based
        /// LocalSourcesExists check.
        /// </summary>
        private static string SqlScriptLocation(string fileName, string webUrl)
        {
            if (fileName == null) throw new ArgumentNullException("fileName");
            if (webUrl == null) throw new ArgumentNullException("webUrl");
            if (DownloadPathExists())
            {
                var downloadSource = Path.Combine(SqlScriptSourcesDownloadRoot(), fileName);
                if (FileExists(downloadSource))
                {
                    Log.DebugFormat("Sql script found localy at {0}", downloadSource);
                    return downloadSource;
                }
            }
            if (LocalSourcesExists())
            {
                var lanSource = Path.Combine(SqlScriptSourcesLocalRoot(), fileName);
                if (FileExists(lanSource))
                {
                    Log.DebugFormat("Sql script found on local network {0}", lanSource);
                    return lanSource;
                }
            }
            var source = new Uri(new Uri(webUrl.TrimEnd('/') + "/"), fileName).ToString();
            Log.DebugFormat("Sql script {0} not found locally", fileName);
            Log.DebugFormat("Download available from {0}", source);
            return source;
        }

        /// <summary>
        /// Expands only a leading environment variable. Example: "%TEMP%\logs" has variableEnd 6
        /// and name "TEMP", and with TEMP set to "C:\Temp" the result is "C:\Temp\logs". The name
        /// runs up to the last "%" in the string, with every "%" removed. A path that does not
        /// start with "%" comes back unchanged, and a null path throws NullReferenceException at
        /// StartsWith.
        /// </summary>
        public static string ResolveActualPath(string path)
        {
            if (path.StartsWith("%"))
            {
                var variableEnd = path.LastIndexOf("%", StringComparison.InvariantCultureIgnoreCase) + 1;
                var option = path.Substring(0, variableEnd);
                option = Environment.GetEnvironmentVariable(option.Replace("%", ""));
                // If the variable is unset or empty, the text after it comes back, leading
                // separator included. "%NOPE%\x" gives "\x".
                if (string.IsNullOrEmpty(option)) return path.Substring(variableEnd);
                if (path.Length > variableEnd)
                {
                    var suffix = path.Substring(variableEnd);
                    // Leading slashes are trimmed because Path.Combine returns its second argument
                    // alone when that argument is rooted, which would drop the variable's value.
                    path = Path.Combine(option, suffix.TrimStart('\\').TrimStart('/'));
                }
                else
                {
                    path = option;
                }
            }

            return path;
        }

        /// <summary>
        /// Network paths go through NetworkUtils.NetworkPathExists, with credentials only when a
        /// LAN share username is set; otherwise null is passed. Local paths use
        /// DirectoryInfo.Exists, which returns false rather than throwing for a missing folder.
        /// </summary>
        private static bool DirectoryExists(string path)
        {
            Log.DebugFormat("Checking if directory {0} exists", path);
            if (NetworkUtils.IsNetworkPath(path))
            {
                Log.DebugFormat("Directory {0} is local network", path);
                NetworkCredential networkCredential = null;
                if (!string.IsNullOrEmpty(DirectoryOptions.LanShareUsername))
                {
                    networkCredential = new NetworkCredential(DirectoryOptions.LanShareUsername, DirectoryOptions.LanSharePassword);
                }
                if (NetworkUtils.NetworkPathExists(path, networkCredential))
                {
                    Log.DebugFormat("Found network directory {0} available", path);
                    return true;
                }
                else
                {
                    Log.DebugFormat("Directory {0} does not exist", path);
                    return false;
                }
            }
            var directory = new DirectoryInfo(path);
            if (directory.Exists)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors DirectoryExists for network paths, then uses File.Exists for local ones.
        /// File.Exists returns false for a directory, so a folder with the wanted name does not
        /// count.
        /// </summary>
        private static bool FileExists(string path)
        {
            Log.DebugFormat("Checking if {0} exists", path);
            if (NetworkUtils.IsNetworkPath(path))
            {
                Log.DebugFormat("Directory {0} is local network", path);
                NetworkCredential networkCredential = null;
                if (!string.IsNullOrEmpty(DirectoryOptions.LanShareUsername))
                {
                    networkCredential = new NetworkCredential(DirectoryOptions.LanShareUsername, DirectoryOptions.LanSharePassword);
                }
                if (NetworkUtils.NetworkPathExists(path, networkCredential))
                {
                    Log.DebugFormat("Found network directory {0} available", path);
                    return true;
                }
                else
                {
                    Log.DebugFormat("Directory {0} does not exist", path);
                    return false;
                }
            }
            else if (File.Exists(path))
            {
                Log.DebugFormat("{0} exists", path);
                return true;
            }
            Log.DebugFormat("{0} DOES NOT exist", path);
            return false;
        }

        private static bool LocalSourcesExists()
        {
            if (_localSourcesExists == null)
            {
                // Tests ExeSourcesLocalRoot, which is SourcesRoot plus the Exe subfolder, not
                // SourcesRoot itself.
                _localSourcesExists = DirectoryExists(ExeSourcesLocalRoot());
            }
            return _localSourcesExists.Value;
        }

        private static bool DownloadPathExists()
        {
            if (_downloadPathExists == null)
            {
                // Writes the resolved path back into DirectoryOptions.DownloadRoot. Later readers
                // see the expanded value, and resolving it again leaves it unchanged unless it
                // still starts with "%".
                DirectoryOptions.DownloadRoot = ResolveActualPath(DirectoryOptions.DownloadRoot);
                _downloadPathExists = DirectoryExists(DirectoryOptions.DownloadRoot);
            }

            return _downloadPathExists.Value;
        }

        public static string UltraVncSetupLocation(UltraVncOptions options)
        {
            return ExeLocation(options.UltraVncx86Exe, options.UltraVncx64Exe, options.WebUrl);
        }

        public static string OpenVpnSetupLocation(OpenVpnOptions options)
        {
            return ExeLocation(options.OpenVpnx86Exe, options.OpenVpnx64Exe, options.WebUrl);
        }

        public static string TeamViewerSetupLocation(TeamViewerOptions options)
        {
            return ExeLocation(options.TeamViewerx86Exe, options.TeamViewerx64Exe, options.WebUrl);
        }

        public static string SqlServerSetupLocation(SqlServerOptions options)
        {
            return ExeLocation(options.SqlServerx86Exe, options.SqlServerx64Exe, options.WebUrl);
        }

        public static string DotNet35SetupLocation(DotNet35Options options)
        {
            // The same file is passed for both architectures, so the bitness check has no effect.
            // The same holds for the other single-exe wrappers below.
            return ExeLocation(options.Dotnet35Exe, options.Dotnet35Exe, options.WebUrl);
        }

        public static string DotNet40SetupLocation(DotNet40Options options)
        {
            return ExeLocation(options.Dotnet40Exe, options.Dotnet40Exe, options.WebUrl);
        }

        public static string DotNet462SetupLocation(DotNet462Options options)
        {
            return ExeLocation(options.Dotnet462Exe, options.Dotnet462Exe, options.WebUrl);
        }

        public static string DotNet472SetupLocation(DotNet472Options options)
        {
            return ExeLocation(options.Dotnet472Exe, options.Dotnet472Exe, options.WebUrl);
        }

        public static string SqlServerSetupConfigurationFileLocation(SqlServerOptions options)
        {
            // Setup and uninstall configuration files both resolve against
            // SetupConfigurationFileWebUrl.
            return ConfigurationLocation(options.SetupConfigurationFile, options.SetupConfigurationFileWebUrl);
        }

        public static string SqlServerUninstallConfigurationFileLocation(SqlServerOptions options)
        {
            // Uses SetupConfigurationFileWebUrl as the base URL, the same as the setup file.
            return ConfigurationLocation(options.UninstallConfigurationFile, options.SetupConfigurationFileWebUrl);
        }

        public static string SqlScriptsIndexFileLocation(SqlServerOptions options)
        {
            return SqlScriptLocation(options.ScriptsIndexFile, options.SqlScriptsWebUrl);
        }

        /// <summary>
        /// Public overload that lets callers resolve any script named in the index file against
        /// SqlScriptsWebUrl.
        /// </summary>
        public static string SqlScriptLocation(string fileName, SqlServerOptions options)
        {
            return SqlScriptLocation(fileName, options.SqlScriptsWebUrl);
        }

        public static string UltraVncSetupConfigurationFileLocation(UltraVncOptions options)
        {
            return ConfigurationLocation(options.SetupConfigurationFile, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnSetupConfigurationFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.SetupConfigurationFile, options.SetupConfigurationFileWebUrl);
        }

        public static string DotNet462SetupConfigurationFileLocation(DotNet462Options options)
        {
            return ConfigurationLocation(options.SetupConfigurationFile, options.SetupConfigurationFileWebUrl);
        }

        public static string DotNet472SetupConfigurationFileLocation(DotNet472Options options)
        {
            return ConfigurationLocation(options.SetupConfigurationFile, options.SetupConfigurationFileWebUrl);
        }

        public static string FinaRootCaCertFileLocation(FinaOptions options)
        {
            // The certificate files are found through the configuration search, so they sit beside
            // the other configuration files locally and share the setup-configuration URL.
            return ConfigurationLocation(options.RootCaCertFile, options.SetupConfigurationFileWebUrl);
        }

        public static string FinaRootRdcca2015CertFileLocation(FinaOptions options)
        {
            return ConfigurationLocation(options.RootRdcca2015CertFile, options.SetupConfigurationFileWebUrl);
        }

        public static string FinaRdctduca2015CertFileLocation(FinaOptions options)
        {
            return ConfigurationLocation(options.Rdctduca2015CertFile, options.SetupConfigurationFileWebUrl);
        }

        /// <summary>
        /// The OpenVPN key, certificate, DH and batch files all resolve through the same
        /// configuration search, each by its own options field.
        /// </summary>
        public static string OpenVpnCaKeyFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.CaKey, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnCaPemFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.CaPem, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnCaCrtFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.CaCrt, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenSslConfFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.OpenSslConf, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnGenerateFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.GenerateBat, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnDhFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.Dh, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnServerConfFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.ServerConf, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnServerKeyFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.ServerKey, options.SetupConfigurationFileWebUrl);
        }

        public static string OpenVpnServerCrtFileLocation(OpenVpnOptions options)
        {
            return ConfigurationLocation(options.ServerCrt, options.SetupConfigurationFileWebUrl);
        }

        public static string SevenZipSetupLocation(SevenZipOptions options)
        {
            return ExeLocation(options.SevenZipx86Exe, options.SevenZipx64Exe, options.WebUrl);
        }

        public static string ChromeSetupLocation(ChromeOptions options)
        {
            return ExeLocation(options.Chromex86Exe, options.Chromex64Exe, options.WebUrl);
        }

        public static string AcrobatReaderSetupLocation(AcrobatReaderOptions options)
        {
            return ExeLocation(options.AcrobatReaderx86Exe, options.AcrobatReaderx64Exe, options.WebUrl);
        }

        public static string LibreOfficeSetupLocation(LibreOfficeOptions options)
        {
            return ExeLocation(options.LibreOfficex86Exe, options.LibreOfficex64Exe, options.WebUrl);
        }

        public static string CalrizaIniFileLocation()
        {
            // Combines the deploy target with the ini file name without checking that either
            // exists.
            return Path.Combine(DeployTargetDirectory(), CalrizaOptions.ConfigIniFile);
        }

        public static string OpenVpnServLocation(OpenVpnOptions options)
        {
            return ExeLocation(options.OpenVpnServx86Exe, options.OpenVpnServx64Exe, options.WebUrl);
        }

        public static string MicrosoftCertFileLocation(RemotelyOptions options)
        {
            return ConfigurationLocation(options.MicrosoftCertFile, options.SetupConfigurationFileWebUrl);
        }

        public static string X1CertFileLocation(RemotelyOptions options)
        {
            return ConfigurationLocation(options.X1CertFile, options.SetupConfigurationFileWebUrl);
        }

        public static string RemotelySetupLocation(RemotelyOptions options)
        {
            // The remote agent has one executable, so it is found under the same name on both
            // 32-bit and 64-bit systems.
            return ExeLocation(options.RemotelyAgentExe, options.RemotelyAgentExe, options.WebUrl);
        }

        public static string CppRedistributableSetupLocation(CppRedistributableOptions options)
        {
            return ExeLocation(options.CppRedistributablex86Exe, options.CppRedistributablex64Exe, options.WebUrl);
        }

        public static string N2NEdgeLocation(N2NOptions options)
        {
            return ExeLocation(options.EdgeExe, options.EdgeExe, options.WebUrl);
        }

        /// <summary>
        /// Reads its exe names from N2NOptions rather than an options type of its own.
        /// </summary>
        public static string NssmLocation(N2NOptions options)
        {
            return ExeLocation(options.Nssmx86Exe, options.Nssmx64Exe, options.WebUrl);
        }

        public static string TapDriverSetupLocation(TapDriverOptions options)
        {
            return ExeLocation(options.TapDriver86Exe, options.TapDriverx64Exe, options.WebUrl);
        }

        public static string CalrizaRootCaCertFileLocation(CalrizaCertOptions options)
        {
            return ConfigurationLocation(options.RootCaCertFile, options.SetupConfigurationFileWebUrl);
        }

        public static string CalrizaCodeCertFileLocation(CalrizaCertOptions options)
        {
            return ConfigurationLocation(options.CodeCertFile, options.SetupConfigurationFileWebUrl);
        }

        public static string ManagementStudioSetupLocation(ManagementStudioOptions options)
        {
            return ExeLocation(options.SSMSExe, options.SSMSExe, options.WebUrl);
        }

        public static string RustDeskSetupLocation(RustDeskOptions options)
        {
            return ExeLocation(options.RustDeskExe, options.RustDeskExe, options.WebUrl);
        }

        /// <summary>
        /// If the folder was missing, it is created and the cached flag is set back to null. The
        /// next DownloadPathExists call checks again and then sees the new folder.
        /// </summary>
        public static void CreateDownloadPathIfNotExist()
        {
            if (DownloadPathExists()) return;
            Directory.CreateDirectory(DirectoryOptions.DownloadRoot);
            _downloadPathExists = null;
        }

        public static bool ExeNeedsDownload(string fileName)
        {
            // Share rule: with DownloadFromNetworkShare on, a network-path result is copied unless
            // the download root itself is on the network.
            if (DownloadFromNetworkShare)
                if (NetworkUtils.IsNetworkPath(fileName))
                    if (!NetworkUtils.IsNetworkPath(ExeSourcesDownloadRoot()))
                        return true;
            return !new Uri(fileName).IsFile;
        }

        /// <summary>
        /// Same rule as ExeNeedsDownload, tested against the SqlScripts download folder.
        /// </summary>
        public static bool SqlScriptNeedsDownload(string fileName)
        {
            if (DownloadFromNetworkShare)
                if (NetworkUtils.IsNetworkPath(fileName))
                    if (!NetworkUtils.IsNetworkPath(SqlScriptSourcesDownloadRoot()))
                        return true;
            return !new Uri(fileName).IsFile;
        }

        /// <summary>
        /// Same rule as ExeNeedsDownload, tested against the Configuration download folder.
        /// </summary>
        public static bool ConfigurationNeedsDownload(string fileName)
        {
            if (DownloadFromNetworkShare)
                if (NetworkUtils.IsNetworkPath(fileName))
                    if (!NetworkUtils.IsNetworkPath(ConfigurationSourcesDownloadRoot()))
                        return true;
            return !new Uri(fileName).IsFile;
        }

        /// <summary>
        /// Same rule as ExeNeedsDownload, tested against the deploy download folder.
        /// </summary>
        public static bool DeployNeedsDownload(string fileName)
        {
            if (DownloadFromNetworkShare)
                if (NetworkUtils.IsNetworkPath(fileName))
                    if (!NetworkUtils.IsNetworkPath(DeploySourcesDownloadRoot()))
                        return true;
            return !new Uri(fileName).IsFile;
        }

        public static DownloadClient DownloadExe(string url, string fileName = null)
        {
            if (fileName == null)
            {
                var uri = new Uri(url);
                fileName = Path.GetFileName(uri.AbsolutePath);
            }
            return Download(url, Path.Combine(ExeSourcesDownloadRoot(), fileName));
        }

        /// <summary>
        /// Same naming rule as DownloadExe, saving under the Configuration download folder.
        /// </summary>
        public static DownloadClient DownloadConfiguration(string url, string fileName = null)
        {
            if (fileName == null)
            {
                var uri = new Uri(url);
                fileName = Path.GetFileName(uri.AbsolutePath);
            }
            return Download(url, Path.Combine(ConfigurationSourcesDownloadRoot(), fileName));
        }

        /// <summary>
        /// Same naming rule, saving under the SqlScripts download folder.
        /// </summary>
        public static DownloadClient DownloadSqlScript(string url, string fileName = null)
        {
            if (fileName == null)
            {
                var uri = new Uri(url);
                fileName = Path.GetFileName(uri.AbsolutePath);
            }
            return Download(url, Path.Combine(SqlScriptSourcesDownloadRoot(), fileName));
        }

        /// <summary>
        /// Same naming rule, saving under the deploy download folder.
        /// </summary>
        public static DownloadClient DownloadDeploy(string url, string fileName = null)
        {
            if (fileName == null)
            {
                var uri = new Uri(url);
                fileName = Path.GetFileName(uri.AbsolutePath);
            }
            return Download(url, Path.Combine(DeploySourcesDownloadRoot(), fileName));
        }

        private static DownloadClient Download(string url, string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            // Creates the download root first, which also caches its expanded path in
            // DirectoryOptions, before the subfolder is checked.
            CreateDownloadPathIfNotExist();
            // The Exe, Configuration, SqlScripts or deploy subfolder may not exist yet, so it is
            // created here. Directory.CreateDirectory does nothing if the folder is already there.
            if (!DirectoryExists(Path.GetDirectoryName(path)))
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only builds the client with the URL and target path; how and when the transfer runs
            // is up to DownloadClient.
            return new DownloadClient(url, path);
        }

        /// <summary>
        /// Deletes the whole download root recursively. Any exception, such as a locked file, is
        /// logged and swallowed, so a failed cleanup never fails the run.
        /// </summary>
        public static void PerformCleanup()
        {
            try
            {
                var path = ResolveActualPath(DirectoryOptions.DownloadRoot);
                if (Directory.Exists(path))
                {
                    Globals.Log.DebugFormat("Cleanup on success. Removing directory {0}", path);
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Globals.Log.DebugFormat("Cleanup failed. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Picks the ready removable FAT32 drive with the highest letter. With "D:\" and "F:\" both
        /// matching, the descending sort on Name gives "F:\". Returns null when none match.
        /// </summary>
        public static string GetLastRemovableDisk()
        {
            var disk = DriveInfo.GetDrives().Where(x => x.IsReady
                                                        && x.DriveType == DriveType.Removable && x.DriveFormat.ToLower() == "fat32")
                        .OrderByDescending(x => x.Name).FirstOrDefault();
            if (disk != null) return disk.Name;
            return null;
        }

        /// <summary>
        /// Same choice among ready fixed drives with free space, or null when none exist. This is
        /// the fallback for GetBackupDisk.
        /// </summary>
        private static string GetLastFixedDisk()
        {
            var disk = DriveInfo.GetDrives().Where(x => x.IsReady
                                                        && x.DriveType == DriveType.Fixed && x.TotalFreeSpace > 0)
                        .OrderByDescending(x => x.Name).FirstOrDefault();
            return disk?.Name;
        }

        /// <summary>
        /// Prefers a partition on a physical disk other than the system disk, taking the highest
        /// drive letter first. Example: C: and D: on disk 0, E: on disk 1, and F: on disk 2 as
        /// removable FAT32 give candidates F, E. F is skipped and "E:\" is returned. If the map is
        /// empty or no candidate remains, it falls back to GetLastFixedDisk, which may return the
        /// system drive.
        /// </summary>
        public static string GetBackupDisk()
        {
            var diskInfoProvider = new DiskInfoProvider();
            // Turns the system root such as "C:\" into "C:" so it can be compared with the map's
            // LogicalDisk values.
            var systemDisk = Path.GetPathRoot(Environment.SystemDirectory).Replace("\\", "");
            var map = diskInfoProvider.GetDiskPartitionMap().ToList();
            if (map.Count == 0) return GetLastFixedDisk();
            // Single throws if the system drive matches no map entry or more than one. The quotes
            // are trimmed because map entries may carry them.
            var systemPartitionMap = map.Single(x => string.Equals(x.LogicalDisk.Trim('"'), systemDisk, StringComparison.CurrentCultureIgnoreCase));
            // Drive names are reduced to the form "e:" here so they compare directly with the
            // trimmed, lower-cased partition names below.
            var fat32RemovableDiskLetters = DriveInfo.GetDrives().Where(x => x.IsReady
                                                                  && x.DriveType == DriveType.Removable &&
                                                                  x.DriveFormat.ToLower() == "fat32")
                .Select(x => x.Name.Replace("\\", "").ToLower()).ToList();
            var partitions = map.Where(x => x.PhysicalDiskIndex != systemPartitionMap.PhysicalDiskIndex)
                .OrderByDescending(x => x.LogicalDisk).ToList();

            if (partitions.Count == 0) return GetLastFixedDisk();
            foreach (var partition in partitions)
            {
                // Removable FAT32 partitions are skipped here because GetLastRemovableDisk handles
                // them separately.
                if (fat32RemovableDiskLetters.Contains(partition.LogicalDisk.Trim('"').ToLower())) continue;
                // Puts back the trailing backslash that the system-drive comparison removed, so
                // the result has the same "E:\" form as DriveInfo names.
                return partition.LogicalDisk.Trim('"') + "\\";
            }

            return GetLastFixedDisk();
        }
    }
}
