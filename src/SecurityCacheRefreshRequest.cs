using System;
using System.Data;
using Lanrator.Data;
using System.Data.Common;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// Rows are written by the database; each server reads those with an id above its own
    /// LastUpdateCacheId.
    /// </summary>
    [DataAccessTable(TableName = "SecurityCacheRefreshRequest", AutoGenerateGuidPK = false)]
    public class SecurityCacheRefreshRequest : DataAccessComponentBase
    {
        /// <summary>
        /// -1 marks an instance not yet read from the database.
        /// </summary>
        private long mSecurityCacheRefreshRequestId = -1;
        [DataAccessColumn(typeof(SecurityCacheRefreshRequest), "SecurityCacheRefreshRequestId", ColumnName = "SecurityCacheRefreshRequestId", IsPrimaryKeyField = true, ColumnType = DbType.Int32)]
        public long SecurityCacheRefreshRequestId
        {
            get { return mSecurityCacheRefreshRequestId; }
            set { mSecurityCacheRefreshRequestId = value; }
        }

        private string mEntityName = "";
        [DataAccessColumn(typeof(SecurityCacheRefreshRequest), "EntityName", ColumnName = "EntityName", ColumnType = DbType.String)]
        public string EntityName
        {
            get { return mEntityName; }
            set { mEntityName = value; }
        }

        private int mEntityType = -1;
        [DataAccessColumn(typeof(SecurityCacheRefreshRequest), "EntityType", ColumnName = "EntityType", ColumnType = DbType.Int32)]
        public int EntityType
        {
            get { return mEntityType; }
            set { mEntityType = value; }
        }

        /// <summary>
        /// Starts at the library's null date until a row is loaded.
        /// </summary>
        private DateTime mCreatedDate = Lanrator.Data.Util.GetNullDate();
        [DataAccessColumn(typeof(SecurityCacheRefreshRequest), "CreatedDate", ColumnName = "CreatedDate", ColumnType = DbType.DateTime)]
        public DateTime CreatedDate
        {
            get { return mCreatedDate; }
            set { mCreatedDate = value; }
        }

        /// <summary>
        /// This function deletes all refresh requests that are created more than one day ago.
        /// </summary>
        public void CleanOld()
        {
            try
            {
                // Only the Oracle, SQL Server and PostgreSQL branches add a condition; for any other
                // database type the command ends after WHERE and fails, and that failure is only traced.
                string sCmd = "DELETE FROM SecurityCacheRefreshRequest WHERE ";

                switch (GetDBType())
                {
                    // SYSDATE-1 is one day before the database's local time, so rows older than 24
                    // hours are removed.
                    case Util.DBTypeEnum.Oracle: sCmd += "CreatedDate<SYSDATE-1"; break;
                    // Here the UTC column is compared with GETUTCDATE()-1, so the cutoff does not
                    // depend on the server's time zone.
                    case Util.DBTypeEnum.SqlServer: sCmd += "CreatedDateGMT<GETUTCDATE()-1"; break;
                    // As on SQL Server, the UTC column is compared with the current UTC time less a day.
                    case Util.DBTypeEnum.PostgreSQL: sCmd += "CreatedDateGMT<(now() AT TIME ZONE 'UTC')-INTERVAL '1 day'"; break;
                }

                DBExec(sCmd);
            }
            catch (Exception ex)
            {
                // Failures are traced and swallowed so cleanup never stops the caller.
                System.Diagnostics.Trace.WriteLine("Exception during SecurityCacheRefreshRequest::CleanOld(). " + ex.Message);
            }
        }

    }
}
