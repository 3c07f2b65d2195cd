/*
 * Installs the office suite through the wrapped MachineSetup.LibreOffice instance when either the
 * suite or the C++ redistributable is reported missing. A missing redistributable is installed
 * first. The suite's setup file is then downloaded when FileLocations says it is needed and run on
 * a background task behind an indeterminate progress display. A failed download skips setup. After
 * a successful setup the redistributable is checked again, and a warning is logged if it is still
 * missing.
 */
using System;
using System.Threading.Tasks;
using MachineSetup;
using log4net;

namespace Calriza.MachineSetup
{
public class LibreOffice
{
    readonly ILog _log;
    readonly IProgressHelper _progressHelper;
    /// <summary>
    /// Protected, non-readonly wrapped instance, used both for the installed check and for running
    /// setup.
    /// </summary>
    protected global::MachineSetup.LibreOffice LOffice = new global::MachineSetup.LibreOffice();

    public LibreOffice(ILog log, IProgressHelper progressHelper)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));
        if (progressHelper == null) throw new ArgumentNullException(nameof(progressHelper));

        _log = log;
        _progressHelper = progressHelper;
    }

    public void Install(LibreOfficeOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        var success = true;
        // Entered when either piece is missing, so an installed suite with a missing
        // redistributable still gets its setup run again.
        if (!global::MachineSetup.ApplicationBase.IsInstalled(LOffice) || !global::MachineSetup.CppRedistributable.IsInstalled())
        {
            _log.Info("LibreOffice nije instaliran.");

            if (!global::MachineSetup.CppRedistributable.IsInstalled())
            {
                // The redistributable installer gets this class's log, the progress helper and
                // default options. Its outcome is not checked here, and the suite setup proceeds
                // regardless.
                var crd = new MachineSetup.CppRedistributable(_log, _progressHelper);
                crd.Install(new CppRedistributableOptions());
            }

            if (FileLocations.ExeNeedsDownload(FileLocations.LibreOfficeSetupLocation(options)))
            {
                _log.Info("Preuzimam LibreOffice instalaciju.");
                var client = FileLocations.DownloadExe(FileLocations.LibreOfficeSetupLocation(options), null);
                success = _progressHelper.DownloadWithProgress(client);
            }

            if (success)
            {
                _log.DebugFormat("LibreOffice instalacija se nalazi na lokaciji {0}",
                    FileLocations.LibreOfficeSetupLocation(options));

                _log.Info("Instaliram LibreOffice");
                string parameters = options.SetupCommandLineParameters;
                var taskFactory = new System.Threading.Tasks.TaskFactory();
                 var task = taskFactory.StartNew<bool>(() => LOffice.Install(FileLocations.LibreOfficeSetupLocation(options), parameters));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                // IsFaulted is checked before Result because reading Result of a faulted task
                // rethrows.
                if (!task.IsFaulted && task.Result)
                {
                    _log.Debug("LibreOffice je instaliran");
                    // A second check after a successful setup is the only place a still-missing
                    // redistributable is reported.
                    if (!global::MachineSetup.CppRedistributable.IsInstalled())
                    {
                        _log.Warn("Potrebna je instalacija C++ Redistributable");
                    }
                }
                else
                {
                    _log.Warn("LibreOffice nije instaliran");
                }
            }
        }
    }
}
}
