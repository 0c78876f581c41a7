using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Lanrator.Data;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanrator.Security.Tests
{
    /// <summary>
    /// Puts the database, caches, directory file and event log in a known state before each test.
    /// </summary>
    public abstract class TestSupport
    {
        public static readonly string EventLogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eventlog");
        public const string Domain = "LANRATOR";
        private static ServiceHost mLicenseHost;

        static TestSupport()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Util.InitializeEventLogSource("Lanrator", "Lanrator Security Server");
        }

        protected TestSupport()
        {
            // Caches first, so a background idle-session pass finds no session to write back.
            foreach (string cache in new[] { "ActiveUserSessionCache", "ResolvedUserPermissionsCache", "ResolvedUserRolesCache", "LogonUserCache", "GenericCache" })
                CacheFactory.GetCacheManager(cache).Flush();
            // This host's SecurityServers row and the refresh request ids live on across tests, as
            // SecurityServers keeps them in memory.
            Exec("TRUNCATE ActiveUserSession, EmployeeRole, RolePermission, RoleDef, Employee, InsiteSiteInfo, Site, EmailQueue RESTART IDENTITY");
            Exec("DELETE FROM SecurityCacheRefreshRequest");
            Exec("UPDATE SiteState SET LicExpNotificationState = 0");
            // alice and carol hold the User permission in mode 1; bob only in mode 0, so he is
            // disabled. carol has no domain of her own.
            Exec("INSERT INTO Employee (EmployeeName, DomainName) VALUES ('alice', 'LANRATOR'), ('bob', 'LANRATOR'), ('carol', NULL)");
            Exec("INSERT INTO RoleDef (RoleName, Description) VALUES ('Users', 'Can log in'), ('Engineers', 'Engineering'), ('Disabled', 'No login')");
            Exec("INSERT INTO EmployeeRole VALUES (1, 1), (1, 2), (2, 3), (3, 1)");
            Exec("INSERT INTO RolePermission VALUES (1, 1, 1, 0, NULL, NULL), (3, 1, 0, 0, NULL, NULL), " +
                "(2, 5, 3, 100, 'PART-1', 'O''Brien Ltd'), (2, 5, 7, 100, 'PART-2', 'Acme'), (2, 6, 2, 100, 'PART-1', 'Acme')");
            CacheFactory.GetCacheManager("GenericCache").Add("ConcurrentUsersCount", 5);
            if (Directory.Exists(EventLogFolder))
                foreach (string file in Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories))
                    File.Delete(file);
            WriteDirectory(40, 0x200);
        }

        public static void Exec(string sql, params object[] values)
        {
            DataAccessComponentBase.Exec(null, sql, values);
        }

        public static object Scalar(string sql, params object[] values)
        {
            return DataAccessComponentBase.DBSelectAdhoc(sql, values).Rows[0][0];
        }

        public static object LastUpdateCacheId()
        {
            return Scalar("SELECT LastUpdateCacheId FROM SecurityServers WHERE HostName = @p0", Environment.MachineName);
        }

        public static void Setting(string name, string value)
        {
            Exec("DELETE FROM InsiteSiteInfo WHERE TName = @p0", name);
            Exec("INSERT INTO InsiteSiteInfo VALUES (@p0, @p1)", name, value);
        }

        /// <summary>
        /// The client side of CryptUtil: the password as the service expects it.
        /// </summary>
        public static string Encrypt(string password)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = CryptUtil.FromHex(ConfigurationManager.AppSettings["CryptKey"]);
                aes.IV = CryptUtil.FromHex(ConfigurationManager.AppSettings["CryptIV"]);
                byte[] plain = Encoding.UTF8.GetBytes(password);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// Writes the directory: domain LANRATOR with a 42-day maximum password age and no
        /// complexity rule (pwdProperties 0, which must not make passwords never expire); alice's
        /// password set the given days ago with the given account control; bob and carol.
        /// </summary>
        public static void WriteDirectory(int aliceDaysAgo, int aliceAccountControl)
        {
            long pwdLastSet = DateTime.Now.AddDays(-aliceDaysAgo).AddHours(-1).ToFileTime();
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DirectoryFile"]),
                "dn: dc=LANRATOR\ndc: LANRATOR\nmaxPwdAge: -36288000000000\npwdProperties: 0\n\n" +
                User("alice", "Secret1", pwdLastSet, aliceAccountControl) + User("bob", "Secret2", pwdLastSet, 0x200) + User("carol", "Secret3", pwdLastSet, 0x200));
        }

        private static string User(string name, string password, long pwdLastSet, int accountControl)
        {
            return string.Format("dn: cn={0},dc=LANRATOR\nobjectCategory: person\nobjectClass: user\nsAMAccountName: {0}\nuserPassword: {1}\npwdLastSet: {2}\nuserAccountControl: {3}\n\n", name, password, pwdLastSet, accountControl);
        }

        public static bool EventLogged(string text)
        {
            return Directory.Exists(EventLogFolder) && Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains(text));
        }

        /// <summary>
        /// Hosts the refusing licence stand-in on its port for the rest of the run.
        /// </summary>
        public static void StartLicenseService()
        {
            if (mLicenseHost == null)
                mLicenseHost = Lanrator.Security.LM.Stub.Program.Open();
        }

        public static void StopLicenseService()
        {
            if (mLicenseHost != null)
                mLicenseHost.Close();
            mLicenseHost = null;
        }
    }
}
