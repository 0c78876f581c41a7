/*
 * Checks that the service runner's Run returns false and logs the failure when the hosted licence
 * service grants no licence.
 */
using Lanrator.Security.RBAC.Services;
using Xunit;

namespace Lanrator.Security.Tests
{
    public class StartupTests : TestSupport
    {
        [Fact]
        public void RunStopsWhenTheLicenceServiceRefuses()
        {
            StartLicenseService();

            Assert.False(new SecurityServiceRunner().Run(false));
            Assert.True(EventLogged("Unable to obtain license for LanratorApplicationServer."));
        }
    }
}
