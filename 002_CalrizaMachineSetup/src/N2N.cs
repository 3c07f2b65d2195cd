using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MachineSetup;
using MachineSetup.Utils;
using N2NManager.Edge;
using System.Net;
using System.Text;
using System.ServiceProcess;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Installs edge.exe, the TAP adapters and the wrapped Windows service, and configures them.
    /// Most failures are logged and reported through a false return instead of being thrown.
    /// </summary>
    public class N2N
    {
        private readonly ILog _log;
        private readonly IProgressHelper _progressHelper;

        public N2N(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            if (progressHelper == null) throw new ArgumentNullException(nameof(progressHelper));
            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// True only when edge.exe exists at EdgePath and a TAP adapter bears ClientAdapterName,
        /// compared case-insensitively under the current culture.
        /// </summary>
        public bool IsClientInstalled(N2NOptions options)
        {
            if (options.ClientAdapterName == null) throw new ArgumentNullException(nameof(options.ClientAdapterName));
            return File.Exists(options.EdgePath) && global::MachineSetup.TapDriver.GetInstalledTapAdapters().Any(x => string.Equals(x.Name, options.ClientAdapterName, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Like IsClientInstalled but for ServiceAdapterName. The Windows service named
        /// N2NServiceName must also be registered.
        /// </summary>
        public bool IsServiceInstalled(N2NOptions options)
        {
            return File.Exists(options.EdgePath) &&
                   global::MachineSetup.TapDriver.GetInstalledTapAdapters().Any(x => string.Equals(x.Name, options.ServiceAdapterName, StringComparison.CurrentCultureIgnoreCase)) &&
                   global::MachineSetup.N2N.IsServiceInstalled(options.N2NServiceName);
        }

        /// <summary>
        /// The TAP driver is installed before edge.exe, and each only when it is missing. The
        /// firewall exception is added after a successful edge.exe install, or when both pieces
        /// already exist. When only the driver was missing, this call adds no exception.
        /// </summary>
        public void InstallN2N(N2NOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            if (File.Exists(options.EdgePath) == false ||
                global::MachineSetup.TapDriver.IsInstalled() == false)
            {
                if (global::MachineSetup.TapDriver.IsInstalled() == false)
                {
                    var tapDriver = new TapDriver(_log, _progressHelper);
                    var tapDriverOptions = new TapDriverOptions();
                    tapDriver.Install(tapDriverOptions);
                }
                if (File.Exists(options.EdgePath) == false)
                {
                    // The folder of EdgePath must exist before edge.exe is placed there.
                    // CreateDirectory does nothing for an existing folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(options.EdgePath));
                    // When the download reports false, edge.exe stays absent and no firewall
                    // exception is added.
                    if (DownloadEdgeExe(FileLocations.N2NEdgeLocation(options)))
                    {
                        _log.DebugFormat("N2N edge.exe se nalazi na lokaciji {0}", FileLocations.N2NEdgeLocation(options));
                        _log.Info("Instaliram N2N edge.exe");
                        var factory = new TaskFactory();
                        // The install runs on a worker task so that ShowIndeterminateProgress can
                        // poll IsCompleted on this thread until the install ends.
                        var task = factory.StartNew(() => global::MachineSetup.N2N.Install(FileLocations.N2NEdgeLocation(options), options.EdgePath));
                        _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);
                        if (task.Exception != null)
                        {
                            _log.Error(task.Exception.Flatten().GetBaseException().Message);
                            _log.Debug(task.Exception.Flatten().GetBaseException());
                        }
                        // IsFaulted is tested first because reading Result on a faulted task would
                        // throw again.
                        if (!task.IsFaulted && task.Result)
                        {
                            _log.Info("N2N edge.exe je instaliran");
                            AddFirewallException(options.EdgePath);
                        }
                        else
                        {
                            _log.Warn("N2N edge.exe nije instaliran");
                        }
                    }
                }
            }
            else
            {
                AddFirewallException(options.EdgePath);
            }
            // Runs on every path, including when nothing needed installing.
            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
        }

        public static bool IsN2NServiceSetup(N2NOptions options)
        {
            // EdgeConfPath is null when InstallPath or ServiceConf is empty, and that counts as
            // not set up.
            if (options.EdgeConfPath == null) return false;
            return File.Exists(options.EdgeConfPath);
        }

        public bool IsN2NClientSetup(N2NOptions options)
        {
            return File.Exists(options.EdgePath);
        }

        /// <summary>
        /// Order matters. edge.exe and the TAP driver are preconditions. The service is registered
        /// through nssm only if it is absent, then the adapter is named and startup is set to
        /// automatic. The service is started only once EdgeConfPath exists. The result comes from
        /// re-checking IsServiceInstalled, so a failed start does not make it false.
        /// </summary>
        public bool InstallN2NService(N2NOptions options)
        {
            if (!File.Exists(options.EdgePath))
            {
                _log.Error("Instalacija N2N servisa neuspješna. N2N edge.exe nije instaliran.");
                return false;
            }

            if (!global::MachineSetup.TapDriver.IsInstalled())
            {
                _log.Error("Instalacija N2N servisa neuspješna. TAP upravljački program nije instaliran.");
                return false;
            }

            if (!global::MachineSetup.N2N.IsServiceInstalled(options.N2NServiceName))
            {
                _log.Info("Instaliram N2N servis.");
                if (!InstallNssmExe(options))
                {
                    _log.Error("nssm.exe instalacija neuspješna. N2N servis nije instaliran.");
                    return false;
                }

                if (!global::MachineSetup.N2N.InstallService(options.EdgePath, options.EdgeConfPath, options.NssmPath, options.N2NServiceName, options.N2NServiceDisplayName))
                {
                    return false;
                }
            }
            var adapterName = options.ServiceAdapterName;
            var adapters = global::MachineSetup.TapDriver.GetInstalledTapAdapters();
            // Matching ignores case, so two adapters whose names differ only in case make
            // SingleOrDefault throw InvalidOperationException.
            var adapter = adapters.SingleOrDefault(x => x.Name.ToLower() == adapterName.ToLower());
            if (adapter != null)
            {
                // A case-only difference is still renamed, e.g. "n2n-server" becomes "N2N-SERVER",
                // so the adapter carries the exact configured casing.
                if( adapter.Name != adapterName )
                    NetworkUtils.RenameNetworkInterface(adapter, adapterName);
            }
            else
            {
                // If AddTapAdapter returns null, no adapter carries the name and the final
                // IsServiceInstalled check returns false.
                var addedAdapter = global::MachineSetup.TapDriver.AddTapAdapter();
                if (addedAdapter!=null)
                    NetworkUtils.RenameNetworkInterface(addedAdapter, adapterName);
            }
            if(global::MachineSetup.N2N.IsServiceInstalled(options.N2NServiceName))
            {
                _log.Info("Podešavam N2N servis za automatsko pokretanje");
                ServiceHelper.ChangeServiceStartupType(options.N2NServiceName, ServiceStartMode.Automatic);
            }
            if(File.Exists(options.EdgeConfPath))
            {
                if (!global::MachineSetup.N2N.IsServiceStarted(options.N2NServiceName))
                {
                    _log.Info("Pokrećem N2N servis");
                    if (!global::MachineSetup.N2N.StartService(options.N2NServiceName, 10))
                        _log.Warn("N2N servis nije uspješno pokrenut!");
                }
            }

            if (IsServiceInstalled(options))
            {
                _log.Info("N2N servis uspješno instaliran.");
                return true;
            }
            _log.Error("N2N servis nije uspješno instaliran.");
            return false;
        }

        /// <summary>
        /// Unlike InstallN2NService, this registers no service. It needs only edge.exe, the TAP
        /// driver and an adapter named ClientAdapterName.
        /// </summary>
        public bool InstallN2NClient(N2NOptions options)
        {
            if (!File.Exists(options.EdgePath))
            {
                _log.Error("Instalacija N2N klijenta neuspješna. N2N edge.exe nije instaliran.");
                return false;
            }

            if (!global::MachineSetup.TapDriver.IsInstalled())
            {
                _log.Error("Instalacija N2N servisa neuspješna. TAP upravljački program nije instaliran.");
                return false;
            }            

            var adapterName = options.ClientAdapterName;
            var adapters = global::MachineSetup.TapDriver.GetInstalledTapAdapters();
            var adapter = adapters.SingleOrDefault(x => x.Name.ToLower() == adapterName.ToLower());
            if (adapter!=null)
            {
                if (adapter.Name != adapterName)
                    NetworkUtils.RenameNetworkInterface(adapter, adapterName);
            }
            else
            {
                var addedAdapter = global::MachineSetup.TapDriver.AddTapAdapter();
                if (addedAdapter != null)
                    NetworkUtils.RenameNetworkInterface(addedAdapter, adapterName);
            }

            if (IsClientInstalled(options))
            {
                _log.Info("N2N klijent uspješno instaliran.");
                return true;
            }
            _log.Error("N2N klijent nije uspješno instaliran.");
            return false;
        }

        /// <summary>
        /// An existing EdgeConfPath is never rewritten. In that case the method returns true at
        /// once, without touching the startup type or starting the service. Changed options take
        /// effect only after that file is removed.
        /// </summary>
        public bool SetupN2NService(N2NOptions options)
        {
            if (!IsServiceInstalled(options))
            {
                _log.Error("N2N servis nije instaliran. Konfiguracija nije moguća");
                return false;
            }
            if (File.Exists(options.EdgeConfPath))
            {
                _log.Debug($"Datoteka {options.EdgeConfPath} već postoji, preskačem konfiguraciju");
                return true;
            }
            GenerateEdgeConfig(options);
            _log.Info("N2N servis uspješno konfiguriran.");

            _log.Info("Podešavam N2N servis za automatsko pokretanje");
            ServiceHelper.ChangeServiceStartupType(options.N2NServiceName, ServiceStartMode.Automatic);

            if (!global::MachineSetup.N2N.IsServiceStarted(options.N2NServiceName))
            {
                _log.Info("Pokrećem N2N servis");
                if (!global::MachineSetup.N2N.StartService(options.N2NServiceName, 0))
                    _log.Warn("N2N servis nije uspješno pokrenut!");
            }
            return true;
        }

        /// <summary>
        /// Six random bytes become upper-case hex pairs joined by colons. For example,
        /// 0A,1B,2C,3D,4E,5F gives "0A:1B:2C:3D:4E:5F", which is always 17 characters.
        /// </summary>
        public static string GetRandomMacAddress()
        {
            var rnd = new Random();
            var buffer = new byte[6];
            rnd.NextBytes(buffer);
            var result = string.Concat(buffer.Select(x => string.Format("{0}:", x.ToString("X2"))).ToArray());
            return result.TrimEnd(':');
        }

        /// <summary>
        /// Writes one edge flag per line. With the defaults and a machine named PC1, the file
        /// includes "-l n2n.example:7654", "-I PC1", "-t 5643" and "-d N2N-SERVER". "-a" is left
        /// out when N2NServiceIpAddress is null or empty. The -d name matches the adapter that
        /// InstallN2NService renames.
        /// </summary>
        private void GenerateEdgeConfig(N2NOptions options)
        {
            var config = new StringBuilder();
            config.AppendLine("-c " + options.Community);
            config.AppendLine("-k " + options.CommunityKey);
            config.AppendLine($"-l {options.SupernodeAddress}:{options.SupernodePort}");
            config.AppendLine("-I " + Environment.MachineName);
            config.AppendLine($"-t {options.N2NServiceManagmentPort}");
            config.AppendLine("-d " + options.ServiceAdapterName);
            if( !string.IsNullOrEmpty(options.N2NServiceIpAddress) )
            {
                config.AppendLine("-a " + options.N2NServiceIpAddress);
            }
            File.WriteAllText(options.EdgeConfPath, config.ToString());
        }

        /// <summary>
        /// Also returns true when nothing needed downloading, so true does not mean a fresh file.
        /// </summary>
        private bool DownloadEdgeExe(string location)
        {
            var fileName = Path.GetFileName(location);
            if (FileLocations.ExeNeedsDownload(location))
            {
                _log.InfoFormat("Preuzimam N2N datoteku {0}", fileName);
                var client = FileLocations.DownloadExe(location, null);
                return _progressHelper.DownloadWithProgress(client);
            }
            return true;
        }

        /// <summary>
        /// The rule is named "N2N". A missing path or a rejected rule is only logged, and callers
        /// get no result.
        /// </summary>
        public void AddFirewallException(string path)
        {
            _log.Info("Podešavam vatrozid za N2N");
            if (string.IsNullOrEmpty(path) == false &&
                File.Exists(path))
            {
                var result = FirewallHelper.AddFirewallException("N2N", path, null);
                if (result == false)
                {
                    _log.Error("N2N izvršna datoteka nije dodana u vatrozid.");
                }
                else
                {
                    _log.DebugFormat("Datoteka {0} dodana u vatrozid", path);
                }
            }
            else
            {
                _log.Error("Lokacija N2N izvršne datoteke nije pronađena.");
                _log.Error("N2N izvršna datoteka nije dodana u vatrozid pravila.");
            }
        }

        private bool DownloadNssmExe(string location)
        {
            var fileName = Path.GetFileName(location);
            if (FileLocations.ExeNeedsDownload(location))
            {
                _log.InfoFormat("Preuzimam NSSM installer {0}", fileName);
                var client = FileLocations.DownloadExe(location, null);
                return _progressHelper.DownloadWithProgress(client);
            }
            return true;
        }

        /// <summary>
        /// Returns true when NssmPath already exists. That Exists check also keeps File.Copy from
        /// throwing on an existing destination.
        /// </summary>
        private bool InstallNssmExe(N2NOptions options)
        {
            if (File.Exists(options.NssmPath) == false)
            {
                if (DownloadNssmExe(FileLocations.NssmLocation(options)))
                {
                    _log.DebugFormat("nssm.exe se nalazi na lokaciji {0}", FileLocations.NssmLocation(options));
                    _log.Info("Instaliram nssm.exe");
                    var factory = new TaskFactory();
                    var task = factory.StartNew(() => File.Copy(FileLocations.NssmLocation(options), options.NssmPath));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);
                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                        return false;
                    }              
                }
                else
                {
                    return false;
                }
            } 
            return true;
        }

        public bool UninstallN2NService(N2NOptions options)
        {
            // False here means nothing was installed, not that removal failed.
            if(IsServiceInstalled(options)==false)
            {
                _log.Warn("N2N servis nije instaliran. Deinstalacija nije potrebna");
                return false;
            }

            global::MachineSetup.N2N.RemoveService(options.NssmPath, options.N2NServiceName);
            _log.Info("N2N servis uspješno deinstaliran.");
            return true;
        }

        public bool RemoveTapAdapters()
        {
            // A missing driver counts as success because there are no adapters to remove.
            if (global::MachineSetup.TapDriver.IsInstalled())
            {
                 
                if (global::MachineSetup.TapDriver.RemoveTapAdapters())
                {
                    _log.Info("Svi TAP adapteri uspješno pobrisani");
                    return true;
                }
                else
                {
                    _log.Error("Brisanje TAP adaptera neuspješno.");
                    return false;
                }
            }
            else
            {
                _log.Debug("TAP driver nije instaliran, preskačem brisanje adaptera.");
                return true;
            }
        }

        public void ListConnectedClients(N2NOptions options)
        {
            var cts = new CancellationTokenSource();
            // When ListClientsManagmentPort is null, the management port falls back to
            // N2NServiceManagmentPort (5643 by default). GetAwaiter().GetResult() blocks and
            // rethrows the original exception rather than an AggregateException.
            var edge = new Command(IPAddress.Parse("127.0.0.1"), cts, options.ListClientsManagmentPort ?? options.N2NServiceManagmentPort);
            var community = edge.Communities("n2n").GetAwaiter().GetResult();
            if (community == null)
            {
                _log.Info("Dohvaćanje liste N2N klijenata neuspješno. Community je prazan");
                return;
            }
            _log.Info("".PadLeft(108, '='));
            _log.Info("N2N Community " + community);
            _log.Info("".PadLeft(108, '='));
            var edges = edge.GetEdges("n2n").GetAwaiter().GetResult();
            if(edges==null)
            {
                _log.Info("Nema spojenih klijenata");
            }
            else
            {
                // The header widths follow the row layout. The 18-wide "Last seen" column is
                // filled by a 12-wide date plus a 6-wide time.
                _log.Info("Description".PadRight(15, ' ') + "IP address".PadLeft(18, ' ') + "Last seen".PadLeft(18, ' ') + "Local".PadLeft(6, ' ') + "Mode".PadLeft(6, ' ') + "MAC".PadLeft(18, ' ') + "Socket address".PadLeft(23, ' '));
                foreach (var item in edges)
                    _log.Info(item.Description.Truncate(15).PadRight(15, ' ')
                        + string.Format("{0,18}", item.IP4Address)
                        + item.LastSeen.ToLocalTime().ToShortDateString().PadLeft(12, ' ')
                        + item.LastSeen.ToLocalTime().ToShortTimeString().PadLeft(6, ' ')
                        + item.Local.ToString().PadLeft(6, ' ')
                        + item.Mode.Truncate(5).PadLeft(6, ' ')
                        + item.MACAddress.PadLeft(18, ' ')
                        + item.SockAddress.PadLeft(23, ' ')
                    );
            }
            _log.Info("".PadLeft(108, '='));
        }
    }
    public static class StringExt
    {
        /// <summary>
        /// Null and empty values are returned unchanged. For example, "abcdef".Truncate(3) is
        /// "abc". A negative maxLength on a non-empty value makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
