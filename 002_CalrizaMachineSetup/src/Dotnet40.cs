/*
 * Installs .NET Framework 4.0 in either its Client or Full form. InstallClient and InstallFull
 * follow the same path: check the matching installed state, download the shared setup file if
 * FileLocations asks for it, run the installer on a pool thread under indeterminate progress, then
 * check the installed state again to decide what to log. Both methods use one setup location and
 * hold the same lock while downloading and installing, so on one instance they never fetch or run
 * that file at the same time.
 */
using System;
using System.Threading.Tasks;
using log4net;
using MachineSetup;
using MachineSetup.Utils;

namespace Calriza.MachineSetup
{
    public class Dotnet40
    {
        readonly ILog _log;
        readonly IProgressHelper _progressHelper;
        /// <summary>
        /// Shared by both Install methods; it covers only the download-and-install section, not the
        /// first installed check.
        /// </summary>
        readonly object _locker = new object();

        public Dotnet40(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// Skipped entirely when IsClientVersionInstalled is already true. Failures are logged, not
        /// thrown; only a null options argument throws.
        /// </summary>
        public void InstallClient(DotNet40Options options)
        {
            if (options == null) throw new ArgumentNullException("options");

            if (!global::MachineSetup.Dotnet40.IsClientVersionInstalled())
            {
                _log.Debug(".NET Framework 4.0 Client nije instaliran.");
                // The installed check happens before the lock, so a call that waited here still
                // runs the installer after the other call releases the lock.
                lock (_locker)
                {
                    // True by default, so a local setup file is installed without downloading; a
                    // failed download sets it false and skips the installer.
                    var retVal = true;
                    if (FileLocations.ExeNeedsDownload(FileLocations.DotNet40SetupLocation(options)))
                    {
                        _log.Info("Preuzimam .NET Framework 4.0 instalaciju.");
                        var downLoadClient = FileLocations.DownloadExe(FileLocations.DotNet40SetupLocation(options));
                        retVal = _progressHelper.DownloadWithProgress(downLoadClient);
                    }

                    if (retVal)
                    {
                        _log.DebugFormat(".NET Framework 4.0 instalacija se nalazi na lokaciji {0}", FileLocations.DotNet40SetupLocation(options));

                        _log.Info("Instaliram .NET Framework 4.0");

                        var taskFactory = new TaskFactory();
                        var setupParameters = options.SetupCommandLineParameters;
                        // setupParameters is read before the task starts, so the installer gets
                        // the command line as it stood at this point.
                        var task = taskFactory.StartNew(() => global::MachineSetup.Dotnet40.Install(FileLocations.DotNet40SetupLocation(options), setupParameters));
                        _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                        // Installer exceptions are logged, the innermost message at error level
                        // and the full exception at debug level, and then swallowed.
                        if (task.Exception != null)
                        {
                            _log.Error(task.Exception.Flatten().GetBaseException().Message);
                            _log.Debug(task.Exception.Flatten().GetBaseException());
                        }
                    }
                }

                // The outcome is judged by querying the installed state again, not by task.Result,
                // so a faulted task and an unsuccessful install both end in the warning.
                if (global::MachineSetup.Dotnet40.IsClientVersionInstalled())
                {
                    _log.Debug(".NET Framework 4.0 instaliran");
                }
                else
                {
                    _log.Warn(".NET Framework 4.0 instalacija nije uspjela");
                }
            }
            else
            {
                _log.Debug(".NET Framework 4.0 Client je već instaliran.");
            }
        }

        /// <summary>
        /// Same sequence as InstallClient, but gated and verified with IsFullVersionInstalled, so
        /// it still runs the installer when only the Client form is present.
        /// </summary>
        public void InstallFull(DotNet40Options options)
        {
            if (options == null) throw new ArgumentNullException("options");

            if (!global::MachineSetup.Dotnet40.IsFullVersionInstalled())
            {
                _log.Debug(".NET Framework 4.0 Full nije instaliran.");
                lock (_locker)
                {
                    var retVal = true;
                    if (FileLocations.ExeNeedsDownload(FileLocations.DotNet40SetupLocation(options)))
                    {
                        _log.Info("Preuzimam .NET Framework 4.0 instalaciju.");
                        var downLoadClient = FileLocations.DownloadExe(FileLocations.DotNet40SetupLocation(options));
                        retVal = _progressHelper.DownloadWithProgress(downLoadClient);
                    }

                    if (retVal)
                    {
                        _log.DebugFormat(".NET Framework 4.0 instalacija se nalazi na lokaciji {0}", FileLocations.DotNet40SetupLocation(options));

                        _log.Info("Instaliram .NET Framework 4.0");

                        var taskFactory = new TaskFactory();
                        var setupParameters = options.SetupCommandLineParameters;
                        var task = taskFactory.StartNew(() => global::MachineSetup.Dotnet40.Install(FileLocations.DotNet40SetupLocation(options), setupParameters));
                        _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                        if (task.Exception != null)
                        {
                            _log.Error(task.Exception.Flatten().GetBaseException().Message);
                            _log.Debug(task.Exception.Flatten().GetBaseException());
                        }
                    }
                }

                if (global::MachineSetup.Dotnet40.IsFullVersionInstalled())
                {
                    _log.Debug(".NET Framework 4.0 instaliran");
                }
                else
                {
                    _log.Warn(".NET Framework 4.0 instalacija nije uspjela");
                }
            }
            else
            {
                _log.Debug(".NET Framework 4.0 Full je već instaliran.");
            }
        }
    }
}
