using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;

using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;    // for SlidingTime

using Lanrator.Data;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// Manages user session lifetimes, while caching session info in memory as well as DB.
    /// </summary>
    public static class UserSession
    {
        #region Creation / Retrieval / Validation / Destruction / Timeout

        /// <summary>
        /// Gathers the active user session.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="userDomain">User domain</param>
        /// <param name="appName">Application name</param>
        /// <returns>Active user session object or null, if session did not exist.</returns>
        public static ActiveUserSession GetSession(string userName, string userDomain, string appName)
        {
            // Each session is cached twice, under its id and under its name-based CacheKeyName.
            // Both entries point to the same object, each with its own sliding expiry.
            string cacheKeyName = ActiveUserSession.GetCacheKeyName(userName, userDomain, appName);
            ActiveUserSession session = (ActiveUserSession) mSessionCache.GetData(cacheKeyName);

            if (session == null)
            {
                // Try to add from DB
                session = new ActiveUserSession(userDomain, userName, appName);    // includes setting of members.
                // An empty or null id means no DB row matched, so null is returned. A row that is
                // found counts as activity now, is saved, and is cached again.
                if (session.ActiveUserSessionId != null && session.ActiveUserSessionId.Length > 0)
                {
                    session.LastActivityDate = DateTime.Now;
                    session.DBUpdate();
                    AddToCache(session);
                }
                else
                {
                    session = null;
                }
            }

            return session;
        }

        /// <summary>
        /// Gathers the user session.
        /// </summary>
        /// <param name="userSessionGuid">User session GUID</param>
        /// <returns>User session or null, if session did not exist.</returns>
        public static ActiveUserSession GetSession(string userSessionGuid)
        {
            ActiveUserSession session = (ActiveUserSession)mSessionCache.GetData(userSessionGuid);
            // The cache also holds each session under its name-based key, which is no session id.
            if (session == null || session.ActiveUserSessionId != userSessionGuid)
            {
                // Try to add from DB
                session = new ActiveUserSession();
                session.ActiveUserSessionId = userSessionGuid;
                // DBSelectSingle returns the row count, and 0 means the session no longer exists.
                int cnt = session.DBSelectSingle();
                if (cnt == 0)
                { // Session id is not existed in session DB table, so it might be delete by logout. 
                    string msg = "Invalid userSessionGuid: " + userSessionGuid;
                    Util.WriteEventLog("Security Server", msg, true);
                    session = null;
                }
                else
                {
                    session.LastActivityDate = DateTime.Now;
                    session.DBUpdate();
                    AddToCache(session);
                }
            }

            return session;
        }

        /// <summary>
        /// Validates whether a particular user session is existing.
        /// </summary>
        /// <param name="userSessionGuid">User session GUID</param>
        /// <returns>True, if session exists. False, otherwise.</returns>
        public static bool Validate(string userSessionGuid)
        {
            // A successful lookup can reload the session from the DB and refresh its
            // LastActivityDate.
            return (GetSession(userSessionGuid) != null);
        }

        /// <summary>
        /// Validates whether a particular user session GUID is associated to a certain user.
        /// </summary>
        /// <param name="userSessionGuid">User session GUID</param>
        /// <param name="userName">User name, that this session GUID must qualify for.</param>
        /// <param name="userDomain">User domain, that this session GUID must qualify for.</param>
        /// <returns>True, if a valid session exists. False, otherwise.</returns>
        public static bool Validate(string userSessionGuid, string userName, string userDomain)
        {
            bool valid = false;
            ActiveUserSession session = GetSession(userSessionGuid);

            if (session != null)
            {
                // SessionGuid found. Validate UserName
                if (session.QualifiedName == ActiveUserSession.GetQualifiedName(userName, userDomain))
                {
                    valid = true;
                }
            }

            return valid;
        }

        /// <summary>
        /// Validates whether a particular user session GUID is associated to a certain user. Uses the domain the user was logged in with.
        /// </summary>
        /// <param name="userSessionGuid">User session GUID</param>
        /// <param name="userName">User name, that this session GUID must qualify for.</param>
        /// <returns>True, if a valid session exists. False, otherwise.</returns>
        public static bool Validate(string userSessionGuid, string userName)
        {
            bool valid = false;
            ActiveUserSession session = GetSession(userSessionGuid);

            if (session != null)
            {
                // SessionGuid found. Validate UserName
                if (session.QualifiedName == ActiveUserSession.GetQualifiedName(userName, session.UserDomain))
                {
                    valid = true;
                }
            }

            return valid;
        }

        /// <summary>
        /// Destroy a user session.
        /// </summary>
        /// <param name="userSessionGuid">User session id.</param>
        public static void Destroy(string userSessionGuid)
        {
            ActiveUserSession session = (ActiveUserSession)mSessionCache.GetData(userSessionGuid);
            if (session == null || session.ActiveUserSessionId != userSessionGuid)
            {
                // On a cache miss, the session is built from the id so that both cache keys are
                // known before removal.
                session = new ActiveUserSession(userSessionGuid);
            }
            
            mSessionCache.Remove(session.ActiveUserSessionId);
            mSessionCache.Remove(session.CacheKeyName);
            // The DB row is deleted after both cache entries, so a later lookup by id finds
            // nothing and returns null.
            session.DBDelete();
        }
        #endregion Creation / Retrieval / Validation / Destruction / Timeout

        #region Private section
        private static CacheManager mSessionCache;
        private static int mIdleSessionTimeoutInMinutes;

        static UserSession()
        {
            mSessionCache = CacheFactory.GetCacheManager("ActiveUserSessionCache");
            // int.Parse throws on non-integer text. That makes the type initializer fail, and
            // every later use of UserSession throws TypeInitializationException.
            mIdleSessionTimeoutInMinutes = int.Parse(SiteConfig.GetValue("RBACIdleSessionTimeout", "30"));
        }

        /// <summary>
        /// Creates a new session object, which also gets cached.
        /// </summary>
        /// <param name="userName">Qualified or unqualified ad user name</param>
        /// <param name="userDomain">User domain name</param>
        /// <param name="appName">App name</param>
        /// <returns>ActiveUserSession</returns>
        internal static ActiveUserSession Create(string userName, string userDomain, string appName)
        {
            ActiveUserSession ssn = new ActiveUserSession();

            // Values are stored in upper case; for example, "Xml Client" becomes "XML CLIENT".
            ssn.UserName = userName.ToUpper();
            ssn.UserDomain = userDomain.ToUpper();
            ssn.ApplicationName = appName.ToUpper();
            ssn.LastActivityDate = DateTime.Now;
            // The row is written before caching, so the session is already in the DB when it is
            // returned.
            ssn.DBInsert();

            AddToCache(ssn);
            
            return ssn;
        }

        /// <summary>
        /// Adds a session object to cache.
        /// </summary>
        /// <param name="session">The user session</param>
        private static void AddToCache(ActiveUserSession session)
        {
            // Both entries share a sliding window of mIdleSessionTimeoutInMinutes. With the
            // default of 30, each entry expires 30 minutes after its last access.
            mSessionCache.Add(
                session.ActiveUserSessionId
                , session
                , Microsoft.Practices.EnterpriseLibrary.Caching.CacheItemPriority.Normal
                , null                          // refresh action
                , new SlidingTime(TimeSpan.FromMinutes(mIdleSessionTimeoutInMinutes)));

            mSessionCache.Add(
                session.CacheKeyName
                , session
                , Microsoft.Practices.EnterpriseLibrary.Caching.CacheItemPriority.Normal
                , null                          // refresh action
                , new SlidingTime(TimeSpan.FromMinutes(mIdleSessionTimeoutInMinutes)));
        }

        /// <summary>
        /// Validate LastActivityDate in DB table with this actual accessed date in cache.
        /// Remove idle user sessions from DB table that are no longer in the in memory cache.
        /// </summary>
        public static void TimeoutIdleSessions()
        {
            // The private "realCache" field is read by reflection to enumerate items and their
            // LastAccessedTime. If the field is not found, GetField returns null and the next line
            // throws.
            FieldInfo realCacheField = mSessionCache.GetType().GetField("realCache", BindingFlags.Instance | BindingFlags.NonPublic);
            Cache realCache = (Cache) realCacheField.GetValue(mSessionCache);

            // Add DB session data to dic.
            ActiveUserSession dummySess = new ActiveUserSession();
            Dictionary<string, ActiveUserSession> dbSessionDic = new Dictionary<string, ActiveUserSession>();
            foreach (ActiveUserSession ses in dummySess.DBSelectMultiple())
            {
                // Dictionary.Add throws on a duplicate key, so session ids in the DB must be
                // unique.
                dbSessionDic.Add(ses.ActiveUserSessionId, ses);
            }

            Dictionary<string, string> keys2delete = new Dictionary<string, string>();
            string strFlag = SiteConfig.GetValue("RBACIdleSessionTimeout", "30");
            double sliderTime = 30;
            // On a parse failure, TryParse sets sliderTime to 0, which becomes -1 after the
            // subtraction. A value of "30" gives 29 minutes.
            double.TryParse(strFlag, out sliderTime);
            sliderTime -= 1;  // 1 minute prior to actual LastActivityDate in DB table.

            // Every session appears here twice, once under each key. The dbSessionDic guard and
            // the id-keyed keys2delete stop it from being inserted or queued twice.
            foreach (DictionaryEntry pair in realCache.CurrentCacheState)
            {
                CacheItem cItem = (CacheItem) pair.Value;

                // Update the DB table if there is any update on cached session object.
                ActiveUserSession cSession = (ActiveUserSession) cItem.Value;
                ActiveUserSession dSession;
                if (dbSessionDic.ContainsKey(cSession.ActiveUserSessionId))
                {
                    dSession = dbSessionDic[cSession.ActiveUserSessionId];
                }
                else
                {
                    dSession = new ActiveUserSession(cSession.ActiveUserSessionId);
                }

                if (dSession.ActiveUserSessionId == null || dSession.ActiveUserSessionId.Length == 0 || dSession.LastActivityDate == Lanrator.Data.Util.GetNullDate())
                {
                    // A session with no DB row is inserted only if it was accessed within the last
                    // sliderTime minutes. With a timeout of 30, an access 10 minutes ago is
                    // inserted and one 29 minutes ago is not. Both sides are compared in UTC
                    // without milliseconds.
                    if (Util.GetDateTimeWithoutMilliseconds(cItem.LastAccessedTime.AddMinutes(sliderTime).ToUniversalTime()) 
                        > Util.GetDateTimeWithoutMilliseconds(DateTime.Now.ToUniversalTime()))
                    {
                        // Insert a new row for a newly created session object in cache
                        if (!dbSessionDic.ContainsKey(cSession.ActiveUserSessionId))
                        {
                            cSession.DBInsert();
                            dbSessionDic.Add(cSession.ActiveUserSessionId, cSession);
                        }
                    }
                }
                else
                {
                    // When the cache is newer, the DB is updated. When the DB is newer, the
                    // cache's access time is moved forward to match it.
                    if (Util.GetDateTimeWithoutMilliseconds(dSession.LastActivityDateGMT) < Util.GetDateTimeWithoutMilliseconds(cItem.LastAccessedTime.ToUniversalTime()))
                    {
						// Since there is a new LastAccessedTime for cache item, it must be updated properly. 
                        cSession.LastActivityDate = cItem.LastAccessedTime;
                        cSession.DBUpdate();
                        // Updating the shared DB copy means the second visit of the same session
                        // finds equal times and writes nothing.
                        dSession.LastActivityDate = cItem.LastAccessedTime;
                    }
                    else if (Util.GetDateTimeWithoutMilliseconds(dSession.LastActivityDateGMT) > Util.GetDateTimeWithoutMilliseconds(cItem.LastAccessedTime.ToUniversalTime()))
                    {
						// Somehow, the LastAccessedTime cache item data is inconsistent with DB table. Correct this inconsistency.
                        cItem.SetLastAccessedTime(dSession.LastActivityDateGMT.ToLocalTime());
                    }
                }

                // A session is dropped sliderTime minutes after its last access, one minute before
                // the cache's own sliding expiry. With a timeout of 30 and last access at 10:00,
                // the first pass at or after 10:29 removes it.
                if (Util.GetDateTimeWithoutMilliseconds(cItem.LastAccessedTime.AddMinutes(sliderTime).ToUniversalTime()) 
                    <= Util.GetDateTimeWithoutMilliseconds(DateTime.Now.ToUniversalTime()))
                {
                    keys2delete[cSession.ActiveUserSessionId] = cSession.CacheKeyName;
                }
            }

            dbSessionDic.Clear();
            
            // Remove old session data from caches.
            foreach (KeyValuePair<string, string> kvp in keys2delete)
            {
                // Both keys are removed so that neither cache entry outlives the other.
                mSessionCache.Remove(kvp.Key);
                mSessionCache.Remove(kvp.Value);
            }
            
            // This runs after the DB times have been synced from the cache, so idle rows are
            // judged on their latest activity.
            new ActiveUserSession().RemoveIdle();
        }
        #endregion Private section
    }
}
