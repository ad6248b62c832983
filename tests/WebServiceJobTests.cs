/*
 * Runs WebCall's service jobs, and one UpgradeTableFunctions path, against the service set up by
 * the StandIns collection fixture. Each WebCall method takes a request, fills the reply model
 * passed by ref, and returns false when the call fails, putting into message either the service's
 * own text or the HTTP status. The tests check the values the service returns and the exact
 * failure messages, including request values that hold characters reserved in URLs. Being in one
 * xUnit collection, these tests share the fixture and do not run in parallel with each other.
 */
using System.Collections.Generic;
using System.Linq;
using MMLibD;
using ObbeVel;
using Xunit;

namespace MMConfigurator.Tests
{
    /// <summary>
    /// The service jobs through WebCall, against the web service stand-in.
    /// </summary>
    [Collection("StandIns")]
    public class WebServiceJobTests
    {
        /// <summary>
        /// The fixture is taken only so that xUnit creates it before these tests run; the body uses
        /// nothing from it.
        /// </summary>
        public WebServiceJobTests(StandInFixture fixture)
        {
        }

        [Fact]
        public void ApplicationLookupGivesTheIdOfEachApplication()
        {
            WebCall webCall = new WebCall();
            ApplicationLookupModel appLook = new ApplicationLookupModel();
            string message;

            Dictionary<string, int> ids = new Dictionary<string, int>();
            foreach (string keyword in new[] { "generic", "mmsupport", "mmautomation" })
            {
                // The same appLook object is passed for every keyword, so each ApplicationId is
                // read right after its own lookup.
                Assert.True(webCall.ApplicationLookup(keyword, ref appLook, out message), message);
                ids[keyword] = appLook.ApplicationId;
            }

            // Each keyword has to map to its own id: generic to 100, mmsupport to 110,
            // mmautomation to 120.
            Assert.Equal(new Dictionary<string, int> { ["generic"] = 100, ["mmsupport"] = 110, ["mmautomation"] = 120 }, ids);
        }

        [Fact]
        public void ApplicationLookupOfUnknownKeywordFailsWithServiceMessage()
        {
            ApplicationLookupModel appLook = new ApplicationLookupModel();
            string message;

            Assert.False(new WebCall().ApplicationLookup("nosuchapp", ref appLook, out message));
            // The expected message is the service's text naming the keyword, not a generic failure
            // message.
            Assert.Equal("Application 'nosuchapp' is not known", message);
        }

        [Fact]
        public void RequestValuesWithReservedUrlCharactersReachTheServiceIntact()
        {
            var installation = new WebServiceInstallationReturnModel();
            var database = new WebServiceDatabaseReturnModel();
            string message;

            // The keyword holds &, #, + and %20. Placed raw in a URL query, & would split
            // parameters, # would start a fragment, and + or %20 could decode to a space. So the
            // echoed name shows the value arrived exactly as sent.
            Assert.False(new WebCall().InstallationService(new WebServiceInstallationRequestModel { ApplicationKeyword = "mm&auto#1+2%20" },
                ref installation, out message));
            Assert.Equal("Application 'mm&auto#1+2%20' has no installation profile", message);
            Assert.False(new WebCall().DatabaseService("Database", new WebServiceDatabaseRequestModel { DatabaseName = "MM&Main#1+2%20" },
                ref database, out message));
            // The same check is made through the DatabaseService route, using a database name.
            Assert.Equal("Database 'MM&Main#1+2%20' is not known", message);
        }

        [Fact]
        public void InstallationProfileOfAutomationNamesBothDatabases()
        {
            var model = new WebServiceInstallationRequestModel { ApplicationKeyword = "mmautomation" };
            var profile = new WebServiceInstallationReturnModel();
            string message;

            Assert.True(new WebCall().InstallationService(model, ref profile, out message), message);
            // Where keeps the database items in their list order, so MMMain has to come before
            // MMAutomation.
            Assert.Equal(new[] { "MMMain", "MMAutomation" },
                profile.Install.Where(item => item.Keyword == "database").Select(item => item.Value));
        }

        [Fact]
        public void StartupFileDecodesToFileNameAndStartLine()
        {
            StartupFileRequestModel request = new StartupFileRequestModel
            {
                ApplicationId = 120, ExecutableId = 1201, LicenseTypeId = 1030, Host = "", AdminFile = false
            };
            StartupFileReturnModel reply = new StartupFileReturnModel();
            string message;

            Assert.True(new WebCall().StartupFileService(request, ref reply, out message), message);

            // decoded as BuildStartupFiles does: the lines between the header and the last line
            for (int i = 8; i < reply.StartupLines.Count - 1; ++i)
            {
                // Each line in that range is hex text until it is converted here; only after
                // conversion can the whole-line checks below match.
                reply.StartupLines[i] = MMLibD.Transform.ConvertHexToAscii(reply.StartupLines[i]);
            }

            Assert.Equal("MMAutomationRunner.bat", reply.StartupLines[0]);
            // Contains on the list needs an entire line to be equal to the text, not just to
            // include it.
            Assert.Contains("start \"Automation Runner\" \"MMAutomationRunner.exe\"", reply.StartupLines);
            Assert.Contains("rem License type 1030", reply.StartupLines);
        }

        [Fact]
        public void StartupFileOfUnknownProgramFailsWithServiceMessage()
        {
            StartupFileRequestModel request = new StartupFileRequestModel { ApplicationId = 120, ExecutableId = 9999 };
            StartupFileReturnModel reply = new StartupFileReturnModel();
            string message;

            Assert.False(new WebCall().StartupFileService(request, ref reply, out message));
            Assert.Equal("Program 9999 is not known", message);
        }

        [Fact]
        public void ServiceRouteThatDoesNotExistFailsWithStatus()
        {
            var request = new WebServiceDatabaseRequestModel { DatabaseName = "MMMain" };
            var reply = new WebServiceDatabaseReturnModel();
            string message;

            // The first argument picks the service route: "Database" works above, while
            // "Procedure" has no route, so the HTTP 404 status ends up in the message.
            Assert.False(new WebCall().DatabaseService("Procedure", request, ref reply, out message));
            Assert.Contains("404", message);
        }

        [Fact]
        public void RefTableWithoutUpgradeRoutineStopsTheUpgrade()
        {
            string message;

            // RefCurrency comes first and has no upgrade routine, so Upgrade returns false with a
            // message naming that table, even though RefTopic after it has a routine.
            Assert.False(new UpgradeTableFunctions().Upgrade("MMMain", new List<string> { "RefCurrency", "RefTopic" }, out message));
            Assert.Equal("'RefCurrency' upgrade is not available", message);
        }
    }
}
