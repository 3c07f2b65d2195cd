using System;
using System.Threading.Tasks;
using MachineSetup;
using MachineSetup.Utils;
using log4net;

namespace Calriza.MachineSetup
{
    /// <summary>
    /// Klasa za instaliranje i podešavanje SevenZip programa.
    /// </summary>
    public class SevenZip
    {
        private readonly ILog _log;
        private readonly IProgressHelper _progressHelper;

        /// <summary>
        /// One instance serves both the installed check and the install. It is protected so a
        /// subclass can supply its own.
        /// </summary>
        protected global::MachineSetup.SevenZip SZip = new global::MachineSetup.SevenZip();

        /// <summary>
        /// Public konstruktor.
        /// </summary>
        /// <param name="log">Instanca koja se koristi za logiranje</param>
        /// <param name="progressHelper">Instanca koja se koristi za prikaz progress bara tijekom rada</param>
        public SevenZip(ILog log, IProgressHelper progressHelper)
        {
            // Both dependencies are required; null is rejected here so that Install never has to
            // check them.
            if (log == null) throw new ArgumentNullException("log");
            if (progressHelper == null) throw new ArgumentNullException("progressHelper");

            this._log = log;
            this._progressHelper = progressHelper;
        }

        /// <summary>
        /// Pokreće instalaciju i podešavanje SevenZip programa.
        /// </summary>
        /// <param name="options">Opcije za instalaciju i podešavanje SevenZip-a</param>
        public void Install(SevenZipOptions options)
        {
            // A null options object is rejected even when 7-Zip is already installed and options
            // would not be used.
            if (options == null) throw new ArgumentNullException("options");

            // Starts true so that the install still runs when no download is needed.
            bool isSuccessful = true;

            // instaliraj SevenZip
            if (!ApplicationBase.IsInstalled(SZip))
            {
                // When 7-Zip is already installed, nothing is done.
                _log.Info("7-Zip nije instaliran.");
                if (FileLocations.ExeNeedsDownload(FileLocations.SevenZipSetupLocation(options))) // download sevenzip instalacije
                {
                    _log.Info("Preuzimam 7-Zip instalaciju.");
                    var progress = FileLocations.DownloadExe(FileLocations.SevenZipSetupLocation(options), null);
                    // A false result from the download skips the install entirely.
                    isSuccessful = _progressHelper.DownloadWithProgress(progress); // download sevenzip instalacije s progress barom
                }
                if (isSuccessful)
                {
                    _log.DebugFormat("SevenZip instalacija se nalazi na lokaciji {0}", FileLocations.SevenZipSetupLocation(options));

                    // instaliraj SevenZip 
                    _log.Info("Instaliram 7-Zip");
                    var parameters = options.SetupCommandLineParameters;
                    // The install runs on a worker task so that this thread can show progress
                    // until task.IsCompleted turns true.
                    var tf = new TaskFactory();
                    var task = tf.StartNew(() => SZip.Install(FileLocations.SevenZipSetupLocation(options), parameters));
                    _progressHelper.ShowIndeterminateProgress(() => task.IsCompleted);
                    // The exception is logged first because reading task.Result on a faulted task
                    // rethrows it as an AggregateException.
                    if (task.Exception != null)
                    {
                        _log.Error(task.Exception.Flatten().GetBaseException().Message);
                        _log.Debug(task.Exception.Flatten().GetBaseException());
                    }
                    if (task.Result)
                    {
                        _log.Debug("7-Zip je instaliran");
                    }
                    else
                    {
                        // A failed install is only logged. Install returns normally and reports
                        // nothing to the caller.
                        _log.Warn("7-Zip nije instaliran");
                    }
                }
            }
        }
    }
}
