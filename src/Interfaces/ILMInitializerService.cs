/*
 * Declares three licence queries, each keyed by a feature name: whether it is licensed, a count,
 * and a number of days until expiration.
 */
using System;
using System.ServiceModel;

namespace Lanrator.Security.LM.Interfaces
{
    /// <summary>
    /// WCF contract of the licence service (net.tcp://localhost:2889/LMInitializerSvc).
    /// </summary>
    [ServiceContract]
    public interface ILMInitializerService
    {
        [OperationContract]
        bool IsFeatureLicensed(string featureName);

        [OperationContract]
        int GetLicenseCount(string featureName);

        [OperationContract]
        long GetLicenseExpirationDays(string featureName);
    }
}
