using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Lanrator.Data
{
    /// <summary>
    /// Helpers of the data layer: database type, event log, row loading and dates.
    /// </summary>
    public static class Util
    {
        public enum DBTypeEnum
        {
            SqlServer = 0,
            MSSQL = SqlServer,
            Oracle = 1,
            PostgreSQL = 2
        }

        /// <summary>
        /// The date that stands for "no date".
        /// </summary>
        public static DateTime GetNullDate()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// The database type, from the ADO.NET provider of the database.
        /// </summary>
        public static DBTypeEnum GetDBType(Database database)
        {
            string provider = database.DbProviderFactory.GetType().FullName;
            if (provider.IndexOf("Npgsql", StringComparison.OrdinalIgnoreCase) >= 0)
                return DBTypeEnum.PostgreSQL;
            if (provider.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) >= 0)
                return DBTypeEnum.Oracle;
            return DBTypeEnum.SqlServer;
        }

        /// <summary>
        /// Writes an entry to the event log; a failure to write is only traced.
        /// </summary>
        public static void WriteEventLog(string source, string message, bool isError)
        {
            try
            {
                EventLog.WriteEntry(source, message, isError ? EventLogEntryType.Error : EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Unable to write to the event log: " + ex.Message + " Entry: " + message);
            }
        }

        public static void InitializeEventLogSource(string logName, string sourceName)
        {
            if (!EventLog.SourceExists(sourceName))
                EventLog.CreateEventSource(sourceName, logName);
        }

        /// <summary>
        /// Sets each writable property whose name matches a column, ignoring case; DBNull values
        /// are skipped.
        /// </summary>
        public static void LoadFromDataRow(object target, DataRow row)
        {
            foreach (PropertyInfo property in target.GetType().GetProperties())
            {
                if (!property.CanWrite || !row.Table.Columns.Contains(property.Name))
                    continue;
                object value = row[property.Name];
                if (value != DBNull.Value)
                    property.SetValue(target, Convert.ChangeType(value, property.PropertyType), null);
            }
        }

        public static DateTime GetDateTimeWithoutMilliseconds(DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
        }
    }
}
