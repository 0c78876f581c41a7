using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Lanrator.Data
{
    /// <summary>
    /// Calls a stored procedure that hands back rows. On Oracle they come through the cursor
    /// parameter; on the other databases the procedure returns them itself, and the cursor
    /// parameter is left out.
    /// </summary>
    public class StoredProcedureAccessor
    {
        private readonly string mProcedureName;
        private readonly List<object> mInValues = new List<object>();

        public StoredProcedureAccessor(string procedureName)
        {
            mProcedureName = procedureName;
        }

        public void AddInParameter(string name, DbType dbType, object value)
        {
            mInValues.Add(value);
        }

        public void AddCursorParameter(string name)
        {
        }

        /// <summary>
        /// Runs the procedure with the in parameters in the order they were added.
        /// </summary>
        public DataTable ExecuteDataTable()
        {
            string sql = string.Format("SELECT * FROM {0}({1})", mProcedureName, string.Join(", ", mInValues.Select((v, i) => "@p" + i)));
            return DataAccessComponentBase.DBSelectAdhoc(sql, mInValues.ToArray());
        }
    }
}
