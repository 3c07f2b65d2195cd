using System;
using System.Text;
using log4net.Core;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Keeps the log messages of a run, one line each, for the summary printed at its end. The
    /// SummaryLog of every assembly's Globals writes to the one summary of the run, each after its
    /// own level switches.
    /// </summary>
    public class SummaryLog : LevelLog
    {
        private static readonly StringBuilder _summary = new StringBuilder();

        protected override void Write(Level level, string text)
        {
            lock (_summary)
                _summary.AppendFormat("{0}: {1}", level.DisplayName, text).AppendLine();
        }

        public string GetSummary()
        {
            lock (_summary)
                return _summary.ToString();
        }
    }
}
