/*
 * Installs and configures the program wrapped by global::MachineSetup.RustDesk. Install first
 * installs it when missing, then, if that succeeded or was not needed, applies settings in a fixed
 * order: optional service, direct-connection flag, server config, password, then Id, with fixed
 * pauses between them. It then sets the service to start automatically, starts it, optionally
 * launches the client and logs the Id. Each global call runs on a pool thread while the progress
 * helper shows indeterminate progress, and failures are logged rather than thrown.
 */
namespace Calriza.MachineSetup
{
    using System;
    using System.Threading.Tasks;
    using log4net;
    using global::MachineSetup;
    using global::MachineSetup.Utils;
    public class RustDesk
    {
        readonly ILog _log;
        readonly IProgressHelper _progressHelper;

        public RustDesk(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        /// <summary>
        /// Returns the installed state read at the very end, so it can be true even when a
        /// configuration step failed. Only a null options argument throws.
        /// </summary>
        public bool Install(RustDeskOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");

            // Stays true when the program is already installed, so every call reapplies the
            // settings below. It turns false after a failed download or install, which skips all
            // configuration.
            var retVal = true;

            if (!global::MachineSetup.RustDesk.IsInstalled())
            {
                _log.Info("RustDesk nije instaliran.");

                if (FileLocations.ExeNeedsDownload(FileLocations.RustDeskSetupLocation(options)))
                {
                    _log.Info("Preuzimam RustDesk instalaciju.");
                    var downLoadClient = FileLocations.DownloadExe(FileLocations.RustDeskSetupLocation(options));
                    retVal = _progressHelper.DownloadWithProgress(downLoadClient);
                }

                if (retVal)
                {
                    _log.DebugFormat("RustDesk instalacija se nalazi na lokaciji {0}", FileLocations.RustDeskSetupLocation(options));

                    _log.Info("Instaliram RustDesk");
                    var taskFactory = new TaskFactory();
                    var task = taskFactory.StartNew(() => global::MachineSetup.RustDesk.Install(FileLocations.RustDeskSetupLocation(options), "--silent-install"));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                    }

                    // IsFaulted is checked first since Result on a faulted task throws.
                    if (!task.IsFaulted && task.Result)
                    {
                        _log.Debug("RustDesk je instaliran");
                    }
                    else
                    {
                        _log.Warn("RustDesk nije instaliran");
                        retVal = false;
                    }
                }
            }

            if (retVal)
            {
                // The service is checked again below with IsServiceInstalled, and that check
                // decides whether the startup type is changed and the service started.
                if (options.InstallService) this.InstallService(options);
                this.SetDirectServer(options);
                // Fixed waits separate the settings steps: 500 ms after the direct-server flag,
                // 500 ms after the config, and 1000 ms after the password; each step also blocks
                // until its own task ends.
                System.Threading.Thread.Sleep(500);
                this.SetConfig(options);
                System.Threading.Thread.Sleep(500);
                this.SetPassword(options);
                System.Threading.Thread.Sleep(1000);
                this.SetID(options);

                // Runs even when options.InstallService is false, so a service installed earlier
                // still gets Automatic startup and is started if stopped.
                if (global::MachineSetup.RustDesk.IsServiceInstalled())
                {
                    _log.Info("Podešavam RustDesk servis za automatsko pokretanje");
                    ServiceHelper.ChangeServiceStartupType(global::MachineSetup.RustDesk.GetServiceDisplayNameStatic(), System.ServiceProcess.ServiceStartMode.Automatic);

                    if (!global::MachineSetup.RustDesk.IsServiceStarted())
                    {
                        _log.Info("Pokrećem RustDesk servis");
                        // A false return from StartService is only logged as a warning.
                        if (!global::MachineSetup.RustDesk.StartService(0)) _log.Warn("RustDesk servis nije uspješno pokrenut!");
                    }
                }

                if (options.StartClient) this.StartClient(options);
            }

            // The Id is read and logged whether or not installation succeeded; a null or empty Id
            // is not logged.
            var id = global::MachineSetup.RustDesk.GetId();
            if (!String.IsNullOrEmpty(id))
            {
                _log.InfoFormat("RustDesk Id je {0}", id);
            }

            return global::MachineSetup.RustDesk.IsInstalled();
        }

        /// <summary>
        /// SetPassword, SetID and SetConfig share one shape. Each skips when its option is null or
        /// empty; otherwise it runs the global setter on a pool thread, logs any exception, and
        /// logs a warning unless the task completed without fault and returned true.
        /// </summary>
        private void SetPassword(RustDeskOptions options)
        {
            // Only the fact that a password is being set is logged, never its value.
            if (!String.IsNullOrEmpty(options.Password))
            {
                _log.Debug("Postavljam lozinku za RustDesk");
                var taskFactory = new TaskFactory();
                var task = taskFactory.StartNew(() => global::MachineSetup.RustDesk.SetPassword(options.Password));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                if (!task.IsFaulted && task.Result)
                {
                    _log.Debug("Lozinka za RustDesk je postavljena");
                }
                else
                {
                    _log.Warn("Lozinka za RustDesk nije postavljena");
                }
            }
        }

        /// <summary>
        /// Default options leave Id null, so this step is skipped unless a caller sets one.
        /// </summary>
        private void SetID(RustDeskOptions options)
        {
            if (!String.IsNullOrEmpty(options.Id))
            {
                _log.Debug("Postavljam Id za RustDesk");
                var taskFactory = new TaskFactory();
                var task = taskFactory.StartNew(() => global::MachineSetup.RustDesk.SetId(options.Id));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                if (!task.IsFaulted && task.Result)
                {
                    _log.Debug("RustDesk Id je postavljen");
                }
                else
                {
                    _log.Warn("RustDesk Id nije postavljen");
                }
            }
        }

        /// <summary>
        /// The Config string is handed over whole; this class does not parse it.
        /// </summary>
        private void SetConfig(RustDeskOptions options)
        {
            if (!String.IsNullOrEmpty(options.Config))
            {
                _log.Info("Konfiguriram RustDesk server");
                var taskFactory = new TaskFactory();
                var task = taskFactory.StartNew(() => global::MachineSetup.RustDesk.SetConfig(options.Config));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                if (!task.IsFaulted && task.Result)
                {
                    _log.Debug("RustDesk server je konfiguriran");
                }
                else
                {
                    _log.Warn("RustDesk server nije konfiguriran");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters this one has no guard: it always runs and passes the
        /// DirectServer flag, so both true and false are applied.
        /// </summary>
        private void SetDirectServer(RustDeskOptions options)
        {
            {
                _log.Debug("Konfiguriram RustDesk direktno spajanje");
                var taskFactory = new TaskFactory();
                var task = taskFactory.StartNew(() => global::MachineSetup.RustDesk.SetDirectServer(options.DirectServer));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                if (!task.IsFaulted && task.Result)
                {
                    _log.Debug("RustDesk direktno spajanje je konfigurirano");
                }
                else
                {
                    _log.Warn("RustDesk direktno spajanje nije konfigurirano");
                }
            }
        }

        /// <summary>
        /// Returns true when the service already exists or is present after the attempt; success is
        /// judged by querying IsServiceInstalled again, not by the task's result. The service is
        /// installed from the same setup file path used to install the program.
        /// </summary>
        private bool InstallService(RustDeskOptions options)
        {
            if (!global::MachineSetup.RustDesk.IsServiceInstalled())
            {
                _log.Info("RustDesk Windows servis nije instaliran.");
                _log.Info("Instaliram RustDesk Windows servis");
                var taskFactory = new TaskFactory();
                var task = taskFactory.StartNew(() => global::MachineSetup.RustDesk.InstallService(FileLocations.RustDeskSetupLocation(options)));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);

                if (task.Exception != null)
                {
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }

                if (global::MachineSetup.RustDesk.IsServiceInstalled())
                {
                    _log.Debug("RustDesk Windows servis je instaliran");
                    return true;
                }
                else
                {
                    _log.Warn("RustDesk Windows servis nije instaliran");
                    return false;
                }
            }
            else
            {
                _log.Debug("RustDesk Windows servis je već instaliran");
                return true;
            }
        }

        /// <summary>
        /// Can be called apart from Install. It needs only a non-empty executable path, and it
        /// returns true as soon as the process is launched, without waiting for it.
        /// </summary>
        public bool StartClient(RustDeskOptions options)
        {
            var executable = global::MachineSetup.RustDesk.GetExecutablePath(new global::MachineSetup.RustDesk());
            if (String.IsNullOrEmpty(executable))
            {
                _log.Error("RustDesk nije pronađen.");
                return false;
            }
            _log.DebugFormat("Pokrećem {0}", executable);
            // using var disposes the Process object when the method returns, which releases its
            // handle but leaves the started program running.
            using var proc = System.Diagnostics.Process.Start(executable);
            return true;
        }
    }
}
