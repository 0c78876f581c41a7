/*
 * Answers permission and role queries for a session or a named user. Permissions come from
 * ResolvedUserPermissionsCache and roles from ResolvedUserRolesCache, usually after the session
 * has been checked through UserSession. Queries that narrow by entity, instance, type or
 * organization build a DataView row-filter string, which the cache applies and stores per user and
 * filter. Results are either appended to the caller's BindingList or joined into a pipe-terminated
 * string of modes. A failed session check returns a failed ResultStatus instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Data;

using Lanrator.Security.LM.Interfaces;
using Lanrator.Security.RBAC.Interfaces;
using Lanrator.Data;

namespace Lanrator.Security.RBAC.Services
{
  public class AuthorizationService : IAuthorizationService
  {
    #region IAuthorizationService Members

    /// <summary>
    /// Does not check any session. The enum is written as its number through the "d" format; for
    /// example, a value of 2 gives "PermissionType='2'".
    /// </summary>
    public ResultStatus GetPermissionsByUserNameType(string userName, PermissionTypeEnum permissionType, ref BindingList<Permission> Permissions)
    {
      if (Permissions == null)
      {
        throw new ArgumentNullException("Permissions");
      }

      string filter = "PermissionType='" + permissionType.ToString("d") + "'";
      DataTable dt = ResolvedUserPermissionsCache.GetByUserNameAndFilter(userName, filter);
      // New permissions are appended, and items already in the list are kept.
      CreatePermissionListFromDataTable(dt, ref Permissions);

      return new ResultStatus("", true);
    }

    public ResultStatus GetPermissionsByType(string sessionGuid, PermissionTypeEnum permissionType, ref BindingList<Permission> Permissions)
    {
      ActiveUserSession ActiveSession = UserSession.GetSession(sessionGuid);

      if(ActiveSession == null)
        return new ResultStatus("Session validation failed.", false);

      // The null check on Permissions happens in the called method, after the session lookup.
      return GetPermissionsByUserNameType(ActiveSession.UserName, permissionType, ref Permissions);
    }

    public ResultStatus GetAllPermissions(string sessionGuid, ref BindingList<Permission> Permissions)
    {
      if (Permissions == null)
      {
        throw new ArgumentNullException("Permissions");
      }
      ActiveUserSession ActiveSession = UserSession.GetSession(sessionGuid);

      if (ActiveSession == null)
        return new ResultStatus("Session validation failed.", false);

      // Fetches the whole unfiltered table for the user, loading it from the database on first
      // use.
      ResolvedUserPermissions userPermissions = ResolvedUserPermissionsCache.GetByUserName(ActiveSession.UserName);

      CreatePermissionListFromDataTable(userPermissions.PermissionTable, ref Permissions);

      return new ResultStatus("", true);

    }

    public ResultStatus GetUserRoles(string sessionGuid, ref BindingList<Role> Roles)
    {
      ActiveUserSession ActiveSession = UserSession.GetSession(sessionGuid);

      if (ActiveSession == null)
        return new ResultStatus("Session validation failed.", false);

      ResolvedUserRoles userRoles = ResolvedUserRolesCache.GetByUserName(ActiveSession.UserName);
      CreateRoleListFromDataTable(userRoles.RoleTable, ref Roles);

      return new ResultStatus("", true);
    }

    public ResultStatus GetPermissions_OrgTypeEntity(string sessionGuid, string userName, string organization, int permissionType, int entityId, ref string permissionModes)
    {
      // The session GUID must validate together with this user name before any permissions are
      // read.
      if (!UserSession.Validate(sessionGuid, userName))
        return new ResultStatus("Session validation failed.", false);

      // Example: entityId 12, permissionType 3 and organization "Sales" give "ObjectMetaId=12 AND
      // PermissionType=3 AND OrganizationName='Sales'".
      string filter = "ObjectMetaId=" + entityId;
      // A permissionType of zero or less leaves the type unfiltered.
      if (permissionType > 0)
        filter += " AND PermissionType=" + permissionType;
      // An empty organization leaves the organization unfiltered.
      if (organization.Length > 0)
        filter += " AND OrganizationName='" + EscapeFilterLiteral(organization) + "'";

      permissionModes = CreateModeListFromFilter(userName, filter);

      return new ResultStatus("", true);
    }

    public ResultStatus GetPermissions_OrgTypeInstanceId(string sessionGuid, string userName, string organization, int permissionType, string instanceId, ref string permissionModes)
    {
      if (!UserSession.Validate(sessionGuid, userName))
        return new ResultStatus("Session validation failed.", false);

      // Unlike the numeric entity id, the instance id is compared as a quoted, escaped string
      // literal.
      string filter = "ObjectInstanceId='" + EscapeFilterLiteral(instanceId) + "'";
      if (permissionType > 0)
        filter += " AND PermissionType=" + permissionType;
      if (organization.Length > 0)
        filter += " AND OrganizationName='" + EscapeFilterLiteral(organization) + "'";

      permissionModes = CreateModeListFromFilter(userName, filter);

      return new ResultStatus("", true);
    }

    /// <summary>
    /// The session is checked for loggedInUserName, but the permissions returned are those of
    /// userName.
    /// </summary>
    public ResultStatus GetImpersonatorPermissions_OrgTypeEntityId(string loggedInSessionGuid, string loggedInUserName, string userName, string organization, int permissionType, int entityId, ref string permissionModes)
    {
      // Validate session of person logged in
      if (!UserSession.Validate(loggedInSessionGuid, loggedInUserName))
        return new ResultStatus("Session validation failed.", false);

      string filter = "ObjectMetaId=" + entityId;
      if (permissionType > 0)
        filter += " AND PermissionType=" + permissionType;
      if (organization.Length > 0)
        filter += " AND OrganizationName='" + EscapeFilterLiteral(organization) + "'";
      permissionModes = CreateModeListFromFilter(userName, filter);

      return new ResultStatus("", true);
    }
    #endregion

    #region Private Methods
    private static string EscapeFilterLiteral(string value)
    {
      // Doubles single quotes for DataView filter literals, so "O'Hara" becomes "O''Hara"; null is
      // returned unchanged.
      return value == null ? value : value.Replace("'", "''");
    }

    private string CreateModeListFromFilter(string userName, string filter)
    {
      // Get resolved perms from cache
      string modeList = "";
      DataTable filteredTable = ResolvedUserPermissionsCache.GetByUserNameAndFilter(userName, filter);
      foreach (DataRow dr in filteredTable.Rows)
      {
        // Each mode is followed by "|". Rows with modes R and W give "R|W|", and no rows give "".
        modeList += dr["PermissionMode"].ToString() + "|";
      }

      return modeList;
    }

    private void CreatePermissionListFromDataTable(DataTable dt, ref BindingList<Permission> Permissions)
    {
      int i = 0;
      foreach (DataRow dr in dt.Rows)
      {
        Permission perm = new Permission();
        Util.LoadFromDataRow(perm, dr);
        // Counter is the zero-based position within this call's rows, not within the whole list
        // when it already held items.
        perm.Counter = i;
        Permissions.Add(perm);
        i++;
      }
    }

    private void CreateRoleListFromDataTable(DataTable dt, ref BindingList<Role> Roles)
    {
      foreach (DataRow dr in dt.Rows)
      {
        Role role = new Role();
        Util.LoadFromDataRow(role, dr);
        Roles.Add(role);
      }
    }


    #endregion Private Methods


  }
}
