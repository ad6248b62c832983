using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MMLibD;
using Newtonsoft.Json.Linq;
using ObbeVel;
using Variables = ObbeVel.Variables;
using Xunit;

namespace MMConfigurator.Tests
{
    /// <summary>
    /// The database jobs through the program's own classes, joined as ConfigWindow joins them,
    /// against both stand-ins; each test starts with an empty SQL Server stand-in.
    /// </summary>
    [Collection("StandIns")]
    public class DatabaseJobTests
    {
        public DatabaseJobTests(StandInFixture fixture)
        {
            fixture.StartSqlServer();

            // as DefaultConfiguration and LookupApplications leave them for mmautomation
            Variables.connectionString = StandInFixture.ConnectionString;
            // ServiceRows keeps a service row with an ApplicationId only when that id is in this
            // list, so these three ids decide which rows the first test expects. Application 120
            // is the one the registration tests expect to find in UserApplication.
            Variables.relevantApplicationId = new List<int> { 100, 110, 120 };
            Variables.installApplicationId = 120;
            MMLibM.Variables.companyId = 1;
        }

        [Fact]
        public void DatabaseJobCreatesAndFillsTablesAndARerunChangesNothing()
        {
            // ConfigureDatabase returns whether the database already existed. It is therefore
            // false on this first run and true on the rerun below.
            Assert.False(ConfigureDatabase("MMMain"));
            Assert.False(ConfigureDatabase("MMAutomation"));

            foreach (string table in new[] { "RefApplication", "RefApplicationExecutable", "RefIndustry", "RefIndustryArea",
                "RefPreferenceDataType", "RefPreferenceSubject", "RefPreferences", "RefTopic", "RefWeekday" })
            {
                Assert.Equal(ServiceRows(table), TableRows("MMMain", table));
            }
            Assert.Equal(ServiceRows("SetupAutomationEdit"), TableRows("MMAutomation", "SetupAutomationEdit"));
            Assert.Equal(ServiceRows("SetupAutomationFrequency"), TableRows("MMAutomation", "SetupAutomationFrequency"));
            Assert.DoesNotContain(TableRows("MMMain", "RefApplication"), row => row.Contains("p2pintegration"));
            Assert.Empty(TableRows("MMMain", "RefState"));

            // The snapshot is taken after the first run. Both runs go through TableRows, which
            // sorts each table's lines, so a rerun passes only if it adds, drops and alters no
            // rows in these two tables.
            List<string> before = TableRows("MMMain", "RefPreferences").Concat(TableRows("MMAutomation", "SetupAutomationEdit")).ToList();
            Assert.True(ConfigureDatabase("MMMain"));
            Assert.True(ConfigureDatabase("MMAutomation"));
            Assert.Equal(before, TableRows("MMMain", "RefPreferences").Concat(TableRows("MMAutomation", "SetupAutomationEdit")));
        }

        [Fact]
        public void RegistrationJobRegistersApplicationProgramsAndLoginOnce()
        {
            ConfigureDatabase("MMMain");
            BuildTableFunctions build = new BuildTableFunctions();
            string message;

            Assert.True(build.UserApplication(out message), message);
            // A second call for the same company must not add a row. Exactly one UserApplication
            // row is expected, with the executables 1201 and 1204.
            Assert.True(build.UserApplication(out message), message);
            Assert.Equal(new[] { "120" }, Query("SELECT [ApplicationId] FROM [MMMain].[dbo].[UserApplication]"));
            Assert.Equal(new[] { "1201", "1204" }, Query("SELECT [ExecutableId] FROM [MMMain].[dbo].[UserApplicationExecutable] ORDER BY [ExecutableId]"));

            // a second company installs the same application
            MMLibM.Variables.companyId = 2;
            Assert.True(build.UserApplication(out message), message);
            Assert.Equal(new[] { "1|120", "2|120" }, Query("SELECT [CompanyId], [ApplicationId] FROM [MMMain].[dbo].[UserApplication] ORDER BY [CompanyId]"));
            Assert.Equal(new[] { "1|1201", "1|1204", "2|1201", "2|1204" },
                Query("SELECT [CompanyId], [ExecutableId] FROM [MMMain].[dbo].[UserApplicationExecutable] ORDER BY [CompanyId], [ExecutableId]"));

            BuildCreateUserFunctions user = new BuildCreateUserFunctions();
            bool exists;
            // CheckUser has to report the login as absent before CreateUser and present after it,
            // and each call must succeed on its own.
            Assert.True(user.CheckUser("dalrador1", out exists, out message), message);
            Assert.False(exists);
            Assert.True(user.CreateUser("dalrador1", "USER_PASSWORD_PLACEHOLDER", out message), message);
            Assert.True(user.CheckUser("dalrador1", out exists, out message), message);
            Assert.True(exists);
        }

        [Fact]
        public void ExecutablesJobListsRegisteredProgramsWithKeywords()
        {
            ConfigureDatabase("MMMain");
            string message;
            // Both companies register the same programs, company 2 first. Select is still expected
            // to give 1201 and 1204 once each. The two lists pair up by position: 1201 goes with
            // MMAutomationRunner.
            MMLibM.Variables.companyId = 2;
            Assert.True(new BuildTableFunctions().UserApplication(out message), message);
            MMLibM.Variables.companyId = 1;
            Assert.True(new BuildTableFunctions().UserApplication(out message), message);

            Assert.True(new DbGetExecutables().Select(out message), message);
            Assert.Equal(new List<int> { 1201, 1204 }, Variables.installExecutableId);
            Assert.Equal(new List<string> { "MMAutomationRunner", "MMAutomationMonitor" }, Variables.installExecutableKeyword);
        }

        [Fact]
        public void UpgradeWhoseStatementFailsRollsBackWithTheSqlMessage()
        {
            string message;
            Assert.True(new DbLookupDatabaseFunctions().CreateDatabase("MMMain", out message), message);
            // The table is created by hand with CHECK TopicId < 2, so any service row with a
            // TopicId of 2 or more fails its insert. A count of 0 afterwards shows that the rows
            // inserted before the failure were rolled back too.
            Query("CREATE TABLE [MMMain].[dbo].[RefTopic] ([TopicId] INT NOT NULL CHECK ([TopicId] < 2), [TopicName] NVARCHAR(100) NOT NULL, " +
                  "[TopicKeyword] NVARCHAR(50) NOT NULL, [DisabledInd] BIT NOT NULL, [CreateId] INT NOT NULL, [CreateDate] DATETIME NOT NULL, " +
                  "[UpdateId] INT NOT NULL, [UpdateDate] DATETIME NOT NULL)");
            string json = "";
            Assert.True(new WebCall().UpgradeService("RefTopic", ref json, out message), message);

            Assert.False(new UpgradeRefTopic().Driver("MMMain", json, out message));
            Assert.Contains("CHECK constraint failed", message);
            Assert.Equal(new[] { "0" }, Query("SELECT COUNT(1) FROM [MMMain].[dbo].[RefTopic]"));
        }

        /// <summary>
        /// Each entry gives a database, a table, one of its text columns and the matching Upgrade
        /// class's Driver as an UpgradeDriver, and the theory runs once per entry.
        /// </summary>
        public static IEnumerable<object[]> RowsWithNullText => new[]
        {
            new object[] { "MMAutomation", "SetupAutomationFrequency", "Description", (UpgradeDriver)new UpgradeSetupAutomationFrequency().Driver },
            new object[] { "MMMain", "RefIndustry", "IndustryKeyword", (UpgradeDriver)new UpgradeRefIndustry().Driver },
            new object[] { "MMMain", "RefPreferenceSubject", "ShortName", (UpgradeDriver)new UpgradeRefPreferenceSubject().Driver },
            new object[] { "MMMain", "RefPreferences", "Value", (UpgradeDriver)new UpgradeRefPreferences().Driver }
        };

        [Theory]
        [MemberData(nameof(RowsWithNullText))]
        public void UpgradeStoresNullTextOfAServiceRowAsNull(string databaseName, string table, string column, UpgradeDriver driver)
        {
            string message;
            Assert.True(new DbLookupDatabaseFunctions().CreateDatabase(databaseName, out message), message);
            var request = new WebServiceDatabaseRequestModel { DatabaseName = databaseName };
            var reply = new WebServiceDatabaseReturnModel();
            Assert.True(new WebCall().DatabaseService("Database", request, ref reply, out message), message);
            // TableNameList and TableIdList are parallel lists, so the position of the table name
            // gives its TableId for the Table request.
            request.TableId = reply.TableIdList[reply.TableNameList.IndexOf(table)];
            Assert.True(new WebCall().DatabaseService("Table", request, ref reply, out message), message);
            // the service's table, with the column nullable
            Query(Regex.Replace(reply.TableScript, @"(\[" + column + @"\] NVARCHAR\(\d+\)) NOT NULL", "$1 NULL"));

            string json = "";
            Assert.True(new WebCall().UpgradeService(table, ref json, out message), message);
            JObject rows = JObject.Parse(json);
            // Assigning null through the JSON.NET indexer stores a JSON null. The driver therefore
            // receives "Value": null, not a missing property, in the first row.
            rows["RowsList"]![0]![column] = null;

            Assert.True(driver(databaseName, rows.ToString(), out message), message);
            Assert.Equal(new[] { "1" }, Query($"SELECT COUNT(1) FROM [{databaseName}].[dbo].[{table}] WHERE [{column}] IS NULL"));
        }

        [Fact]
        public void LookupTablesFailsWithServiceMessageForUnknownTable()
        {
            string message;
            Assert.True(new DbLookupDatabaseFunctions().CreateDatabase("MMMain", out message), message);

            // TableId 999 is not among the service's tables for MMMain, so the service replies
            // with a failure. LookupTables is expected to pass that message through word for word.
            Assert.False(new DbLookupTableFunctions().LookupTables("MMMain", new List<string> { "RefMissing" }, new List<int> { 999 }, out message));
            Assert.Equal("Table 999 of database 'MMMain' is not known", message);
        }

        [Fact]
        public void DatabaseStepsReportUnreachableServer()
        {
            Variables.connectionString = "Data Source=127.0.0.1,1;Connect Timeout=2;Integrated Security=False;User id=sa;Password=SA_PASSWORD_PLACEHOLDER;";
            bool exists;
            string message;

            Assert.False(new DbLookupDatabaseFunctions().SearchDatabase("MMMain", out exists, out message));
            Assert.NotEqual("", message);
        }

        /// <summary>
        /// ConfigWindow.CreateBuildDatabaseTables: look up or create the database, ask the service
        /// for its tables, create the missing ones and upgrade them. Returns whether it existed.
        /// </summary>
        private static bool ConfigureDatabase(string databaseName)
        {
            string message;
            bool exists;
            DbLookupDatabaseFunctions dbLook = new DbLookupDatabaseFunctions();
            // Every step is asserted, so a failing step stops the test with the program's own
            // message. The later steps use reply.DatabaseName, which comes from the service, not
            // the argument.
            Assert.True(dbLook.SearchDatabase(databaseName, out exists, out message), message);
            if (!exists)
            {
                Assert.True(dbLook.CreateDatabase(databaseName, out message), message);
            }

            var request = new WebServiceDatabaseRequestModel { DatabaseName = databaseName, ExecutableKeyword = "generic" };
            var reply = new WebServiceDatabaseReturnModel();
            Assert.True(new WebCall().DatabaseService("Database", request, ref reply, out message), message);
            Assert.True(new DbLookupTableFunctions().LookupTables(reply.DatabaseName, reply.TableNameList, reply.TableIdList, out message), message);
            Assert.True(new UpgradeTableFunctions().Upgrade(reply.DatabaseName, reply.TableNameList, out message), message);
            return exists;
        }

        /// <summary>
        /// The service's rows of a table, of the relevant applications where rows have one, each
        /// as one line of its values in column order.
        /// </summary>
        private static List<string> ServiceRows(string table)
        {
            string json = "";
            string message;
            Assert.True(new WebCall().UpgradeService(table, ref json, out message), message);
            // Each row is kept if it has no ApplicationId or if its ApplicationId is a relevant
            // one. Its values are joined in JSON property order, for example
            // {"TopicId":1,"DisabledInd":false} becomes "1|0". Ordinal sorting makes the
            // comparison ignore row order, but the property order has to match the table's column
            // order.
            return JObject.Parse(json)["RowsList"]!
                .Where(row => row["ApplicationId"] == null || Variables.relevantApplicationId.Contains((int)row["ApplicationId"]!))
                .Select(row => string.Join("|", ((JObject)row).Properties().Select(p => Text(p.Value))))
                .OrderBy(line => line, StringComparer.Ordinal).ToList();
        }

        private static string Text(JToken value)
        {
            // Booleans become "1" or "0", and dates become the fixed yyyy-MM-dd HH:mm:ss.fff form.
            // Every other value uses JToken.ToString, which gives a string's bare text and "" for
            // a JSON null.
            return value.Type switch
            {
                JTokenType.Boolean => (bool)value ? "1" : "0",
                JTokenType.Date => ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff"),
                _ => value.ToString()
            };
        }

        private static List<string> TableRows(string database, string table)
        {
            // SELECT * returns the columns in the table's own order. The lines are sorted the same
            // ordinal way as ServiceRows, so the two lists can be compared directly.
            return Query($"SELECT * FROM [{database}].[dbo].[{table}]").OrderBy(line => line, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Opens a new connection on each call. Statements that return no rows, such as the CREATE
        /// TABLE calls above, run through ExecuteReader and give an empty list. Database nulls
        /// become "" through Convert.ToString.
        /// </summary>
        private static List<string> Query(string sql)
        {
            List<string> lines = new List<string>();
            using (SqlConnection connection = new SqlConnection(StandInFixture.ConnectionString))
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();
                command.CommandText = sql;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lines.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount)
                            .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                    }
                }
            }
            return lines;
        }
    }
}
