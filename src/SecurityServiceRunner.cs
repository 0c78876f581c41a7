/*
 * Runs the security server. Run prepares the event log and caches, checks the license through
 * PLMLicenseManager, and opens the authentication and authorization WCF hosts. It then starts the
 * queue synchronizer, a process watcher and a database monitor, and blocks in a one-second polling
 * loop until mStopService is set. Stop sets that flag; it is called from the synchronizer's error
 * handler and when re-initialization after a watched process restart fails. On exit the license is
 * released if startup succeeded, and both hosts are closed.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Timers;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Lanrator.Data;


namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// This class hosts the authentication and authorization services.
    /// </summary>
    public class SecurityServiceRunner
    {
        internal const string mEventLogName = "Lanrator";
        internal const string mEventLogSourceName = "Lanrator Security Server";

        /// <summary>
        /// Licensed concurrent user count; it is also stored in GenericCache under
        /// ConcurrentUsersCount, and ResetCache writes the current value back after each flush.
        /// </summary>
        private int mConcurrentUsersCount = 0;
        /// <summary>
        /// Set by Stop or by a startup failure; Run's loop and IsRunning read it.
        /// </summary>
        bool mStopService = false;

        private AuthenticationService mAuthenticationServiceInstance = null;
        private DatabaseMonitor mDBMonitor = null;

    
        /// <summary>
        /// Empties the session, permission, role and logon caches but not GenericCache, so the
        /// license notification flags there survive. ConcurrentUsersCount is written again with the
        /// value currently held, which on the first run is still 0 until the license is read.
        /// </summary>
        void ResetCache()
        {
            CacheFactory.GetCacheManager("ActiveUserSessionCache").Flush();
            CacheFactory.GetCacheManager("ResolvedUserPermissionsCache").Flush();
            CacheFactory.GetCacheManager("ResolvedUserRolesCache").Flush();
            CacheFactory.GetCacheManager("LogonUserCache").Flush();
            CacheFactory.GetCacheManager("GenericCache").Add("ConcurrentUsersCount", mConcurrentUsersCount);

        }


        public void ReInit()
        {
            ResetCache();
        }


        public bool Run(bool bHostedInService)
        {
            bool bOK = true;
            ServiceHost authenticationServiceHost = null;
            ServiceHost authorizationServiceHost = null;

            try
            {

                Util.InitializeEventLogSource(mEventLogName, mEventLogSourceName);

                mDBMonitor = new DatabaseMonitor();
                mDBMonitor.OnStateChanged+=new DatabaseMonitor.DatabaseMonitorEventHandler(mDBMonitor_OnStateChanged);

                ResetCache();

                if (bHostedInService == true)
                {
                    //Sleep 6 seconds to make sure database is up. 
                    System.Threading.Thread.Sleep(6000);
                }

                // Read license for back compatibility.
                using (ILicenseManager manager = new PLMLicenseManager())
                {
                    // RequestLicense and GetConcurrentUsersCount share one manager, which the
                    // using block disposes before the hosts open; a refused license throws into
                    // the catch below, so no host is opened.
                    if (RequestLicense(manager) == false)
                        throw new System.Exception("Unable to obtain license for LanratorApplicationServer.");

                    mConcurrentUsersCount = GetConcurrentUsersCount(manager);
                }

                CacheFactory.GetCacheManager("GenericCache").Add("ConcurrentUsersCount", mConcurrentUsersCount);

                //Start authentication service. 
                mAuthenticationServiceInstance = new AuthenticationService();
                // Hosting a service object rather than a type makes WCF use that one instance for
                // every call, and the database monitor handler later sets IsDatabaseUp on it.
                authenticationServiceHost = new ServiceHost(mAuthenticationServiceInstance);
                authenticationServiceHost.Open();
                //Start authorization service. 
                authorizationServiceHost = new ServiceHost(typeof(AuthorizationService));
                authorizationServiceHost.Open();

                //Start authentication queue sync manager
                SynchronizationProcessor.ErrorHandler errorHandler = new SynchronizationProcessor.ErrorHandler(SyncProcessorErrorHandler);
                SynchronizationProcessor authSyncManager = new SynchronizationProcessor();
                authSyncManager.OnError += errorHandler;
                // A synchronizer error goes through SyncProcessorErrorHandler to Stop, which ends
                // the loop below.
                authSyncManager.Start();

                //Start SiteServer watcher for re-initializing after restart.
                ProcessWatcher watcher = new ProcessWatcher();
                watcher.ProcessStarted += new ProcessWatcher.ProcessWatcherEventHandler(InSiteServerWatcher_ProcessStarted);
                watcher.StartWatch("insiteproxyservice");

                System.Diagnostics.Trace.WriteLine("LanratorSecurityService WCF Host Running");
                System.Diagnostics.Trace.WriteLine("Default ports:");
                System.Diagnostics.Trace.WriteLine("IAuthenticationService: 2890");
                System.Diagnostics.Trace.WriteLine("IAuthorizationService: 2891");
                
                // The monitor starts only after mAuthenticationServiceInstance is assigned,
                // because its state-change handler dereferences that instance.
                mDBMonitor.Start(1000);
                
                // Run returns only after mStopService turns true.
                while (mStopService == false)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Service initialization failed due to the following error: {0}", ex.Message);
                Util.WriteEventLog(SecurityServiceRunner.mEventLogSourceName, errorMessage, true);
                mStopService = true;
                bOK = false;
            }
            finally
            {
                try
                {
                    // A fresh PLMLicenseManager is created for the release only when startup
                    // succeeded. A failed release is logged but keeps bOK true, while any
                    // exception here, including one from closing the hosts, makes Run return
                    // false.
                    if (bOK)
                    {
                        using (ILicenseManager manager = new PLMLicenseManager())
                        {
                            if (!ReleaseLicense(manager))
                            {
                                string errorMessage = string.Format("Software license could not be released, refresh license service manually...");
                                System.Diagnostics.Trace.WriteLine(errorMessage);
                                Util.WriteEventLog(SecurityServiceRunner.mEventLogSourceName, errorMessage, true);
                            }
                        }
                    }
                    
                    if (!bOK)
                    {
                        string errorMessage = string.Format("Service stopping due to errors...");
                        System.Diagnostics.Trace.WriteLine(errorMessage);
                        Util.WriteEventLog(SecurityServiceRunner.mEventLogSourceName, errorMessage, true);
                    }

                    if (authenticationServiceHost != null)
                        authenticationServiceHost.Close();
                    if (authorizationServiceHost != null)
                        authorizationServiceHost.Close();
                }
                catch (Exception)
                {
                    bOK = false;
                }
            }
            return bOK;
        }


        private void mDBMonitor_OnStateChanged(object sender, DatabaseMonitorEventArgs e)
        {
         
                // Any state other than Offline counts as the database being up.
                mAuthenticationServiceInstance.IsDatabaseUp = e.NewState != DatabaseMonitor.DatabaseStateEnum.Offline;
         
        }

        public void Stop(string message, bool bIsError)
        {
            mStopService = true;
            Util.WriteEventLog(SecurityServiceRunner.mEventLogSourceName, message, bIsError);
            System.Diagnostics.Trace.WriteLine(message);
            // Run checks the flag every second, so this three-second pause usually lets the loop
            // exit before Stop returns.
            System.Threading.Thread.Sleep(3000);
        }

        public bool IsRunning()
        {
            return !(mStopService);
        }

        private void SyncProcessorErrorHandler(string errorMessage)
        {

            string stopErrorMessage = string.Format("Service stopped due to the following error: {0}", errorMessage);
            this.Stop(stopErrorMessage, true);

        }
        /// <summary>
        /// When the watched process starts, ReInit flushes the caches; a failure there stops the
        /// whole service.
        /// </summary>
        private void InSiteServerWatcher_ProcessStarted(object sender, ProcessWatcherEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("InSite XML Server restarted. Reinitializing Security Server.");
            try
            {
                ReInit();
            }
            catch (Exception ex)
            {

                string stopErrorMessage = string.Format("Service stopped due to the following error: {0}", ex.Message);
                this.Stop(stopErrorMessage, true);

            }
        }

        //Concurrent Users check
        private int GetConcurrentUsersCount(ILicenseManager licenseManager)
        {
            // Also updates the field, so the value cached by Run and by ResetCache is this count.
            mConcurrentUsersCount = licenseManager.GetConcurrentUsersCount();

            System.Diagnostics.Trace.WriteLine(string.Format("Licensing Server Information - Concurrent Users: {0}", mConcurrentUsersCount.ToString()));

            return mConcurrentUsersCount;
        }

        // check for licensing service calls 
        private bool RequestLicense(ILicenseManager licenseManager)
        {
            long expDateCount = licenseManager.GetServerExpirationDays();

            // This exact value is checked before the general negative test, so it returns false
            // without the expired message being logged.
            if (expDateCount == -939519997) //This value is received only while working against 7.0 license server i.e. while Application/Fabric URL is specified in the License Setup window
            {
                return (false);
            }
            if (expDateCount < 0)
            {
                string errorMessage = "License for LanratorApplicationServer is expired, contact your licensing administrator.";
                System.Diagnostics.Trace.WriteLine(errorMessage);
                Util.WriteEventLog(SecurityServiceRunner.mEventLogSourceName, errorMessage, true);
                return (false);
            }

            // The feature itself is queried only after the expiry checks pass.
            return (licenseManager.RequestServerLicense());
        }

        private bool ReleaseLicense(ILicenseManager licenseManager)
        {
            bool bOK = true;
            try
            {
                if (licenseManager != null)
                    licenseManager.ReleaseServerLicense();
            }
            catch (Exception)
            {
                bOK = false;
            }
            return bOK;
        }
    }
}
