// Starts the stand-ins on this machine: the company web service on localhost and the SQL Server
// instance on 127.0.0.1.
//   dotnet run --project stubs -- [--web-port 5080] [--sql-port 0] [--data FOLDER]
using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int webPort = 5080;
            int sqlPort = 0;
            string? dataFolder = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--web-port":
                        webPort = int.Parse(args[i + 1]);
                        break;
                    case "--sql-port":
                        sqlPort = int.Parse(args[i + 1]);
                        break;
                    case "--data":
                        dataFolder = args[i + 1];
                        break;
                    default:
                        throw new ArgumentException($"Unknown argument {args[i]}");
                }
            }
            dataFolder ??= Directory.CreateTempSubdirectory("mmsql").FullName;

            using (WebServiceStub web = new WebServiceStub(webPort))
            using (SqlServerStub sql = new SqlServerStub(dataFolder, sqlPort))
            {
                Console.WriteLine($"Web service stand-in: http://localhost:{webPort}");
                Console.WriteLine($"SQL Server stand-in: 127.0.0.1\\{SqlServerStub.InstanceName} (TCP port {sql.Port}), data in {dataFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
