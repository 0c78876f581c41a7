/*
 * Maps rows of the SecurityServers table and keeps one static record for the machine running this
 * code. The static constructor finds that machine's row by host name or inserts a new one.
 * ProcessCacheRefreshRequests then walks SecurityCacheRefreshRequest rows newer than the record's
 * LastUpdateCacheId, evicting users from ResolvedUserPermissionsCache and ResolvedUserRolesCache
 * by user, role or organization. After each pass the last processed id and the activity time are
 * written back to this machine's row, so each server works through the request list independently,
 * from where it last stopped.
 */
using System;
using Lanrator.Data;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.Data;

namespace Lanrator.Security.RBAC.Services
{
    [DataAccessTable(TableName = "SecurityServers", AutoGenerateGuidPK = false)]
    public class SecurityServers : DataAccessComponentBase
    {
        /// <summary>
        /// Primary key; an empty value after the lookup in the static constructor means no row was
        /// found for this host.
        /// </summary>
        private string mServerId = "";
        [DataAccessColumn(typeof(SecurityServers), "ServerId", ColumnName = "ServerId", IsPrimaryKeyField = true, ColumnType = DbType.String)]
        public string ServerId
        {
            get { return mServerId; }
            set { mServerId = value; }
        }

        private string mHostName = "";
        [DataAccessColumn(typeof(SecurityServers), "HostName", ColumnName = "HostName", ColumnType = DbType.String)]
        public string HostName
        {
            get { return mHostName; }
            set { mHostName = value; }
        }

        private DateTime mLastActivityDate = Lanrator.Data.Util.GetNullDate();
        [DataAccessColumn(typeof(SecurityServers), "LastActivityDate", ColumnName = "LastActivityDate", ColumnType = DbType.DateTime)]
        public DateTime LastActivityDate
        {
            get { return mLastActivityDate; }
            set { mLastActivityDate = value; }
        }

        /// <summary>
        /// Highest request id this server has processed; it stays -1 for a newly inserted server,
        /// so that server starts with every stored request.
        /// </summary>
        private long mLastUpdateCacheId = -1;
        [DataAccessColumn(typeof(SecurityServers), "LastUpdateCacheId", ColumnName = "LastUpdateCacheId", ColumnType = DbType.Int32)]
        public long LastUpdateCacheId
        {
            get { return mLastUpdateCacheId; }
            set { mLastUpdateCacheId = value; }
        }

        private static SecurityServers mThisServer;
        /// <summary>
        /// Runs once per process before the first use of the class. The lookup matches HostName
        /// exactly, with single quotes doubled; if ServerId is still empty afterwards, a new GUID
        /// row is inserted with the current local time.
        /// </summary>
        static SecurityServers()
        {
            mThisServer = new SecurityServers();
            mThisServer.HostName = System.Environment.MachineName;
            mThisServer.DBSelectSingle("HostName='" + mThisServer.HostName.Replace("'", "''") + "'");
            if (mThisServer.ServerId == "")
            {
                mThisServer.ServerId =  System.Guid.NewGuid().ToString();
                mThisServer.LastActivityDate = System.DateTime.Now;
                mThisServer.DBInsert();
            }
        }

        /// <summary>
        /// Has no body; calling it still makes the runtime run the static constructor first, so it
        /// forces this server's row to be found or inserted at that point.
        /// </summary>
        public static void Initialize()
        {
        }

        public static void ProcessCacheRefreshRequests()
        {
            try
            {
                SecurityCacheRefreshRequest request = new SecurityCacheRefreshRequest();
                // Requests are selected by id above LastUpdateCacheId; with LastUpdateCacheId 40
                // and rows 41, 42 and 43 stored, all three are handled and the value ends at 43.
                foreach (SecurityCacheRefreshRequest item in request.DBSelectMultiple("SecurityCacheRefreshRequestId>" + mThisServer.LastUpdateCacheId.ToString(), "SecurityCacheRefreshRequestId"))
                {
                    try
                    {
                        // EntityType values that match no case are skipped, yet they still advance
                        // LastUpdateCacheId in the finally block.
                        switch ((LanratorSecurityCacheRefreshRequestEntityType)item.EntityType)
                        {
                            case LanratorSecurityCacheRefreshRequestEntityType.User:
                                ResolvedUserPermissionsCache.RemoveByUserName(item.EntityName);
                                ResolvedUserRolesCache.RemoveByUserName(item.EntityName);
                                System.Diagnostics.Trace.WriteLine("Removed user \"" + item.EntityName + "\" from cache due to refresh request.");
                                break;
                            case LanratorSecurityCacheRefreshRequestEntityType.Role:
                                ResolvedUserPermissionsCache.RemoveByRoleName(item.EntityName);
                                ResolvedUserRolesCache.RemoveByRoleName(item.EntityName);
                                System.Diagnostics.Trace.WriteLine("Removed role \"" + item.EntityName + "\" from cache due to refresh request.");
                                break;
                            case LanratorSecurityCacheRefreshRequestEntityType.Organization:
                                RefreshCacheByOrgName(item.EntityName);
                                System.Diagnostics.Trace.WriteLine("Removed organization \"" + item.EntityName + "\" from cache due to refresh request.");
                                break;
                        }
                    }
                    catch (Exception innerEx)
                    {
                        string strErrorMsg = string.Format("Error while processing the cache refresh request with ID = {0}, Error message = {1}", item.SecurityCacheRefreshRequestId.ToString(), innerEx.Message);
                        System.Diagnostics.Trace.WriteLine(strErrorMsg);
                        Util.WriteEventLog(SecurityServiceRunner.mEventLogSourceName, strErrorMsg, true);
                    }
                    finally
                    {
                        // The id advances even when handling failed, so a failing request is
                        // logged once and not retried.
                        mThisServer.LastUpdateCacheId = item.SecurityCacheRefreshRequestId;
                    }
                }

                // DBUpdate saves the new LastUpdateCacheId and LastActivityDate to this server's
                // row; if the select or the update throws, the error is only traced, and any id
                // already advanced in memory stays advanced.
                mThisServer.LastActivityDate = System.DateTime.Now;
                mThisServer.DBUpdate();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Exception during processing of Cache Refresh Requests: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears both caches for each user that csiAuthGetAllowedUsers returns for the
        /// organisation; single quotes are doubled (PostgreSQL takes the name as a parameter), and a
        /// null name becomes empty.
        /// </summary>
        private static void RefreshCacheByOrgName(string orgName)
        {
            String strCmd = null; 
            // The database type is taken from the default database that DatabaseFactory creates.
            Util.DBTypeEnum dbType = Util.GetDBType(Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase());
            string safeOrgName = (orgName ?? "").Replace("'", "''");
            object[] values = new object[0];
            switch (dbType)
            {
                // Oracle needs TABLE(...) to select from a function's result, while SQL Server and
                // PostgreSQL select from the table-valued function directly.
                case Util.DBTypeEnum.Oracle: strCmd = "SELECT EmployeeName FROM TABLE(csiAuthGetAllowedUsers('" + safeOrgName + "', ''))"; break;
                case Util.DBTypeEnum.SqlServer: strCmd = "SELECT EmployeeName FROM csiAuthGetAllowedUsers('" + safeOrgName + "', '')"; break;
                case Util.DBTypeEnum.PostgreSQL: strCmd = "SELECT EmployeeName FROM csiAuthGetAllowedUsers(@p0, '')"; values = new object[] { orgName ?? "" }; break;
            }
            // For a database type other than these three strCmd stays null and the select fails.
            DataTable usersList = DataAccessComponentBase.DBSelectAdhoc(strCmd, values);
            foreach (DataRow dr in usersList.Rows)
            {
                string userName = dr["EmployeeName"].ToString();
                ResolvedUserPermissionsCache.RemoveByUserName(userName);
                ResolvedUserRolesCache.RemoveByUserName(userName);
            }
        }
       
    }
}
