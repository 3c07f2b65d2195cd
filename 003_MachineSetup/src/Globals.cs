/*
 * Holds the shared logger that every class's static Log field reads, and configures log4net on
 * first access. Configure first disables every level on the combined logger. It then loads a
 * "<assembly name>.log4net" file from the current working directory, or the embedded config
 * resource when that file is absent. Later calls return at once because _configured is set.
 */
using System.IO;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using MachineSetup.Utils;

namespace MachineSetup {
    public static class Globals {
        private static readonly object Locker = new object();
        private static readonly ILog Log4NetLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Wraps the log4net logger together with a console log and a summary log.
        /// </summary>
        private static readonly TripleLogger _log = new TripleLogger(Log4NetLogger, new ConsoleLog(), new SummaryLog());
        private static bool _configured;

        private static void Configure() {
            if (_configured) return;

            lock (Locker) {
                //turn off all logs
                _log.SetDebugEnabled(false);
                _log.SetErrorEnabled(false);
                _log.SetFatalEnabled(false);
                _log.SetInfoEnabled(false);
                _log.SetWarnEnabled(false);

                string path = Directory.GetCurrentDirectory();
                var name = Assembly.GetExecutingAssembly().GetName().Name;
                // For example, assembly "MachineSetup" running from working directory C:\work
                // gives C:\work\MachineSetup.log4net. The lookup uses the working directory, not
                // the executable's folder.
                string fn = Path.Combine(path, $"{name}.log4net");

                if (File.Exists(fn)) {
                    XmlConfigurator.Configure(new FileInfo(fn));
                }
                else {
                    XmlConfigurator.Configure(new MemoryStream(MachineSetup.Properties.Resources.log4netconfig)); //load log4net config from resources
                }
                _configured = true;
            }
            
        }

        public static ILog Log {
            get {
                // Every read calls Configure. After the first read it returns at the flag check.
                Configure();
                return _log;
            }
        }

    }
}
