using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Lanrator.Data
{
    /// <summary>
    /// Names the table of a DataAccessComponentBase class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataAccessTableAttribute : Attribute
    {
        public string TableName { get; set; }

        /// <summary>
        /// When set, DBInsert gives an empty string primary key a new GUID.
        /// </summary>
        public bool AutoGenerateGuidPK { get; set; }
    }

    /// <summary>
    /// Maps a property onto a column of its class's table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DataAccessColumnAttribute : Attribute
    {
        /// <summary>
        /// The class and property name repeat where the attribute stands.
        /// </summary>
        public DataAccessColumnAttribute(Type componentType, string propertyName)
        {
        }

        public string ColumnName { get; set; }

        public DbType ColumnType { get; set; }

        public bool IsPrimaryKeyField { get; set; }
    }

    /// <summary>
    /// A row of a table, read and written through SQL built from the class's attributes; values
    /// travel as parameters, filter and order strings are used as given.
    /// </summary>
    public abstract class DataAccessComponentBase
    {
        #region Public Methods

        /// <summary>
        /// Loads the row with this object's primary key; returns the number of rows found.
        /// </summary>
        public int DBSelectSingle()
        {
            PropertyInfo key = PrimaryKey;
            return DBSelectSingle(ColumnOf(key).ColumnName + " = @p0", key.GetValue(this, null));
        }

        /// <summary>
        /// Loads the first row that matches the filter; returns the number of rows found.
        /// </summary>
        public int DBSelectSingle(string filter)
        {
            return DBSelectSingle(filter, new object[0]);
        }

        public object[] DBSelectMultiple()
        {
            return DBSelectMultiple(null, null);
        }

        /// <summary>
        /// Returns a new instance of this class for each matching row, in the given order.
        /// </summary>
        public object[] DBSelectMultiple(string filter, string orderBy)
        {
            DataTable dt = DBSelectAdhoc(BuildSelect(filter, orderBy));
            object[] items = new object[dt.Rows.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = Activator.CreateInstance(GetType());
                Util.LoadFromDataRow(items[i], dt.Rows[i]);
            }
            return items;
        }

        public void DBInsert()
        {
            PropertyInfo key = PrimaryKey;
            if (Table.AutoGenerateGuidPK && string.IsNullOrEmpty(key.GetValue(this, null) as string))
                key.SetValue(this, Guid.NewGuid().ToString(), null);

            List<PropertyInfo> columns = Columns;
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Table.TableName,
                string.Join(", ", columns.Select(p => ColumnOf(p).ColumnName)),
                string.Join(", ", columns.Select((p, i) => "@p" + i)));
            Exec(null, sql, columns.Select(p => p.GetValue(this, null)).ToArray());
        }

        public void DBUpdate()
        {
            PropertyInfo key = PrimaryKey;
            List<PropertyInfo> columns = Columns.Where(p => p != key).ToList();
            string sql = string.Format("UPDATE {0} SET {1} WHERE {2} = @p{3}", Table.TableName,
                string.Join(", ", columns.Select((p, i) => ColumnOf(p).ColumnName + " = @p" + i)),
                ColumnOf(key).ColumnName, columns.Count);
            columns.Add(key);
            Exec(null, sql, columns.Select(p => p.GetValue(this, null)).ToArray());
        }

        public void DBDelete()
        {
            PropertyInfo key = PrimaryKey;
            string sql = string.Format("DELETE FROM {0} WHERE {1} = @p0", Table.TableName, ColumnOf(key).ColumnName);
            Exec(null, sql, key.GetValue(this, null));
        }

        /// <summary>
        /// Runs a statement whose values @p0, @p1, ... are given in order.
        /// </summary>
        public void DBExec(string sql, params object[] values)
        {
            Exec(null, sql, values);
        }

        /// <summary>
        /// Runs a query whose values @p0, @p1, ... are given in order.
        /// </summary>
        public static DataTable DBSelectAdhoc(string sql, params object[] values)
        {
            Database db = DatabaseFactory.CreateDatabase();
            using (DbConnection connection = db.CreateConnection())
            {
                connection.Open();
                DbDataAdapter adapter = db.DbProviderFactory.CreateDataAdapter();
                adapter.SelectCommand = CreateCommand(connection, null, sql, values);
                DataTable dt = new DataTable();
                adapter.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Runs the statement inside the transaction, or on its own connection when it is null.
        /// </summary>
        public static void DBExecAdhoc(DbTransaction transaction, string sql)
        {
            Exec(transaction, sql);
        }

        public Util.DBTypeEnum GetDBType()
        {
            return Util.GetDBType(DatabaseFactory.CreateDatabase());
        }

        #endregion Public Methods

        #region Command Execution

        internal static int Exec(DbTransaction transaction, string sql, params object[] values)
        {
            if (transaction != null)
                return CreateCommand(transaction.Connection, transaction, sql, values).ExecuteNonQuery();

            using (DbConnection connection = DatabaseFactory.CreateDatabase().CreateConnection())
            {
                connection.Open();
                return CreateCommand(connection, null, sql, values).ExecuteNonQuery();
            }
        }

        private static DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, string sql, object[] values)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "p" + i;
                parameter.Value = values[i] is Enum ? Convert.ToInt32(values[i]) : values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        #endregion Command Execution

        #region Private Methods

        private int DBSelectSingle(string filter, params object[] values)
        {
            DataTable dt = DBSelectAdhoc(BuildSelect(filter, null), values);
            if (dt.Rows.Count > 0)
                Util.LoadFromDataRow(this, dt.Rows[0]);
            return dt.Rows.Count;
        }

        /// <summary>
        /// Each column is selected under its property's name, so the row loads by name.
        /// </summary>
        private string BuildSelect(string filter, string orderBy)
        {
            string sql = "SELECT " + string.Join(", ", Columns.Select(p => ColumnOf(p).ColumnName + " AS " + p.Name)) + " FROM " + Table.TableName;
            if (!string.IsNullOrEmpty(filter))
                sql += " WHERE " + filter;
            if (!string.IsNullOrEmpty(orderBy))
                sql += " ORDER BY " + orderBy;
            return sql;
        }

        private DataAccessTableAttribute Table
        {
            get { return (DataAccessTableAttribute)Attribute.GetCustomAttribute(GetType(), typeof(DataAccessTableAttribute)); }
        }

        private List<PropertyInfo> Columns
        {
            get { return GetType().GetProperties().Where(p => ColumnOf(p) != null).ToList(); }
        }

        private PropertyInfo PrimaryKey
        {
            get { return Columns.First(p => ColumnOf(p).IsPrimaryKeyField); }
        }

        private static DataAccessColumnAttribute ColumnOf(PropertyInfo property)
        {
            return (DataAccessColumnAttribute)Attribute.GetCustomAttribute(property, typeof(DataAccessColumnAttribute));
        }

        #endregion Private Methods
    }
}
