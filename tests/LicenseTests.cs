/*
 * Tests the licence manager against the licence service TestSupport hosts, and its expiration
 * notifications. Each test gets a fresh manager with early and critical warning days set to 30 and
 * 5, and Dispose releases it. EnableEmail writes the settings and Site row that email needs, with
 * flags to leave pieces out; QueuedSubjects reads back what was put in EmailQueue. The
 * notification level reached is kept in SiteState.LicExpNotificationState, so one email is queued
 * per level.
 */
using System;
using Lanrator.Security.RBAC.Services;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Xunit;

namespace Lanrator.Security.Tests
{
    public class LicenseTests : TestSupport, IDisposable
    {
        private readonly PLMLicenseManager mManager;

        public LicenseTests()
        {
            StartLicenseService();
            mManager = new PLMLicenseManager();
            Setting("LicExpEarlyWarningDays", "30");
            Setting("LicExpCriticalWarningDays", "5");
        }

        public void Dispose()
        {
            mManager.Dispose();
        }

        /// <summary>
        /// Each false flag leaves out one piece. With site true and transport false, the Site row
        /// gets a NULL transport.
        /// </summary>
        private static void EnableEmail(bool recipients, bool site, bool transport, bool sender)
        {
            Setting("LicExpNotificationsEnabled", "Y");
            Setting("SiteId", "Main");
            if (recipients)
                Setting("LicExpEmailRecipients", "ops@example.com");
            if (site)
                Exec("INSERT INTO Site VALUES ('Main', @p0)", transport ? "SMTP1" : null);
            if (sender)
                Setting("LicExpEmailSender", "security@example.com");
        }

        private static string[] QueuedSubjects()
        {
            // Ordering by subject makes the asserts independent of queue order.
            System.Data.DataTable dt = Lanrator.Data.DataAccessComponentBase.DBSelectAdhoc("SELECT Subject FROM EmailQueue ORDER BY Subject");
            string[] subjects = new string[dt.Rows.Count];
            for (int i = 0; i < subjects.Length; i++)
                subjects[i] = dt.Rows[i][0].ToString();
            return subjects;
        }

        [Fact]
        public void TheRefusingLicenceServiceGrantsNothing()
        {
            // Nothing is granted, yet releasing still reports success.
            Assert.False(mManager.RequestServerLicense());
            Assert.False(mManager.RefreshServerLicense());
            Assert.Equal(0, mManager.GetConcurrentUsersCount());
            Assert.True(mManager.GetServerExpirationDays() < 0);
            Assert.True(mManager.ReleaseServerLicense());
        }

        [Fact]
        public void WithoutEmailOnlyTheMilestoneDaysAreLogged()
        {
            // Email is not enabled here; of these days, only 30, 10, 5 and 1 reach the event log.
            foreach (long days in new long[] { 30, 20, 10, 5, 3, 1 })
                mManager.CheckLicenseExpiration(days);

            foreach (long days in new long[] { 30, 10, 5, 1 })
                Assert.True(EventLogged("expires in " + days + " days."));
            Assert.False(EventLogged("expires in 20 days."));
            Assert.False(EventLogged("expires in 3 days."));
        }

        [Fact]
        public void EmailIsQueuedOncePerLevelAndTheStateIsKept()
        {
            EnableEmail(true, true, true, true);

            // Days 20 and 19 both fall in the early band (at most 30, above 5). Flushing
            // GenericCache before 18 shows the sent level is also read back from SiteState, so no
            // second early email is queued.
            mManager.CheckLicenseExpiration(20);
            mManager.CheckLicenseExpiration(19);
            CacheFactory.GetCacheManager("GenericCache").Flush();
            mManager.CheckLicenseExpiration(18);
            Assert.Equal(new[] { "License Expiration - Early Warning" }, QueuedSubjects());
            Assert.Equal(1, Scalar("SELECT LicExpNotificationState FROM SiteState"));

            // At 3 days, within the critical 5, a second email goes out through the Site's SMTP1
            // transport.
            mManager.CheckLicenseExpiration(3);
            Assert.Equal(new[] { "License Expiration - Critical Warning", "License Expiration - Early Warning" }, QueuedSubjects());
            Assert.Equal("SMTP1", Scalar("SELECT DISTINCT SMTPTransportId FROM EmailQueue"));

            // At 60 days, beyond the early window, the state resets to 0.
            mManager.CheckLicenseExpiration(60);
            Assert.Equal(0, Scalar("SELECT LicExpNotificationState FROM SiteState"));
        }

        [Fact]
        public void AnExpiredLicenceIsNotifiedThenThrown()
        {
            EnableEmail(true, true, true, true);

            // An expired licence queues its own email and sets state 3 before the exception is
            // thrown.
            Exception error = Assert.Throws<Exception>(() => mManager.CheckLicenseExpiration(-1));

            Assert.Equal("License for application_server is expired, contact your licensing administrator", error.Message);
            Assert.Equal(new[] { "License Expiration" }, QueuedSubjects());
            Assert.Equal(3, Scalar("SELECT LicExpNotificationState FROM SiteState"));
        }

        /// <summary>
        /// A missing recipient list or sender gives "Invalid Configuration", a missing Site row and
        /// a NULL transport give their own messages, and in every case nothing is queued and the
        /// warning is logged instead.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, true, "Invalid Configuration")]
        [InlineData(true, false, false, true, "Site instance is missing")]
        [InlineData(true, true, false, true, "EmailTransport is missing in the Site configuration")]
        [InlineData(true, true, true, false, "Invalid Configuration")]
        public void EmailConfigurationErrorsFallBackToTheEventLog(bool recipients, bool site, bool transport, bool sender, string error)
        {
            EnableEmail(recipients, site, transport, sender);

            mManager.CheckLicenseExpiration(20);

            Assert.Empty(QueuedSubjects());
            Assert.True(EventLogged("License Expiration Notification Configuration Error - " + error));
            Assert.True(EventLogged("expires in 20 days!"));
        }
    }
}
