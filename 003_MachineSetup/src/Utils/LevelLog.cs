using System;
using System.Collections.Generic;
using log4net.Core;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Common part of ConsoleLog and SummaryLog: one switch per level, all on at the start.
    /// </summary>
    public abstract class LevelLog
    {
        private readonly HashSet<Level> _disabled = new HashSet<Level>();
        private readonly object _lock = new object();

        public void SetDebugEnabled(bool enabled) { Set(Level.Debug, enabled); }
        public void SetInfoEnabled(bool enabled) { Set(Level.Info, enabled); }
        public void SetWarnEnabled(bool enabled) { Set(Level.Warn, enabled); }
        public void SetErrorEnabled(bool enabled) { Set(Level.Error, enabled); }
        public void SetFatalEnabled(bool enabled) { Set(Level.Fatal, enabled); }

        private void Set(Level level, bool enabled)
        {
            lock (_lock)
            {
                if (enabled) _disabled.Remove(level);
                else _disabled.Add(level);
            }
        }

        public bool IsEnabledFor(Level level)
        {
            lock (_lock)
                return !_disabled.Contains(level);
        }

        public void Log(Level level, object message, Exception exception)
        {
            if (!IsEnabledFor(level))
                return;

            var text = message == null ? string.Empty : message.ToString();
            if (exception != null)
                text += (text.Length > 0 ? " " : string.Empty) + "(" + exception.Message + ")";

            lock (_lock)
                Write(level, text);
        }

        protected abstract void Write(Level level, string text);
    }
}
