/*
 * Installs the TAP driver when global::MachineSetup.TapDriver reports it missing. It downloads the
 * setup file if FileLocations asks for it, runs it on a pool thread under indeterminate progress,
 * and after a successful install removes TAP adapters in a second task. The console window is
 * brought to the front at the end in every case.
 */
using System;
using System.Threading.Tasks;
using log4net;
using MachineSetup;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    public class TapDriver
    {
        readonly ILog _log;
        readonly IProgressHelper _progressHelper;

        public TapDriver(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        public void Install(TapDriverOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");

            // True by default, so a setup file already on disk is used without downloading.
            var retVal = true;

            if (!global::MachineSetup.TapDriver.IsInstalled())
            {
                _log.Info("TAP driver nije instaliran.");

                if (FileLocations.ExeNeedsDownload(FileLocations.TapDriverSetupLocation(options)))
                {
                    _log.Info("Preuzimam TAP driver instalaciju.");
                    var downLoadClient = FileLocations.DownloadExe(FileLocations.TapDriverSetupLocation(options));
                    retVal = _progressHelper.DownloadWithProgress(downLoadClient);
                }

                if (retVal)
                {
                    _log.DebugFormat("TAP driver instalacija se nalazi na lokaciji {0}", FileLocations.TapDriverSetupLocation(options));

                    var installParameters = options.SetupCommandLineParameters;

                    _log.Info("Instaliram TAP driver");
                    var taskFactory = new TaskFactory();
                    var task = taskFactory.StartNew(() => global::MachineSetup.TapDriver.Install(FileLocations.TapDriverSetupLocation(options), installParameters));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                    }

                    // IsFaulted is tested before Result, since Result throws on a faulted task.
                    if (!task.IsFaulted && task.Result)
                    {
                        _log.Info("TAP driver je instaliran");
                        // Adapter removal follows only a successful install, and its result and
                        // any exception are not read here.
                        var taskRemove = taskFactory.StartNew(() => global::MachineSetup.TapDriver.RemoveTapAdapters());
                        _progressHelper.ShowIndeterminateProgress(() => taskRemove.IsCompleted);
                    }
                    else
                    {
                        _log.Warn("TAP driver nije instaliran");
                    }
                }
            }

            // Runs even when the driver was already installed or the installation failed.
            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
        }
    }
}
