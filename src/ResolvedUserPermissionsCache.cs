/*
 * Caches resolved permissions in the Enterprise Library cache "ResolvedUserPermissionsCache" under
 * two kinds of key. The upper-cased user name maps to a ResolvedUserPermissions object, and
 * "USER|FILTER" maps to a filtered DataTable. Lookups fill both kinds from the database when first
 * needed. RemoveByUserName and RemoveByRoleName reach the manager's private realCache field by
 * reflection so they can go through every entry and evict the matching ones.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Microsoft.Practices.EnterpriseLibrary.Caching;

namespace Lanrator.Security.RBAC.Services
{
	public class ResolvedUserPermissionsCache
	{
        private const String CACHENAME = "ResolvedUserPermissionsCache";

		public static System.Data.DataTable GetByUserNameAndFilter(string userName, string filter)
		{
      userName = userName.ToUpper();

		  System.Data.DataTable dt = null;
      CacheManager manager = CacheFactory.GetCacheManager(CACHENAME);

      // Caches on: "userName|filter"
      // (a null filter gives "userName|", apart from the permissions object cached on "userName").
      string hashKey = userName + "|" + filter;
      // The whole key is upper-cased, filter literals included, so filters that differ only in
      // case share one entry.
      hashKey = hashKey.ToUpper();
      dt = (System.Data.DataTable)manager.GetData(hashKey);

      // Check if exists already, use it if so.
      if ( dt == null )
      {
        // If not, try to get it by user only.
        ResolvedUserPermissions permissionObj = (ResolvedUserPermissions)manager.GetData(userName);
        if (permissionObj == null)
        {
          // If not, get it from the database, and cache. 
          permissionObj = new ResolvedUserPermissions(userName);
          permissionObj.LoadFromDatabase();
          manager.Add(userName, permissionObj);
        }
        
        // If filtering, do it now and cache it.
        if (filter != null)
        {
          // Applies the filter as a DataView row filter with no sort. ToTable then copies the
          // matching rows into a new table.
          System.Data.DataView view = new System.Data.DataView(permissionObj.PermissionTable, filter, "", System.Data.DataViewRowState.CurrentRows);
          dt = view.ToTable();
        }
        else
        {
          // With no filter, the cached entry is the same table instance held by the permissions
          // object.
          dt = permissionObj.PermissionTable;
        }

        // Now cache "userName|filter"
        manager.Add(hashKey, dt);
      }

      return dt;
		}

    public static ResolvedUserPermissions GetByUserName(string userName)
    {
      userName = userName.ToUpper();

      CacheManager manager = CacheFactory.GetCacheManager(CACHENAME);
      ResolvedUserPermissions permissionObj = (ResolvedUserPermissions)manager.GetData(userName);
      if (permissionObj == null)
      {
        permissionObj = new ResolvedUserPermissions(userName);
        permissionObj.LoadFromDatabase();
        manager.Add(userName, permissionObj);
      }

      return permissionObj;
    }

    public static void RemoveByUserName(string userName)
    {
      userName = userName.ToUpper();
      CacheManager manager = CacheFactory.GetCacheManager(CACHENAME);
      // Removes the unfiltered object. The loop below removes the filtered tables.
      manager.Remove(userName);

      // need to search for user in cache.
      System.Reflection.FieldInfo realCacheField = manager.GetType().GetField("realCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

      Cache realCache = (Cache)realCacheField.GetValue(manager);
      foreach (DictionaryEntry item in realCache.CurrentCacheState)
      {
        CacheItem cacheItem = (CacheItem)item.Value;
        // Matching on the "|" separator keeps "BOB|..." from also catching "BOBBY|...".
        if (cacheItem.Key.StartsWith(userName + "|"))
        {
          manager.Remove(cacheItem.Key);
        }
      }
    }

    

    public static void RemoveByRoleName(string roleName)
    {
      CacheManager manager = CacheFactory.GetCacheManager(CACHENAME);

      // need to search for role in cache.
      System.Reflection.FieldInfo realCacheField = manager.GetType().GetField("realCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

      Cache realCache = (Cache)realCacheField.GetValue(manager);
      foreach (DictionaryEntry item in realCache.CurrentCacheState)
      {
        CacheItem cacheItem = (CacheItem)item.Value;
        string key = (string)item.Key;

        System.Data.DataTable permTable = null;

        
        // Entries are told apart by runtime type: DataTable values are filtered results, and
        // everything else is taken to be a ResolvedUserPermissions object.
        if (cacheItem.Value.GetType().ToString() == "System.Data.DataTable")
        {
          // Cached permission table by user & filtered.
          permTable = (System.Data.DataTable)cacheItem.Value;
        }
        else
        {
          // Cached entire permission table by user, not filtered.
          ResolvedUserPermissions permObj = (ResolvedUserPermissions)cacheItem.Value;
          permTable = permObj.PermissionTable;
        }

        if (permTable != null)
        {
          foreach (System.Data.DataRow dr in permTable.Rows)
          {
            string cachedRoleName = dr["RoleName"].ToString();
            // The role-name comparison is case-sensitive, unlike the upper-cased user keys.
            if (roleName == cachedRoleName)
            {
              // Several rows of one table can name the same role, so this check removes the entry
              // only once.
              if (manager.Contains(key))
              {
                manager.Remove(key);
                System.Diagnostics.Trace.WriteLine("Removed \"" + key + "\" from permissions cache due to refresh request of role \"" + roleName + "\".");
              }
            }
          }
        }


      }
    }

  }
}
