/*
 * Installs TeamViewer when either the program or its Windows service is missing, then starts the
 * program, sets its password, makes the service start automatically and runs it; when both are
 * present it only does the configuration steps. The wrapper in Tv carries every step,
 * FileLocations gives where the setup exe is and whether it must be downloaded, and the progress
 * helper shows download and install progress. Around the password step the console window is
 * brought forward and the user is told not to touch keyboard or mouse. Every path ends by logging
 * the TeamViewer ID.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using MachineSetup;
using MachineSetup.Utils;
using log4net;
using ServiceBase = MachineSetup.ServiceBase;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Klasa za instaliranje i podešavanje TeamViewer programa.
    /// </summary>
    public class TeamViewer
    {
        /// <summary>
        /// Both are checked for null in the constructor, so Install uses them without further
        /// checks.
        /// </summary>
        private readonly ILog _log;
        private readonly IProgressHelper _progressHelper;

        /// <summary>
        /// Created with the object and used by every step of Install; protected, so derived classes
        /// can reach it.
        /// </summary>
        protected global::MachineSetup.TeamViewer Tv = new global::MachineSetup.TeamViewer();

        /// <summary>
        /// Public konstruktor.
        /// </summary>
        /// <param name="log">Instanca koja se koristi za logiranje</param>
        /// <param name="progressHelper">Instanca koja se koristi za prikaz progress bara tijekom rada</param>
        public TeamViewer(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            this._log = log;
            this._progressHelper = progressHelper;
        }

        /// <summary>
        /// Pokreće instalaciju i podešavanje TeamViewer programa.
        /// </summary>
        /// <param name="options">Opcije za instalaciju i podešavanje TeamViewer-a</param>
        public void Install(TeamViewerOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");

            // Starts true so that, when the exe is already on disk and no download runs, the
            // install step still goes ahead.
            bool isSuccessful = true;
            // instaliraj TeamViewer
            if (!ApplicationBase.IsInstalled(Tv) || !ServiceBase.IsServiceInstalled(Tv))
            {
                _log.Info(!ApplicationBase.IsInstalled(Tv)
                    ? "TeamViewer nije instaliran."
                    : "TeamViewer je instaliran, ali njegov Windows servis nije.");
                // If the download fails, isSuccessful turns false and the whole install and
                // configuration is skipped, though the ID is still read at the end.
                if (FileLocations.ExeNeedsDownload(FileLocations.TeamViewerSetupLocation(options))) // download teamviewer instalacije
                {
                    _log.Info("Preuzimam TeamViewer instalaciju.");
                    var progress = FileLocations.DownloadExe(FileLocations.TeamViewerSetupLocation(options), null);
                    isSuccessful = _progressHelper.DownloadWithProgress(progress); // download teamviewer instalacije s progress barom
                }
                if (isSuccessful)
                {

                    _log.DebugFormat("TeamViewer instalacija se nalazi na lokaciji {0}", FileLocations.TeamViewerSetupLocation(options));

                    // instaliraj TeamViewer 
                    _log.Info("Instaliram TeamViewer");
                    var parameters = options.SetupCommandLineParameters;
                    var tf = new TaskFactory();
                    // Runs the installer on a worker task so the progress helper can show an
                    // indeterminate bar until task.IsCompleted turns true; task.Result below waits
                    // for the task if it has not finished.
                    var task = tf.StartNew(() => Tv.Install(FileLocations.TeamViewerSetupLocation(options), parameters));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);
                    // Only the innermost exception is reported: its message at error level and the
                    // full exception at debug level.
                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                    }
                    if (task.Result)
                    {
                        _log.Debug("TeamViewer je instaliran");
                    }
                    else
                    {
                        _log.Warn("TeamViewer nije instaliran");
                        // A false install result also skips the process start, password and
                        // service steps below.
                        isSuccessful = false;
                    }

                    if (isSuccessful)
                    {
                        // pokreni TeamViewer Process
                        if (!string.IsNullOrEmpty(Tv.GetExecutablePath()))
                        {
                            // An already running TeamViewer is reused; Start is called only when
                            // none is found, and a null from it means nothing is configured.
                            var currentProcess = Tv.GetRunningProcess();
                            if (currentProcess == null)
                            {
                                _log.Info("Pokrećem TeamViewer proces");
                                currentProcess = Tv.Start();
                            }
                            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                            if (currentProcess == null)
                                _log.Error("Pokretanje TeamViewer procesa neuspješno! Postavke nisu podešene!");
                            else
                            {
                                // podesi TeamViewer postavke
                                if (!string.IsNullOrEmpty(options.Password))
                                {
                                    // Three one-second pauses with the same warning come before
                                    // SetPassword, and the console is brought to the front between
                                    // them so the warnings stay in view.
                                    WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                                    _log.Info("Podešavam TeamViewer postavke");
                                    _log.Info("*** NE DIRAJTE TIPKOVNICU I MIŠA ****");
                                    Thread.Sleep(1000);
                                    WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                                    _log.Info("*** NE DIRAJTE TIPKOVNICU I MIŠA ****");
                                    Thread.Sleep(1000);
                                    WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                                    _log.Info("*** NE DIRAJTE TIPKOVNICU I MIŠA ****");
                                    Thread.Sleep(1000);
                                    WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                                    // A false result only logs an error; Install carries on with
                                    // the service steps.
                                    var isSettingsSet = Tv.SetPassword(options.Password, 1000);
                                    WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                                    if (isSettingsSet)
                                        _log.Info("TeamViewer postavke podešene");
                                    else
                                        _log.Error("TeamViewer postavke nisu uspješno podešene!");
                                }
                                else
                                    _log.Info("Nije navedena TeamViewer lozinka, preskačem podešavanje.");
                            }
                        }
                        else
                        {
                            // Without an executable path nothing is started or configured; the
                            // service steps below still run.
                            _log.Error("Nije moguće pronaći putanju do TeamViewer programa. Postavke nisu podešene.");
                        }

                        // TeamViewer pokreni kao servis (ukoliko je servis već ranije instaliran)
                        if (ServiceBase.IsServiceInstalled(Tv))
                        {
                            _log.Info("Podešavam TeamViewer servis za automatsko pokretanje");
                            // The service is checked again here because the install may have added
                            // it; automatic startup is set only if it now exists.
                            ServiceHelper.ChangeServiceStartupType(Tv.GetServiceDisplayName(), ServiceStartMode.Automatic);
                        }

                        if (ServiceBase.IsServiceInstalled(Tv) && !ServiceBase.IsServiceStarted(Tv))
                        {
                            _log.Info("Pokrećem TeamViewer servis");
                            // Starting is tried only for an installed service that is not running;
                            // a failed start is only a warning and does not stop the ID lookup.
                            if (!ServiceBase.StartService(Tv, 0))
                                _log.Warn("TeamViewer servis nije uspješno pokrenut!");
                        }

                    }
                }
            }
            else // ako je TeamViewer već instaliran, samo podesi parametre
            {
                // pokreni TeamViewer proces
                if (!string.IsNullOrEmpty(Tv.GetExecutablePath()))
                {
                    // Here program and service were both found installed, so this branch only
                    // starts the process, sets the password and handles the service.
                    var currentProcess = Tv.GetRunningProcess();
                    if (currentProcess == null)
                    {
                        _log.Info("Pokrećem TeamViewer proces");
                        currentProcess = Tv.Start();
                        // Only this branch waits three seconds after starting the process before
                        // the password step; the install branch goes on at once.
                        Thread.Sleep(3000);
                    }
                    WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                    if (currentProcess == null)
                        _log.Error("Pokretanje TeamViewer procesa neuspješno! Postavke nisu podešene!");
                    else
                    {
                        // podesi TeamViewer postavke
                        if (!string.IsNullOrEmpty(options.Password))
                        {
                            _log.Info("Podešavam TeamViewer postavke");
                            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                            _log.Info("*** NE DIRAJTE TIPKOVNICU I MIŠA ****");
                            Thread.Sleep(1000);
                            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                            _log.Info("*** NE DIRAJTE TIPKOVNICU I MIŠA ****");
                            Thread.Sleep(1000);
                            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                            _log.Info("*** NE DIRAJTE TIPKOVNICU I MIŠA ****");
                            Thread.Sleep(1000);
                            var isSettingsSet = Tv.SetPassword(options.Password,1000);
                            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
                            if (isSettingsSet)
                                _log.Info("TeamViewer postavke podešene");
                            else
                                _log.Error("TeamViewer postavke nisu uspješno podešene!");
                        }
                        else
                            _log.Info("Nije navedena TeamViewer lozinka, preskačem podešavanje.");
                    }                    
                }
                else
                {
                    _log.Error("Nije moguće pronaći putanju do TeamViewer programa. Postavke nisu podešene.");
                }


                // TeamViewer pokreni kao servis (ukoliko je servis već ranije instaliran)
                _log.Info("Podešavam TeamViewer servis za automatsko pokretanje");
                // No IsServiceInstalled check is made here: this branch is reached only when
                // ApplicationBase and ServiceBase both reported TeamViewer installed.
                ServiceHelper.ChangeServiceStartupType(Tv.GetServiceDisplayName(), ServiceStartMode.Automatic);

                if (!ServiceBase.IsServiceStarted(Tv))
                {
                    _log.Info("Pokrećem TeamViewer servis");
                    if (!ServiceBase.StartService(Tv, 0))
                        _log.Warn("TeamViewer servis nije uspješno pokrenut!");
                }

            }

            // Read on every path, including after a failed download or install; zero is treated as
            // no ID found.
            var teamViewerId = Tv.GetTeamViewerId();
            if (teamViewerId == 0L)
            {
                _log.Warn("TeamViewer ID nije pronađen!");
            }
            else
            {
                _log.InfoFormat("TeamViewer ID {0}", teamViewerId);
            }
            // Returns focus to the console once the TeamViewer work is done.
            WinApi.SetForegroundWindow(WinApi.GetConsoleWindow());
        }

    }
}
