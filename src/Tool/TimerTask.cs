using System;
using System.Threading;

namespace Tool
{
    /// <summary>
    /// Runs an action once after a delay, off the caller's thread
    /// </summary>
    public class TimerTask
    {
        private readonly object locker = new object();
        private Timer timer;
        private bool cancelled;

        /// <summary>
        /// Run the action once after the time
        /// </summary>
        /// <param name="action">action to run</param>
        /// <param name="time">delay in ms</param>
        public void Run(Action action, int time)
        {
            lock (locker)
            {
                timer = new Timer(state => action(), null, time, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Restart the delay from now
        /// </summary>
        /// <param name="time">delay in ms</param>
        public void SetNewTrigTime(int time)
        {
            lock (locker)
            {
                if (!cancelled && timer != null)
                {
                    timer.Change(time, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Stop it for good
        /// </summary>
        public void Cancel()
        {
            lock (locker)
            {
                cancelled = true;
                timer?.Dispose();
            }
        }
    }
}
