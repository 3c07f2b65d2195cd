using System;
using System.Threading;

namespace MachineSetup.Utils
{
    /// <summary>
    /// A one-line text progress bar on the console, redrawn every 100 ms while it is in use.
    /// Report may be called from any thread.
    /// </summary>
    public class ProgressBar : IDisposable
    {
        private const int BlockCount = 20;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private double _progress;
        private string _shown = string.Empty;
        private bool _disposed;

        public ProgressBar()
        {
            _timer = new Timer(_ => Draw(), null, 0, 100);
        }

        public void Report(double value)
        {
            Interlocked.Exchange(ref _progress, Math.Max(0, Math.Min(1, value)));
        }

        private void Draw()
        {
            lock (_lock)
            {
                if (_disposed) return;
                var filled = (int)(_progress * BlockCount);
                Show(string.Format("[{0}{1}] {2,3}%", new string('#', filled), new string('-', BlockCount - filled), (int)(_progress * 100)));
            }
        }

        private void Show(string text)
        {
            if (text == _shown) return;
            Console.Write("\r" + text.PadRight(_shown.Length) + "\r");
            _shown = text;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _timer.Dispose();
                Show(string.Empty);
                _disposed = true;
            }
        }
    }
}
