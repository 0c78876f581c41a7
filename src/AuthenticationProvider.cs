using System;
using System.Collections.Generic;
using System.Security.Principal;

using Microsoft.Practices.EnterpriseLibrary.Caching;
using Lanrator.Data;

namespace Lanrator.Security.RBAC.Services
{
  internal abstract class AuthenticationProvider
  {
    /// <summary>
    /// When false, LoginUser caches nothing and the encrypted password is never stored on an item.
    /// </summary>
    protected bool mEnableLogonCache = true;
    private CacheManager mLoggedInUserCache = null;
    /// <summary>
    /// Zero or less adds items with no sliding expiration.
    /// </summary>
    private int mLogonCacheLifetimeInMinutes = 60;   // one hour

    protected abstract bool ValidateUserPassword(string domain, string user, string password);
    protected abstract long GetPasswordAgeForDomain(string userDomain, string userName, string password);
    protected abstract DateTime GetPasswordExpirationForUser(string userDomain, string userName, string password);

    public AuthenticationProvider(bool enableLogonCache, int logonCacheLifetimeInMinutes)
    {
      mEnableLogonCache = enableLogonCache;
      mLogonCacheLifetimeInMinutes = logonCacheLifetimeInMinutes;

      mLoggedInUserCache = CacheFactory.GetCacheManager("LogonUserCache");
    }

    /// <summary>
    /// Authenticates the user.
    /// </summary>
    /// <param name="domain">The domain.</param>
    /// <param name="user">The user.</param>
    /// <param name="rawPassword">The encrypted password.</param>
    /// <returns>
    /// bool
    /// </returns>
    public bool AuthenticateUser(string domain, string user, string rawPassword)
    {
      bool LoginSuccess = false;

      // Check Login Cache
      LogonUserCacheItem ExistingLogin = GetCachedUser(domain, user);
      if (ExistingLogin != null)
      {
        // If encrypted pwd from cache, don't need to decrypt.
        if (ExistingLogin.EncryptedPassword == rawPassword)
        {
          // A cached item with the identical encrypted string counts as a success without
          // contacting the directory.
          LoginSuccess = true;
        }
        // If this cached login was not stashed with a pwd, try with pwd check.
        else if (ExistingLogin.EncryptedPassword == null)
        {
          LoginSuccess = ValidateUserPassword(domain, user, CryptUtil.Decrypt(rawPassword));
          if (LoginSuccess && mEnableLogonCache)
            ExistingLogin.EncryptedPassword = rawPassword;
        }

        // If cached login doesn't correspond to new login, updated with new pwd, otherwise remove from cache.
        else
        {
          // The password differs from the cached one, so it is checked again. On success LoginUser
          // adds a fresh item under the same key. On failure the old entry is removed so the
          // earlier password is no longer accepted from the cache.
          ExistingLogin = LoginUser(domain, user, CryptUtil.Decrypt(rawPassword));
          if (ExistingLogin != null && mEnableLogonCache)
            ExistingLogin.EncryptedPassword = rawPassword;
          LoginSuccess = (ExistingLogin != null);
          if (!LoginSuccess)
            RemoveCachedUser(domain, user);
        }
      }

      // Otherwise, en/decrypt pwd and check login.
      else
      {
        ExistingLogin = LoginUser(domain, user, CryptUtil.Decrypt(rawPassword));
        if (ExistingLogin != null && mEnableLogonCache)
          ExistingLogin.EncryptedPassword = rawPassword;
        LoginSuccess = (ExistingLogin != null);
      }
      if (LoginSuccess)
        ExistingLogin.LastActivityTime = DateTime.Now;

      return LoginSuccess;
    }

    /// <summary>
    /// Gets the password expiration.
    /// </summary>
    /// <param name="domain">The domain.</param>
    /// <param name="user">Name of the user.</param>
    /// <param name="rawpassword">The encrypted password.</param>
    /// <returns>
    /// DateTime
    /// </returns>
    public DateTime GetPasswordExpiration(string domain, string user, string rawpassword)
    {
      DateTime dtRet = DateTime.MinValue;
      LogonUserCacheItem ExistingLogin = GetCachedUser(domain, user);
      if (ExistingLogin != null)
      {
      
        // MinValue marks an expiry not yet fetched. Because a failed lookup also returns MinValue,
        // that lookup is repeated on the next call.
        if (ExistingLogin.PasswordExpiration == DateTime.MinValue)
        {
          // Get the user's password expiration
          ExistingLogin.PasswordExpiration = GetPasswordExpirationForUser(domain, user, CryptUtil.Decrypt(rawpassword));
        }
        dtRet = ExistingLogin.PasswordExpiration;

      }
      else
      {
        // Users without a cached logon get a fresh directory lookup on each call, and the result
        // is not kept.
        dtRet = GetPasswordExpirationForUser(domain, user, CryptUtil.Decrypt(rawpassword));
      }

      return dtRet;

    }

    protected void RemoveCachedUser(string domain, string user)
    {
      // This key must match QualifiedName.ToLower() in LoginUser; for example "Corp" and "Bob"
      // become "corp\bob".
      string cachedName = domain + @"\" + user;

      mLoggedInUserCache.Remove(cachedName.ToLower());
    }
    protected LogonUserCacheItem GetCachedUser(string domain, string user)
    {
      string cachedName = domain + @"\" + user;

      return (LogonUserCacheItem)mLoggedInUserCache.GetData(cachedName.ToLower());

    }
    protected LogonUserCacheItem LoginUser(string domain, string user, string password)
    {
      // The item is built before validation and is discarded, with null returned, if the password
      // is rejected.
      LogonUserCacheItem retItem = new LogonUserCacheItem();
      retItem.UserName = user;
      retItem.DomainName = domain;

      if (ValidateUserPassword(domain, user, password))
      {
        if (mEnableLogonCache)
        {
          if (mLogonCacheLifetimeInMinutes > 0)
          {
            // With a sliding expiration, each read of the item restarts its lifetime.
            mLoggedInUserCache.Add(retItem.QualifiedName.ToLower(), retItem, CacheItemPriority.Normal, null, new Microsoft.Practices.EnterpriseLibrary.Caching.Expirations.SlidingTime(TimeSpan.FromMinutes(mLogonCacheLifetimeInMinutes)));
          }
          else
          {
            mLoggedInUserCache.Add(retItem.QualifiedName.ToLower(), retItem);
          }

        }
      }
      else
        retItem = null;
      return retItem;
    }

    #region Private Classes

    /// <summary>
    /// One cached logon. PasswordExpiration starts at MinValue, meaning it has not been looked up
    /// yet.
    /// </summary>
    internal class LogonUserCacheItem
    {
      public string UserName;
      public string DomainName;
      public string EncryptedPassword;
      public DateTime LastActivityTime;
      public string QualifiedName { get { return DomainName + @"\" + UserName; } }

      public DateTime PasswordExpiration = DateTime.MinValue;
    }
    #endregion Private Classes

  }
}
