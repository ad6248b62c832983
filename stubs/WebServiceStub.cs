// Stand-in for the company web service that WebCall calls: a small HTTP server on localhost that
// answers its routes from ServiceData.json. It is not the real service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class WebServiceStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;

        public WebServiceStub(int port)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ServiceData.json")!)
            using (StreamReader reader = new StreamReader(stream))
            {
                data = JObject.Parse(reader.ReadToEnd());
            }

            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "WebServiceStub" }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (HttpListenerResponse response = context.Response)
                {
                    JObject? reply;
                    try
                    {
                        reply = Answer(context.Request.Url!.AbsolutePath, context.Request.QueryString["Json"]);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException)
                    {
                        // a request whose values are not of the expected types
                        reply = Failure("The request cannot be answered: " + ex.Message);
                    }
                    if (reply == null)
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    byte[] body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// The reply to a route, or null for a route the service does not have.
        /// </summary>
        internal JObject? Answer(string path, string? json)
        {
            string route = path.Trim('/');
            if (route.StartsWith("UpgradeTable/") && route.Count(c => c == '/') == 1)
            {
                string tableName = route.Substring("UpgradeTable/".Length);
                JArray? rows = data["Tables"]![tableName] as JArray;
                return rows == null ? Failure($"Table '{tableName}' has no upgrade rows") : Success(new JObject { ["RowsList"] = rows });
            }

            if (route != "ApplicationLookup" && route != "Installation" && route != "Database/Database" &&
                route != "Database/Table" && route != "StartBuild")
            {
                return null;
            }

            JObject request;
            try
            {
                request = JObject.Parse(json ?? "");
            }
            catch (JsonException)
            {
                return Failure("The request is not valid JSON");
            }

            switch (route)
            {
                case "ApplicationLookup":
                    return ApplicationLookup((string?)request["ApplicationKeyword"] ?? "");
                case "Installation":
                    return Installation((string?)request["ApplicationKeyword"] ?? "");
                case "Database/Database":
                    return DatabaseTables((string?)request["DatabaseName"] ?? "");
                case "Database/Table":
                    return TableScript((string?)request["DatabaseName"] ?? "", (int?)request["TableId"] ?? -1);
                default:
                    return StartupLines(request);
            }
        }

        private JObject ApplicationLookup(string keyword)
        {
            JToken? application = data["Tables"]!["RefApplication"]!
                .FirstOrDefault(row => (string?)row["ApplicationKeyword"] == keyword);
            if (application == null)
            {
                return Failure($"Application '{keyword}' is not known");
            }

            return Success(new JObject { ["ApplicationKeyword"] = keyword, ["ApplicationId"] = application["ApplicationId"] });
        }

        private JObject Installation(string keyword)
        {
            JArray? install = data["Installation"]![keyword] as JArray;
            if (install == null)
            {
                return Failure($"Application '{keyword}' has no installation profile");
            }

            return Success(new JObject { ["Install"] = install });
        }

        private JObject DatabaseTables(string databaseName)
        {
            JArray? tables = data["Databases"]![databaseName] as JArray;
            if (tables == null)
            {
                return Failure($"Database '{databaseName}' is not known");
            }

            return Success(new JObject
            {
                ["DatabaseName"] = databaseName,
                ["TableIdList"] = new JArray(tables.Select(table => table["TableId"])),
                ["TableNameList"] = new JArray(tables.Select(table => table["TableName"]))
            });
        }

        private JObject TableScript(string databaseName, int tableId)
        {
            JToken? table = (data["Databases"]![databaseName] as JArray)?
                .FirstOrDefault(t => (int)t["TableId"]! == tableId);
            if (table == null)
            {
                return Failure($"Table {tableId} of database '{databaseName}' is not known");
            }

            return Success(new JObject
            {
                ["DatabaseName"] = databaseName,
                ["TableScript"] = $"CREATE TABLE [{databaseName}].[dbo].[{table["TableName"]}] ({table["Columns"]})"
            });
        }

        /// <summary>
        /// A startup file for one program: line 0 the file name, lines 1 to 7 a plain header, the
        /// body lines hex-encoded (two hex digits a character), and a plain last line.
        /// </summary>
        private JObject StartupLines(JObject request)
        {
            int executableId = (int?)request["ExecutableId"] ?? -1;
            JToken? program = data["Tables"]!["RefApplicationExecutable"]!
                .FirstOrDefault(row => (int)row["ExecutableId"]! == executableId);
            if (program == null)
            {
                return Failure($"Program {executableId} is not known");
            }

            string keyword = (string)program["ExecutableKeyword"]!;
            string[] body =
            {
                "cd /d \"%~dp0..\"",
                $"start \"{program["ExecutableName"]}\" \"{program["FileOrURL"]}\""
            };

            JArray lines = new JArray(
                keyword + ".bat",
                "@echo off",
                $"rem Startup file of {keyword}",
                $"rem Application {request["ApplicationId"]}",
                $"rem Program {executableId}",
                $"rem License type {request["LicenseTypeId"]}",
                $"rem Host {request["Host"]}",
                $"rem Admin file {request["AdminFile"]}");
            foreach (string line in body)
            {
                lines.Add(string.Concat(Encoding.ASCII.GetBytes(line).Select(b => b.ToString("X2"))));
            }
            lines.Add("exit /b 0");

            return Success(new JObject { ["StartupLines"] = lines });
        }

        private static JObject Success(JObject reply)
        {
            reply["CommonSession"] = Session("", true);
            return reply;
        }

        private static JObject Failure(string message)
        {
            return new JObject { ["CommonSession"] = Session(message, false) };
        }

        private static JObject Session(string message, bool success)
        {
            return new JObject { ["Message"] = message, ["ExceptionInd"] = false, ["CallSuccessInd"] = success };
        }
    }
}
