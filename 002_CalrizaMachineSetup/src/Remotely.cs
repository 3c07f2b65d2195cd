using log4net;
using MachineSetup;
using MachineSetup.Utils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Installs the remote-access agent, the root certificates checked before its install on NT
    /// 6.x, and the desktop client shortcut.
    /// </summary>
    public class Remotely
    {
        private readonly ILog _log;
        private readonly IProgressHelper _progressHelper;

        public Remotely(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));
            if (progressHelper == null) throw new ArgumentNullException(nameof(progressHelper));
            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// Returns true whenever the service is installed after the attempt, even if it fails to
        /// start. The shortcut and desktop client steps are optional and their results are ignored.
        /// The install state is re-read because RegularInstall reports nothing.
        /// </summary>
        public bool Install(RemotelyOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            if (global::MachineSetup.Remotely.IsServiceInstalled()==false)
            {
                _log.Debug("Remotely Agent nije instaliran.");
                RegularInstall(options);
                if (global::MachineSetup.Remotely.IsServiceInstalled())
                {
                    _log.Debug("Remotely Agent uspješno instaliran");                   
                }
                else
                {
                    _log.Warn("Remotely Agent instalacija nije uspjela");
                }
            }
            else
            {
                _log.Debug("Remotely Agent je već instaliran.");
            }

            if (global::MachineSetup.Remotely.IsServiceInstalled() )
            {
                _log.Debug("Remotely Agent je instaliran");
                _log.Info("Podešavam Remotely servis za automatsko pokretanje");
                ServiceHelper.ChangeServiceStartupType(global::MachineSetup.Remotely.GetServiceDisplayNameStatic(), System.ServiceProcess.ServiceStartMode.Automatic);

                if (!global::MachineSetup.Remotely.IsServiceStarted())
                {
                    _log.Info("Pokrećem Remotely servis");
                    if( !global::MachineSetup.Remotely.StartService(0) )
                        _log.Warn("Remotely servis nije uspješno pokrenut!");
                }
                if (options.InstallClientShortcut)
                {
                    CreateClientDesktopShortcut(options);
                }

                if(options.StartDesktopClient)
                {
                    StartDesktopClient(options);
                }

                return true;
            }
            else
                return false;
        }

        public bool StartDesktopClient(RemotelyOptions options)
        {
            // An already running client is only shown and focused. The value 1 is SW_SHOWNORMAL.
            var running = global::MachineSetup.Remotely.GetRunningClientProcess();
            if (running != null)
            {
                _log.DebugFormat("Remotely Desktop klijent je već pokrenut.");
                WinApi.ShowWindow(running.MainWindowHandle, 1);
                WinApi.SetFocus(running.MainWindowHandle);
                return true;
            }
            if ( !global::MachineSetup.Remotely.IsServiceInstalled() )
            {
                _log.Error("Remotely Agent nije instaliran.");
                return false;
            }
            var desktopClientPath = GetDesktopClientPath(options);
            if (desktopClientPath == null)
            {
                _log.Error("Remotely Desktop klijent nije pronađen.");
                return false;
            }
            
            _log.InfoFormat("Pokrećem {0}", desktopClientPath);
            
            var process = OsUtils.StartProcess(desktopClientPath, null, null);
            // A client still running after three seconds counts as started, and one that exits
            // later is not detected here. MainWindowHandle is zero when no window exists yet.
            Thread.Sleep(3000);
            if (process.HasExited)
            {
                _log.Error("Remotely Desktop klijent nije uspješno pokrenut.");
                return false;
            }       
            WinApi.ShowWindow(process.MainWindowHandle, 1);
            WinApi.SetFocus(process.MainWindowHandle);
            return true;
        }

       

        private void RegularInstall(RemotelyOptions options)
        {
            bool setupDownloadOk = true;
            _log.DebugFormat("Remotely Agent instalacija se nalazi na lokaciji {0}", FileLocations.RemotelySetupLocation(options));
            if (FileLocations.ExeNeedsDownload( FileLocations.RemotelySetupLocation(options)))
            {
                _log.Info("Preuzimam Remotely Agent instalaciju.");
                var client = FileLocations.DownloadExe(FileLocations.RemotelySetupLocation(options), null);                
                setupDownloadOk = _progressHelper.DownloadWithProgress(client);
                if (setupDownloadOk)
                {
                    
                    // The downloaded file is moved to its unescaped name, e.g. "%20" in the name
                    // becomes a space.
                    File.Move(client.FileName, Uri.UnescapeDataString(client.FileName));
                }
            }
            
            if (setupDownloadOk )
            { 
                // Version strings starting with "6" are NT 6.x (Vista to 8.1). Only those systems
                // get the root certificates checked and installed here.
                if( OsUtils.GetOsVersionAndCaption().Value.StartsWith("6") )
                {
                    // This step is skipped entirely when a certificate with this thumbprint is
                    // already in the local machine Root store.
                    if (CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine, options.MicrosoftCertFileThumbprint) == false)
                    {
                        if (FileLocations.ConfigurationNeedsDownload(FileLocations.MicrosoftCertFileLocation(options)))
                        {
                            _log.Info("Preuzimam Microsoft Root 2010 certifikat.");
                            var client = FileLocations.DownloadConfiguration(FileLocations.MicrosoftCertFileLocation(options), null);
                            setupDownloadOk = _progressHelper.DownloadWithProgress(client);
                        }

                        if (setupDownloadOk)
                        {
                            var certData = File.ReadAllBytes(FileLocations.MicrosoftCertFileLocation(options));
                            // The file is added to the Root store only if its thumbprint matches
                            // the configured one. A mismatch stops the agent install.
                            if (HasThumbprint(certData, options.MicrosoftCertFileThumbprint))
                            {
                                _log.Info("Instaliram Microsoft Root 2010 certifikat"); 
                                CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, certData);
                                _log.Debug("Microsoft Root 2010 certifikat instaliran");
                            }
                            else
                            {
                                _log.Error("Microsoft Root 2010 certifikat nema očekivani otisak, nije instaliran.");
                                setupDownloadOk = false;
                            }
                        }
                    }                    
                    
                    
                    if (CertificateUtils.CertificateExists(StoreName.Root, StoreLocation.LocalMachine, options.X1CertFileThumbprint) == false)
                    {
                        // setupDownloadOk gates this download, so a failure with the first
                        // certificate also skips the second.
                        if (setupDownloadOk && FileLocations.ConfigurationNeedsDownload(FileLocations.X1CertFileLocation(options)))
                        {
                            _log.Info("Preuzimam X1 LetsEncrypt certifikat.");
                            var client = FileLocations.DownloadConfiguration(FileLocations.X1CertFileLocation(options), null);
                            setupDownloadOk = _progressHelper.DownloadWithProgress(client);
                        }
                        if (setupDownloadOk)
                        {
                            var certData = File.ReadAllBytes(FileLocations.X1CertFileLocation(options));
                            if (HasThumbprint(certData, options.X1CertFileThumbprint))
                            {
                                _log.Info("Instaliram X1 LetsEncrypt certifikat");
                                CertificateUtils.AddCertificate(StoreName.Root, StoreLocation.LocalMachine, certData);
                                _log.Debug("Microsoft X1 LetsEncrypt certifikat instaliran");
                            }
                            else
                            {
                                _log.Error("X1 LetsEncrypt certifikat nema očekivani otisak, nije instaliran.");
                                setupDownloadOk = false;
                            }
                        }
                    }
                }               

                // Any failed download or thumbprint mismatch returns here, before the agent
                // installer runs.
                if (setupDownloadOk == false) 
                    return;
                _log.Info("Instaliram Remotely Agent");
                var factory = new TaskFactory();
                var parameters = options.SetupCommandLineParameters;
                var task = factory.StartNew(() => global::MachineSetup.Remotely.Install(FileLocations.RemotelySetupLocation(options), parameters));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);
                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }
            }
        }


        /// <summary>
        /// True only when both inputs are present and the thumbprints match ignoring case and
        /// spaces, e.g. "ab cd ef" matches "ABCDEF". Bytes that are not a certificate make the
        /// constructor throw CryptographicException.
        /// </summary>
        private static bool HasThumbprint(byte[] certData, string thumbprint)
        {
            if (certData == null || string.IsNullOrEmpty(thumbprint)) return false;
            using (var cert = new X509Certificate2(certData))
            {
                return string.Equals(cert.Thumbprint, thumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The client sits under RemotelyDesktopSubDir beside the service executable, and null
        /// means that file is missing. A null image path makes Path.Combine throw, so callers check
        /// that the service is installed first.
        /// </summary>
        public static string GetDesktopClientPath(RemotelyOptions options)
        {
            var serviceImagePath = global::MachineSetup.Remotely.GetServiceImagePath();
            var remotelyDir = Path.GetDirectoryName(serviceImagePath);
            var desktopDir = Path.Combine(remotelyDir, options.RemotelyDesktopSubDir);
            var desktopClientPath = Path.Combine(desktopDir, options.RemotelyDesktopExe);
            if (File.Exists(desktopClientPath))
                return desktopClientPath;
            return null;
        }

        public bool CreateClientDesktopShortcut(RemotelyOptions options)
        {
            var path = GetDesktopClientPath(options);
            if( path==null )
            {
                _log.Error("Remotely Desktop klijent nije pronađen, poveznica nije dodana.");
                return false;
            }
            string deskDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Writes an Internet Shortcut .url file on the current user's desktop, replacing any
            // shortcut with the same title. URL keeps the backslashes, while IconFile uses forward
            // slashes.
            using (StreamWriter writer = new StreamWriter(deskDir + "\\" + options.ClientDesktopShortcutTitle + ".url"))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=file:///" + path);
                writer.WriteLine("IconIndex=0");
                string newPath = path.Replace('\\', '/');
                writer.WriteLine("IconFile=" + newPath);
            }
            return true;
        }

        /// <summary>
        /// Sends the agent's device ID and verification token once per user. The HKCU flag is set
        /// only after an HTTP 200. A missing key or value reads as false, so the send is retried on
        /// later runs. SetValue stores the bool as the string "True", which bool.TryParse reads
        /// back.
        /// </summary>
        public void UpdateServerToken(RemotelyOptions options)
        {
            bool RemotelyTokenUpdated;
            bool.TryParse(Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Calriza", "RemotelyTokenUpdated", false)), out RemotelyTokenUpdated);

            if (!RemotelyTokenUpdated)
            {
                string serviceImagePath = global::MachineSetup.Remotely.GetServiceImagePath();
                if(serviceImagePath == null)
                {
                    _log.Info("Remotely nije instaliran, preskačem slanje shared token-a");
                    return;
                }

                string directoryName = Path.GetDirectoryName(serviceImagePath);

                string filePath = Path.Combine(directoryName, @"ConnectionInfo.json");
                if (File.Exists(filePath))
                {
                    var content = File.ReadAllText(filePath);

                    // This parse expects a flat object whose keys and values contain no braces,
                    // quotes, commas or colons. For example,
                    // {"DeviceID":"a1","ServerVerificationToken":"t9"} yields DeviceID=a1.
                    // Whitespace is kept in keys. A duplicate key makes Add throw, and a missing
                    // key makes the lookup throw KeyNotFoundException.
                    content = content.Replace(@"{", "").Replace("}", "").Replace("\"", "");
                    string[] keyValuePairs = content.Split(',');
                    var dictionary = new System.Collections.Generic.Dictionary<string, string>();
                    foreach (string item in keyValuePairs)
                    {
                        string[] KeyValues = item.Split(':');
                        dictionary.Add(KeyValues[0], KeyValues[1]);
                    }

                    var deviceId = dictionary["DeviceID"];
                    var serverVerificationToken = dictionary["ServerVerificationToken"];
                    var httpRemotelyUrl = "https://remote.example/token/token/" + deviceId + "/" + serverVerificationToken;
                    var httpRemotelyRequest = System.Net.WebRequest.Create(httpRemotelyUrl);

                    // GetResponse throws WebException for error statuses. Those leave the flag
                    // unset and the exception reaches the caller.
                    using var httpRemotelyResponse = (System.Net.HttpWebResponse)httpRemotelyRequest.GetResponse();
                    if (httpRemotelyResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {

                        using RegistryKey sk1 = Registry.CurrentUser.CreateSubKey(@"Software\Calriza");
                        sk1.SetValue("RemotelyTokenUpdated", true);
                        _log.Info("Remotely token uspješno poslan.");
                    }

                }
            }
        }
   
    }
}
