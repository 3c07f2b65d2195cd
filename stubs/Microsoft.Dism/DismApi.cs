// Stand-in for the Microsoft.Dism managed DISM API, which no package registry here serves: the
// members that MachineSetup.Dotnet35 calls. Enabling a feature is handed to Windows' own dism tool
// on the running system; progress is reported at the start and at the end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0,
        LogErrorsWarnings = 1,
        LogErrorsWarningsInfo = 2
    }

    public class DismProgress
    {
        public int Current { get; internal set; }
        public int Total { get; internal set; }
    }

    public delegate void DismProgressCallback(DismProgress progress);

    /// <summary>
    /// The running Windows, opened for servicing.
    /// </summary>
    public class DismSession
    {
        public bool IsClosed { get; private set; }

        public void Close()
        {
            IsClosed = true;
        }
    }

    public static class DismApi
    {
        private static bool _initialized;

        public static void Initialize(DismLogLevel logLevel)
        {
            _initialized = true;
        }

        public static void Shutdown()
        {
            _initialized = false;
        }

        public static DismSession OpenOnlineSession()
        {
            if (!_initialized) throw new InvalidOperationException("DismApi.Initialize was not called.");
            return new DismSession();
        }

        /// <summary>
        /// Enables the feature (with its parents when enableAll) on the session's Windows; throws
        /// when that fails.
        /// </summary>
        public static void EnableFeatureByPackageName(DismSession session, string featureName, string packageName, bool limitAccess, bool enableAll,
            List<string> sourcePaths, DismProgressCallback progressCallback)
        {
            if (session == null || session.IsClosed) throw new InvalidOperationException("The DISM session is not open.");

            var arguments = string.Format("/Online /Enable-Feature /FeatureName:{0} /NoRestart /Quiet", featureName)
                            + (packageName == null ? "" : " /PackageName:" + packageName)
                            + (limitAccess ? " /LimitAccess" : "")
                            + (enableAll ? " /All" : "")
                            + string.Concat((sourcePaths ?? new List<string>()).Select(s => " /Source:\"" + s + "\""));

            progressCallback?.Invoke(new DismProgress { Current = 0, Total = 100 });
            using (var process = Process.Start(new ProcessStartInfo("dism", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                // 3010: done, a restart completes it.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    throw new InvalidOperationException(string.Format("DISM Enable-Feature {0} failed with exit code {1}.", featureName, process.ExitCode));
            }
            progressCallback?.Invoke(new DismProgress { Current = 100, Total = 100 });
        }
    }
}
