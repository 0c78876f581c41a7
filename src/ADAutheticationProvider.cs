/*
 * Checks a user's password against either the local machine's account store or an Active Directory
 * domain, and works out when a domain user's password expires. The base AuthenticationProvider
 * calls the three overrides. IsLocalComputer first rewrites local aliases of the domain to the
 * machine name, which decides which kind of context is used. GetPasswordExpirationForUser runs as
 * the user: it reads the account's last-set time, asks GetPasswordAgeForDomain for the domain's
 * maxPwdAge (decoded by LongFromLargeInteger), and adds the two.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Reflection;
using Lanrator.Data;

namespace Lanrator.Security.RBAC.Services
{
  internal sealed class ADAutheticationProvider : AuthenticationProvider
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ADAutheticationProvider"/> class.
    /// </summary>
    /// <param name="enableLogonCache">if set to <c>true</c> then successful logons are cached.</param>
    /// <param name="logonCacheLifetimeInMinutes">The sliding lifetime of cached logons in minutes.</param>
    public ADAutheticationProvider(bool enableLogonCache, int logonCacheLifetimeInMinutes)
      :base(enableLogonCache, logonCacheLifetimeInMinutes)
    {
    }

    #region Overridden Authentication Interface Methods

    /// <summary>
    /// Validates the user password.
    /// </summary>
    /// <param name="domain">The domain.</param>
    /// <param name="user">The user.</param>
    /// <param name="password">The password.</param>
    /// <returns>bool</returns>
    protected override bool ValidateUserPassword(string domain, string user, string password)
    {
      bool retVal = false;

      // account for the local machine peculiarities here
      if (IsLocalComputer(ref domain))
      {
        // At this point IsLocalComputer has replaced ".", "localhost" or any casing of the machine
        // name with Environment.MachineName, so the Machine context targets this computer's own
        // accounts.
        using (PrincipalContext localMachine = new PrincipalContext(ContextType.Machine, domain))
          retVal = localMachine.ValidateCredentials(user, password, ContextOptions.Negotiate);
      }
      else
      {
        // Domain logons also ask for signing and sealing on top of Negotiate; local machine logons
        // use Negotiate only.
        using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
          retVal = context.ValidateCredentials(user, password, ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing);
      }

      // A rejected password gives false, but exceptions thrown by PrincipalContext, such as an
      // unreachable domain, reach the caller.
      return retVal;
    }

    protected override long GetPasswordAgeForDomain(string userDomain, string userName, string password)
    {
      long dwMaxPwdAge = -1;

      DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, userDomain, userDomain + "\\" + userName, password);
      // pwdProperties bit 0x1 is password complexity, not expiry: a maxPwdAge of 0 means unlimited.
      using (Domain domain = Domain.GetDomain(context))
      using (DirectoryEntry defaultNamingContext = domain.GetDirectoryEntry())
      {
        // Indexing [0] throws if the attribute is absent. In that case, or if the bind fails, the
        // exception propagates and the -1 default is not returned.
        dwMaxPwdAge = LongFromLargeInteger(defaultNamingContext.Properties["maxPwdAge"][0]);
      }

      return dwMaxPwdAge;
    }

    /// <summary>
    /// Returns DateTime.MaxValue for local accounts, accounts set to never expire, and a domain
    /// maxPwdAge of 0. Returns MinValue when the user is not found or any lookup throws.
    /// </summary>
    protected override DateTime GetPasswordExpirationForUser(string userDomain, string userName, string password)
    {
      DateTime ExpiryDate = DateTime.MinValue;

      // Ignore if using local machine
      if (!IsLocalComputer(ref userDomain))
      {
        try
        {
          // The context binds with the user's own credentials, so the lookup succeeds only with
          // directory rights that this user holds.
          using (PrincipalContext context = new PrincipalContext(ContextType.Domain, userDomain, null, ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing, userDomain + "\\" + userName, password))
          using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
          {
            if (user != null)
            {
              if (!user.PasswordNeverExpires)
              {
                // Casting the nullable LastPasswordSet throws when it has never been set; the
                // catch below then leaves MinValue.
                DateTime LastPasswordSet = (DateTime)user.LastPasswordSet;
                long lMaxPwdAge = GetPasswordAgeForDomain(userDomain, userName, password);

                if (lMaxPwdAge > 0)
                {
                  // Example: a maxPwdAge of 42 days is 36,288,000,000,000 ticks, so a password set
                  // on day 10 expires on day 52.
                  TimeSpan maxpasswordageTimeSpan = TimeSpan.FromTicks(lMaxPwdAge);
                  ExpiryDate = LastPasswordSet.Add(maxpasswordageTimeSpan);
                }
                else
                {
                  ExpiryDate = DateTime.MaxValue;
                }
              }
              else
              {
                ExpiryDate = DateTime.MaxValue;
              }


            }
          }
        }
        catch (Exception e)
        {
          // Failures are only traced, and the caller receives MinValue.
          System.Diagnostics.Trace.WriteLine("Error retrieving User's Password Expiration: " + e.Message);
        }
      }
      else
      {
        ExpiryDate = DateTime.MaxValue;
      }
      return ExpiryDate;
      
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// The maxPwdAge value arrives as a COM large-integer object, so its HighPart and LowPart are
    /// read by late binding. The (uint) cast stops a low word with its top bit set from
    /// sign-extending. Example: HighPart -1 and LowPart 0xFFFFFFFE combine to -2, which is negated
    /// to 2.
    /// </summary>
    private long LongFromLargeInteger(Object largeInteger)
    {
      System.Type type = largeInteger.GetType();
      int highPart = (int)type.InvokeMember("HighPart", BindingFlags.GetProperty, null, largeInteger, null);
      int lowPart = (int)type.InvokeMember("LowPart", BindingFlags.GetProperty, null, largeInteger, null);
      return -(((long)highPart << 32) + (long)(uint)lowPart);
    }


    /// <summary>
    /// Takes domain by ref and overwrites it with the machine name on a match; the name comparisons
    /// ignore case.
    /// </summary>
    private bool IsLocalComputer(ref string domain)
    {
      bool bRet = false;
      if (domain == "." || String.Compare("localhost", domain, true) == 0 || String.Compare(domain, Environment.MachineName, true) == 0)
      {
        bRet = true;
        domain = Environment.MachineName;
      }

      return bRet;
    }


    #endregion
  }
}
