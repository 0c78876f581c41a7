// Stand-in for Enterprise Library Data (Microsoft.Practices.EnterpriseLibrary.Data), which no
// package registry serves: the database named by the "Lanrator" connection string of the
// configuration, handed on to the ADO.NET provider registered for it (Npgsql here).
using System;
using System.Configuration;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        private const string kConnectionStringName = "Lanrator";

        public static Database CreateDatabase()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[kConnectionStringName];
            if (settings == null)
                throw new ConfigurationErrorsException("Connection string \"" + kConnectionStringName + "\" is missing.");
            return new Database(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
        }
    }

    public class Database
    {
        public Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            ConnectionString = connectionString;
            DbProviderFactory = dbProviderFactory;
        }

        public string ConnectionString { get; private set; }

        public DbProviderFactory DbProviderFactory { get; private set; }

        /// <summary>
        /// A new, closed connection to the database.
        /// </summary>
        public DbConnection CreateConnection()
        {
            DbConnection connection = DbProviderFactory.CreateConnection();
            connection.ConnectionString = ConnectionString;
            return connection;
        }
    }
}
