/*
 * Caches each user's resolved roles in the ResolvedUserRolesCache cache manager, keyed by the
 * upper-cased user name, and loads them from the database on a miss. Eviction works per user or
 * per role. A role eviction scans the cached entries for that role and also removes every member
 * the database lists for it, clearing those members from ResolvedUserPermissionsCache as well.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.Data;
using Lanrator.Data;
using System.Reflection;

namespace Lanrator.Security.RBAC.Services
{
    public class ResolvedUserRolesCache
    {
        private const string CACHENAME = "ResolvedUserRolesCache"; 

        public static ResolvedUserRoles GetByUserName(string userName)
        {
            // Upper-casing makes "jsmith" and "JSmith" share one entry, and the stored object
            // keeps the upper-cased name; a null name throws NullReferenceException here.
            userName = userName.ToUpper();
            CacheManager oCache = CacheFactory.GetCacheManager(ResolvedUserRolesCache.CACHENAME);
            ResolvedUserRoles item =(ResolvedUserRoles) oCache.GetData(userName);
            if (item == null)
            {
                item = new ResolvedUserRoles(userName);
                item.LoadFromDatabase();
                oCache.Add(userName, item);
            }
            return item; 
        }

        public static void RemoveByUserName(string userName)
        {
            CacheManager oCache = CacheFactory.GetCacheManager(ResolvedUserRolesCache.CACHENAME);
            oCache.Remove(userName.ToUpper());
        }

        public static void RemoveByRoleName(string roleName)
        {
            CacheManager oCache = CacheFactory.GetCacheManager(ResolvedUserRolesCache.CACHENAME);

            // The cache manager's non-public realCache field is read by reflection to walk every
            // cached entry; each value is cast to ResolvedUserRoles, so the cache must hold
            // nothing else.
            FieldInfo fi = oCache.GetType().GetField("realCache", BindingFlags.Instance | BindingFlags.NonPublic);
            Cache cache = (Cache)fi.GetValue(oCache);
            foreach (System.Collections.DictionaryEntry keyItem in cache.CurrentCacheState)
            {
                CacheItem item = (CacheItem)keyItem.Value;
                ResolvedUserRoles userResolvedRoles = (ResolvedUserRoles)item.Value;
                foreach (DataRow roleRow in userResolvedRoles.RoleTable.Rows)
                {
                    string currentRoleName = roleRow["RoleName"].ToString();
                    // The comparison is exact and case-sensitive, and this loop clears only the
                    // roles cache.
                    if (roleName == currentRoleName)
                    {
                        oCache.Remove(userResolvedRoles.UserName.ToUpper());
                        System.Diagnostics.Trace.WriteLine("Removed user \"" + userResolvedRoles.UserName + "\" from role cache due to refresh request of role \"" + roleName+"\".");
                    }
                }
            }

            // This database pass covers current members of the role whether or not their roles
            // were cached, and it is the only step here that clears their permissions.
            DataTable membersList = ResolvedUserRoles.GetMembersFromDatabase(roleName);
            foreach (DataRow dr in membersList.Rows)
            {
                string userName = dr["EmployeeName"].ToString();
                RemoveByUserName(userName);
                ResolvedUserPermissionsCache.RemoveByUserName(userName);
                System.Diagnostics.Trace.WriteLine("Removed \"" + userName + "\" from cache due to refresh request of role \"" + roleName + "\".");
            }
        }
    }
}
