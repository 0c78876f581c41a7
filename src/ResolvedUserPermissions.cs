/*
 * Holds one user's resolved permission rows in a DataTable filled by the stored procedure
 * csiAuthRetrieveUserPermissions. ResolvedUserPermissionsCache creates, loads and caches these
 * objects under the upper-cased user name.
 */
using System;
using System.Collections.Generic;
using System.Data;   // for DataTables

using Lanrator.Data;
using Lanrator.Security.RBAC.Interfaces;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// Holds resolved/merged permissions for a particular user/session
    /// </summary>
    public class ResolvedUserPermissions
    {
        #region Private Members
        private DataTable mPermissionTable;
        /// <summary>
        /// Starts as an empty list. LoadFromDatabase fills only PermissionTable, not this list.
        /// </summary>
        private List<Permission> mPermissions;

        private string mUserName = "";
        private string mSessionGuid = "";
        #endregion

        #region Properties
        public string UserName
        {
            get { return mUserName; }
            set { mUserName = value; }
        }
        public string SessionGuid
        {
            get { return mSessionGuid; }
            set { mSessionGuid = value; }
        }
        public DataTable PermissionTable
        {
            get { return mPermissionTable; }
            set { mPermissionTable = value; }
        }
        public List<Permission> Permissions
        {
            get { return mPermissions; }
            set { mPermissions = value; }
        }
        #endregion

        #region Constructor
        public ResolvedUserPermissions(String UserName)
        {
            mPermissions = new List<Permission>();
            mUserName = UserName;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// PermissionTable stays null until this is called. The user name passed to the procedure
        /// is whatever the constructor received.
        /// </summary>
        public void LoadFromDatabase()
        {
            // Load Resolved Permissions Table
            StoredProcedureAccessor spa = new StoredProcedureAccessor("csiAuthRetrieveUserPermissions");
            // The result rows are returned through the cursor parameter "cur_OUT".
            spa.AddCursorParameter("cur_OUT");
            spa.AddInParameter("UserName", DbType.String, mUserName);
            mPermissionTable = spa.ExecuteDataTable();
        }
        #endregion
    }
}
