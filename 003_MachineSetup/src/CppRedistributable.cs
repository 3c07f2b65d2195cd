using System;
using System.IO;
using log4net;
using MachineSetup.Utils;

namespace MachineSetup
{
    public class CppRedistributable
    {
        private const string VCRUNTIMEDLL = "VCRUNTIME140.dll";
        private static readonly ILog Log = Globals.Log;

        /// <summary>
        /// Presence of VCRUNTIME140.dll in the system directory is taken to mean the runtime is
        /// installed. No version is checked.
        /// </summary>
        public static bool IsInstalled()
        {
            return File.Exists(CPPRedistributableLocation());
        }

        private static string CPPRedistributableLocation()
        {
            return Path.Combine(Environment.SystemDirectory, VCRUNTIMEDLL);
        }

        /// <summary>
        /// The installer's exit code is only logged. Success depends solely on the DLL being
        /// present after the installer exits.
        /// </summary>
        public static bool Install(string path, string parameters = null)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            Log.InfoFormat("Starting install of {0}", path);
            if (parameters != null) Log.InfoFormat("Parameters: {0}", parameters);
            var process = OsUtils.StartProcess(path, parameters);
            process.WaitForExit();
            Log.DebugFormat("Process exit code is {0} ", process.ExitCode);
            if (IsInstalled())
            {
                Log.InfoFormat(@"C++ Redistributable is installed");
                return true;
            }

            Log.WarnFormat("Install of {0} was NOT sucessfull", path);
            // Checks presence once more, so a DLL that appears late still yields true.
            return IsInstalled();
        }
    }
}
