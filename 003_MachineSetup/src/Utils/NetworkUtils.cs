/*
 * Reads Windows network adapter entries from the registry, renames adapters through netsh, tells
 * network paths from local ones, and checks whether local or remote TCP ports are in use.
 * NetworkAdapterClass wraps one adapter registry key given as a full path including its root hive.
 * The two registry listing methods enumerate subkeys of the two constant keys and wrap each one's
 * full path. The path checks, the rename and the port checks each stand alone and share only the
 * logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

using Microsoft.Win32;

using log4net;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Stores a full registry key path such as HKEY_LOCAL_MACHINE\...\{GUID}. Registry.GetValue
    /// needs that full form, including the hive name, to resolve values.
    /// </summary>
    public class NetworkAdapterClass
    {
        public NetworkAdapterClass(string registryKey)
        {
            RegistryKey = registryKey;
        }

        public string RegistryKey { get; private set; }

        public string AdapterGuid
        {
            get
            {
                // With no backslash in the path, there is no last segment to take, so null is
                // returned.
                if (RegistryKey.IndexOf("\\", StringComparison.InvariantCultureIgnoreCase) > -1)
                {                    
                    // Takes the text after the last backslash, so "...\Network\{X}\{ABC}" yields
                    // "{ABC}".
                    return RegistryKey.Substring(RegistryKey.LastIndexOf("\\", StringComparison.InvariantCultureIgnoreCase) + 1);
                }

                return null;
            }
        }

        public string Name
        {
            get => GetValue("Name");
        }

        public string PnPInstanceId
        {
            get => GetValue("PnPInstanceId");
        }

        private string GetValue(string valueName)
        {
            // Values live in the key's Connection subkey. A missing key or value gives null rather
            // than an exception.
            return Registry.GetValue(RegistryKey + "\\Connection", valueName, null)?.ToString();
        }
    }

    public static class NetworkUtils
    {
        private static readonly ILog Log = Globals.Log;

        /// <summary>
        /// Both keys name the same GUID in different case, but they sit under different parents:
        /// Control\Class and Control\Network.
        /// </summary>
        private const string CurrentControlClassesNetworkKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string NetworkAdaptersKey = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

        /// <summary>
        /// A path counts as a network path if its root starts with two backslashes or if it parses
        /// as an absolute UNC Uri. Relative paths fail the Uri parse and return false.
        /// </summary>
        public static bool IsNetworkPath(string path)
        {
            string rootPath = null;

            try
            {
                // For "\\server\share\dir" the root is "\\server\share", which the check below
                // accepts.
                rootPath = Path.GetPathRoot(path);
            }
            catch (ArgumentException)
            {
                // In windows 10 some admin share paths raise ArgumentException and rootPath will be null
                if (!string.IsNullOrEmpty(rootPath))
                {
                    return rootPath.StartsWith(@"\\"); 
                }
                
                return false;
            }

            // only when using System.IO it returns a \\ for network paths
            if (rootPath != null && rootPath.StartsWith(@"\\"))
            {
                return true;
            }

            // System.URI returns Is.Unc = true when it is a network path; a relative path is none
            return Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsUnc;            
        }

        /// <summary>
        /// Without credentials, the check runs as the current user. With credentials, a connection
        /// to the path's parent is opened for the check and disposed afterwards.
        /// </summary>
        public static bool NetworkPathExists(string path, NetworkCredential credentials = null)
        {
            // if user crednetials are not provided use current user
            if (credentials == null)
            {
                return Directory.Exists(path) || File.Exists(path);
            }
            else // if user credentials are provided establish a connection then check if the path exists afterwards and close connection
            {
                // For "\\server\share\file.txt" the connection targets "\\server\share".
                using (NetworkConnection nc = new NetworkConnection(Path.GetDirectoryName(path), credentials))
                {
                    if (nc.Connected)
                        return (Directory.Exists(path) || File.Exists(path));
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Only subkeys whose names parse as integers are kept. Each is wrapped with its full path
        /// from RegistryKey.ToString(). A missing parent key yields an empty list.
        /// </summary>
        public static List<CurrentControlAdapterClass> GetInstalledAdapterClassesRegistry()
        {
            List<CurrentControlAdapterClass> networkAdapters = new List<CurrentControlAdapterClass>();

            using (RegistryKey registryKeyCurrentControl = Registry.LocalMachine.OpenSubKey(CurrentControlClassesNetworkKey))
            {
                if (registryKeyCurrentControl != null)
                {
                    foreach (string registryName in registryKeyCurrentControl.GetSubKeyNames())
                    {
                        if (int.TryParse(registryName, out _))
                        {
                            using (RegistryKey registryKey = registryKeyCurrentControl.OpenSubKey(registryName))
                            {
                                if (registryKey != null)
                                {
                                    networkAdapters.Add(new CurrentControlAdapterClass(registryKey.ToString()));
                                }
                            }
                        }
                    }
                }
            }

            return networkAdapters;
        }

        public static List<NetworkAdapterClass> GetInstalledNetworkAdaptersRegistry()
        {
            List<NetworkAdapterClass> networkAdapters = new List<NetworkAdapterClass>();

            using (RegistryKey registryKeyNetworks = Registry.LocalMachine.OpenSubKey(NetworkAdaptersKey))
            {
                if (registryKeyNetworks != null)
                {
                    foreach (string registryName in registryKeyNetworks.GetSubKeyNames())
                    {
                        // A braced GUID is 36 characters plus two braces, so 38 characters. Other
                        // subkeys are skipped.
                        if (registryName.Length == 38)
                        {
                            using (RegistryKey registryKey = registryKeyNetworks.OpenSubKey(registryName))
                            {
                                if (registryKey != null)
                                {
                                    networkAdapters.Add(new NetworkAdapterClass(registryKey.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            return networkAdapters;
        }

        #region Network Interface

        /// <summary>
        /// networkAdapter must not be null. The method returns true if the name is already set or
        /// the rename is confirmed. It returns false if no interfaces exist, if another interface
        /// already holds the name, or if the new name cannot be found afterwards.
        /// </summary>
        public static bool RenameNetworkInterface(NetworkInterface networkAdapter, string name)
        {
            Log.Debug(@"Step 1");

            if (name == null) throw new ArgumentNullException(nameof(name));

            Log.Debug(@"Step 2");

            // Already has that name
            if (networkAdapter.Name == name) return true;

            Log.Debug(@"Step 3");

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            Log.Debug(@"Step 3");

            // Network interface is null?
            if (!networkInterfaces.Any()) return false;

            Log.Debug(@"Step 4");

            // The collision test ignores case, so "LAN" blocks a rename to "lan" when it belongs
            // to a different interface Id.
            var targetNetworkInterface = networkInterfaces.FirstOrDefault(x => String.Equals(x.Name, name, StringComparison.CurrentCultureIgnoreCase));

            Log.Debug(@"Step 6");

            if (targetNetworkInterface != null && !String.Equals(targetNetworkInterface.Id, networkAdapter.Id, StringComparison.CurrentCultureIgnoreCase))
            {
                Log.Debug(@"Step 7");
                return false;
            }

            Log.Debug(@"Step 8");

            // Try to rename
            Log.Debug(@"Renaming network interface {0} to {1}");
            // Both names are wrapped in double quotes so that names with spaces survive, for
            // example: interface set interface name="Ethernet" newname="LAN".
            string command = string.Format("interface set interface name={0}{1}{0} newname={0}{2}{0}", '\"', networkAdapter.Name, name);

            var processStartInfo = new ProcessStartInfo("netsh", command)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process() { StartInfo = processStartInfo };
            process.Start();
            process.WaitForExit();
            // The exit code is only logged. Success is decided by re-enumerating the interfaces
            // below.
            Log.DebugFormat(@"netsh finished with exit code {0}", process.ExitCode);

            Log.Debug(@"File and printer sharing enabled");


            // Check to make sure the new named network adapter is found
            NetworkInterface renamedNetworkInterface = NetworkInterface.GetAllNetworkInterfaces().ToList().SingleOrDefault(x => x.Name == name);

            if (renamedNetworkInterface == null)
            {
                Log.ErrorFormat(@"Rename adapter {0} was not successfull.", networkAdapter.Name);
                return false;
            }

            Log.DebugFormat(@"Renamed adapter {0} to {1} successfully", networkAdapter.Name, renamedNetworkInterface.Name);
            return true;
        }

        #endregion Network Interface

        /// <summary>
        /// Ports outside 1..65535 throw. A port is unavailable if a listener uses it or if any
        /// active TCP connection uses it as its local port.
        /// </summary>
        public static bool IsLocalTcpPortAvailable(int port)
        {
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));

            bool isAvailable = true;

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // A port that a service listens on is taken.
            if (ipGlobalProperties.GetActiveTcpListeners().Any(x => x.Port == port)) return false;

            // The local end of active TCP connections is compared, and the first match ends the
            // scan.
            TcpConnectionInformation[] tcpConnectionInformation = ipGlobalProperties.GetActiveTcpConnections();

            foreach (var connectionInformation in tcpConnectionInformation)
            {
                if (connectionInformation.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }

            return isAvailable;
        }

        /// <summary>
        /// Only the first DNS address is tried. A timeout of zero or less uses a blocking Connect
        /// with the socket's own timeout.
        /// </summary>
        public static bool IsRemoteTcpPortOpen(string hostname, int port, int timeoutMiliseconds = 0)
        {
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));

            bool isOpen = false;

            try
            {
                // A name that resolves to no addresses throws here and is caught below, giving
                // false.
                IPAddress ipAddress = Dns.GetHostAddresses(hostname)[0];

                // The socket is of the address's family, and is closed as the try block is left.
                using System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(ipAddress.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                // wait for a timeout to connect
                if (timeoutMiliseconds > 0)
                {
                    IAsyncResult result = socket.BeginConnect(ipAddress, port, null, null);

                    // The wait also ends when the connection is refused: only a connected socket
                    // counts as open.
                    isOpen = result.AsyncWaitHandle.WaitOne(timeoutMiliseconds) && socket.Connected;

                    socket.Close();
                }
                else
                {
                    socket.Connect(ipAddress, port);

                    if (socket.Connected)
                        isOpen = true;

                    socket.Close();
                }
            }
            catch (Exception)
            {
                // DNS failures, refused connections and other socket errors all report the port as
                // closed.
                isOpen = false;
            }

            return isOpen;
        }
    }
}
