using System;
using System.Text;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Diagnostics;

namespace Lanrator.Security.RBAC.Services
{
  /// <summary>
  /// Authenticates by binding an LdapConnection with the user's credentials over Kerberos. The same
  /// connection is reused for later searches, so its last bind decides what those searches can
  /// read.
  /// </summary>
  internal sealed class LDAPAutheticationProvider : AuthenticationProvider
  {
    private LdapConnection mLdapConnection;
    private string mLdapOrgUnit;

    public LDAPAutheticationProvider(bool enableLogonCache, int logonCacheLifetimeInMinutes, bool useSSL, string ldapServer, string ldapOrgUnit)
      : base(enableLogonCache, logonCacheLifetimeInMinutes)
    {
      this.mLdapConnection = new LdapConnection(ldapServer);
      this.mLdapConnection.AuthType = AuthType.Kerberos;
      // useSSL switches the connection to LDAPS.
      this.mLdapConnection.SessionOptions.SecureSocketLayer = useSSL;
      this.mLdapOrgUnit = ldapOrgUnit;
    }

    protected override bool ValidateUserPassword(string domain, string user, string password)
    {
      bool ret = true;

      // An empty password is rejected up front because LDAP treats a name with no password as an
      // unauthenticated bind, which can succeed.
      if (string.IsNullOrEmpty(password))
        return false;

      NetworkCredential credentials = new NetworkCredential(user, password, domain);
      // A rejected bind throws LdapException instead of returning, so this method either returns
      // true or throws.
      mLdapConnection.Bind(credentials);

      return ret;
    }

    //The filter examples in this section use the any of the following three attribute types, 
    //where attrib_name is an attribute name and value is an alphanumeric string: 
    //(attrib_name=value) Describes an equality match. 
    //(attrib_name<=value) Describes a less than or equal to match. 
    //(attrib_name>=value) Describes a greater than or equal to match.

    protected override long GetPasswordAgeForDomain(string domain, string user, string password)
    {
      long dwMaxPwdAge = -1;

      string queryFilter = string.Format("(dc={0})", EscapeFilterValue(domain));
      string pwdAge = "maxPwdAge";
      string pwdProperties = "pwdProperties";
      string[] attributesToReturn = new string[] { pwdAge, pwdProperties };

      // Base scope searches only the configured entry itself, so this matches only when that
      // entry's dc equals the domain.
      SearchRequest request = new SearchRequest(mLdapOrgUnit, queryFilter, System.DirectoryServices.Protocols.SearchScope.Base, attributesToReturn);

      SearchResponse response = (SearchResponse)this.mLdapConnection.SendRequest(request);

      if (response.Entries.Count == 1)
      {
        // Found entry
        SearchResultAttributeCollection attributes = response.Entries[0].Attributes;
        // pwdProperties bit 0x1 is password complexity, not expiry: a maxPwdAge of 0 means unlimited.
        if (attributes.Contains(pwdAge))
        {
          // The stored value is a negative count of 100 ns intervals; negating it gives TimeSpan
          // ticks, so "-36288000000000" becomes 42 days.
          dwMaxPwdAge = (long.Parse(attributes[pwdAge][0].ToString()) * -1);
        }

      }


      // -1 means the entry or the attribute was not found.
      return dwMaxPwdAge;
    }


    protected override DateTime GetPasswordExpirationForUser(string userDomain, string userName, string password)
    {
      DateTime ExpiryDate = DateTime.MinValue;

      // Validate user password to get credentials 
      // (might be redunant, but no other way to get creds to LDAP server)
      if (ValidateUserPassword(userDomain, userName, password))
      {
        try
        {
          // Get user object in LDAP
          string queryFilter = string.Format("(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeFilterValue(userName), userDomain);
          string pwdLastSet = "pwdLastSet";
          string userAccountControl = "userAccountControl";
          string[] attributesToReturn = new string[] { pwdLastSet, userAccountControl };

          // Start LDAP query to get password info
          SearchRequest request = new SearchRequest(mLdapOrgUnit,
              queryFilter, System.DirectoryServices.Protocols.SearchScope.Subtree,
              attributesToReturn);

          SearchResponse response = (SearchResponse)this.mLdapConnection.SendRequest(request);

          // Zero matches or several matches leave MinValue.
          if (response.Entries.Count == 1)
          {
            // Found entry
            SearchResultAttributeCollection attributes = response.Entries[0].Attributes;

            // Check user Account Control to see if password never expires
            if (attributes.Contains(userAccountControl))
            {
              // Bit 0x10000 of userAccountControl marks an account whose password never expires.
              const int UF_DONT_EXPIRE_PASSWD = 0x00010000;
              long lngUserAccountControl = long.Parse(attributes[userAccountControl][0].ToString());

              if ((lngUserAccountControl & UF_DONT_EXPIRE_PASSWD) == UF_DONT_EXPIRE_PASSWD)
              {
                ExpiryDate = DateTime.MaxValue;
              }
              else
              {
                // Get stored cred of logged in user
                if (attributes.Contains(pwdLastSet))
                {
                  // pwdLastSet is a FILETIME count; FromFileTime converts it to local time.
                  DateTime LastPasswordSet = DateTime.FromFileTime(long.Parse(attributes[pwdLastSet][0].ToString()));

                  long lMaxPwdAge = GetPasswordAgeForDomain(userDomain, userName, password);

                  // -1 (age unknown) yields MinValue, the same as a failed lookup, and 0 means no
                  // maximum age.
                  if (lMaxPwdAge != -1)
                  {
                    if (lMaxPwdAge == 0)
                    {
                      // Unlimited
                      ExpiryDate = DateTime.MaxValue;
                    }
                    else
                    {
                      TimeSpan maxpasswordageTimeSpan = TimeSpan.FromTicks(lMaxPwdAge);
                      ExpiryDate = LastPasswordSet.Add(maxpasswordageTimeSpan);
                    }
                  }
                  else
                  {
                    ExpiryDate = DateTime.MinValue;
                  }

                }
              }
            }
          }
        }
        catch (Exception e)
        {
          Trace.WriteLine("Error retrieving User's Password Expiration: " + e.Message);
        }
      }

      return ExpiryDate;

    }

    /// <summary>
    /// Escapes filter metacharacters as a backslash plus two hex digits, so "a*b" becomes "a\2ab".
    /// Each character is handled once, so the order of the cases does not matter.
    /// </summary>
    private static string EscapeFilterValue(string value)
    {
      if (value == null)
        return value;

      StringBuilder escaped = new StringBuilder();
      foreach (char ch in value)
      {
        switch (ch)
        {
          case '\\': escaped.Append("\\5c"); break;
          case '*': escaped.Append("\\2a"); break;
          case '(': escaped.Append("\\28"); break;
          case ')': escaped.Append("\\29"); break;
          case '\0': escaped.Append("\\00"); break;
          default: escaped.Append(ch); break;
        }
      }
      return escaped.ToString();
    }
  }


}
