/*
 * Tracks whether the database answers. Start creates a timer that runs Poll at once and then every
 * interval. Each poll runs a trivial query through DataAccessComponentBase.DBSelectAdhoc, and any
 * exception from it counts as offline. The last known state is kept in mState, and OnStateChanged
 * fires only when a poll's result differs from it, so a database that stays down raises one event,
 * not one per poll.
 */
using System;
using System.Threading;

namespace Lanrator.Data
{
    /// <summary>
    /// Polls the database and raises OnStateChanged when it goes offline or comes back.
    /// </summary>
    public class DatabaseMonitor
    {
        public enum DatabaseStateEnum
        {
            Online,
            Offline
        }

        public delegate void DatabaseMonitorEventHandler(object sender, DatabaseMonitorEventArgs e);

        public event DatabaseMonitorEventHandler OnStateChanged;

        /// <summary>
        /// Starts as Online, so a first poll that succeeds raises nothing, while a first poll that
        /// fails raises Offline.
        /// </summary>
        private DatabaseStateEnum mState = DatabaseStateEnum.Online;
        private Timer mTimer;

        /// <summary>
        /// Starts polling every <paramref name="intervalMs"/> milliseconds; the database is taken to
        /// be online until a poll fails.
        /// </summary>
        public void Start(int intervalMs)
        {
            mTimer = new Timer(Poll, null, 0, intervalMs);
        }

        private void Poll(object state)
        {
            // Timer callbacks run on pool threads and can overlap when a query outlasts the
            // interval. A poll that finds another one still running is skipped rather than queued.
            if (!Monitor.TryEnter(this))
                return;
            try
            {
                DatabaseStateEnum newState = DatabaseStateEnum.Online;
                try
                {
                    DataAccessComponentBase.DBSelectAdhoc("SELECT 1");
                }
                catch (Exception)
                {
                    newState = DatabaseStateEnum.Offline;
                }

                if (newState != mState)
                {
                    mState = newState;
                    OnStateChanged?.Invoke(this, new DatabaseMonitorEventArgs(newState));
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }

    public class DatabaseMonitorEventArgs : EventArgs
    {
        public DatabaseMonitorEventArgs(DatabaseMonitor.DatabaseStateEnum newState)
        {
            NewState = newState;
        }

        public DatabaseMonitor.DatabaseStateEnum NewState { get; private set; }
    }
}
