using MachineSetup.Utils;

namespace Cybevex
{
    public static class Globals
    {
        private static readonly object Locker = new object(); // This is the object that gets locked when we configure the globals, so that only one thread does
        private static bool _configured; // This is the control that ensures we configure only once

        // It should only run once per session, it's just a config-er for other resources (e.g., logging)
        private static void Configure()
        {
            if (_configured)
            { return; } // This is the callout that ensures we configure only once

            lock (Locker) // never get into this code more than once
            {
                // Check again under the lock, because another thread may have finished configuring
                // while this one waited.
                if (_configured)
                { return; }

                ConsoleLog.SetDebugEnabled(false);
                SummaryLog.SetDebugEnabled(false);
                SummaryLog.SetInfoEnabled(false);

                // START THIS WAY FOR Log4Net: 
                // use log4net to create the logger and send it to globals

                var assemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                // Looked up in the program's folder; an assembly named App reads App.log4net.
                var log4netconfigFile = System.IO.Path.Combine(assemblyPath, assemblyName + ".log4net");

                // If the configuration file is there, use it; otherwise use the default
                if (System.IO.File.Exists(log4netconfigFile))
                {
                    log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(log4netconfigFile));
                }
                else
                {
                    // With no file on disk, the embedded resource is read as the log4net XML.
                    log4net.Config.XmlConfigurator.Configure(new System.IO.MemoryStream(Properties.Resources.log4netconfig));
                }

                // Set only after configuration succeeds, so if it throws, the next access to Log
                // tries again.
                _configured = true;
            }
        }

        public static TripleLogger Log
        {
            get
            {
                Configure(); // We don't want to fire-up configuration at every instantiation, merely when we use the log once,
                // when we come to the first task execution. We cannot configure at the top level in a console app!
                return _log;
            }
        }
        private static readonly log4net.ILog Log4NetLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly MachineSetup.Utils.SummaryLog SummaryLog = new MachineSetup.Utils.SummaryLog();
        private static readonly MachineSetup.Utils.ConsoleLog ConsoleLog = new MachineSetup.Utils.ConsoleLog();
        /// <summary>
        /// Static initializers run in textual order, so this must stay below the three fields it
        /// uses.
        /// </summary>
        private static readonly TripleLogger _log = new TripleLogger(Log4NetLogger, ConsoleLog, SummaryLog);
    }
}
