using System;
using log4net;
using log4net.Core;
using log4net.Repository;

namespace MachineSetup.Utils
{
    /// <summary>
    /// An ILog that hands every message to log4net, to the console and to the run's summary.
    /// The Set*Enabled switches turn a level off on the console and in the summary; log4net's own
    /// configuration decides what reaches its appenders.
    /// </summary>
    public class TripleLogger : LogImpl
    {
        private readonly ConsoleLog _console;
        private readonly SummaryLog _summary;

        public TripleLogger(ILog log4net, ConsoleLog console, SummaryLog summary)
            : base(new Forwarder(log4net.Logger, console, summary))
        {
            _console = console;
            _summary = summary;
        }

        public void SetDebugEnabled(bool enabled) { _console.SetDebugEnabled(enabled); _summary.SetDebugEnabled(enabled); }
        public void SetInfoEnabled(bool enabled) { _console.SetInfoEnabled(enabled); _summary.SetInfoEnabled(enabled); }
        public void SetWarnEnabled(bool enabled) { _console.SetWarnEnabled(enabled); _summary.SetWarnEnabled(enabled); }
        public void SetErrorEnabled(bool enabled) { _console.SetErrorEnabled(enabled); _summary.SetErrorEnabled(enabled); }
        public void SetFatalEnabled(bool enabled) { _console.SetFatalEnabled(enabled); _summary.SetFatalEnabled(enabled); }

        public string GetSummary()
        {
            return _summary.GetSummary();
        }

        /// <summary>
        /// The logger behind LogImpl: every level check and message of the ILog calls ends here.
        /// </summary>
        private class Forwarder : ILogger
        {
            private readonly ILogger _log4net;
            private readonly ConsoleLog _console;
            private readonly SummaryLog _summary;

            public Forwarder(ILogger log4net, ConsoleLog console, SummaryLog summary)
            {
                _log4net = log4net;
                _console = console;
                _summary = summary;
            }

            public string Name { get { return _log4net.Name; } }

            public ILoggerRepository Repository { get { return _log4net.Repository; } }

            public bool IsEnabledFor(Level level)
            {
                return _log4net.IsEnabledFor(level) || _console.IsEnabledFor(level) || _summary.IsEnabledFor(level);
            }

            public void Log(Type callerStackBoundaryDeclaringType, Level level, object message, Exception exception)
            {
                if (_log4net.IsEnabledFor(level))
                    _log4net.Log(callerStackBoundaryDeclaringType, level, message, exception);
                _console.Log(level, message, exception);
                _summary.Log(level, message, exception);
            }

            public void Log(LoggingEvent logEvent)
            {
                _log4net.Log(logEvent);
                _console.Log(logEvent.Level, logEvent.MessageObject, logEvent.ExceptionObject);
                _summary.Log(logEvent.Level, logEvent.MessageObject, logEvent.ExceptionObject);
            }
        }
    }
}
