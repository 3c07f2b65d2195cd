/*
 * Installs UltraVnc when the program or its Windows service is missing, then writes its settings,
 * makes the service start automatically and runs it; when both are present it only rewrites the
 * settings and restarts the service. Each call builds its own MachineSetup.UltraVnc wrapper;
 * FileLocations gives the setup exe and configuration file paths and whether each needs
 * downloading, and the progress helper shows downloads and the install. Settings are written while
 * the service is stopped, and the service is started afterwards.
 */
using System;
using System.Threading.Tasks;
using System.ServiceProcess;
using MachineSetup;
using MachineSetup.Utils;
using log4net;
using ServiceBase = MachineSetup.ServiceBase;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Klasa za instaliranje i podešavanje UltraVnc programa.
    /// </summary>
    public class UltraVnc
    {
        private readonly ILog _log;
        private readonly IProgressHelper _progressHelper;

        /// <summary>
        /// Public konstruktor.
        /// </summary>
        /// <param name="log">Instanca koja se koristi za logiranje</param>
        /// <param name="progressHelper">Instanca koja se koristi za prikaz progress bara tijekom rada</param>
        public UltraVnc(ILog log, IProgressHelper progressHelper)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            this._log = log;
            this._progressHelper = progressHelper;
        }

        /// <summary>
        /// Pokreće instalaciju i podešavanje UltraVnc programa.
        /// </summary>
        /// <param name="options">Opcije za instalaciju i podešavanje UltraVnc-a</param>
        public void Install(UltraVncOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");

            // A new wrapper per call, so no state is carried between Install calls.
            var uvnc = new global::MachineSetup.UltraVnc();
            bool isSuccessful = true;

            // instaliraj UltraVnc
            if (!ApplicationBase.IsInstalled(uvnc) || !ServiceBase.IsServiceInstalled(uvnc))
            {
                _log.Info(!ApplicationBase.IsInstalled(uvnc)
                    ? "UltraVnc nije instaliran."
                    : "UltraVnc je instaliran, ali njegov Windows servis nije.");

                if (FileLocations.ExeNeedsDownload(FileLocations.UltraVncSetupLocation(options))) // download up instalacije
                {
                    _log.Info("Preuzimam UltraVnc instalaciju.");
                    var progress = FileLocations.DownloadExe(FileLocations.UltraVncSetupLocation(options), null);
                    isSuccessful = _progressHelper.DownloadWithProgress(progress); // download up instalacije s progress barom
                }

                // A failed exe download ends Install at once, with no further steps or logs.
                if (!isSuccessful) return;

                _log.DebugFormat("UltraVnc instalacija se nalazi na lokaciji {0}", FileLocations.UltraVncSetupLocation(options));

                // download app config file
                if (FileLocations.ConfigurationNeedsDownload(FileLocations.UltraVncSetupConfigurationFileLocation(options)))
                {
                    _log.Info("Preuzimam konfiguraciju za UltraVnc instalaciju");
                    // The configuration file is fetched the same way; its path is also passed to
                    // the installer through the parameter string below.
                    var progress = FileLocations.DownloadConfiguration(FileLocations.UltraVncSetupConfigurationFileLocation(options),
                                                                       null);
                    isSuccessful = _progressHelper.DownloadWithProgress(progress); // download up konfiguracije s progress barom
                }

                // A failed configuration download also ends Install here.
                if (!isSuccessful) return;

                _log.DebugFormat("UltraVnc konfiguracija za instalaciju se nalazi na lokaciji {0}", FileLocations.UltraVncSetupConfigurationFileLocation(options));


                // stop up service if already installed; otherwise it won't be uninstalled automatically and will still be working
                if (ServiceBase.IsServiceInstalled(uvnc) && ServiceBase.IsServiceStarted(uvnc))
                {
                    _log.Info("Zaustavljam UltraVnc servis");
                    // A running service is stopped before installing over it; a failed stop is
                    // only a warning and the install still goes ahead.
                    if (!ServiceBase.StopService(uvnc, 10))
                        _log.Warn("UltraVNC servis nije uspješno zaustavljen!");
                }

                // instaliraj novu verziju UltraVnc-a
                var parameters = String.Format(options.SetupCommandLineParameters, FileLocations.UltraVncSetupConfigurationFileLocation(options), options.Password);
                // The parameters were built just above with String.Format: any {0} in
                // SetupCommandLineParameters becomes the configuration file path and any {1} the
                // password.
                _log.Info("Instaliram UltraVnc");
                var tf = new TaskFactory();
                // Runs the installer on a worker task while the progress helper shows an
                // indeterminate bar until the task completes; task.Result waits for it if needed.
                var task = tf.StartNew(() => uvnc.Install(FileLocations.UltraVncSetupLocation(options), parameters));
                _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);
                if (task.Exception != null)
                {
                    // Only the innermost exception's message is logged as an error, with the full
                    // exception at debug level.
                    _log.Error(task.Exception.Flatten().GetBaseException().Message);
                    _log.Debug(task.Exception.Flatten().GetBaseException());
                }
                if (task.Result)
                {
                    _log.Info("UltraVnc je instaliran");
                }
                else
                {
                    _log.Warn("UltraVnc nije instaliran");
                    // A false install result skips all configuration and service steps, with no
                    // further error logged.
                    isSuccessful = false;
                }

                if (isSuccessful)
                {

                    // podesi parametre prije pokretanja UltraVnc-a
                    // stop the up service
                    if (ServiceBase.IsServiceInstalled(uvnc) && ServiceBase.IsServiceStarted(uvnc))
                    {
                        // Stopped again after the install so the settings below are written while
                        // the service is not running.
                        _log.Info("Zaustavljam UltraVnc servis");
                        if (!ServiceBase.StopService(uvnc, 0))
                            _log.Warn("UltraVNC servis nije uspješno zaustavljen!");
                    }

                    // podesi up postavke
                    _log.Info("Podešavam UltraVnc postavke");
                    // The setters are chained with &=, which does not short-circuit, so each one
                    // runs even after an earlier failure; e.g. if SetPortNumber returns false, the
                    // remaining four still run and isSettingsSet ends false, giving one error log.
                    var isSettingsSet = uvnc.SetAllowLoopback(options.AllowLoopback);
                    isSettingsSet &= uvnc.SetFileTransferEnabled(options.FileTransferEnabled);
                    isSettingsSet &= uvnc.SetAutoPortSelect(options.AutoPort);
                    isSettingsSet &= uvnc.SetPortNumber(options.Port);
                    isSettingsSet &= uvnc.SetInputsEnabled(options.InputsEnabled);
                    isSettingsSet &= uvnc.SetRemoveAero(options.RemoveAero);
                    isSettingsSet &= uvnc.SetRemoveWallpaper(options.RemoveWallpaper);
                    isSettingsSet &= uvnc.SetPassword(options.Password);

                    // Failed settings are only logged; the service is still configured and
                    // started.
                    if (!isSettingsSet)
                        _log.Error("UltraVnc postavke nisu uspješno podešene!");

                    // up pokreni kao servis (ukoliko je servis već ranije instaliran)                
                    if (ServiceBase.IsServiceInstalled(uvnc))
                    {
                        _log.Info("Podešavam UltraVNC servis za automatsko pokretanje");
                        // Automatic startup is set only when the service exists after the install.
                        ServiceHelper.ChangeServiceStartupType(uvnc.GetServiceDisplayName(), ServiceStartMode.Automatic);
                    }


                    // Started only if installed and not already running; a failed start is a
                    // warning.
                    if (ServiceBase.IsServiceInstalled(uvnc) && !ServiceBase.IsServiceStarted(uvnc))
                    {
                        _log.Info("Pokrećem UltraVnc servis");
                        if (!ServiceBase.StartService(uvnc, 0))
                            _log.Warn("UltraVNC servis nije uspješno pokrenut!");
                    }
                }
            }
            else // ako je up već instaliran, samo podesi parametre
            {
                // stop the up service
                _log.Info("Zaustavljam UltraVnc servis");
                // This branch is reached only when program and service were both reported
                // installed, yet the service is checked again before stopping it and setting
                // automatic startup; the stop message above is logged either way.
                if (ServiceBase.IsServiceInstalled(uvnc))
                {
                    if (ServiceBase.IsServiceStarted(uvnc))
                        if (!ServiceBase.StopService(uvnc, 0))
                            _log.Warn("UltraVNC servis nije uspješno zaustavljen!");

                    _log.Info("Podešavam UltraVNC servis za automatsko pokretanje");
                    ServiceHelper.ChangeServiceStartupType(uvnc.GetServiceDisplayName(), ServiceStartMode.Automatic);
                }

                // podesi up postavke
                _log.Info("Podešavam UltraVnc postavke");
                // Same eight setters as the install branch, each run regardless of earlier
                // results.
                var isSettingsSet = uvnc.SetAllowLoopback(options.AllowLoopback);
                isSettingsSet &= uvnc.SetFileTransferEnabled(options.FileTransferEnabled);
                isSettingsSet &= uvnc.SetAutoPortSelect(options.AutoPort);
                isSettingsSet &= uvnc.SetPortNumber(options.Port);
                isSettingsSet &= uvnc.SetInputsEnabled(options.InputsEnabled);
                isSettingsSet &= uvnc.SetRemoveAero(options.RemoveAero);
                isSettingsSet &= uvnc.SetRemoveWallpaper(options.RemoveWallpaper);
                isSettingsSet &= uvnc.SetPassword(options.Password);

                if (!isSettingsSet)
                    _log.Error("UltraVnc postavke nisu uspješno podešene!");

                // up pokreni kao servis (ukoliko je servis već ranije instaliran)                
                if (!ServiceBase.IsServiceStarted(uvnc))
                {
                    // The service is started after the settings are written, whether or not they
                    // all succeeded.
                    _log.Info("Pokrećem UltraVnc servis");
                    if (!ServiceBase.StartService(uvnc, 0))
                        _log.Warn("UltraVNC servis nije uspješno pokrenut!");
                }
            }
            
        }
    }



}
