/*
 * Contract for a disposable server license client; SynchronizationProcessor creates one, reads the
 * days until expiry, passes them to CheckLicenseExpiration and then disposes it.
 */
using System;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// ILicenseManager Interface class to PLM or ILM
    /// </summary>
    public interface ILicenseManager : IDisposable
    {
        #region ILicenseManager Members

        bool RequestServerLicense();

        bool RefreshServerLicense();

        bool ReleaseServerLicense();

        int GetConcurrentUsersCount();

        long GetServerExpirationDays();

        void CheckLicenseExpiration(long expiryDays);

        #endregion ILicenseManager Members
    }
}
