/*
 * Prepares a Windows machine to run OpenVPN. It installs the OpenVPN package and its service,
 * creates TAP adapters with the required names, places downloaded keys, certificates and
 * configuration files, and can swap the service executable for a downloaded one. Most of the work
 * is done by static helpers in the MachineSetup namespace (OpenVpn, TapDriver, FileLocations);
 * this class puts them in order, logs each step through the injected log and sends downloads and
 * long-running tasks through the injected progress helper. The usual order is InstallOpenVpn, then
 * InstallOpenVpnServer or InstallOpenVpnClient to create the named adapter, then
 * SetupOpenVpnServer or SetupOpenVpnClient, which refuse to run until the matching adapter check
 * passes. Files move in two steps: DownloadOpenVpnFile places each at its FileLocations path, then
 * CopyKeys or a configuration copy puts it by file name into the OpenVPN keys or config directory,
 * which is where the Is...Setup checks look.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MachineSetup;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Keeps no state apart from the two injected services, so one instance can be reused for every
    /// setup step.
    /// </summary>
    public class OpenVpn
    {
        /// <summary>
        /// Receives the step-by-step messages; for the bool-returning install and setup methods,
        /// this log is where the reason for a false result is written.
        /// </summary>
        private readonly ILog _log;
        /// <summary>
        /// Runs downloads through DownloadWithProgress, whose bool result each caller treats as
        /// success. It also shows indeterminate progress while a background task runs, given a
        /// predicate that reports when the task is done.
        /// </summary>
        private readonly IProgressHelper _progressHelper;
        /// <summary>
        /// File name of the OpenVPN service executable inside the bin directory; PatchOpenVpnServ
        /// backs up, deletes and replaces the file with this name.
        /// </summary>
        public const string OpenVpnServ = "OpenVpnServ.exe";

        /// <summary>
        /// Both dependencies are required and are checked once here, so no other method checks them
        /// again.
        /// </summary>
        public OpenVpn(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// Provjerava je li klijent adapter instaliran
        /// </summary>
        /// <param name="clientAdapterName">Naziv adaptera</param>
        /// <returns></returns>
        public bool IsClientInstalled(string clientAdapterName)
        {
            // A null name is rejected before any system query is made.
            if (clientAdapterName == null) throw new ArgumentNullException("clientAdapterName");

            // True only when OpenVPN reports itself installed and at least one TAP adapter's name
            // equals clientAdapterName, ignoring case under the current culture; for example, an
            // adapter named "vpnclient" matches "VpnClient". The && short-circuits, so adapters
            // are not listed at all when OpenVPN is missing.
            return global::MachineSetup.OpenVpn.IsInstalled() &&
                   global::MachineSetup.TapDriver.GetInstalledTapAdapters()
                       .Any(
                           x =>
                               string.Equals(x.Name, clientAdapterName,
                                   StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Provjerava je li server adapter instaliran
        /// </summary>
        /// <param name="serverAdapterName">Naziv adaptera</param>
        /// <returns></returns>
        public bool IsServerInstalled(string serverAdapterName)
        {
            // Same test as IsClientInstalled, for the server adapter name. There is no null check
            // up front; string.Equals with a null name is false for every adapter that has a
            // non-null name.
            return global::MachineSetup.OpenVpn.IsInstalled() &&
                   global::MachineSetup.TapDriver.GetInstalledTapAdapters()
                       .Any(
                           x =>
                               string.Equals(x.Name, serverAdapterName,
                                   StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Instalacija OpenVpn softvera
        /// </summary>
        /// <param name="options">Konfiguracijske postavke</param>
        public void InstallOpenVpn(OpenVpnOptions options)
        {
            // Takes one of two paths. If OpenVPN, the TAP driver or the OpenVPN service is
            // missing, it downloads and runs the installer and then configures the install.
            // Otherwise it only repeats the post-install configuration, which leaves existing
            // items as they are. Either way it ends by bringing the console window forward.
            if (options == null) throw new ArgumentNullException("options");

            // Ako svi uvjeti postoje, softver je ispravno instaliran
            bool allConditionsExist = true;

            // The service check is part of this condition, so a machine that has OpenVPN files but
            // no registered service goes through the full install again.
            if (!global::MachineSetup.OpenVpn.IsInstalled() || !global::MachineSetup.TapDriver.IsInstalled() ||
                !global::MachineSetup.OpenVpn.IsServiceInstalled())
            {
                // These two messages are for diagnosis only; nothing below depends on them.
                _log.Info(!global::MachineSetup.TapDriver.IsInstalled() ? "TAP driver nije instaliran." : "TAP driver je instaliran");
                _log.Info(!global::MachineSetup.OpenVpn.IsInstalled()
                    ? "OpenVpn nije instaliran."
                    : "OpenVpn je instaliran, ali njegov Windows servis nije.");

                // The installer is fetched only when FileLocations says the local copy needs
                // downloading. A failed download clears allConditionsExist, and the whole block
                // below is then skipped.
                if (FileLocations.ExeNeedsDownload(FileLocations.OpenVpnSetupLocation(options)))
                {
                    _log.Info("Preuzimam OpenVpn instalaciju.");
                    var downloadClient = FileLocations.DownloadExe(FileLocations.OpenVpnSetupLocation(options));
                    // The &= keeps the flag false once any step has failed.
                    allConditionsExist &= _progressHelper.DownloadWithProgress(downloadClient);
                }

                if (allConditionsExist)
                {
                    _log.DebugFormat("OpenVpn instalacija se nalazi na lokaciji {0}",
                        FileLocations.OpenVpnSetupLocation(options));
                    //  Certifikat izdavača OpenVpn instalacije
                    bool isDownloaded = true;
                    // The publisher certificate is downloaded only when needed. If that download
                    // fails, the certificate import is skipped, but the installer still runs.
                    if (FileLocations.ConfigurationNeedsDownload(
                            FileLocations.OpenVpnSetupConfigurationFileLocation(options)))
                    {
                        _log.Info("Preuzimam OpenVpn certifikat za instalaciju");
                        DownloadClient downloadClient =
                            FileLocations.DownloadConfiguration(
                                FileLocations.OpenVpnSetupConfigurationFileLocation(options));
                        isDownloaded = _progressHelper.DownloadWithProgress(downloadClient);
                    }

                    if (isDownloaded)
                    {
                        // Reads the certificate file from its local FileLocations path and adds
                        // its bytes to the LocalMachine TrustedPublisher store through
                        // CertificateUtils; writing to the machine store needs administrative
                        // rights.
                        _log.Info("Instaliram OpenVpn certifikat za instalaciju");
                        //  Instaliranje certifikata
                        CertificateUtils.AddCertificate(
                            System.Security.Cryptography.X509Certificates.StoreName.TrustedPublisher,
                            System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                            File.ReadAllBytes(FileLocations.OpenVpnSetupConfigurationFileLocation(options)));
                        _log.Debug("OpenVpn certifikat za instalaciju instaliran");
                    }

                    //  Install OpenVPN
                    if (global::MachineSetup.OpenVpn.IsServiceInstalled() && global::MachineSetup.OpenVpn.IsServiceStarted())
                    {
                        // A running service is stopped before the installer runs. A failed stop
                        // only produces a warning, and installation goes on.
                        _log.Info("Zaustavljam OpenVpn servis");
                        if (!global::MachineSetup.OpenVpn.StopService())
                            _log.Warn("OpenVpn servis nije uspješno zaustavljen!");
                    }
                    // These locals are captured by the lambda below, so the background task uses
                    // the path and parameters as they were when it was started.
                    var openvpnSetupLocation = FileLocations.OpenVpnSetupLocation(options);
                    string parameters = options.SetupCommandLineParameters;
                    _log.Info("Instaliram OpenVpn");
                    // The installer runs on a background task while ShowIndeterminateProgress is
                    // handed a predicate that turns true once the task completes. Reading Result
                    // further down waits for the task if it is still running.
                    var taskFactory = new TaskFactory();
                    var installOpenVpnTask = taskFactory.StartNew(() =>global::MachineSetup.OpenVpn.Install(openvpnSetupLocation, parameters));
                    _progressHelper.ShowIndeterminateProgress(() => installOpenVpnTask.IsCompleted);

                    // If the installer task faulted, its base exception is logged here and the
                    // install counts as failed below.
                    if (installOpenVpnTask.Exception != null)
                    {
                        // Flatten merges nested AggregateExceptions and GetBaseException picks the
                        // innermost cause. Its message is logged at error level, and the whole
                        // exception, with its stack, at debug level.
                        _log.Error(installOpenVpnTask.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(installOpenVpnTask.Exception.Flatten().GetBaseException());
                    }

                    // IsFaulted is tested first because reading Result on a faulted task throws an
                    // AggregateException. Success also needs the installer itself to return true.
                    if (!installOpenVpnTask.IsFaulted && installOpenVpnTask.Result)
                    {
                        _log.Info("OpenVpn je instaliran");
                        // Remove TAP Adapters
                        var removeTapAdaptersTask = taskFactory.StartNew(() => global::MachineSetup.TapDriver.RemoveTapAdapters());
                        // TAP adapters are removed only after a successful install, with progress
                        // shown the same way; a fault in this task is not inspected.
                        // InstallOpenVpnServer and InstallOpenVpnClient later create a freshly
                        // named adapter.
                        _progressHelper.ShowIndeterminateProgress(() => removeTapAdaptersTask.IsCompleted);
                    }
                    else
                    {
                        _log.Warn("OpenVpn nije instaliran");
                        // Only this flag, besides the earlier download result, guards the
                        // configuration block below.
                        allConditionsExist = false;
                    }

                    //  Let's finish configuration
                    if (allConditionsExist)
                    {
                        //  Create ccd and easy-rsa directories
                        string installLocation = global::MachineSetup.OpenVpn.InstallLocation();
                        // ccd, easy-rsa and easy-rsa\keys are created under the install location
                        // only if they are absent, so running the method again leaves existing
                        // directories and their contents as they are.
                        var ccdDir = Path.Combine(installLocation, "ccd");
                        if (!Directory.Exists(ccdDir))
                        {
                            _log.DebugFormat("Otvaram novi direktorij {0}", ccdDir);
                            Directory.CreateDirectory(ccdDir);
                            _log.DebugFormat("Direktorij {0} otvoren", ccdDir);
                        }
                        var easyRsaDir = Path.Combine(installLocation, "easy-rsa");
                        if (!Directory.Exists(easyRsaDir))
                        {
                            _log.DebugFormat("Otvaram novi direktorij {0}", easyRsaDir);
                            Directory.CreateDirectory(easyRsaDir);
                            _log.DebugFormat("Direktorij {0} otvoren", easyRsaDir);
                        }
                        var keysDir = Path.Combine(easyRsaDir, "keys");
                        if (!Directory.Exists(keysDir))
                        {
                            _log.DebugFormat("Pravim mapu {0}", keysDir);
                            Directory.CreateDirectory(keysDir);
                            _log.DebugFormat("Mapa {0} uspješno napravljena", keysDir);
                        }

                        //  Add a OpenVPN firewall exception
                        AddFirewallException();

                        // Runs after the subdirectories exist, so it is applied to an install
                        // location that already holds them.
                        OsUtils.CreatePublicDirectory(installLocation);

                        // The startup type is changed by service display name to Automatic, so the
                        // service starts with Windows.
                        if (global::MachineSetup.OpenVpn.IsServiceInstalled())
                        {
                            _log.Info("Podešavam OpenVpn servis za automatsko pokretanje");
                            ServiceHelper.ChangeServiceStartupType(global::MachineSetup.OpenVpn.GetServiceDisplayName(),
                                ServiceStartMode.Automatic);
                        }

                        // PatchOpenVpnServ's bool result is ignored here, and its failures show up
                        // only in the log. It runs before the service start below, so the started
                        // service uses whichever executable is then in place.
                        if (options.PatchOpenVpnServ)
                            PatchOpenVpnServ(options);

                        //  Start OpenVPN service
                        if (global::MachineSetup.OpenVpn.IsServiceInstalled() && !global::MachineSetup.OpenVpn.IsServiceStarted())
                        {
                            _log.Info("Pokrećem OpenVpn servis");
                            if (!global::MachineSetup.OpenVpn.StartService())
                                _log.Warn("OpenVpn servis nije uspješno pokrenut!");
                        }
                    }
                }
            }
            else
            {
                //  Create ccd and easy-rsa directories
                string installLocation = global::MachineSetup.OpenVpn.InstallLocation();
                // Reached when OpenVPN, the TAP driver and the service were all found. Nothing is
                // downloaded or installed; only the configuration steps run. This branch does not
                // create easy-rsa\keys; SetupOpenVpnServer and SetupOpenVpnClient create it when
                // they need it.
                var ccdDir = Path.Combine(installLocation, "ccd");
                if (!Directory.Exists(ccdDir))
                {
                    _log.DebugFormat("Otvaram novi direktorij {0}", ccdDir);
                    Directory.CreateDirectory(ccdDir);
                    _log.DebugFormat("Direktorij {0} otvoren", ccdDir);
                }
                var easyRsaDir = Path.Combine(installLocation, "easy-rsa");
                if (!Directory.Exists(easyRsaDir))
                {
                    _log.DebugFormat("Otvaram novi direktorij {0}", easyRsaDir);
                    Directory.CreateDirectory(easyRsaDir);
                    _log.DebugFormat("Direktorij {0} otvoren", easyRsaDir);
                }
                //  Add a OpenVPN firewall exception
                AddFirewallException();

                OsUtils.CreatePublicDirectory(installLocation);

                if (global::MachineSetup.OpenVpn.IsServiceInstalled())
                {
                    _log.Info("Podešavam OpenVpn servis za automatsko pokretanje");
                    ServiceHelper.ChangeServiceStartupType(global::MachineSetup.OpenVpn.GetServiceDisplayName(),
                        ServiceStartMode.Automatic);
                }

                if (options.PatchOpenVpnServ)
                    PatchOpenVpnServ(options);

                //  Start OpenVPN service
                if (!global::MachineSetup.OpenVpn.IsServiceStarted())
                {
                    _log.Info("Pokrećem OpenVpn servis");
                    if (!global::MachineSetup.OpenVpn.StartService())
                        _log.Warn("OpenVpn servis nije uspješno pokrenut!");
                }
            }

            // Runs after either branch and asks Windows, through Win32 calls, to bring this
            // process's console window to the foreground.
            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
        }

        /// <summary>
        /// Provjerava je li OpenVpn server setup
        /// </summary>
        /// <param name="options">konfiguracijske postavke</param>
        /// <returns></returns>
        public bool IsOpenVpnServerSetup(OpenVpnOptions options)
        {
            // Only reads state: it returns false as soon as the config or keys directory cannot be
            // resolved or any required file is missing, and it logs nothing.
            string configDir = global::MachineSetup.OpenVpn.ConfigDir();
            if (configDir == null)
            {
                return false;
            }
            // keysDir is only tested for null here; KeyFileExists resolves the keys directory
            // again for each file.
            string keysDir = global::MachineSetup.OpenVpn.KeysDir();
            if(keysDir==null)
            {
                return false;
            }

            //  Provjeri keys
            if (!KeyFileExists(FileLocations.OpenVpnCaCrtFileLocation(options)))
                return false;
            // Only the file-name part of each FileLocations path is used. For example, a ca.crt
            // location ending in \ca.crt is looked up as ca.crt in the keys directory, not at its
            // download path.
            if (!KeyFileExists(FileLocations.OpenVpnDhFileLocation(options)))
                return false;
            if (!KeyFileExists(FileLocations.OpenVpnServerKeyFileLocation(options)))
                return false;
            if (!KeyFileExists(FileLocations.OpenVpnServerCrtFileLocation(options)))
                return false;

            //  Check configuration file
            if(!ConfFileExists(FileLocations.OpenVpnServerConfFileLocation(options)))
                return false;

            return true;
        }

        /// <summary>
        /// Provjerava je li OpenVpn client setup
        /// </summary>
        /// <param name="options">konfiguracijske postavke</param>
        /// <returns></returns>
        public bool IsOpenVpnClientSetup(OpenVpnOptions options)
        {
            // Needs less than the server check: only ca.crt, plus the client's .key file when
            // ClientKey is set. No configuration file is checked.
            string configDir = global::MachineSetup.OpenVpn.ConfigDir();
            if (configDir == null)
            {
                return false;
            }
            string keysDir = global::MachineSetup.OpenVpn.KeysDir();
            if (keysDir == null)
            {
                return false;
            }

            //  Provjeri keys
            if (!KeyFileExists(FileLocations.OpenVpnCaCrtFileLocation(options)))
                return false;
            // The expected key file name comes from ClientKey. For example, "client1" becomes
            // client1.key; "client1.KEY" lower-cases to the extension .key and is kept as it is;
            // "client1.crt" becomes client1.crt.key. The file is looked for in keysDir.
            if (!string.IsNullOrEmpty(options.ClientKey))
            {
                var keyFileName = options.ClientKey;
                var extension = Path.GetExtension(keyFileName).ToLower();
                if (string.IsNullOrEmpty(extension) || extension != ".key")
                    keyFileName += ".key";

                var path = Path.Combine(keysDir, keyFileName);
                if (!File.Exists(path))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Instalacija OpenVpn-a kao servera
        /// </summary>
        /// <param name="options">konfiguracijske postavke</param>
        /// <returns></returns>
        public bool InstallOpenVpnServer(OpenVpnOptions options)
        {
            // Needs InstallOpenVpn to have succeeded first. Without OpenVPN or the TAP driver it
            // fails before touching any adapter.
            if (!global::MachineSetup.OpenVpn.IsInstalled())
            {
                _log.Error("Instalacija OpenVpn servera neuspješna. OpenVpn nije instaliran.");
                return false;
            }
            if (!global::MachineSetup.TapDriver.IsInstalled())
            {
                _log.Error("Instalacija OpenVpn servera neuspješna. TAP upravljački program nije instaliran.");
                return false;
            }

            _log.Info("Instaliram OpenVpn server.");
            // SingleOrDefault throws InvalidOperationException if two TAP adapters share the name
            // ignoring case. ToLower follows the current culture.
            var adapterName = options.ServerAdapterName;
            //  Check if adapter with proper name exists
            var tapAdapterWithCorrectName =
                global::MachineSetup.TapDriver.GetInstalledTapAdapters().SingleOrDefault(x => x.Name.ToLower() == adapterName.ToLower());
            if (tapAdapterWithCorrectName != null)
            {
                // An adapter that matches only when case is ignored, for example "vpnserver" for
                // "VpnServer", is renamed to the exact configured spelling.
                if (tapAdapterWithCorrectName.Name != adapterName)
                    NetworkUtils.RenameNetworkInterface(tapAdapterWithCorrectName, adapterName);
            }
            else
            {
                // With no matching adapter, a new TAP adapter is added and given the name. If
                // AddTapAdapter returns null, nothing is renamed, and the check below then fails
                // unless a matching adapter exists by other means.
                NetworkInterface nic = global::MachineSetup.TapDriver.AddTapAdapter();
                if (nic != null)
                    NetworkUtils.RenameNetworkInterface(nic, adapterName);
            }

            // Success is decided by running IsServerInstalled again, not by the outcome of the
            // steps above.
            if (IsServerInstalled(options.ServerAdapterName))
            {
                _log.Info("OpenVpn server uspješno instaliran.");
                return true;
            }
            else
            {
                _log.Error("OpenVpn server nije uspješno instaliran.");
                return false;
            }
        }

        /// <summary>
        /// Instalacija OpenVpn-a kao klijenta
        /// </summary>
        /// <param name="options">konfiguracijske postavke</param>
        public bool InstallOpenVpnClient(OpenVpnOptions options)
        {
            // Works like InstallOpenVpnServer but uses ClientAdapterName and IsClientInstalled;
            // the rules for matching, renaming and creating the adapter are the same.
            if (!global::MachineSetup.OpenVpn.IsInstalled())
            {
                _log.Error("Instalacija OpenVpn klijenta neuspješna. OpenVpn nije instaliran.");
                return false;
            }
            if (!global::MachineSetup.TapDriver.IsInstalled())
            {
                _log.Error("Instalacija OpenVpn klijenta neuspješna. TAP upravljački program nije instaliran.");
                return false;
            }

            _log.Info("Instaliram OpenVpn klijent.");
            var adapterName = options.ClientAdapterName;
            //  Check if adapter with proper name exists
            var tapAdapterWithCorrectName =
                global::MachineSetup.TapDriver.GetInstalledTapAdapters().SingleOrDefault(x => x.Name.ToLower() == adapterName.ToLower());
            if (tapAdapterWithCorrectName != null)
            {
                if (tapAdapterWithCorrectName.Name != adapterName)
                    NetworkUtils.RenameNetworkInterface(tapAdapterWithCorrectName, adapterName);
            }
            else
            {
                NetworkInterface nic = global::MachineSetup.TapDriver.AddTapAdapter();
                if (nic != null)
                    NetworkUtils.RenameNetworkInterface(nic, adapterName);
            }

            // The final result comes from checking the adapter again, just as in the server
            // variant.
            if (IsClientInstalled(options.ClientAdapterName))
            {
                _log.Info("OpenVpn klijent uspješno instaliran.");
                return true;
            }
            else
            {
                _log.Error("OpenVpn klijent nije uspješno instaliran.");
                return false;
            }
        }

        /// <summary>
        /// Preuzimanje konfiguracijskih datoteka za OpenVpn server i smještanj u odgovarajući direktorij
        /// </summary>
        /// <param name="options">konfiguracijske postavke</param>
        /// <returns></returns>
        public bool SetupOpenVpnServer(OpenVpnOptions options)
        {
            // Check if server adapter is installed
            if (!IsServerInstalled(options.ServerAdapterName))
            {
                // Refuses to configure until the server adapter exists, so InstallOpenVpnServer
                // has to run first. After that the order matters: all five files are downloaded to
                // their FileLocations paths, the key directories are ensured, four key and
                // certificate files are copied into the keys directory with overwrite, and the
                // server configuration goes into the config directory last.
                _log.Error("OpenVpn server nije instaliran. Konfiguracija nije moguća");
                return false;
            }

            //  Download files:
            if (!DownloadOpenVpnFile(FileLocations.OpenVpnCaCrtFileLocation(options)))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            // Each download returns true at once when ConfigurationNeedsDownload reports false, so
            // running the method again only fetches what FileLocations marks as needed. The first
            // failure stops the method.
            if (!DownloadOpenVpnFile(FileLocations.OpenVpnDhFileLocation(options)))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            if (!DownloadOpenVpnFile(FileLocations.OpenVpnServerConfFileLocation(options)))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            if (!DownloadOpenVpnFile(FileLocations.OpenVpnServerKeyFileLocation(options)))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            if (!DownloadOpenVpnFile(FileLocations.OpenVpnServerCrtFileLocation(options)))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }

            //  Check directory for keys
            string installLocation =
                Path.Combine(global::MachineSetup.OpenVpn.InstallLocation(), "easy-rsa");
            // Same directory creation as in InstallOpenVpn. It is repeated here because the
            // already-installed branch of InstallOpenVpn does not create easy-rsa\keys.
            if (!Directory.Exists(installLocation))
            {
                _log.DebugFormat("Pravim mapu {0}", installLocation);
                Directory.CreateDirectory(installLocation);
                _log.DebugFormat("Mapa {0} uspješno napravljena", installLocation);
            }
            string keysDir = Path.Combine(installLocation, "keys");
            if (!Directory.Exists(keysDir))
            {
                _log.DebugFormat("Pravim mapu {0}", keysDir);
                Directory.CreateDirectory(keysDir);
                _log.DebugFormat("Mapa {0} uspješno napravljena", keysDir);
            }

            //  Provjeri keys
            if (!CopyKeys(FileLocations.OpenVpnCaCrtFileLocation(options), true))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            // Keys and certificates are always overwritten, so each run replaces them with the
            // copies at their FileLocations paths.
            if (!CopyKeys(FileLocations.OpenVpnDhFileLocation(options), true))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            if (!CopyKeys(FileLocations.OpenVpnServerKeyFileLocation(options), true))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            if (!CopyKeys(FileLocations.OpenVpnServerCrtFileLocation(options), true))
            {
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }

            //  Check configuration file
            string configDir = global::MachineSetup.OpenVpn.ConfigDir();
            // A config directory that cannot be resolved fails the setup after the keys have
            // already been copied; those copies stay in place.
            if (configDir == null)
            {
                _log.ErrorFormat("Kopiranje OpenVpn datoteke {0} neuspješno. Putanja do direktorija sa konfiguracijama nije pronađena.",
                    FileLocations.OpenVpnServerConfFileLocation(options));
                return false;
            }
            // The configuration file must exist at its local path. A true result from
            // DownloadOpenVpnFile alone does not prove that, because it is also returned when no
            // download took place.
            if (!File.Exists(FileLocations.OpenVpnServerConfFileLocation(options)))
            {
                _log.ErrorFormat("Kopiranje OpenVpn datoteke {0} neuspješno. Datoteka ne postoji.",
                    FileLocations.OpenVpnServerConfFileLocation(options));
                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                return false;
            }
            var configFileTarget = Path.Combine(configDir, Path.GetFileName(FileLocations.OpenVpnServerConfFileLocation(options)));
            // An existing server configuration is never overwritten. Edits made on the machine
            // survive later runs, and a changed downloaded configuration is not applied over them.
            if (File.Exists(configFileTarget))
            {
                _log.WarnFormat("Datoteka {0} već postoji. Ne diram originalnu datoteku.",
                    Path.GetFileName(FileLocations.OpenVpnServerConfFileLocation(options)));
            }
            else
            {
                _log.DebugFormat("Kopiram {0} u {1}", FileLocations.OpenVpnServerConfFileLocation(options), configDir);
                File.Copy(FileLocations.OpenVpnServerConfFileLocation(options), configFileTarget);
            }
            

            _log.Info("OpenVpn server uspješno konfiguriran.");
            return true;
        }

        /// <summary>
        /// Preuzimanje konfiguracijskih datoteka za OpenVpn klijent i smještanj u odgovarajući direktorij
        /// </summary>
        /// <param name="options">Konfiguracijske postavke</param>
        public bool SetupOpenVpnClient(OpenVpnOptions options)
        {
            //  Check if client is installed
            if (!IsClientInstalled(options.ClientAdapterName))
            {
                // Needs the client adapter, so InstallOpenVpnClient has to run first. Without
                // ClientKey only ca.crt is downloaded and copied. With ClientKey the method also
                // fetches the CA key, the CA PEM, the server certificate and a key generation
                // script, prepares the CA database files, and runs the script to generate a key
                // under that name.
                _log.Error("OpenVpn klijent nije instaliran. Konfiguracija nije moguća");
                return false;
            }

            //  Download files:
            if (!DownloadOpenVpnFile(FileLocations.OpenVpnCaCrtFileLocation(options)))
            {
                _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                return false;
            }
            // These four files are used only for generating a client key on this machine, so they
            // are skipped when ClientKey is empty.
            if (!string.IsNullOrEmpty(options.ClientKey))
            {
                if (!DownloadOpenVpnFile(FileLocations.OpenVpnCaKeyFileLocation(options)))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
                if (!DownloadOpenVpnFile(FileLocations.OpenVpnCaPemFileLocation(options)))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
                if (!DownloadOpenVpnFile(FileLocations.OpenVpnServerCrtFileLocation(options)))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
                if (!DownloadOpenVpnFile(FileLocations.OpenVpnGenerateFileLocation(options)))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
            }

            //  Check directory for keys
            string installLocation =
                Path.Combine(global::MachineSetup.OpenVpn.InstallLocation(), "easy-rsa");
            // Same directory creation as in SetupOpenVpnServer, for the same reason.
            if (!Directory.Exists(installLocation))
            {
                _log.DebugFormat("Pravim mapu {0}", installLocation);
                Directory.CreateDirectory(installLocation);
                _log.DebugFormat("Mapa {0} uspješno napravljena", installLocation);
            }
            string keysDir = Path.Combine(installLocation, "keys");
            if (!Directory.Exists(keysDir))
            {
                _log.DebugFormat("Pravim mapu {0}", keysDir);
                Directory.CreateDirectory(keysDir);
                _log.DebugFormat("Mapa {0} uspješno napravljena", keysDir);
            }

            //  Provjeri keys
            if (!CopyKeys(FileLocations.OpenVpnCaCrtFileLocation(options), true))
            {
                _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                return false;
            }
            if (!string.IsNullOrEmpty(options.ClientKey))
            {
                if (!CopyKeys(FileLocations.OpenVpnCaKeyFileLocation(options), true))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
                if (!CopyKeys(FileLocations.OpenVpnCaPemFileLocation(options), true))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
                if (!CopyKeys(FileLocations.OpenVpnServerCrtFileLocation(options), true))
                {
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
                // The script must exist locally after the download step. Unlike the key files, it
                // is copied into the easy-rsa folder rather than into keys, overwriting any
                // earlier copy; the process below runs that copy.
                if (!File.Exists(FileLocations.OpenVpnGenerateFileLocation(options)))
                {
                    _log.ErrorFormat("Kopiranje OpenVpn datoteke {0} neuspješno. Datoteka ne postoji.",
                        FileLocations.OpenVpnGenerateFileLocation(options));
                    return false;
                }
                var generateFileTarget = Path.Combine(installLocation, Path.GetFileName(FileLocations.OpenVpnGenerateFileLocation(options)));
                _log.DebugFormat("Kopiram {0} u {1}", FileLocations.OpenVpnGenerateFileLocation(options), installLocation);
                File.Copy(FileLocations.OpenVpnGenerateFileLocation(options), generateFileTarget, true);
                _log.Debug("Kopiranje uspješno");

                // index.txt, index.txt.attr and serial are created in KeysDir() only when they are
                // missing, so an existing CA database and its serial counter are kept across runs.
                // An empty index, an attribute file allowing repeated subjects and a serial
                // starting at 01 are the files an OpenSSL-style CA directory needs before it can
                // sign. A null KeysDir() would already have made CopyKeys fail above.
                var indexFile = Path.Combine(global::MachineSetup.OpenVpn.KeysDir(), "index.txt");
                if (!File.Exists(indexFile))
                {
                    _log.DebugFormat("Pravim datoteku {0}", indexFile);
                    File.WriteAllText(indexFile, string.Empty);
                    _log.DebugFormat("Datoteka {0} uspješno napravljena", indexFile);
                }
                var indexAttrFile = Path.Combine(global::MachineSetup.OpenVpn.KeysDir(), "index.txt.attr");
                if (!File.Exists(indexAttrFile))
                {
                    _log.DebugFormat("Pravim datoteku {0}", indexAttrFile);
                    File.WriteAllText(indexAttrFile, "unique_subject = no");
                    _log.DebugFormat("Datoteka {0} uspješno napravljena", indexAttrFile);
                }
                var serialFile = Path.Combine(global::MachineSetup.OpenVpn.KeysDir(), "serial");
                if (!File.Exists(serialFile))
                {
                    _log.DebugFormat("Pravim datoteku {0}", serialFile);
                    File.WriteAllText(serialFile, "01");
                    _log.DebugFormat("Datoteka {0} uspješno napravljena", serialFile);
                }

                // The script runs in a hidden window with EasyRsaDir() as its working directory.
                // Arguments is set further down on this same ProcessStartInfo object after it is
                // attached to the process; that still works because Start reads the object only
                // when it is called.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = generateFileTarget,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = global::MachineSetup.OpenVpn.EasyRsaDir()
                };
                // The using declaration disposes the Process when the method returns, on both
                // return paths below.
                using var process = new Process()
                {
                    StartInfo = startInfo
                };
                _log.DebugFormat("Pokrećem {0} sa imenom ključa {1}", generateFileTarget, options.ClientKey);
                startInfo.Arguments = options.ClientKey;
                _log.InfoFormat("Generiram ključ {0}", options.ClientKey);
                process.Start();
                _log.DebugFormat("{0} pokrenut kao proces {1}", generateFileTarget,
                    process.Id);
                // WaitForExit has no timeout, so a script that never exits holds up the setup
                // here. A nonzero exit code is the only failure signal; the script's output is not
                // captured.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    _log.ErrorFormat("Generiranje ključa {0} neuspješno.", options.ClientKey);
                    _log.Error("Konfiguracija OpenVpn klijenta nije uspješna.");
                    return false;
                }
            }
            
            _log.Info("OpenVpn klijent uspješno konfiguriran.");
            return true;
        }

       
        /// <summary>
        /// Preuzima OpenVpn datoteku, ako već ne postoji
        /// </summary>
        /// <param name="location">Lokacija datoteke</param>
        /// <returns></returns>
        private bool DownloadOpenVpnFile(string location)
        {
            // Returns true without any download when ConfigurationNeedsDownload reports false for
            // the location; otherwise it returns what DownloadWithProgress reports. Every
            // certificate, key, configuration and script file in this class is fetched through it.
            string filename = Path.GetFileName(location);
            if (FileLocations.ConfigurationNeedsDownload(location))
            {
                _log.InfoFormat("Preuzimam OpenVpn datoteku {0}", filename);

                var downloadClient = FileLocations.DownloadConfiguration(location);
                bool isDownloaded = _progressHelper.DownloadWithProgress(downloadClient);
                return isDownloaded;
            }
            return true;
        }

        /// <summary>
        /// Preuzima ključ i smješta ga u odgovarajući direktorij
        /// </summary>
        /// <param name="fileName">Izvorna lokacija datoteke</param>
        /// <param name="overwrite">Ako true ciljna datoteka će biti prepisana</param>
        private bool CopyKeys(string fileName, bool overwrite)
        {
            // Copies by file name into KeysDir(); for example, source C:\temp\dh.pem lands as
            // dh.pem in the keys directory. It returns false, with a logged error, when the keys
            // directory cannot be resolved, the source is missing, or the target exists and
            // overwrite is false. Every caller in this class passes true.
            if (fileName == null) throw new ArgumentNullException("fileName");

            string keysDir = global::MachineSetup.OpenVpn.KeysDir();
            if (keysDir == null)
            {
                _log.ErrorFormat(
                    "Kopiranje OpenVpn datoteke {0} neuspješno. Putanja do direktorija sa ključevima nije pronađena.",
                    fileName);
                return false;
            }
            if (!File.Exists(fileName))
            {
                _log.ErrorFormat("Kopiranje OpenVpn datoteke {0} neuspješno. Datoteka ne postoji.", fileName);
                return false;
            }
            var key = Path.Combine(keysDir, Path.GetFileName(fileName));
            if (File.Exists(key) && !overwrite)
            {
                _log.ErrorFormat("Datoteka {0} već postoji. Kopiranje neuspješno.", key);
                return false;
            }

            _log.DebugFormat("Kopiram {0} u {1}", fileName, keysDir);
            File.Copy(fileName, key, overwrite);
            _log.DebugFormat("Uspješno kopiranje {0} u {1}", fileName, keysDir);
            return true;
        }

        /// <summary>
        /// Provjerava da li datoteka ključa postoji u odgovarajućem direktoriju
        /// </summary>
        /// <param name="path">Datoteka</param>
        /// <returns></returns>
        private bool KeyFileExists(string path)
        {
            // Looks only at the file-name part of path, inside KeysDir(); for example,
            // "downloads\server.crt" is checked as server.crt in the keys directory. It returns
            // false, not an exception, when the keys directory cannot be resolved.
            if (path == null) throw new ArgumentNullException("path");

            //  Provjeri keys
            string keysDir = global::MachineSetup.OpenVpn.KeysDir();
            if (keysDir == null)
                return false;
            var file = Path.GetFileName(path);
            return File.Exists(Path.Combine(keysDir, file));
        }

        /// <summary>
        /// Provjerava da li datoteka konfiguracije postoji u odgovarajućem direktoriju
        /// </summary>
        /// <param name="path">Datoteka</param>
        /// <returns></returns>
        private bool ConfFileExists(string path)
        {
            // Same rule as KeyFileExists, but checked against ConfigDir().
            if (path == null) throw new ArgumentNullException("path");

            string configDir = global::MachineSetup.OpenVpn.ConfigDir();
            if (configDir == null)
                return false;
            var file = Path.GetFileName(path);
            return File.Exists(Path.Combine(configDir, file));
        }

        /// <summary>
        /// Dodavanje OpenVpn izvršne datoteke u popis izuzetaka vatrozida
        /// </summary>
        public void AddFirewallException()
        {
            // Public and returns nothing. A missing executable or a rejected firewall rule is only
            // logged as an error, so callers carry on either way. The rule is added under the name
            // "OpenVpn".
            _log.Info("Podešavam vatrozid za OpenVpn");

            string exefile = global::MachineSetup.OpenVpn.ExePath();

            // ExePath() may return null, an empty string or a path whose file does not exist; all
            // three take the not-found branch.
            if (!string.IsNullOrEmpty(exefile) && File.Exists(exefile))
            {
                if (!FirewallHelper.AddFirewallException("OpenVpn", exefile, null))
                {
                    _log.Error("OpenVpn izvršna datoteka nije dodana u vatrozid.");
                }
                else
                {
                    _log.DebugFormat("Datoteka {0} dodana u vatrozid", exefile);
                }
            }
            else
            {
                _log.Error("Lokacija OpenVpn izvršne datoteke nije pronađena.");
                _log.Error("OpenVpn izvršna datoteka nije dodana u vatrozid pravila.");
            }
        }

        /// <summary>
        /// Preuzima novu verziju OpenVpnServ servisa
        /// </summary>
        /// <param name="location">Lokacija datoteke na mreži</param>
        /// <returns></returns>
        private bool DownloadOpenVpnServ(string location)
        {
            // Same pattern as DownloadOpenVpnFile, but goes through the executable helpers
            // ExeNeedsDownload and DownloadExe.
            string filename = Path.GetFileName(location);
            if (FileLocations.ExeNeedsDownload(location))
            {
                _log.InfoFormat("Preuzimam OpenVpn servis {0}", filename);

                var downloadClient = FileLocations.DownloadExe(location);
                bool isDownloaded = _progressHelper.DownloadWithProgress(downloadClient);
                return isDownloaded;
            }
            return true;
        }

        /// <summary>
        /// Zamjenjuje Windows servis OpenVpn-a alternativnim
        /// </summary>
        /// <returns></returns>
        private bool PatchOpenVpnServ(OpenVpnOptions options)
        {
            // Replaces the service executable in OpenVPN's bin directory with the file at
            // OpenVpnServLocation. Before anything is stopped or moved, it checks that the service
            // is registered, the bin directory is known, the executable is present, and the full
            // .NET Framework 4.0 is installed.
            if (!global::MachineSetup.OpenVpn.IsServiceInstalled())
            {
                _log.Error("Nije moguće zamijeniti OpenVpn servis. OpenVpn servis nije instaliran.");
                return false;
            }

            string binDir = global::MachineSetup.OpenVpn.BinDir();
            if (binDir == null)
            {
                _log.Error("Nije moguće utvrditi lokaciju OpenVpn \"bin\" mape. OpenVpn servis nije zamijenjen.");
                return false;
            }
            string originalOpenVpnServPath = Path.Combine(binDir, OpenVpnServ);
            if (!File.Exists(originalOpenVpnServPath))
            {
                _log.ErrorFormat("Datoteka {0} nije pronađena u bin mapi.  OpenVpn servis nije zamijenjen.",
                    originalOpenVpnServPath);

                return false;
            }

            //  Ako je ProductName OpenVPN znači da ta datoteka nije replacement
            FileVersionInfo fi = FileVersionInfo.GetVersionInfo(originalOpenVpnServPath);
            // The comparison with "OpenVPN" is exact and case-sensitive. Any other or empty
            // product name returns true at once, which makes later calls stop here once the
            // replacement is in place.
            if (string.IsNullOrEmpty(fi.ProductName) || fi.ProductName != "OpenVPN")
            {
                _log.Info("OpenVpn servis je već zamijenjen.");
                return true;
            }

            // Checked before anything is downloaded, so a machine without the framework downloads
            // nothing.
            if (!global::MachineSetup.Dotnet40.IsFullVersionInstalled())
            {
                _log.Error(".NET Framework 4.0 nije instaliran. OpenVpn servis nije zamijenjen.");
                return false;
            }

            _log.Info("Mijenjam OpenVpn Windows servis datoteku");

            // The download happens before the service is stopped, so a failed download leaves a
            // running service untouched.
            if (!DownloadOpenVpnServ(FileLocations.OpenVpnServLocation(options)))
            {
                _log.ErrorFormat("Neuspješno preuzimanje {0} datoteke. OpenVpn servis nije zamijenjen.", OpenVpnServ);
                return false;
            }

            // Records whether the service was running, so that it is started again at the end only
            // in that case.
            bool isServiceStarted = false;
            //  Stop OpenVPN Service
            if (global::MachineSetup.OpenVpn.IsServiceStarted())
            {
                isServiceStarted = true;
                _log.Info("Zaustavljam OpenVpn servis");
                // If the stop fails, the method gives up before touching any file.
                if (!global::MachineSetup.OpenVpn.StopService())
                {
                    _log.Error("OpenVpn servis nije uspješno zaustavljen! Nije ga moguće zamijeniti.");
                    return false;
                }
            }

            // Both retry loops below share these counters. err keeps only the message of the
            // latest failure, and that is what gets logged.
            int tryCounter = 0;
            bool replaceSuccess = false;
            string err = string.Empty;
            //  Backup file
            if (!File.Exists(originalOpenVpnServPath + ".bak"))
            {
                // Makes up to three attempts, sleeping one second after each failure; three
                // failures on a locked file take about three seconds before giving up. The move is
                // skipped entirely when a .bak already exists, so the first backup ever made is
                // never overwritten.
                while (!replaceSuccess && tryCounter < 3)
                {
                    try
                    {
                        tryCounter++;
                        _log.DebugFormat("Pokušaj broj {1} zaštitu datoteke {0}", originalOpenVpnServPath, tryCounter);
                        _log.DebugFormat("Radim zaštitu datoteke {0}", originalOpenVpnServPath);
                        // After a successful move the original path no longer exists, so the
                        // delete loop below is skipped.
                        File.Move(originalOpenVpnServPath, originalOpenVpnServPath + ".bak");
                        replaceSuccess = true;
                        _log.DebugFormat("Zaštitu datoteke {0} uspješna", originalOpenVpnServPath);
                    }
                    catch (Exception e)
                    {
                        err =
                            string.Format("Zaštita datoteke {0} neuspješna. {1}{2}", originalOpenVpnServPath,
                                Environment.NewLine, e.Message);
                        Thread.Sleep(1000);
                    }
                }
                if (!replaceSuccess)
                {
                    _log.Error(err);
                    return false;
                }
            }


            // Deleting only matters when a .bak already existed and the move was skipped; the
            // existing backup is kept and the current executable is discarded.
            tryCounter = 0;
            replaceSuccess = false;
            if (File.Exists(originalOpenVpnServPath))
            {
                while (!replaceSuccess && tryCounter < 3)
                {
                    try
                    {
                        tryCounter++;
                        _log.DebugFormat("Pokušaj broj {1} brisanja datoteke {0}", originalOpenVpnServPath, tryCounter);
                        _log.DebugFormat("Brišem datoteku {0}", originalOpenVpnServPath);
                        File.Delete(originalOpenVpnServPath);
                        replaceSuccess = true;
                        _log.DebugFormat("Brisanje datoteke {0} uspješno", originalOpenVpnServPath);
                    }
                    catch (Exception e)
                    {
                        err =
                            string.Format("Brisanje datoteke {0} neuspješno. {1}{2}", originalOpenVpnServPath,
                                Environment.NewLine, e.Message);
                        Thread.Sleep(1000);
                    }
                }
                if (!replaceSuccess)
                {
                    _log.Error(err);
                    return false;
                }
            }

            //  Sad kopiraj
            string binFilePath = FileLocations.OpenVpnServLocation(options);

            _log.DebugFormat("Kopiram datoteku {0} u {1}", binFilePath, originalOpenVpnServPath);
            // File.Copy without overwrite works here because the move or delete above has cleared
            // the target path.
            File.Copy(binFilePath, originalOpenVpnServPath);
            _log.DebugFormat("Kopiram datoteku {0} u {1}", binFilePath, originalOpenVpnServPath);

            // Starts again only a service that was running on entry. A failed start only produces
            // a warning, and the method still returns true.
            if (isServiceStarted && !global::MachineSetup.OpenVpn.IsServiceStarted())
            {
                _log.Info("Pokrećem OpenVpn servis");
                if (!global::MachineSetup.OpenVpn.StartService())
                    _log.Warn("OpenVpn servis nije uspješno pokrenut!");
            }

            _log.Info("OpenVpn servis uspješno zamijenjen");
            return true;
        }

        /// <summary>
        /// Provjera da li je certifikat istekao
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public bool IsCertificateExpired(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // Returns true while the certificate's NotAfter is still in the future, and
            // IsCertificateDateValid depends on that meaning. NotAfter and DateTime.Now are both
            // local times, so they compare directly.
            return certificate.NotAfter > DateTime.Now;
        }

        /// <summary>
        /// Provjera je li certifikat postojeći
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        public bool IsCertificateBefore(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // True once the certificate's NotBefore time has passed.
            return certificate.NotBefore < DateTime.Now;
        }

        /// <summary>
        /// True only strictly inside the validity window. For example, NotBefore one year ago and
        /// NotAfter next month gives true; NotAfter yesterday fails the first test; a certificate
        /// that is not yet active fails the second.
        /// </summary>
        public bool IsCertificateDateValid(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            return IsCertificateExpired(certificate) && IsCertificateBefore(certificate);
        }
        /// <summary>
        /// Ažurira certifikate
        /// </summary>
        public bool UpdateExpiredCertificates(OpenVpnOptions options)
        {
            // Does nothing and returns true when OpenVPN is not installed. Otherwise it checks
            // ca.crt and server.crt, under the names in options, in the keys directory, and each
            // one outside its date window is downloaded and copied over. Any exception, such as an
            // unreadable certificate file, is logged and turns into false.
            try
            {
                if (global::MachineSetup.OpenVpn.IsInstalled())
                {
                    string keysDir = global::MachineSetup.OpenVpn.KeysDir();

                    // KeyFileExists uses only the file-name part of CaCrt, while the path below
                    // joins the whole CaCrt value to keysDir; the two agree when CaCrt is a bare
                    // file name.
                    if (KeyFileExists(options.CaCrt))
                    {
                        System.Security.Cryptography.X509Certificates.X509Certificate2 caCert =
                            new System.Security.Cryptography.X509Certificates.X509Certificate2();
                        var path = Path.Combine(keysDir, options.CaCrt);
                        // The certificate is loaded from raw bytes. The CA check finishes before
                        // the server certificate is looked at, so a failure here returns false
                        // without checking server.crt.
                        caCert.Import(File.ReadAllBytes(path));

                        if (!IsCertificateDateValid(caCert))
                        {
                            _log.Debug("OpenVpn certifikat ca.crt je istekao.");
                            // The replacement is fetched only when ConfigurationNeedsDownload says
                            // so, then copied over the old file with overwrite.
                            if (!DownloadOpenVpnFile(FileLocations.OpenVpnCaCrtFileLocation(options)))
                            {
                                _log.Error("Preuzimanje novog ca.crt OpenVpn certifikata nije uspješna.");
                                return false;
                            }
                            if (!CopyKeys(FileLocations.OpenVpnCaCrtFileLocation(options), true))
                            {
                                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                                return false;
                            }
                            _log.Info("OpenVpn certifikat ca.crt uspješno ažuriran.");
                        }

                    }
                    // Same steps for the server certificate; a missing file is not an error and is
                    // simply skipped.
                    if (KeyFileExists(options.ServerCrt))
                    {
                        System.Security.Cryptography.X509Certificates.X509Certificate2 serverCert =
                            new System.Security.Cryptography.X509Certificates.X509Certificate2();
                        var path = Path.Combine(keysDir, options.ServerCrt);
                        serverCert.Import(File.ReadAllBytes(path));

                        if (!IsCertificateDateValid(serverCert))
                        {
                            _log.Debug("OpenVpn certifikat server.crt je istekao.");
                            if (!DownloadOpenVpnFile(FileLocations.OpenVpnServerCrtFileLocation(options)))
                            {
                                _log.Error("Preuzimanje novog server.crt OpenVpn certifikata nije uspješna.");
                                return false;
                            }
                            if (!CopyKeys(FileLocations.OpenVpnServerCrtFileLocation(options), true))
                            {
                                _log.Error("Konfiguracija OpenVpn servera nije uspješna.");
                                return false;
                            }
                            _log.Info("OpenVpn certifikat server.crt uspješno ažuriran.");
                        }
                    }
                }
                // Reached when no step failed, which includes the case where nothing needed
                // updating.
                return true;
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Provjera valjanosti datuma OpenVpn certifikata neuspješna. {0}", e.Message);
            }
            return false;
        }

    }

}
