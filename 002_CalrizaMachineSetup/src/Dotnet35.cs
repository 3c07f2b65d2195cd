/*
 * Installs .NET Framework 3.5 when the MachineSetup.Dotnet35 check reports it missing, by one of
 * two paths chosen by NeedsDismInstall. The DISM path first makes sure the Windows Update service
 * is running and stops with an error if the service will not start. It then runs the DISM install
 * under a lock, with a progress bar fed by ProgressCallback. The other path downloads the setup
 * file when needed and runs it on a background task behind an indeterminate progress display. Both
 * paths end with the installed check repeated, and the outcome is only logged.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Dism;
using MachineSetup;
using MachineSetup.Utils;
using log4net;

namespace Calriza.MachineSetup
{
public class Dotnet35
{
    #region Fields
    /// <summary>
    /// Windows Update service name, used to change the startup type, to start the service and to
    /// query its status.
    /// </summary>
    private const string windowsUpdateService = "wuauserv";
    readonly ILog _log;
    readonly IProgressHelper _progressHelper;
    /// <summary>
    /// A new bar is created before each DISM install and is the target of ProgressCallback.
    /// </summary>
    ProgressBar _progressBar;
    #endregion

    #region Constructors, initialization
    public Dotnet35(ILog log, IProgressHelper progressHelper)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));
        if (progressHelper == null) throw new ArgumentNullException(nameof(progressHelper));

        _log = log;
        _progressHelper = progressHelper;
    }
    #endregion

    #region Public methods
    public void Install(DotNet35Options options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        if (!global::MachineSetup.Dotnet35.IsInstalled())
        {
            _log.Debug(".NET Framework 3.5 nije instaliran.");

            // Chooses the DISM feature install when NeedsDismInstall says so; otherwise the
            // downloaded setup file is run.
            if (global::MachineSetup.Dotnet35.NeedsDismInstall())
            {
                if (!IsWindowsUpdateServiceStarted())
                {
                    _log.Info("Konfiguriram Windows Update servis");
                    // The service is switched to automatic start before the start attempt.
                    ServiceHelper.ChangeServiceStartupType(windowsUpdateService,ServiceStartMode.Automatic);
                    // If the service cannot be started, the method returns here, skipping both the
                    // install and the final check.
                    if (!ServiceHelper.StartService(windowsUpdateService, 0))
                    {
                        _log.Error("Windows Update servise nije uspješno pokrenut.");
                        _log.Error(".NET Framework 3.5 nije instaliran.");
                        return;
                    }

                    _log.Debug("Windows Update servis uspješno podešen.");
                }

                // Locking on the instance's _locker keeps two DISM installs on the same object,
                // and their writes to _progressBar, from overlapping.
                lock (_locker)
                {
                    _log.Info("Instaliram .NET Framework 3.5");
                    _progressBar = new ProgressBar();

                    try
                    {
                        // DismInstall blocks and calls ProgressCallback with updates. The bar is
                        // disposed on both the success path and the exception path.
                        global::MachineSetup.Dotnet35.DismInstall(ProgressCallback);
                        _progressBar?.Dispose();
                        global::MachineSetup.Dotnet35.IsInstalled();
                    }
                    catch (Exception ex)
                    {
                        _progressBar?.Dispose();
                        _log.Warn(".NET Framework 3.5 DISM instalacija nije uspjela.");
                        _log.Error(ex.Message);
                        _log.Debug(ex.ToString());
                    }
                }
            }
            else
            {
                RegularInstall(options);
            }

            // The outcome is decided by checking again, not by anything either install path
            // returns.
            if (global::MachineSetup.Dotnet35.IsInstalled())
            {
                _log.Debug(".NET Framework 3.5 instaliran");
            }
            else
            {
                _log.Warn(".NET Framework 3.5 instalacija nije uspjela");
            }
        }
        else
        {
            _log.Debug(".NET Framework 3.5 je već instaliran.");
        }
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Downloads the setup file only when FileLocations says it is needed. It then runs the file
    /// with the configured arguments on a background task and waits through the progress helper. A
    /// failed download skips the install, and an installer exception is logged rather than thrown.
    /// </summary>
    void RegularInstall(DotNet35Options options)
    {
        var success = true;

        if (FileLocations.ExeNeedsDownload(FileLocations.DotNet35SetupLocation(options)))
        {
            _log.Info("Preuzimam .NET Framework 3.5 instalaciju.");
            var client = FileLocations.DownloadExe(FileLocations.DotNet35SetupLocation(options), null);
            success = _progressHelper.DownloadWithProgress(client);
        }

        if (success)
        {
            _log.DebugFormat(".NET Framework 3.5 instalacija se nalazi na lokaciji {0}",
                FileLocations.DotNet35SetupLocation(options));

            _log.Info("Instaliram .NET Framework 3.5");
            var taskFactory = new System.Threading.Tasks.TaskFactory();
            string parameters = options.SetupCommandLineParameters;
            var task = taskFactory.StartNew<bool>(() => global::MachineSetup.Dotnet35.Install(FileLocations.DotNet35SetupLocation(options), parameters));

            _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

            // Only the innermost exception's message goes to the error log; the exception itself
            // goes to debug.
            if (task.Exception != null)
            {
                _log.Error(task.Exception.Flatten().GetBaseException().Message);
                _log.Debug(task.Exception.Flatten().GetBaseException());
            }
        }
    }

    private readonly object _locker = new object();

    /// <summary>
    /// Turns DISM progress into a fraction for the bar. Below 100, Current is read as a percentage,
    /// so 40 gives 0.4. From 100 up, Current is divided by Total, so 500 of 1000 gives 0.5.
    /// </summary>
    private void ProgressCallback(DismProgress progress)
    {
        if (progress.Current < 100)
            _progressBar?.Report(progress.Current / 100d);
        else
            _progressBar?.Report((double)progress.Current / progress.Total);
    }


    /// <summary>
    /// Returns true only while the status is Running; stopped, paused or pending states all give
    /// false. The using declaration disposes the controller when the method exits.
    /// </summary>
    public static bool IsWindowsUpdateServiceStarted()
    {
        using ServiceController sc = new ServiceController(windowsUpdateService);

        return sc.Status == ServiceControllerStatus.Running;
    }
    #endregion


}
}
