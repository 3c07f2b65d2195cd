/*
 * Connects the process to a UNC share under the given credentials through the Windows mpr.dll API,
 * and removes that connection again on disposal. The constructor builds a NetResource for the
 * share and runs WNetAddConnection2 on a background thread with a three-second wait. If that call
 * returns one particular code, it force-cancels the connection and tries once more, then records
 * success in Connected. Dispose cancels the connection to the same name with force, so callers
 * construct the object, use the share, then dispose it, for example in a using block.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace MachineSetup
{
    /// <summary>
    /// This class establishes a connection to a network share using the given credentials.
    /// </summary>
    public class NetworkConnection : IDisposable
    {
        private readonly log4net.ILog Log = Globals.Log;
        private readonly string _networkName;
        private readonly NetworkCredential _credentials;
        /// <summary>
        /// Set only at the end of the constructor, from the final result code; nothing else changes
        /// it.
        /// </summary>
        private bool _connected = false;

        //Define the needed Winapi methods and constants.
        #region Private constants

        private const uint CONNECT_UPDATE_PROFILE = 0x00000001;
        private const uint CONNECT_INTERACTIVE = 0x00000008;
        private const uint CONNECT_PROMPT = 0x00000010;
        private const uint CONNECT_REDIRECT = 0x00000080;
        private const uint CONNECT_COMMANDLINE = 0x00000800;
        private const uint CONNECT_CMD_SAVECRED = 0x00001000;
        private const int NO_ERROR = 0;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_ALREADY_ASSIGNED = 85;
        private const int ERROR_BAD_DEVICE = 1200;
        private const int ERROR_BAD_NET_NAME = 67;
        private const int ERROR_BAD_PROVIDER = 1204;
        private const int ERROR_CANCELLED = 1223;
        private const int ERROR_EXTENDED_ERROR = 1208;
        private const int ERROR_INVALID_ADDRESS = 487;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_INVALID_PASSWORD = 1216;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_DIRECTORY = 267;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_NO_NET_OR_BAD_PATH = 1203;
        private const int ERROR_NO_NETWORK = 1222;

        private const int ERROR_BAD_PROFILE = 1206;
        private const int ERROR_CANNOT_OPEN_PROFILE = 1205;
        private const int ERROR_DEVICE_IN_USE = 2404;
        private const int ERROR_NOT_CONNECTED = 2250;
        private const int ERROR_OPEN_FILES = 2401;

        #endregion Private constants

        #region Dll Imports

        /// <summary>
        /// Both imports take the share name as it was passed to the constructor; each returns a
        /// Win32 result code, where 0 means success.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, uint flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, uint flags, bool force);

        #endregion Dll Imports
        /// <summary>
        /// True if the connection was made.
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="networkName">A UNC path.</param>
        /// <param name="credentials">Credentials to use.</param>
        public NetworkConnection(string networkName, NetworkCredential credentials)
        {
            Dispose(false);

            Log.Debug("Using NetworkConnection to connect to network share with credentials");
            _networkName = networkName;
            _credentials = credentials;
            var netResource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = networkName
            };
            uint dwFlags = CONNECT_UPDATE_PROFILE | CONNECT_CMD_SAVECRED;
            // Builds the account name the API expects, e.g. Domain "CORP" and UserName "svc"
            // become "CORP\svc"; an empty or null Domain leaves just "svc".
            string userName = string.IsNullOrEmpty(credentials.Domain) ? credentials.UserName : credentials.Domain + @"\" + credentials.UserName;

            int result = -1;
            // The add call runs on a background thread so a call that hangs cannot block the
            // constructor past the wait below, nor keep the process alive at exit.
            var t = new Thread(delegate ()
            {
                result = WNetAddConnection2(netResource, credentials.Password, userName, 0);
            });
            t.IsBackground = true;
            t.Start();
            // Waits up to 3000 ms; when the join times out the retry block is skipped and result
            // is read as it stands.
            if (t.Join(3000))
            {
                Log.Debug("WNetAddConnection2 returned " + result);
                // On code 1219 the existing connection to this share is cancelled with force, then
                // the add is retried once with the same arguments. This retry runs on the calling
                // thread with no time limit.
                if(result == 1219)
                {
                    Log.Debug("Multiple credentials detected, disconnecting all current sessions");
                    result = WNetCancelConnection2(networkName, 0, true);
                    Log.Debug("WNetCancelConnection2 returned " + result);

                    result = WNetAddConnection2(netResource, credentials.Password, userName, 0);
                    Log.Debug("WNetAddConnection2 returned " + result);
                }
            }
            // Connected is true only when the final result, after any retry, equals NO_ERROR.
            _connected = result == NO_ERROR;
            // -1 is the initial value, so it marks that the add call had not reported a code by
            // the time it was checked.
            if (result == -1)
            {
                Log.Error(string.Format("NetworkConnection took too long to complete. Result code is {0}", result));
            }
            else if (result != 0)
            {
                Log.Error(string.Format("Error connecting to remote share. Result code is {0}", result));
            }
            Log.Debug("NetworkConnection done.");

        }

        /// <summary>
        /// Parameterless construction is private, so outside callers must supply a path and
        /// credentials.
        /// </summary>
        private NetworkConnection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Cancels by name with force whether or not the constructor succeeded, and ignores the
            // returned code.
            WNetCancelConnection2(_networkName, 0, true);
        }

    }
}
