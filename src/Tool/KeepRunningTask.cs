using System;
using System.Threading.Tasks;

namespace Tool
{
    /// <summary>
    /// Runs an action again and again, off the caller's thread
    /// </summary>
    public class KeepRunningTask
    {
        /// <summary>
        /// True once stopped
        /// </summary>
        public bool cancelled;

        /// <summary>
        /// Run the action every interval until stopped
        /// </summary>
        /// <param name="action">action to run</param>
        /// <param name="interval">interval in ms</param>
        /// <param name="runNow">also run it once straight away</param>
        public void Run(Action action, int interval, bool runNow)
        {
            Task.Run(async () =>
            {
                if (runNow && !cancelled)
                {
                    action();
                }
                while (true)
                {
                    await Task.Delay(interval);
                    if (cancelled)
                    {
                        break;
                    }
                    action();
                }
            });
        }

        /// <summary>
        /// Stop running
        /// </summary>
        public void Stop()
        {
            cancelled = true;
        }
    }
}
