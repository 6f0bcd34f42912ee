/*
 * Wraps Device.StartTimer in a restartable timer whose Elapsed event fires on the UI thread. A run
 * counter tags each started loop so stale loops end themselves.
 */
using System;
using Xamarin.Forms;

namespace TALK
{
    // Raises Elapsed every given number of seconds on the UI thread, from Start until Stop.
    public class Timer
    {
        readonly TimeSpan interval;
        /// <summary>
        /// Counts starts; a loop stays alive only while its own number is the current one.
        /// </summary>
        int run;
        bool running;

        public Timer(int seconds)
        {
            interval = TimeSpan.FromSeconds(seconds);
        }

        public event EventHandler Elapsed;

        public void Start()
        {
            if (running) return;
            running = true;
            int thisRun = ++run;
            Device.StartTimer(interval, () =>
            {
                // Stop then Start before a tick makes run 2, so the old loop, holding 1, returns
                // false and exits, leaving one active loop.
                if (!running || thisRun != run) return false;
                Elapsed?.Invoke(this, EventArgs.Empty);
                // Re-checked after the handlers run because a handler may have called Stop.
                return running && thisRun == run;
            });
        }

        public void Stop()
        {
            running = false;
        }
    }
}
