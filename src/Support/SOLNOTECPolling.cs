using System;

namespace SOLNOTEC.Support
{
    // Calls onTimedout once per wait; Succeeded or Failed starts the next wait, and each failed poll
    // in a row doubles it
    public class SOLNOTECPolling
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        // Longest wait in seconds after failed polls; a failure never makes the wait shorter than
        // the interval.
        public int backoffMaximum = 60;

        private readonly object _sync = new object();
        private SOLNOTECTimer _timer;
        private bool _disposed;
        private int _seconds;
        private int _failures;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start(seconds=" + seconds + ")");
            _seconds = seconds;
            Succeeded();
        }

        public void Succeeded()
        {
            _failures = 0;
            Schedule(_seconds);
        }

        public void Failed()
        {
            _failures++;
            long wait = Math.Min((long)_seconds << Math.Min(_failures, 20), Math.Max(_seconds, backoffMaximum));
            Schedule((int)wait);
        }

        private void Schedule(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Schedule(seconds=" + seconds + ")");
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _timer?.Dispose();
                _timer = new SOLNOTECTimer(Timedout, seconds, false, false);
            }
        }

        private void Timedout()
        {
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECPolling.Timedout()", e);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
