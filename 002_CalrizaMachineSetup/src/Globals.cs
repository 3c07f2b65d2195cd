/*
 * Provides one shared TripleLogger that writes to log4net, a console log and a summary log, and
 * configures log4net on the first read of Log. An external configuration file named after the
 * assembly is preferred, with an embedded resource as the fallback.
 */
using System.IO;
using System.Reflection;
using MachineSetup.Utils;
using log4net.Config;

namespace Calriza.MachineSetup
{
    public static class Globals
    {
        /// <summary>
        /// Set after setup completes, so later reads of Log return at once.
        /// </summary>
        private static bool _configured;
        private static readonly object Locker = new object();

        private static void Configure()
        {
            if (_configured) return;
            
            lock (Locker)
            {
                ConsoleLog.SetDebugEnabled(false);
                SummaryLog.SetDebugEnabled(false);
                
                SummaryLog.SetInfoEnabled(false);

                string currentDirectory = System.IO.Directory.GetCurrentDirectory();
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // For an assembly named Setup, this looks for Setup.log4net in the current working
                // directory.
                string configurationLocation = Path.Combine(currentDirectory, assemblyName + ".log4net");
                
                if (File.Exists(configurationLocation))
                {
                    // Uzmi konfiguraciju koja je dostupna u folderu
                    XmlConfigurator.Configure(new FileInfo(configurationLocation));
                }
                else
                {
                    // Koristi ugrađenu konfiguraciju
                    XmlConfigurator.Configure(new MemoryStream(Properties.Resources.log4netconfig));
                }

                _configured = true;
            }
        }

        private static readonly log4net.ILog Log4NetLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly SummaryLog SummaryLog = new SummaryLog();
        private static readonly ConsoleLog ConsoleLog = new ConsoleLog();
        /// <summary>
        /// Created during static initialization, so all three loggers exist before Configure runs,
        /// and every read of Log returns this same instance.
        /// </summary>
        private static readonly TripleLogger _log = new TripleLogger(Log4NetLogger, ConsoleLog, SummaryLog);

        public static TripleLogger Log
        {
            get
            {
                Configure();
                return _log;
            }
        }
    }
}
