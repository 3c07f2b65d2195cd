/*
 * Installs the management studio through an instance of global::MachineSetup.ManagementStudio.
 * When that instance reports it missing, the setup file is downloaded if FileLocations requires it
 * and the installer runs on a pool thread with indeterminate progress; the task result then
 * decides the log message. Failures are only logged.
 */
namespace Calriza.MachineSetup
{
    using System;
    using System.Threading.Tasks;
    using log4net;
    using global::MachineSetup;
    using global::MachineSetup.Utils;
    public class ManagementStudio
    {
        readonly ILog _log;
        readonly IProgressHelper _progressHelper;

        /// <summary>
        /// The field is protected and not readonly, so a derived class can replace the instance
        /// whose IsInstalled and Install this class calls.
        /// </summary>
        protected global::MachineSetup.ManagementStudio GManagementStudio = new global::MachineSetup.ManagementStudio();

        public ManagementStudio(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        public void Install(ManagementStudioOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");

            // True by default, so a setup file already on disk skips the download; a failed
            // download sets it false and skips installation.
            var retVal = true;

            if (!GManagementStudio.IsInstalled())
            {
                _log.Info("SQL Server Management studio nije instaliran.");

                if (FileLocations.ExeNeedsDownload(FileLocations.ManagementStudioSetupLocation(options)))
                {
                    _log.Info("Preuzimam SQL Server Management Studio instalaciju.");
                    var downLoadClient = FileLocations.DownloadExe(FileLocations.ManagementStudioSetupLocation(options));
                    retVal = _progressHelper.DownloadWithProgress(downLoadClient);
                }

                if (retVal)
                {
                    _log.DebugFormat("SQL Server Management Studio instalacija se nalazi na lokaciji {0}", FileLocations.ManagementStudioSetupLocation(options));

                    _log.Info("Instaliram SQL Server Management Studio");

                    var setupParameters = options.SetupCommandLineParameters;
                    var taskFactory = new TaskFactory();
                    // The lambda reads GManagementStudio when the task runs, and the command line
                    // was captured in setupParameters just before.
                    var task = taskFactory.StartNew(() => GManagementStudio.Install(FileLocations.ManagementStudioSetupLocation(options), setupParameters));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                    }

                    // IsFaulted is tested first because reading Result on a faulted task throws
                    // AggregateException.
                    if (!task.IsFaulted && task.Result)
                    {
                        _log.Debug("SQL Server Management Studio je instaliran");
                    }
                    else
                    {
                        _log.Warn("SQL Server Management Studio nije instaliran");
                    }
                }
            }
        }
    }

}
