/*
 * Checks the upgrade routines' Driver methods and UpgradeTableFunctions.Upgrade on paths that fail
 * before any usable reply arrives. Each Driver gets a hand-built reply string. The Upgrade and
 * WebCall tests point the static MMLibW.Constants.webEndpoint at port 1 on the loopback address,
 * so any connection attempt fails, and they put the old endpoint back in a finally block so that
 * later tests still see the real address.
 */
using System.Collections.Generic;
using MMLibD;
using ObbeVel;
using Xunit;

namespace MMConfigurator.Tests
{
    /// <summary>
    /// The Driver of an Upgrade* routine, as UpgradeTableFunctions calls it.
    /// </summary>
    public delegate bool UpgradeDriver(string databaseName, string webResponse, out string message);

    /// <summary>
    /// Paths that need no server: replies the upgrade routines refuse, and a service that is not there.
    /// </summary>
    public class UpgradeDriverTests
    {
        [Fact]
        public void DriverRefusesReplyThatIsNotJson()
        {
            string message;
            // "<html>" is not JSON, so the Driver has to return false with a non-empty message
            // rather than throw.
            Assert.False(new UpgradeRefTopic().Driver("MMMain", "<html>", out message));
            Assert.NotEqual("", message);
        }

        [Fact]
        public void DriverRefusesReplyThatHoldsNoModel()
        {
            // All four upgrade routines are checked alike through the UpgradeDriver delegate,
            // which matches their Driver signature.
            foreach (UpgradeDriver driver in new UpgradeDriver[] { new UpgradeRefIndustry().Driver, new UpgradeRefIndustryArea().Driver,
                new UpgradeRefTopic().Driver, new UpgradeRefPreferenceDataType().Driver })
            {
                string message;
                // The reply is the JSON literal null, which parses but carries no model, and this
                // has to be refused just like unreadable text.
                Assert.False(driver("MMMain", "null", out message));
                Assert.NotEqual("", message);
            }
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void DriverRefusesReplyThatReportsFailure(bool exceptionInd, bool callSuccessInd)
        {
            // bool.ToString gives "True" or "False", so ToLower is needed to make valid JSON
            // literals. The two rows cover ExceptionInd true with CallSuccessInd true, and
            // ExceptionInd false with CallSuccessInd false.
            string reply = "{\"CommonSession\":{\"Message\":\"Service is down\",\"ExceptionInd\":" + exceptionInd.ToString().ToLower() +
                ",\"CallSuccessInd\":" + callSuccessInd.ToString().ToLower() + "},\"RowsList\":[]}";
            string message;

            Assert.False(new UpgradeRefIndustry().Driver("MMMain", reply, out message));
            // In both rows the service's own Message has to come back unchanged as the Driver's
            // message.
            Assert.Equal("Service is down", message);
        }

        [Fact]
        public void UpgradeSkipsTablesThatAreNotRefOrSetupOrAreExcluded()
        {
            string endpoint = MMLibW.Constants.webEndpoint;
            // Nothing listens on port 1 locally, so a service call fails at once instead of
            // waiting.
            MMLibW.Constants.webEndpoint = "http://127.0.0.1:1";
            try
            {
                string message;
                // This call succeeds although the service cannot be reached, which shows that
                // neither table led to a service call.
                Assert.True(new UpgradeTableFunctions().Upgrade("MMMain", new List<string> { "UserApplication", "RefState" }, out message));
                // RefTopic does need the service, so here the connection failure comes back as the
                // message.
                Assert.False(new UpgradeTableFunctions().Upgrade("MMMain", new List<string> { "RefTopic" }, out message));
                Assert.Contains("Service call failed", message);
            }
            finally
            {
                // Restoring the endpoint here keeps the static value correct for other tests, even
                // when an assertion above throws.
                MMLibW.Constants.webEndpoint = endpoint;
            }
        }

        [Fact]
        public void WebCallToClosedPortFailsWithMessage()
        {
            string endpoint = MMLibW.Constants.webEndpoint;
            MMLibW.Constants.webEndpoint = "http://127.0.0.1:1";
            try
            {
                var profile = new WebServiceInstallationReturnModel();
                string message;
                Assert.False(new WebCall().InstallationService(new WebServiceInstallationRequestModel(), ref profile, out message));
                // The message has to begin with this text, not just contain it.
                Assert.StartsWith("Service call failed", message);
            }
            finally
            {
                MMLibW.Constants.webEndpoint = endpoint;
            }
        }
    }
}
