/*
 * Installs the reader application when the check on MachineSetup.AcrobatReader reports it missing.
 * The setup file is downloaded only when FileLocations says it is needed. The installer then runs
 * on a background task while the progress helper shows an indeterminate indicator until the task
 * completes. A failed download skips the install step. A faulted task or a false result from the
 * installer is logged as a warning. The log and progress helper come in through the constructor
 * and are shared by every step.
 */
using System;
using System.Threading.Tasks;
using MachineSetup;
using log4net;

namespace Calriza.MachineSetup
{
public class AcrobatReader
{
    readonly ILog _log;
    readonly IProgressHelper _progressHelper;
    /// <summary>
    /// The wrapped instance is used both for the installed check and for running setup. It is
    /// protected and not readonly, so a subclass can replace it before Install runs.
    /// </summary>
    protected global::MachineSetup.AcrobatReader AReader = new global::MachineSetup.AcrobatReader();

    public AcrobatReader(ILog log, IProgressHelper progressHelper)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));
        if (progressHelper == null) throw new ArgumentNullException(nameof(progressHelper));

        _log = log;
        _progressHelper = progressHelper;
    }

    public void Install(AcrobatReaderOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        // Starts true so that a setup file that is already present goes straight to installation;
        // only the download result can turn it false.
        var success = true;

        if (!global::MachineSetup.ApplicationBase.IsInstalled(AReader))
        {
            _log.Info("Acrobat Reader nije instaliran.");
            if (FileLocations.ExeNeedsDownload(FileLocations.AcrobatReaderSetupLocation(options)))
            {
                _log.Info("Preuzimam Acrobat Reader instalaciju.");
                var client = FileLocations.DownloadExe(FileLocations.AcrobatReaderSetupLocation(options), null);
                success = _progressHelper.DownloadWithProgress(client);
            }

            if (success)
            {
                _log.DebugFormat("Acrobat Reader instalacija se nalazi na lokaciji {0}",
                    FileLocations.AcrobatReaderSetupLocation(options));

                _log.Info("Instaliram Acrobat Reader");
                string parameters = options.SetupCommandLineParameters;
                var taskFactory = new System.Threading.Tasks.TaskFactory();
                // Install blocks, so it runs on a task and leaves this thread free to drive the
                // progress display; the setup path is recomputed from options inside the task.
                var task = taskFactory.StartNew<bool>(() => AReader.Install(FileLocations.AcrobatReaderSetupLocation(options), parameters));
                // Returns once the predicate sees the task completed, so the checks below read a
                // finished task.
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    // Flatten and GetBaseException unwrap the AggregateException, so the error log
                    // shows the innermost message and the debug log shows the full exception.
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                // IsFaulted is tested first because reading Result on a faulted task would rethrow
                // its exception.
                if (!task.IsFaulted && task.Result)
                {
                    _log.Debug("Acrobat Reader je instaliran");
                }
                else
                {
                    _log.Warn("Acrobat Reader nije instaliran");
                }
            }
        }
    }
}
}
