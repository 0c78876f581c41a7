using System;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Lanrator.Data;
using System.Xml.Serialization;

namespace Lanrator.Security.RBAC.Services
{

    /// <summary>
    /// Holds the roles resolved for a user.
    /// </summary>
    public class ResolvedUserRoles
    {
        /// <summary>
        /// Constructor that initializes the UserName value.
        /// </summary>
        /// <param name="UserName">The name of the user.</param>
        public ResolvedUserRoles(string UserName)
        {
            // Stored as given; ResolvedUserRolesCache passes the already upper-cased name.
            mUserName = UserName;
        }

        /// <summary>
        /// Table contains the users roles after
        /// calling LoadFromDatabase().
        /// </summary>
        private DataTable mRoleTable;
        public DataTable RoleTable
        {
            get { return mRoleTable; }
            set { mRoleTable = value; }
        }

        /// <summary>
        /// The name of the user.
        /// </summary>
        private string mUserName = "";

        public string UserName
        {
            get { return mUserName; }
            set { mUserName = value; }
        }


        /// <summary>
        /// Returns one EmployeeName row per member of the role; a null role name is treated as
        /// empty, and single quotes are doubled so the name stays inside the SQL literal.
        /// </summary>
        public static DataTable GetMembersFromDatabase(string RoleName)
        {
            return DataAccessComponentBase.DBSelectAdhoc("SELECT e.EmployeeName FROM RoleDef r, EmployeeRole er, Employee e WHERE r.RoleName='" + (RoleName ?? "").Replace("'", "''") + "' AND er.RoleId = r.RoleId AND er.EmployeeId = e.EmployeeId ");
        }
        /// <summary>
        /// Gets all of the Roles that the user holds from
        /// the database and places them into the RoleTable.
        /// </summary>
        public void LoadFromDatabase()
        {
            // The procedure returns its rows through the cur_OUT cursor parameter, which is added
            // before the user name input.
            Lanrator.Data.StoredProcedureAccessor accessor = new Lanrator.Data.StoredProcedureAccessor("csiAuthRetrieveUserRoles");
            accessor.AddCursorParameter("cur_OUT");
            accessor.AddInParameter("UserName", System.Data.DbType.String, this.mUserName);
            // Replaces any previous table, so calling this again reloads the roles rather than
            // appending.
            mRoleTable = accessor.ExecuteDataTable();
        }
    }
}
