/*
 * Watches for new processes with a given name by polling. StartWatch records the ids running now,
 * then a timer compares the current ids with the previous set every second. Any id not seen before
 * raises ProcessStarted once for that poll, however many new ids appeared, and the current set
 * then becomes the new baseline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Lanrator.Data
{
    /// <summary>
    /// Raises ProcessStarted each time a new process of the watched name appears.
    /// </summary>
    public class ProcessWatcher
    {
        private const int kPollIntervalMs = 1000;

        public delegate void ProcessWatcherEventHandler(object sender, ProcessWatcherEventArgs e);

        public event ProcessWatcherEventHandler ProcessStarted;

        private string mProcessName;
        private HashSet<int> mKnownProcessIds;
        private Timer mTimer;

        /// <summary>
        /// Starts watching; processes already running do not raise the event.
        /// </summary>
        public void StartWatch(string processName)
        {
            mProcessName = processName;
            // The baseline is taken before the timer exists, and the timer's first callback waits
            // a full interval.
            mKnownProcessIds = GetProcessIds();
            mTimer = new Timer(Poll, null, kPollIntervalMs, kPollIntervalMs);
        }

        private HashSet<int> GetProcessIds()
        {
            return new HashSet<int>(Process.GetProcessesByName(mProcessName).Select(p => p.Id));
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(this))
                return;
            try
            {
                HashSet<int> current = GetProcessIds();
                // For example, with known ids {10, 12} and current ids {12, 15}, 15 is new, so the
                // event fires. The exit of 10 alone would not raise it.
                bool started = current.Any(id => !mKnownProcessIds.Contains(id));
                mKnownProcessIds = current;
                if (started)
                    ProcessStarted?.Invoke(this, new ProcessWatcherEventArgs());
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }

    public class ProcessWatcherEventArgs : EventArgs
    {
    }
}
