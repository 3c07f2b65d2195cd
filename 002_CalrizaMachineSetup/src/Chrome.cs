/*
 * Installs Google Chrome when it is not already present. If the setup file location needs a
 * download, it fetches the executable through the progress helper. It then runs the installer with
 * the configured switches on a background task while an indeterminate progress display polls for
 * completion. Results and install exceptions are only logged; Install neither throws nor returns
 * anything for a failed download or install.
 */
using MachineSetup;
using MachineSetup.Utils;
using System;
using System.Threading.Tasks;

namespace Calriza.MachineSetup
{
    public class Chrome
    {
        /// <summary>
        /// One instance serves both the installed-state check and the actual install call.
        /// </summary>
        protected global::MachineSetup.Chrome GChrome = new global::MachineSetup.Chrome();
        private readonly log4net.ILog _log;
        private readonly IProgressHelper _progressHelper;

        public Chrome(log4net.ILog log, IProgressHelper progressHelper)
        {
            if (log == null)
                throw new ArgumentNullException("log");

            if (progressHelper == null)
                throw new ArgumentNullException("progressHelper");

            _log = log;
            _progressHelper = progressHelper;
        }

        public void Install(ChromeOptions options)
        {
            if (options == null)
                throw new ArgumentNullException("options");

            // Starts true so that when no download is needed the install still runs; only a failed
            // download turns it false.
            var chromePreuzetDobro = true;

            if (!ApplicationBase.IsInstalled(GChrome))
            {
                _log.Info("Google Chrome nije instaliran.");

                if (FileLocations.ExeNeedsDownload(FileLocations.ChromeSetupLocation(options)))
                {
                    _log.Info("Preuzimam Google Chrome instalaciju.");

                    DownloadClient ds = FileLocations.DownloadExe(FileLocations.ChromeSetupLocation(options), null);
                    chromePreuzetDobro = _progressHelper.DownloadWithProgress(ds);
                }

                if (chromePreuzetDobro)
                {
                    _log.DebugFormat("Chrome instalacija se nalazi na lokaciji {0}", FileLocations.ChromeSetupLocation(options));

                    _log.Info("Instaliram Google Chrome");
                    var prm = options.SetupCommandLineParameters;                    

                    var factory = new TaskFactory();
                    var t = factory.StartNew(() => GChrome.Install(FileLocations.ChromeSetupLocation(options), prm));
                    // The progress helper receives a predicate reporting whether the install task
                    // has finished.
                    _progressHelper.ShowIndeterminateProgress(() => t.IsCompleted);

                    if (t.Exception != null)
                    {
                        // Flatten and GetBaseException unwrap the AggregateException to the
                        // innermost cause; its message goes to Error and the full exception to
                        // Debug.
                        _log.Error(t.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(t.Exception.Flatten().GetBaseException());
                    }

                    // IsFaulted is tested first because reading Result on a faulted task would
                    // rethrow.
                    if (!t.IsFaulted && t.Result)
                    {
                        _log.Debug("Google Chrome je instaliran");
                    }
                    else
                    {
                        _log.Warn("Google Chrome nije instaliran");
                    }
                }

            }

        }
    }
}
