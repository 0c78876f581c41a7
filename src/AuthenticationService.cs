/*
 * Authenticates users against Active Directory or LDAP and issues session ids through UserSession.
 * The constructor reads site settings once to pick the provider and to set the logon-cache
 * options, the password warning threshold and the concurrent-user limit. Because the service runs
 * as a single instance, these fields are shared by every call. Each login path runs InternalLogin,
 * which authenticates through the provider and then requires an enabled user permission. Only on
 * success does it obtain a session: Login reuses an existing one, while the other login methods
 * always create one, subject to the user limit.
 */
using System;
using System.ServiceModel;
using System.ComponentModel;
using System.Data;

using Microsoft.Practices.EnterpriseLibrary.Caching;
using Lanrator.Data;

using Lanrator.Security.RBAC.Interfaces;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// Implements the service regarding authentication
    /// </summary>
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.Single)]
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// Chosen once in the constructor; every authentication and password-expiry call goes
        /// through it.
        /// </summary>
        private AuthenticationProvider mAuthenticationProvider;

        /// <summary>
        /// Indicates whether database is available
        /// </summary>
        public bool IsDatabaseUp { get; set; }

        /// <summary>
        /// Creates an instance of AuthenticationService based on the authentication type (AD or LDAP)
        /// </summary>
        public AuthenticationService()
        { 
            // Starts true and nothing in this class sets it to false; LoginWithPasswordExpiration
            // and ValidateSession refuse work while it is false.
            IsDatabaseUp = true;
            #region Security Caching Section
            bool enableLogonCache = false;
            string enabled = SiteConfig.GetValue("LogonCacheEnabled", "N");
            // Only the exact value "Y" enables the logon cache; any other value, including "y",
            // leaves it off.
            if (enabled == "Y")
                enableLogonCache = true;

            int lifetime = 0;
            if (enableLogonCache)
            {
                // Read only when the cache is enabled, defaulting to 60; otherwise the lifetime
                // passed to the provider stays 0.
                lifetime = System.Convert.ToInt32(SiteConfig.GetValue("LogonCacheLifetime", "60"));
                // A configured lifetime of 0 turns the cache off, so a provider never receives an
                // enabled cache with zero lifetime.
                if (lifetime == 0)
                {
                    enableLogonCache = false;
                }
            }
            #endregion


            string authenticationType = SiteConfig.GetValue("AuthenticationType", "AD");
            // The comparison is exact and case-sensitive, so values such as "ad" or "Ldap" reach
            // the throw below and the service cannot be constructed.
            if (authenticationType == "AD")
            {
                mAuthenticationProvider = new ADAutheticationProvider(enableLogonCache, lifetime);
            }
            else if (authenticationType == "LDAP")
            {
                bool useSSLWithLDAP = false;
                string value = SiteConfig.GetValue("UseSSLWithLDAP", "N");
                // As with the cache flag, only "Y" turns on SSL.
                if (value == "Y")
                {
                    useSSLWithLDAP = true;
                }
                // Server and organizational unit default to empty when unset and are passed to the
                // provider unchanged.
                string LDAPServer = SiteConfig.GetValue("LDAPServer", String.Empty);
                string LDAPOrgUnit = SiteConfig.GetValue("LDAPOrgUnit", String.Empty);

                mAuthenticationProvider = new LDAPAutheticationProvider(enableLogonCache, lifetime, useSSLWithLDAP, LDAPServer, LDAPOrgUnit);
            }
            else 
            {
                throw new Exception("Invalid Authentication Type");
            }
            //Get the password expiration threshold to display password expiration warning
            mPasswordExpirationWarningDays = int.Parse(SiteConfig.GetValue("RBACPasswordExpirationWarning", "14"));
            //Get the concurrent users count for the server
            CacheManager cacheManager = CacheFactory.GetCacheManager("GenericCache");
            // The limit must already be stored as an int under this key in "GenericCache" before
            // the service is built, because the cast needs a boxed int. It is read only here, so
            // later changes to the cached value are not seen.
            mConcurrentUsersCount = (int)cacheManager.GetData("ConcurrentUsersCount");
        }

        #region IAuthenticationService Members
        /// <summary>
        /// In the future the sessionGuid needs to be refreshed (but this will happen 
        /// in the ActiveUserSession routine)
        /// </summary>
        public ResultStatus Login(string userDomain, string userName, string rawpassword, ref string sessionGuid)
        {
            ResultStatus results = new ResultStatus("", true);

            results = InternalLogin(userDomain, userName, rawpassword); // Authenticate User
            if (results.IsSuccess)
            {
                // Unlike the other login methods, this reuses a session the user already has under
                // "Unknown Application" (from cache or database) and creates one only when none
                // exists.
                results = GetSession(userDomain, userName, ref sessionGuid);
            }

            return results;
        }

        public ResultStatus LoginFromXMLClient(string userName, string rawpassword, ref string sessionGuid)
        {
            ResultStatus results = new ResultStatus("", true);

            // The domain comes from the Employee table by name, so XML clients supply only a user
            // name; the session is recorded under the application name "Xml Client".
            string userDomain = GetUserDomain(userName);
            results = InternalLogin(userDomain, userName, rawpassword); // Authenticate User
            if (results.IsSuccess)
            {
                results = CreateSession(userDomain, userName, "Xml Client", ref sessionGuid);
            }
            return results;
        }

        public ResultStatus LoginFromClient(string userDomain, string userName, string rawpassword, string appName, ref string sessionGuid)
        {
            ResultStatus results = new ResultStatus("", true);

            results = InternalLogin(userDomain, userName, rawpassword); // Authenticate User
            if (results.IsSuccess)
            {
                // A new session is created on every successful call, even if the user already has
                // one for this application.
                results = CreateSession(userDomain, userName, appName, ref sessionGuid);
            }

            return results;
        }

        public ResultStatus LoginWithPasswordExpiration(string userDomain, string userName, string rawpassword, string appName, ref string sessionGuid, ref int PasswordDaysRemaining)
        {
            ResultStatus results = new ResultStatus("", true);
            
            // Checked before authentication so no provider, permission or session work happens
            // while the database is marked down.
            if (!IsDatabaseUp)
            {
                results.ExceptionData = new ExceptionDataType("Database is down. Please try again later.", "Database", 0);
                results.IsSuccess = false;
                return results;
            }
            
            results = InternalLogin(userDomain, userName, rawpassword); // Authenticate User
            if (results.IsSuccess)
            {
                results = CreateSession(userDomain, userName, appName, ref sessionGuid);
                if (results.IsSuccess)
                {
                    // Set only when authentication and session creation both succeed; otherwise
                    // the caller's value is left as passed in.
                    PasswordDaysRemaining = GetPasswordExpiration(userDomain, userName, rawpassword);
                }
            }

            return results;
        }

        public ResultStatus AuthenticateImpersonator(string loggedInSessionGuid, string loggedInUserName, string userDomain, string userName, string rawpassword)
        {
            ResultStatus results = new ResultStatus("", true);
            
            // The caller's own session must be valid before the other user's credentials are
            // checked, and no session is created for the impersonated user. Only IsSuccess is
            // replaced, so a failed credential check keeps everything else ValidateSession
            // returned.
            results = ValidateSession(loggedInSessionGuid);
            if (results.IsSuccess)
            {
                results.IsSuccess = AuthenticateUser(userDomain, userName, rawpassword);
            }
            return results;
        }

        public ResultStatus Logout(string sessionGuid)
        {
            // Removes the session under both cache keys and from the database; success is returned
            // whatever Destroy finds.
            UserSession.Destroy(sessionGuid);
            return new ResultStatus("", true);
        }


        public ResultStatus ValidateSession(string sessionGuid)
        {
            ResultStatus retStat = new ResultStatus();

            if (!IsDatabaseUp)
            {
                retStat.ExceptionData = new ExceptionDataType("Database is down. Please try again later.", "Database", 0);
                retStat.IsSuccess = false;
                return retStat;
            }

            // Validate goes through GetSession, which reloads an uncached id from the database and
            // refreshes its last activity date, so validating also keeps a session alive.
            retStat.IsSuccess = UserSession.Validate(sessionGuid);

            return retStat;
        }

        public ResultStatus ReAuthenticatePassword(string sessionGuid, string userName, string rawpassword)
        {
            ResultStatus retStat = new ResultStatus("", true);
            ActiveUserSession ssn = UserSession.GetSession(sessionGuid);

            if (ssn != null)
            {
                // The session must belong to userName in the domain it was created with; only then
                // are the credentials checked.
                retStat.IsSuccess = UserSession.Validate(sessionGuid, userName, ssn.UserDomain);
            }
            else
            {
                retStat.IsSuccess = false;
            }

            if (retStat.IsSuccess)
            {
                // ssn is non-null here, because IsSuccess can only still be true when the session
                // was found.
                retStat.IsSuccess = AuthenticateUser(ssn.UserDomain, userName, rawpassword);
            }

            return retStat;
        }

        #endregion

        private ResultStatus InternalLogin(string userDomain, string userName, string rawpassword)
        {
            ResultStatus results = new ResultStatus("", true);
            // An empty domain or name fails at once without calling the provider, for example when
            // GetUserDomain found no domain and returned "".
            if ((userDomain.Length == 0) || (userName.Length == 0))
            {
                results.IsSuccess = false;
                results.ExceptionData.Code = csiXMLAppServerLoginFailed;
                results.ExceptionData.Description = InSiteLabelManager.GetLabelText(csiXMLAppServerLoginFailed);
                results.Message = results.ExceptionData.Description;
                return results;
            }

            results.IsSuccess = AuthenticateUser(userDomain, userName, rawpassword);
            if (!results.IsSuccess)
            {
                results.ExceptionData.Code = csiXMLAppServerLoginFailed;
                results.ExceptionData.Description = InSiteLabelManager.GetLabelText(csiXMLAppServerLoginFailed);
                results.Message = results.ExceptionData.Description;
                // Failed attempts are written to the event log with name and domain; the password
                // is not logged.
                Util.WriteEventLog("Lanrator Security Server", "InternalLogin Failed:" + userName + "@" + userDomain, false);
            }
            if (results.IsSuccess)  // A user may be authenticated but disabled
            {
                // Starts false so that a user with no User-type permission having PermissionMode 1
                // is reported as disabled; the first such permission is enough.
                results.IsSuccess = false;
                IAuthorizationService authorizationService = new AuthorizationService();
                BindingList<Permission> list = new BindingList<Permission>();
                authorizationService.GetPermissionsByUserNameType(userName, PermissionTypeEnum.User, ref list);
                foreach (Permission perm in list)
                {
                    if (perm.PermissionMode == 1)
                    {
                        results.IsSuccess = true;
                        break;
                    }
                }
                // This case gets its own code so callers can tell a disabled account from wrong
                // credentials.
                if (!results.IsSuccess)
                { // Login success but user is disabled
                    results.ExceptionData.Code = csiXMLAppServerLoginFailedUserDisabled;
                    results.ExceptionData.Description = InSiteLabelManager.GetLabelText(csiXMLAppServerLoginFailedUserDisabled);
                    results.Message = results.ExceptionData.Description;
                }
            }

            return results;
        }

        private ResultStatus GetSession(string userDomain, string userName, ref string sessionGuid)
        {
            ResultStatus results = new ResultStatus("", true);
            string appName = "Unknown Application";
            // UserSession.GetSession takes the name before the domain, the reverse of this
            // method's parameters.
            ActiveUserSession ssn = UserSession.GetSession(userName, userDomain, appName);
            if (ssn == null)
            {
                results = CreateSession(userDomain, userName, appName, ref sessionGuid);
            }
            else
            {
                // An existing session is returned as is, without the user-limit check in
                // CreateSession.
                sessionGuid = ssn.ActiveUserSessionId;
            }
            return results;
        }

        private ResultStatus CreateSession(string userDomain, string userName, string appName, ref string sessionGuid)
        {
            ResultStatus results = new ResultStatus("", true);
            ActiveUserSession ssn = null;
            
            // A new session is refused once the active count reaches the limit. With a limit of 25
            // and 25 active sessions, the next login fails and sessionGuid is left unchanged.
            if (ActiveUserSession.GetActiveSessionCount() >= mConcurrentUsersCount)
            {
                results.IsSuccess = false;
                results.ExceptionData.Code = csiSecurityServerUserLimitReached;
                // replace the placeholder with the concurrent users limit in label text 
                string labelText = InSiteLabelManager.GetLabelText(csiSecurityServerUserLimitReached);
                // For a limit of 25, a "[x]" in the label text becomes "[25]".
                results.ExceptionData.Description = labelText.Replace("[x]", string.Format("[{0}]", mConcurrentUsersCount.ToString()));
                results.Message = results.ExceptionData.Description;
                Util.WriteEventLog("Lanrator Security Server", results.Message, true);
            }
            else
            {
                // Create upper-cases name, domain and application, inserts the row and caches the
                // session under both its id and its name key.
                ssn = UserSession.Create(userName, userDomain, appName);
                sessionGuid = ssn.ActiveUserSessionId;
            }
            return results;
        }

        private int GetPasswordExpiration(string userDomain, string userName, string rawpassword)
        {
            int retVal = -1;
            DateTime retDate = mAuthenticationProvider.GetPasswordExpiration(userDomain, userName, rawpassword);
            // Returns -1 for no warning, 0 when already expired, and otherwise the whole days
            // left; DateTime.MaxValue from the provider maps to -1.
            if(retDate == DateTime.MaxValue)
            {
                retVal = -1;
            }
            else if(retDate > System.DateTime.Now)
            {
                // TimeSpan.Days truncates, so 10 days and 23 hours left gives 10.
                retVal = retDate.Subtract(System.DateTime.Now).Days;
            }
            else
            {
                retVal = 0;
            }

            // With the default threshold of 14, 10 days left returns 10 while 20 days left returns
            // -1, so only near expiries produce a warning.
            if (retVal > mPasswordExpirationWarningDays) // no need to warn if beyond threshold
            {
                retVal = -1;
            }
            return retVal;
        }

        private bool AuthenticateUser(string userDomain, string userName, string rawPassword)
        {
            bool retVal = false;
            try
            {
                // Any exception from the provider is logged and reported as a failed
                // authentication instead of reaching the caller.
                retVal = mAuthenticationProvider.AuthenticateUser(userDomain, userName, rawPassword);
            }
            catch (Exception)
            {
                Util.WriteEventLog("Lanrator Security Server", "AuthenticateUser Failed:" + userName + "@" + 
                    userDomain, true);
            }
            return retVal;
        }

        #region Private helpers
        private string GetUserDomain(string userName)
        {
            string userDomain = null;
            // The name is compared in lower case, and single quotes are doubled so it can sit
            // inside the SQL string literal: O'Neil becomes o''neil.
            DataTable dt = DataAccessComponentBase.DBSelectAdhoc("Select DomainName from Employee Where lower(EmployeeName) = '" + userName.ToLower().Replace("'", "''") + "'");
            // Exactly one row is required; no match, several matches or a NULL DomainName fall
            // back to the system default domain.
            if (dt.Rows.Count == 1)
            {
                object tmpObj = dt.Rows[0][0];
                if (tmpObj != System.DBNull.Value)
                {
                    userDomain = tmpObj.ToString();
                }
            }

            if (userDomain == null)
            {
                userDomain = RegAccess.GetSystemDefaultDomain();
            }
            // If the default domain is null as well, "" is returned, which makes InternalLogin
            // fail.
            return userDomain ?? "";
        }
        #endregion Private helpers

        #region Private fields
        /// <summary>
        /// Days before expiry at which a warning is given, from "RBACPasswordExpirationWarning"
        /// with a default of 14.
        /// </summary>
        int mPasswordExpirationWarningDays;
        int mConcurrentUsersCount;
        // Login failed because the user is disabled
        private const int csiXMLAppServerLoginFailedUserDisabled = 13500932;
        /// <summary>
        /// Label ids looked up through InSiteLabelManager and returned as ExceptionData.Code.
        /// </summary>
        private const int csiXMLAppServerLoginFailed = 3080193;
        private const int csiSecurityServerUserLimitReached = 3080207;
        #endregion Private fields
    }
}
