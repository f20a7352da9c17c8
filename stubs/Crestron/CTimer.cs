// Stand-in for Crestron's SimplSharp library, which no package registry serves: only the
// control system's timer that SOLNOTECTimer runs on, built on .NET's own timer.
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallbackFunction(object userSpecific);

    public class CTimer
    {
        private readonly Timer _timer;

        // Calls callback after dueTime milliseconds, then every repeatPeriod milliseconds; a
        // negative repeatPeriod calls it once. Each call runs on a thread of its own, as on the
        // control system, so a callback that waits does not hold up .NET's shared pool.
        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(state => new Thread(() => callback(state)) { IsBackground = true }.Start(),
                userSpecific, dueTime, repeatPeriod < 0 ? Timeout.Infinite : repeatPeriod);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
