/*
 * Makes sure the C++ runtime is present. When global::MachineSetup.CppRedistributable.IsInstalled
 * reports it missing, the setup executable is fetched through FileLocations and the progress
 * helper if needed, then run on a pool thread while the helper shows indeterminate progress. The
 * result is only logged; nothing is returned or thrown for a failed install.
 */
using System;
using System.Threading.Tasks;
using log4net;
using MachineSetup;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    public class CppRedistributable
    {
        readonly ILog _log;
        readonly IProgressHelper _progressHelper;

        public CppRedistributable(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        public void Install(CppRedistributableOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");

            // Starts true, so a setup file already on disk skips the download and goes straight to
            // installing; only a failed download sets it false.
            var retVal = true;

            if (!global::MachineSetup.CppRedistributable.IsInstalled())
            {
                _log.Info("C++ Redistributable nije instaliran.");

                if (FileLocations.ExeNeedsDownload(FileLocations.CppRedistributableSetupLocation(options)))
                {
                    _log.Info("Preuzimam C++ Redistributable instalaciju.");
                    var downLoadClient = FileLocations.DownloadExe(FileLocations.CppRedistributableSetupLocation(options));
                    retVal = _progressHelper.DownloadWithProgress(downLoadClient);
                }

                if (retVal)
                {
                    _log.DebugFormat("C++ Redistributable instalacija se nalazi na lokaciji {0}", FileLocations.CppRedistributableSetupLocation(options));

                    var setupParameters = options.SetupCommandLineParameters;
                    _log.Info("Instaliram C++ Redistributable");
                    var taskFactory = new TaskFactory();
                    // Install runs off the calling thread. The progress helper gets
                    // task.IsCompleted as its condition, and task.Result below still blocks until
                    // the task ends.
                    var task = taskFactory.StartNew(() => global::MachineSetup.CppRedistributable.Install(FileLocations.CppRedistributableSetupLocation(options), setupParameters));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                    }

                    // IsFaulted is checked first because reading Result on a faulted task throws
                    // an AggregateException instead of returning.
                    if (!task.IsFaulted && task.Result)
                    {
                        _log.Info("C++ Redistributable je instaliran");
                    }
                    else
                    {
                        _log.Warn("C++ Redistributable nije instaliran");
                    }
                }
            }

            // Runs whether or not anything was installed, passing the console window handle to
            // SetForegroundWindow so the console returns to the front after the installer.
            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
        }
    }
}
