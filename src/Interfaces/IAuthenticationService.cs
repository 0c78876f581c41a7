/*
 * Declares the operations clients call to sign in, sign out and check sessions, each returning a
 * ResultStatus. The login variants take sessionGuid by ref, so a value set by the service returns
 * to the caller.
 */
using System;
using System.ServiceModel;

namespace Lanrator.Security.RBAC.Interfaces
{
    /// <summary>
    /// WCF contract of the authentication service (net.tcp port 2890).
    /// </summary>
    [ServiceContract]
    public interface IAuthenticationService
    {
        [OperationContract]
        ResultStatus Login(string userDomain, string userName, string rawpassword, ref string sessionGuid);

        [OperationContract]
        ResultStatus LoginFromXMLClient(string userName, string rawpassword, ref string sessionGuid);

        [OperationContract]
        ResultStatus LoginFromClient(string userDomain, string userName, string rawpassword, string appName, ref string sessionGuid);

        /// <summary>
        /// PasswordDaysRemaining is also passed by ref, so a value can come back alongside the
        /// session.
        /// </summary>
        [OperationContract]
        ResultStatus LoginWithPasswordExpiration(string userDomain, string userName, string rawpassword, string appName, ref string sessionGuid, ref int PasswordDaysRemaining);

        /// <summary>
        /// Takes the signed-in session and user name besides the credentials of the user to act as.
        /// </summary>
        [OperationContract]
        ResultStatus AuthenticateImpersonator(string loggedInSessionGuid, string loggedInUserName, string userDomain, string userName, string rawpassword);

        [OperationContract]
        ResultStatus Logout(string sessionGuid);

        [OperationContract]
        ResultStatus ValidateSession(string sessionGuid);

        [OperationContract]
        ResultStatus ReAuthenticatePassword(string sessionGuid, string userName, string rawpassword);
    }
}
