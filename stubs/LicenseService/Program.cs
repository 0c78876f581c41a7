// Stand-in for the licence service: hosts ILMInitializerService at
// net.tcp://localhost:2889/LMInitializerSvc and refuses every request. No feature is licensed, the
// licensed count is 0 and the licence has expired; no setting, key or date changes that.
using System;
using System.ServiceModel;
using System.Threading;
using Lanrator.Security.LM.Interfaces;

namespace Lanrator.Security.LM.Stub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RefusingLicenseService : ILMInitializerService
    {
        public bool IsFeatureLicensed(string featureName)
        {
            return false;
        }

        public int GetLicenseCount(string featureName)
        {
            return 0;
        }

        public long GetLicenseExpirationDays(string featureName)
        {
            return -1;
        }
    }

    public static class Program
    {
        public const string Address = "net.tcp://localhost:2889/LMInitializerSvc";

        public static void Main()
        {
            using (ServiceHost host = Open())
            {
                Console.WriteLine("Licence service stand-in listening on " + Address + " (refuses every licence).");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Opens the refusing service on the address the security server calls.
        /// </summary>
        public static ServiceHost Open()
        {
            ServiceHost host = new ServiceHost(new RefusingLicenseService());
            host.AddServiceEndpoint(typeof(ILMInitializerService), new NetTcpBinding(), Address);
            host.Open();
            return host;
        }
    }
}
