using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace MMConfigurator.Tests
{
    /// <summary>
    /// Starts the web service and SQL Server stand-ins once for the tests that need them, and
    /// points the program's service address at the web one.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public const string ConnectionString =
            "Data Source=127.0.0.1\\SQLEXPDALRADOR1;Integrated Security=False;User id=sa;Password=SA_PASSWORD_PLACEHOLDER;";

        private readonly WebServiceStub web;
        private readonly SqlServerStub sql;

        public string DataFolder { get; }

        public StandInFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int webPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            web = new WebServiceStub(webPort);
            MMLibW.Constants.webEndpoint = $"http://127.0.0.1:{webPort}";

            DataFolder = Directory.CreateTempSubdirectory("mmsql").FullName;
            sql = new SqlServerStub(DataFolder);
        }

        public void Dispose()
        {
            web.Dispose();
            sql.Dispose();
            Directory.Delete(DataFolder, true);
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
