using System;
using System.Data;

namespace Lanrator.Data
{
    /// <summary>
    /// The site's settings: name/value rows of InsiteSiteInfo (TName, TValue).
    /// </summary>
    public static class SiteConfig
    {
        public static string GetValue(string name, string defaultValue)
        {
            return GetValue(name, defaultValue, true);
        }

        /// <summary>
        /// Reads the setting, or returns the default when it has no row. Every call reads the
        /// table, so changes take effect without a restart; <paramref name="useCache"/> is kept for
        /// the platform's callers and changes nothing here.
        /// </summary>
        public static string GetValue(string name, string defaultValue, bool useCache)
        {
            DataTable dt = DataAccessComponentBase.DBSelectAdhoc("SELECT TValue FROM InsiteSiteInfo WHERE TName = @p0", name);
            if (dt.Rows.Count == 0 || dt.Rows[0][0] == DBNull.Value)
                return defaultValue;
            return dt.Rows[0][0].ToString();
        }
    }
}
