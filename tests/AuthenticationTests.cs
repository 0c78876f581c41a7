/*
 * Tests the authentication service against the directory file in both AD and LDAP modes. Each test
 * picks the directory type through Setting, builds a service and logs in with passwords passed
 * through Encrypt. It then checks the returned ResultStatus, the session id and the
 * ActiveUserSession rows read back with Scalar. Covered are session reuse, the XML-client domain
 * fallback, password-expiry warnings, validation, re-authentication, impersonation and logout. So
 * are failure codes with their InSiteLabel text, the concurrent-user limit, a database marked
 * down, the logon cache and a client over net.tcp.
 */
using System;
using System.ServiceModel;
using Lanrator.Security.RBAC.Interfaces;
using Lanrator.Security.RBAC.Services;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Win32;
using Xunit;

namespace Lanrator.Security.Tests
{
    public class AuthenticationTests : TestSupport
    {
        /// <summary>
        /// Every password handed to the service in these tests goes through Encrypt first; plain
        /// text is only written into the expected data.
        /// </summary>
        private static readonly string AlicePassword = Encrypt("Secret1");

        /// <summary>
        /// The service as SecurityServiceRunner creates it, on the given directory type.
        /// </summary>
        private static AuthenticationService Service(string authenticationType)
        {
            Setting("AuthenticationType", authenticationType);
            Setting("LDAPOrgUnit", "dc=LANRATOR");
            return new AuthenticationService();
        }

        /// <summary>
        /// Counts every session row, so the exact counts asserted below (1 after two logins, 0
        /// after a failure or logout) depend on the table starting empty for each test; PostgreSQL
        /// returns COUNT as a 64-bit value, hence the conversion.
        /// </summary>
        private static int SessionCount()
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM ActiveUserSession"));
        }

        [Theory]
        [InlineData("AD")]
        [InlineData("LDAP")]
        public void LoginReusesTheUnknownApplicationSession(string authenticationType)
        {
            AuthenticationService service = Service(authenticationType);
            string first = null, second = null;

            // Both logins give no application name, and separate ref variables catch each returned
            // id.
            Assert.True(service.Login(Domain, "alice", AlicePassword, ref first).IsSuccess);
            Assert.True(service.Login(Domain, "alice", AlicePassword, ref second).IsSuccess);

            // Equal ids with a single row show that a second login of the same user is given the
            // existing session rather than a new one, recorded under UNKNOWN APPLICATION.
            Assert.Equal(first, second);
            Assert.Equal("UNKNOWN APPLICATION", Scalar("SELECT ApplicationName FROM ActiveUserSession"));
            Assert.Equal(1, SessionCount());
        }

        [Fact]
        public void LoginFromXmlClientTakesTheDomainFromEmployeeElseTheRegistry()
        {
            AuthenticationService service = Service("AD");
            // Writing under HKEY_LOCAL_MACHINE needs administrator rights; this value is the
            // registry fallback the test name describes, and carol's session is expected to end up
            // in this domain.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lanrator"))
                key.SetValue("DefaultDomain", Domain);
            string aliceSession = null, carolSession = null;

            Assert.True(service.LoginFromXMLClient("alice", AlicePassword, ref aliceSession).IsSuccess);
            Assert.True(service.LoginFromXMLClient("carol", Encrypt("Secret3"), ref carolSession).IsSuccess);

            Assert.Equal(Domain, new ActiveUserSession(carolSession).UserDomain);
            // Sessions opened this way are recorded under the application name XML CLIENT.
            Assert.Equal("XML CLIENT", new ActiveUserSession(aliceSession).ApplicationName);
        }

        /// <summary>
        /// A password set 40 days ago leaves 1 day, inside the warning; 10 days ago is outside it
        /// and gives -1, as does 0x10200, whose 0x10000 bit UserPrincipal reads as
        /// PasswordNeverExpires.
        /// </summary>
        [Theory]
        [InlineData("AD", 40, 0x200, 1)]
        [InlineData("LDAP", 40, 0x200, 1)]
        [InlineData("AD", 10, 0x200, -1)]
        [InlineData("LDAP", 10, 0x200, -1)]
        [InlineData("AD", 40, 0x10200, -1)]
        [InlineData("LDAP", 40, 0x10200, -1)]
        public void LoginWithPasswordExpirationGivesTheDaysLeftWithinTheWarning(string authenticationType, int daysAgo, int accountControl, int expected)
        {
            WriteDirectory(daysAgo, accountControl);
            AuthenticationService service = Service(authenticationType);
            string session = null;
            // Starting at 99 shows that the call overwrote the value in every case, the -1 results
            // included.
            int daysRemaining = 99;

            Assert.True(service.LoginWithPasswordExpiration(Domain, "alice", AlicePassword, "Designer", ref session, ref daysRemaining).IsSuccess);

            Assert.Equal(expected, daysRemaining);
            // The application name is stored upper-cased: Designer becomes DESIGNER.
            Assert.Equal("DESIGNER", new ActiveUserSession(session).ApplicationName);
        }

        [Fact]
        public void SessionsAreValidatedReAuthenticatedUsedForImpersonationAndLoggedOut()
        {
            AuthenticationService service = Service("AD");
            string session = null;
            Assert.True(service.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref session).IsSuccess);

            Assert.True(service.ValidateSession(session).IsSuccess);
            Assert.True(service.ReAuthenticatePassword(session, "alice", AlicePassword).IsSuccess);
            // A wrong password fails, and so does carol's correct one, so re-authentication has to
            // be by the session's own user with that user's password.
            Assert.False(service.ReAuthenticatePassword(session, "alice", Encrypt("wrong")).IsSuccess);
            Assert.False(service.ReAuthenticatePassword(session, "carol", Encrypt("Secret3")).IsSuccess);
            // Impersonation checks the impersonated user's password: carol's right password
            // passes, a wrong one fails.
            Assert.True(service.AuthenticateImpersonator(session, "alice", Domain, "carol", Encrypt("Secret3")).IsSuccess);
            Assert.False(service.AuthenticateImpersonator(session, "alice", Domain, "carol", Encrypt("wrong")).IsSuccess);
            // The session's cache key by name is no session id.
            string nameKey = ActiveUserSession.GetCacheKeyName("alice", Domain, "Designer");
            // Logging out with that key must leave the real session valid, as the next two lines
            // check.
            Assert.False(service.ValidateSession(nameKey).IsSuccess);
            service.Logout(nameKey);
            Assert.True(service.ValidateSession(session).IsSuccess);

            // After logout the row is gone and every session-based call below fails.
            Assert.True(service.Logout(session).IsSuccess);
            Assert.Equal(0, SessionCount());
            Assert.False(service.ValidateSession(session).IsSuccess);
            Assert.False(service.ReAuthenticatePassword(session, "alice", AlicePassword).IsSuccess);
            Assert.False(service.AuthenticateImpersonator(session, "alice", Domain, "carol", Encrypt("Secret3")).IsSuccess);
        }

        [Theory]
        [InlineData("AD", "", "alice", "Secret1", 3080193)]
        [InlineData("AD", Domain, "alice", "wrong", 3080193)]
        [InlineData("LDAP", Domain, "alice", "wrong", 3080193)]
        [InlineData("AD", Domain, "bob", "Secret2", 13500932)]
        public void LoginFailuresCarryTheirLabel(string authenticationType, string domain, string user, string password, int code)
        {
            AuthenticationService service = Service(authenticationType);
            string session = null;

            // An empty domain, a wrong password in either mode, and bob's correct password all
            // fail; bob's case carries the other code, 13500932.
            ResultStatus result = service.LoginFromClient(domain, user, Encrypt(password), "Designer", ref session);

            Assert.False(result.IsSuccess);
            Assert.Equal(code, result.ExceptionData.Code);
            // The message is the label text stored for the code in InSiteLabel.
            Assert.Equal(Scalar("SELECT LabelText FROM InSiteLabel WHERE LabelId = @p0", code), result.Message);
            // A failed login leaves the session id null and writes no session row.
            Assert.Null(session);
            Assert.Equal(0, SessionCount());
        }

        [Fact]
        public void TheLicensedUserCountLimitsSessions()
        {
            // A count of 1 under ConcurrentUsersCount in GenericCache allows one session, so
            // alice's login succeeds and carol's, the second, is refused with code 3080207, the
            // limit in brackets, and an event log entry.
            CacheFactory.GetCacheManager("GenericCache").Add("ConcurrentUsersCount", 1);
            AuthenticationService service = Service("AD");
            string first = null, second = null;
            Assert.True(service.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref first).IsSuccess);

            ResultStatus result = service.LoginFromClient(Domain, "carol", Encrypt("Secret3"), "Designer", ref second);

            Assert.False(result.IsSuccess);
            Assert.Equal(3080207, result.ExceptionData.Code);
            Assert.Equal("Login failed: the concurrent user limit [1] has been reached.", result.Message);
            Assert.True(EventLogged(result.Message));
        }

        [Fact]
        public void ADatabaseMarkedDownRefusesLoginAndValidation()
        {
            AuthenticationService service = Service("AD");
            string session = null;
            int days = 0;
            Assert.True(service.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref session).IsSuccess);
            // Flipping the flag after a successful login makes both a new login and validation of
            // the existing session fail with the same description.
            service.IsDatabaseUp = false;

            ResultStatus login = service.LoginWithPasswordExpiration(Domain, "alice", AlicePassword, "Designer", ref session, ref days);
            ResultStatus validation = service.ValidateSession(session);

            Assert.Equal("Database is down. Please try again later.", login.ExceptionData.Description);
            Assert.False(validation.IsSuccess);
            Assert.Equal("Database is down. Please try again later.", validation.ExceptionData.Description);
        }

        [Fact]
        public void TheLogonCacheAcceptsTheCachedPasswordUntilAnotherOneFails()
        {
            Setting("LogonCacheEnabled", "Y");
            AuthenticationService service = Service("AD");
            string session = null;
            Assert.True(service.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref session).IsSuccess);
            // Replaces directory.ldif with the domain entry alone, leaving no user entries, so the
            // next successful login can only come from the logon cache.
            System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.ldif"), "dn: dc=LANRATOR\ndc: LANRATOR\n");

            Assert.True(service.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref session).IsSuccess);
            // A different password fails; after that even the password that was cached is refused,
            // as the test name says.
            Assert.False(service.LoginFromClient(Domain, "alice", Encrypt("Other1"), "Designer", ref session).IsSuccess);
            Assert.False(service.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref session).IsSuccess);
        }

        [Fact]
        public void AClientLogsInOverNetTcp()
        {
            // Hosting an instance rather than a type needs the service to run as a single instance
            // in WCF; the endpoints come from configuration.
            ServiceHost host = new ServiceHost(Service("AD"));
            host.Open();
            try
            {
                // The client endpoint is read from configuration under the name
                // AuthenticationService.
                ChannelFactory<IAuthenticationService> factory = new ChannelFactory<IAuthenticationService>("AuthenticationService");
                IAuthenticationService client = factory.CreateChannel();
                string session = null;

                Assert.True(client.LoginFromClient(Domain, "alice", AlicePassword, "Designer", ref session).IsSuccess);

                // The user name comes back upper-cased in the session.
                Assert.Equal("ALICE", new ActiveUserSession(session).UserName);
                Assert.True(client.ValidateSession(session).IsSuccess);
                // The failure code for a wrong password reaches the client across the channel
                // unchanged.
                Assert.Equal(3080193, client.LoginFromClient(Domain, "alice", Encrypt("wrong"), "Designer", ref session).ExceptionData.Code);
                factory.Close();
            }
            finally
            {
                // Closing in finally frees the listening address even when an assertion fails.
                host.Close();
            }
        }
    }
}
