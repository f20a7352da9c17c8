using System;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    // Runs callback on the control system's timer
    public class SOLNOTECTimer
    {
        private readonly CTimer _timer;

        // The first call comes after seconds, or at once when immediate; repeat calls it again every
        // seconds.
        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool immediate)
        {
            long period = seconds * 1000L;
            _timer = new CTimer(userSpecific => callback(), null, immediate ? 0 : period, repeat ? period : -1);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
