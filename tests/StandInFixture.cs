using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using Xunit;

namespace MMConfigurator.Tests
{
    /// <summary>
    /// Starts the web service stand-in once and points the program's service address at it; a
    /// test that needs SQL Server starts a fresh stand-in with an empty data folder.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// The form DefaultConfiguration builds, with this machine's loopback address as the server.
        /// </summary>
        public const string ConnectionString =
            "Data Source=127.0.0.1\\SQLEXPDALRADOR1;Integrated Security=False;User id=sa;Password=SA_PASSWORD_PLACEHOLDER;";

        private readonly WebServiceStub web;
        private SqlServerStub? sql;
        private string? dataFolder;

        public StandInFixture()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int webPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            web = new WebServiceStub(webPort);
            MMLibW.Constants.webEndpoint = $"http://localhost:{webPort}";
        }

        public void StartSqlServer()
        {
            StopSqlServer();
            dataFolder = Directory.CreateTempSubdirectory("mmsql").FullName;
            sql = new SqlServerStub(dataFolder);
        }

        private void StopSqlServer()
        {
            if (sql == null)
            {
                return;
            }

            // pooled connections would go on talking to the stopped stand-in
            SqlConnection.ClearAllPools();
            sql.Dispose();
            Directory.Delete(dataFolder!, true);
        }

        public void Dispose()
        {
            web.Dispose();
            StopSqlServer();
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
