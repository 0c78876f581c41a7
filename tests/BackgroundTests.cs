/*
 * Exercises the server's background work against the shared database and caches: the
 * synchronization processor's passes, the idle-session timeout, the database monitor and the
 * process watcher that reinitializes the runner. Each test builds its state through the
 * TestSupport helpers, starts the component and then polls with WaitFor, because the work happens
 * on other threads or in other processes. Sessions exist either only in the table or also in the
 * session cache. Their cache access times are set through the cache's private state, so idle
 * periods can be faked without waiting. Two tests stop the database service or start a copied
 * program, so the host must allow those commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Lanrator.Data;
using Lanrator.Security.RBAC.Services;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Xunit;

namespace Lanrator.Security.Tests
{
    public class BackgroundTests : TestSupport
    {
        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about ten seconds), then returns one last
        /// evaluation, so a condition that turns true during the final sleep still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// Runs the command without the shell and blocks until it exits; the exit code is not
        /// checked, so a failed command only shows up in the test's later waits.
        /// </summary>
        private static void RunCommand(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        [Fact]
        public void TheProcessorRunsEachPassAndReportsTheExpiredLicenceButStopsWithoutALicenceService()
        {
            StartLicenseService();
            // The first request is backdated three days and the second takes the table's defaults;
            // the later asserts expect only the recent 'alice' request to survive a pass.
            Exec("INSERT INTO SecurityCacheRefreshRequest (EntityName, EntityType, CreatedDate, CreatedDateGMT) VALUES ('bob', 1, @p0, @p1)", DateTime.Now.AddDays(-3), DateTime.UtcNow.AddDays(-3));
            Exec("INSERT INTO SecurityCacheRefreshRequest (EntityName, EntityType) VALUES ('alice', 1)");
            // With the default timeout of 30 minutes, a session idle for two hours ends and one
            // idle for 29 minutes stays.
            string idle = TableSession("ALICE", 120).ActiveUserSessionId, recent = TableSession("CAROL", 29).ActiveUserSessionId;
            List<string> errors = new List<string>();
            // Every OnError message lands in errors, which the second processor below shares.
            SynchronizationProcessor processor = new SynchronizationProcessor();
            processor.OnError += errors.Add;

            processor.Start();

            // StartLicenseService hosts a licence service that grants nothing, so the processor's
            // licence pass logs the licence as expired.
            Assert.True(WaitFor(() => EventLogged("License for LanratorApplicationServer is expired, contact your licensing administrator.")));
            // The pass is finished with the requests once this host's SecurityServers row records
            // the newest request id.
            Assert.True(WaitFor(() => Scalar("SELECT MAX(SecurityCacheRefreshRequestId) FROM SecurityCacheRefreshRequest").Equals(LastUpdateCacheId())));
            Assert.True(WaitFor(() => Scalar("SELECT COUNT(*) FROM SecurityCacheRefreshRequest").Equals(1L)));
            Assert.Equal("alice", Scalar("SELECT EntityName FROM SecurityCacheRefreshRequest"));
            Assert.True(WaitFor(() => Scalar("SELECT COUNT(*) FROM ActiveUserSession WHERE ActiveUserSessionId = @p0", idle).Equals(0L)));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ActiveUserSession WHERE ActiveUserSessionId = @p0", recent));
            Assert.Empty(errors);

            // With the host closed, the licence call itself fails. The new processor then reports
            // exactly one error with the licence-management prefix instead of the expiry message.
            StopLicenseService();
            SynchronizationProcessor unlicensed = new SynchronizationProcessor();
            unlicensed.OnError += errors.Add;
            unlicensed.Start();
            Assert.True(WaitFor(() => errors.Count == 1));
            Assert.StartsWith("License Management Error: ", errors[0]);
        }

        /// <summary>
        /// A session only in the table, last used the given minutes ago.
        /// </summary>
        private static ActiveUserSession TableSession(string user, int minutesAgo)
        {
            ActiveUserSession session = new ActiveUserSession { UserName = user, UserDomain = Domain, ApplicationName = "DESIGNER", LastActivityDate = DateTime.Now.AddMinutes(-minutesAgo) };
            session.DBInsert();
            return session;
        }

        /// <summary>
        /// The public CacheManager API returns only stored values. Reflection on the private
        /// "realCache" field reaches the CacheItem itself, whose access time can then be changed.
        /// </summary>
        private static CacheItem SessionItem(string key)
        {
            CacheManager manager = CacheFactory.GetCacheManager("ActiveUserSessionCache");
            Cache cache = (Cache)typeof(CacheManager).GetField("realCache", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            return (CacheItem)cache.CurrentCacheState[key];
        }

        /// <summary>
        /// A cached session last used in the cache and in the table the given minutes ago.
        /// </summary>
        private static ActiveUserSession CachedSession(string user, int cacheMinutesAgo, int tableMinutesAgo)
        {
            // GetSession loads the session into the cache under its id and its CacheKeyName. The
            // UPDATE then writes the insert-time dates back, so the table still shows
            // tableMinutesAgo whatever loading wrote. Finally both cache entries get the cache
            // age.
            ActiveUserSession session = TableSession(user, tableMinutesAgo);
            UserSession.GetSession(session.ActiveUserSessionId);
            Exec("UPDATE ActiveUserSession SET LastActivityDate = @p0, LastActivityDateGMT = @p1 WHERE ActiveUserSessionId = @p2", session.LastActivityDate, session.LastActivityDateGMT, session.ActiveUserSessionId);
            SessionItem(session.ActiveUserSessionId).SetLastAccessedTime(DateTime.Now.AddMinutes(-cacheMinutesAgo));
            SessionItem(session.CacheKeyName).SetLastAccessedTime(DateTime.Now.AddMinutes(-cacheMinutesAgo));
            return session;
        }

        private static DateTime TableActivity(ActiveUserSession session)
        {
            // The GMT column is read, so callers compare it with DateTime.UtcNow.
            return (DateTime)Scalar("SELECT LastActivityDateGMT FROM ActiveUserSession WHERE ActiveUserSessionId = @p0", session.ActiveUserSessionId);
        }

        [Fact]
        public void TimeoutIdleSessionsDropsIdleSessionsAndSyncsActivityWithTheTable()
        {
            // ALICE is old in both places, CAROL is fresh in the cache but ten minutes old in the
            // table, BOB is cached but deleted from the table below, and DAVE is old in the cache
            // but touched one minute ago in the table.
            ActiveUserSession idle = CachedSession("ALICE", 29, 29);
            ActiveUserSession active = CachedSession("CAROL", 0, 10);
            ActiveUserSession missing = CachedSession("BOB", 0, 0);
            ActiveUserSession staleCache = CachedSession("DAVE", 29, 1);
            Exec("DELETE FROM ActiveUserSession WHERE ActiveUserSessionId = @p0", missing.ActiveUserSessionId);

            UserSession.TimeoutIdleSessions();

            CacheManager cache = CacheFactory.GetCacheManager("ActiveUserSessionCache");
            Assert.False(cache.Contains(idle.ActiveUserSessionId) || cache.Contains(idle.CacheKeyName));
            Assert.True(cache.Contains(active.CacheKeyName) && cache.Contains(staleCache.CacheKeyName));
            // CAROL's fresh cache activity is written to the table, landing within the last
            // minute.
            Assert.InRange(TableActivity(active), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // BOB's row was deleted, yet it can be read by id afterwards, so the pass writes the
            // cached session back.
            Assert.Equal("BOB", new ActiveUserSession(missing.ActiveUserSessionId).UserName);
            // DAVE's cache access time takes the table's value of one minute ago, which falls
            // inside the two-minute range.
            Assert.InRange(SessionItem(staleCache.ActiveUserSessionId).LastAccessedTime, DateTime.Now.AddMinutes(-2), DateTime.Now);
        }

        [Fact]
        public void TheDatabaseMonitorReportsOfflineAndOnlineAgain()
        {
            List<DatabaseMonitor.DatabaseStateEnum> states = new List<DatabaseMonitor.DatabaseStateEnum>();
            DatabaseMonitor monitor = new DatabaseMonitor();
            // Each state change adds its new state, so one stop and one start must give exactly
            // Offline then Online.
            monitor.OnStateChanged += (sender, e) => states.Add(e.NewState);
            monitor.Start(200);
            try
            {
                RunCommand("service", "postgresql stop");
                Assert.True(WaitFor(() => states.Count == 1));
                RunCommand("service", "postgresql start");
                Assert.True(WaitFor(() => states.Count == 2));
            }
            finally
            {
                // Restarting in finally leaves a running database for later tests even when an
                // assert failed. ClearAllPools drops pooled Npgsql connections that the stop
                // broke.
                RunCommand("service", "postgresql start");
                Npgsql.NpgsqlConnection.ClearAllPools();
            }
            Assert.Equal(new[] { DatabaseMonitor.DatabaseStateEnum.Offline, DatabaseMonitor.DatabaseStateEnum.Online }, states.ToArray());
        }

        [Fact]
        public void ARestartedProxyServiceResetsTheCaches()
        {
            // A copy of /bin/sleep under the watched name gives a real process with that name;
            // "sleep 3" keeps it alive long enough to be seen.
            string program = Path.Combine(Path.GetTempPath(), "watch", "insiteproxyservice");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.Copy("/bin/sleep", program, true);
            SecurityServiceRunner runner = new SecurityServiceRunner();
            ProcessWatcher watcher = new ProcessWatcher();
            // Each detected start calls ReInit, which is expected to flush LogonUserCache and
            // reset ConcurrentUsersCount from TestSupport's 5 to 0.
            watcher.ProcessStarted += (sender, e) => runner.ReInit();
            watcher.StartWatch("insiteproxyservice");
            CacheFactory.GetCacheManager("LogonUserCache").Add("user", "item");

            using (Process proxy = Process.Start(program, "3"))
                Assert.True(WaitFor(() => !CacheFactory.GetCacheManager("LogonUserCache").Contains("user")));

            Assert.Equal(0, CacheFactory.GetCacheManager("GenericCache").GetData("ConcurrentUsersCount"));
        }
    }
}
