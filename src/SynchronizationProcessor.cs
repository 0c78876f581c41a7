using System;
using System.Threading;
using System.Diagnostics;

using Lanrator.Data;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// Facilitates invoking of the background processes for:
    /// 1. Processing the Security Server cache refresh requests (if any).
    /// 2. Timing out idle user sessions.
    /// 3. Cleanup of the Security Server cache refresh requests table.
    /// 4. Refresh and monitor License Server for license expiration.
    /// </summary>
    public class SynchronizationProcessor
    {
        /// <summary>
        /// Delegate type to delegate to, in case of any errors.
        /// Presumably, one can act on these errors internally (at Security Server) by sending notifications, etc.
        /// </summary>
        /// <param name="errMsg">specific error message</param>
        public delegate void ErrorHandler(string errMsg);

        /// <summary>
        /// Cache refresh requests polling interval in seconds.
        /// </summary>
        private const int CacheRefreshInterval = 10;
        
        /// <summary>
        /// Idle user sessions polling interval in seconds.
        /// </summary>
        private const int IdleSessionInterval = 60;

        /// <summary>
        /// SecurityCacheRefreshRequest cleanup polling interval in seconds.
        /// </summary>
        private const int CacheRefreshCleanupInterval = 86400;  // one day is 3600 (an hour) X 24

        /// <summary>
        /// CheckLicenseExpiration interval in seconds.
        /// </summary>
        private const int LicenseExpCheckInterval = 86400;  // 1 day is 3600 (an hour) X 24
        
        /// <summary>
        /// Set only by Stop and never cleared. Each loop checks it before every pass, so a running
        /// thread finishes its current pass and sleep before it exits.
        /// </summary>
        private bool mStop;
        /// <summary>
        /// Holds the latest license error text that Stop passes to OnError.
        /// </summary>
        private string mErrorMessage;

        /// <summary>
        /// Occurs when error encountered.
        /// </summary>
        public event ErrorHandler OnError;
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public SynchronizationProcessor()
        {
        }
        
        /// <summary>
        /// Starts the individual threads that invoke the periodic monitoring and refresh processing.
        /// </summary>
        public void Start()
        {
            // Each task runs on its own thread, so a slow or failing task does not delay the
            // others. IsBackground lets the process exit without waiting for these loops.
            Thread refreshCachesThread = new Thread(RefreshCache);
            refreshCachesThread.IsBackground = true;
            refreshCachesThread.Start();

            Thread timeoutIdleSessionsThread = new Thread(TimeoutIdleSessions);
            timeoutIdleSessionsThread.IsBackground = true;
            timeoutIdleSessionsThread.Start();

            Thread cleanupCacheRefreshRequestsThread = new Thread(CleanupCacheRefreshRequests);
            cleanupCacheRefreshRequestsThread.IsBackground = true;
            cleanupCacheRefreshRequestsThread.Start();

            Thread checkLicenseExpirationThread = new Thread(CheckLicenseExpiration);
            checkLicenseExpirationThread.IsBackground = true;
            checkLicenseExpirationThread.Start();
        }

        /// <summary>
        /// Sets the flag that stops the individual threads and not re-iterate the processing.
        /// </summary>
        private void Stop()
        {
            // This is reached only when license initialization fails. It halts all four loops, not
            // just licensing.
            mStop = true;
            OnError(mErrorMessage);
        }

        /// <summary>
        /// Method to host the cache refresh request processing thread - the SecurityServers.ProcessCacheRefreshRequests.
        /// </summary>
        private void RefreshCache()
        {
            // Initialize runs outside the loop's try, so an exception here ends this thread with
            // no retry.
            SecurityServers.Initialize();

            while (!mStop)
            {
                try
                {
                    SecurityServers.ProcessCacheRefreshRequests();
                }
                catch (ThreadAbortException ex)
                {
                    // An abort during shutdown is expected and not traced. In both cases the
                    // thread leaves the loop.
                    if (!mStop)
                    {
                        Trace.WriteLine("Cache Refresh Requests processing thread was aborted: " + ex.Message);
                    }
                    
                    break;
                }
                catch (Exception ex)
                {
                    // Other errors are traced and retried on the next pass, 10 seconds later.
                    Trace.WriteLine("Exception during processing of Cache Refresh Requests: " + ex.Message);
                }

                // The intervals are in seconds. For example, 10 × 1000 gives 10,000 ms.
                Thread.Sleep(CacheRefreshInterval * 1000);
            }
        }

        /// <summary>
        /// Method to host the idle user sessions timeout thread - the UserSession.TimeoutIdleSessions.
        /// </summary>
        private void TimeoutIdleSessions()
        {
            while (!mStop)
            {
                try
                {
                    UserSession.TimeoutIdleSessions();
                }
                catch (ThreadAbortException ex)
                {
                    if (!mStop)
                    {
                        Trace.WriteLine("Timeout idle sessions thread was aborted: " + ex.Message);
                    }

                    break;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Exception during timing out idle sessions: " + ex.Message);
                }

                Thread.Sleep(IdleSessionInterval * 1000);
            }
        }

        /// <summary>
        /// Method to host the cleanup cache refresh requests thread - the SecurityCacheRefreshRequest.CleanOld.
        /// </summary>
        private void CleanupCacheRefreshRequests()
        {
            while (!mStop)
            {
                try
                {
                    new SecurityCacheRefreshRequest().CleanOld();
                }
                catch (ThreadAbortException ex)
                {
                    if (!mStop)
                    {
                        Trace.WriteLine("Cleanup thread for Cache Refresh Requests was aborted: " + ex.Message);
                    }

                    break;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Exception during cleanup of Cache Refresh Requests: " + ex.Message);
                }

                // 86,400 × 1000 = 86,400,000 ms, which still fits in an int.
                Thread.Sleep(CacheRefreshCleanupInterval * 1000);
            }
        }

        /// <summary>
        /// Method to host the timer thread for CheckLicenseExpiration checking.
        /// </summary>
        private void CheckLicenseExpiration()
        {
            // If initialization failed, mStop is already true and the loop below never runs.
            long expiryDays = InitializeLicenseManager();

            while (!mStop)
            {
                ILicenseManager licManager = null;

                try
                {
                    // A fresh license manager is created for each pass and disposed in finally, so
                    // no instance is kept across the one-day sleep.
                    licManager = new PLMLicenseManager();
                    expiryDays = licManager.GetServerExpirationDays();
                    Trace.WriteLine(string.Format("Licensing Server Information - Expiration Days: {0}", expiryDays.ToString()));

                    licManager.CheckLicenseExpiration(expiryDays);
                }
                catch (ThreadAbortException ex)
                {
                    // There is no break here. ThreadAbortException is raised again when the catch
                    // ends, so the thread still stops.
                    if (!mStop)
                    {
                        Trace.WriteLine("Thread for License Management was aborted: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Failures after startup are logged but do not call Stop, so the check runs
                    // again a day later.
                    mErrorMessage = string.Format("License Management Error: {0}", ex.Message);
                    Trace.WriteLine("  CheckLicenseExpiration - " + mErrorMessage);

                    Util.WriteEventLog("Lanrator Security Server", "License for LanratorApplicationServer is expired, contact your licensing administrator.", true);
                }
                finally
                {
                    if (licManager != null)
	                {
	                    licManager.Dispose();
	                }
                }

                Thread.Sleep(LicenseExpCheckInterval * 1000);
            }
        }

        /// <summary>
        /// Initialize call to PLM - Request license of SecurityServer
        /// </summary>
        /// <returns>server license expiration days</returns>
        private long InitializeLicenseManager()
        {
            ILicenseManager licManager = null;
            // Returns 0 when the license manager cannot be created or queried.
            long expiryDays = 0;

            try
            {
                licManager = new PLMLicenseManager();
                expiryDays = licManager.GetServerExpirationDays();
            }
            catch (ThreadAbortException ex)
            {
                if (!mStop)
                {
                    Trace.WriteLine("Thread for License Management was aborted: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                mErrorMessage = string.Format("License Management Error: {0}", ex.Message);
                Trace.WriteLine("  InitializeLicenseManager - " + mErrorMessage);
                // A failure at startup stops every background loop, not only license checking.
                Stop();
            }
            finally
            {
                if (licManager != null)
                {
                    licManager.Dispose();
                }
            }
            
            return expiryDays;
        }
    }
}
