/*
 * Maps one row of the ActiveUserSession table onto an object through the DataAccess attributes,
 * which tie each property to its column. The constructors either start empty or load a row by
 * primary key or by domain, user and application. The LastActivityDate setter keeps the GMT column
 * in step. RemoveIdle deletes stale rows using SQL specific to each database, and the static
 * helpers build upper-cased name keys.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.Data.Common;

using Lanrator.Data;

namespace Lanrator.Security.RBAC.Services
{
  [DataAccessTable(TableName = "ActiveUserSession", AutoGenerateGuidPK = true)]
  public class ActiveUserSession : DataAccessComponentBase
  {
    #region Properties

    [DataAccessColumn(typeof(ActiveUserSession), "ActiveUserSessionId",
        ColumnName = "ActiveUserSessionId", ColumnType = DbType.String, IsPrimaryKeyField = true)]
    public string ActiveUserSessionId
    {
      get { return mActiveUserSessionId; }
      set { mActiveUserSessionId = value; }
    }

    [DataAccessColumn(typeof(ActiveUserSession), "UserName",
        ColumnName = "Username", ColumnType = DbType.String, IsPrimaryKeyField = false)]
    public string UserName
    {
      get { return mUserName; }
      set { mUserName = value; }
    }

    [DataAccessColumn(typeof(ActiveUserSession), "UserDomain",
        ColumnName = "UserDomain", ColumnType = DbType.String, IsPrimaryKeyField = false)]
    public string UserDomain
    {
      get { return mUserDomain; }
      set { mUserDomain = value; }
    }

    [DataAccessColumn(typeof(ActiveUserSession), "ApplicationName",
        ColumnName = "ApplicationName", ColumnType = DbType.String, IsPrimaryKeyField = false)]
    public string ApplicationName
    {
      get { return mAppName; }
      set { mAppName = value; }
    }

    [DataAccessColumn(typeof(ActiveUserSession), "LastActivityDate",
        ColumnName = "LastActivityDate", ColumnType = DbType.DateTime, IsPrimaryKeyField = false)]
    public System.DateTime LastActivityDate
    {
      get { return mLastActivityDate; }
      set 
      { 
        mLastActivityDate = value;
        // Setting the local time also stores its UTC form. Setting LastActivityDateGMT directly
        // does not change the local value.
        mLastActivityDateGMT = value.ToUniversalTime();
      }
    }

    [DataAccessColumn(typeof(ActiveUserSession), "LastActivityDateGMT",
        ColumnName = "LastActivityDateGMT", ColumnType = DbType.DateTime, IsPrimaryKeyField = false)]
    public System.DateTime LastActivityDateGMT
    {
      get { return mLastActivityDateGMT; }
      set { mLastActivityDateGMT = value; }
    }


    /// <summary>
    /// Has the form "|DOMAIN\USER", built from the current field values.
    /// </summary>
    public string QualifiedName
    {
      get { return GetQualifiedName(mUserName, mUserDomain); }
    }

    public string CacheKeyName
    {
      get { return GetCacheKeyName(mUserName, mUserDomain, mAppName); }
    }
    #endregion

    #region Private Members

    private string mActiveUserSessionId = "";
    private string mUserName = "";
    private string mUserDomain = "";
    private string mAppName = "";
    private System.DateTime mLastActivityDate = Util.GetNullDate();
    private System.DateTime mLastActivityDateGMT = Util.GetNullDate();
    #endregion Private Members

    #region Constructor/Destructor
    public ActiveUserSession()
    {
    }

    /// <summary>
    /// Stores the key first because DBSelectSingle loads the row identified by
    /// mActiveUserSessionId.
    /// </summary>
    public ActiveUserSession(string Id)
    {
      mActiveUserSessionId = Id;
      DBSelectSingle();
    }

    public ActiveUserSession(string userDomain, string userName, string appName)
    {
      // All three values are upper-cased and have single quotes doubled before they go into the
      // filter, so "o'neil" becomes "O''NEIL".
      string filter = string.Format("UserDomain = '{0}' AND UserName = '{1}' AND ApplicationName = '{2}'", userDomain.ToUpper().Replace("'", "''"), userName.ToUpper().Replace("'", "''"), appName.ToUpper().Replace("'", "''"));
      DBSelectSingle(filter);
    }
    #endregion Constructor/Destructor

    #region Public Methods

    // Deletes sessions which have had no activity in specified time period (setting named "RBACIdleSessionTimeout" in minutes)
    public void RemoveIdle()
    {
      try
      {
        // Parsing the setting and turning it back into a string means a non-numeric value throws
        // here. The catch then skips the delete. The default is 30 minutes.
        String TimeoutStr = Convert.ToInt32(SiteConfig.GetValue("RBACIdleSessionTimeout", "30", false)).ToString();

        String Sql = "DELETE FROM ActiveUserSession WHERE ";
        // Only the PostgreSQL branch binds the timeout as the @p0 parameter; the other branches
        // write the number into the SQL text.
        object[] values = new object[0];
        switch (GetDBType())
        {
          case Util.DBTypeEnum.Oracle:
            Sql += "LastActivityDateGMT < SYS_EXTRACT_UTC(CURRENT_TIMESTAMP) - INTERVAL '" + TimeoutStr + "' MINUTE ";
            break;

          case Util.DBTypeEnum.MSSQL:
            // DATEDIFF counts minute boundaries crossed, so with a value of 30 a row is deleted
            // once more than 30 boundaries have passed since its last activity.
            Sql += "DATEDIFF(minute, LastActivityDateGMT,GETUTCDATE())>" + TimeoutStr;
            break;

          case Util.DBTypeEnum.PostgreSQL:
            Sql += "LastActivityDateGMT < (now() AT TIME ZONE 'UTC') - @p0 * INTERVAL '1 minute'";
            values = new object[] { Convert.ToInt32(TimeoutStr) };
            break;
        }
        DBExec(Sql, values);

      }
      catch (Exception e)
      {
        // Errors are only traced; no rows are removed and the caller is not told.
        Trace.WriteLine("Exception during ActiveUserSession::RemoveIdle(). " + e.Message);
      }
    }



    public static string GetQualifiedName(string userName, string userDomain)
    {
      return "|" + userDomain.ToUpper() + "\\" + userName.ToUpper();
    }

    public static string GetCacheKeyName(string userName, string userDomain, string appName)
    {
      // Example: appName "crm", domain "corp" and user "bob" give "|CRM|CORP\BOB".
      return "|" + appName.ToUpper() + "|" + userDomain.ToUpper() + "\\" + userName.ToUpper();
    }

    public static int GetActiveSessionCount()
    {
      // Counts every row in the table, including idle rows that RemoveIdle has not yet deleted.
      return Convert.ToInt32(DBSelectAdhoc("SELECT COUNT(*) FROM ActiveUserSession").Rows[0][0]);
    }
    #endregion Public Methods
  }
}
