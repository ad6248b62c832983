// Part of the SQL Server stand-in: the storage under it. One SQLite file per database in the data
// folder, attached under the database's name; master.sqlite lists the databases and the logins.
// The T-SQL forms this program sends are translated; the rest goes to SQLite as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    internal sealed class SqlResultSet
    {
        public string[] ColumnNames = Array.Empty<string>();
        public List<object?[]> Rows = new List<object?[]>();
    }

    internal sealed class SqlResult
    {
        public List<SqlResultSet> ResultSets = new List<SqlResultSet>();
        public int RecordsAffected = -1;
        public ushort Command;
    }

    internal sealed class SqlDatabase : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private const string Name = @"\[((?:[^\]]|\]\])+)\]";

        private static readonly Regex createDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+" + Name + @"\s*;?\s*$", Options);
        private static readonly Regex createLogin = new Regex(
            @"^\s*CREATE\s+LOGIN\s+" + Name + @"\s+WITH\s+PASSWORD\s*=\s*N'(?:[^']|'')*'\s*(?:,\s*DEFAULT_LANGUAGE\s*=\s*\[[^\]]*\]\s*)?;?\s*$", Options);
        /// <summary>
        /// Each pattern rewrites one SQL Server form for SQLite. INFORMATION_SCHEMA.TABLES here
        /// lists only tables, with three columns, while SQL Server also lists views and gives
        /// TABLE_CATALOG. sys.databases and SYSLOGINS here hold only a name column and only the
        /// entries made through this class, and GETUTCDATE() yields text rather than a datetime
        /// value.
        /// </summary>
        private static readonly (Regex Pattern, string Replacement)[] translations =
        {
            (new Regex(Name + @"\.\[INFORMATION_SCHEMA\]\.\[TABLES\]", Options),
                "(SELECT [name] AS [TABLE_NAME], 'dbo' AS [TABLE_SCHEMA], 'BASE TABLE' AS [TABLE_TYPE] FROM [$1].sqlite_master WHERE [type] = 'table')"),
            (new Regex(Name + @"\.\[dbo\]\.", Options), "[$1]."),
            (new Regex(@"\bsys\.databases\b", Options), "main.sysdatabases"),
            (new Regex(@"\[SYS\]\.\[SYSLOGINS\]", Options), "main.syslogins"),
            (new Regex(@"\bGETUTCDATE\(\)", Options), "strftime('%Y-%m-%d %H:%M:%f', 'now')")
        };

        private readonly string dataFolder;
        private readonly SqliteConnection connection;
        private readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool inTransaction;

        /// <summary>
        /// Makes the data folder and the master file with its two lists.
        /// </summary>
        internal static void CreateMaster(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            using (SqlDatabase master = new SqlDatabase(dataFolder))
            {
                master.Run("CREATE TABLE IF NOT EXISTS main.sysdatabases ([name] TEXT NOT NULL PRIMARY KEY COLLATE NOCASE); " +
                           "CREATE TABLE IF NOT EXISTS main.syslogins ([name] TEXT NOT NULL PRIMARY KEY COLLATE NOCASE);",
                           new Dictionary<string, object?>());
            }
        }

        /// <summary>
        /// A connection of its own, unpooled, so that no other session inherits its attachments.
        /// </summary>
        internal SqlDatabase(string dataFolder)
        {
            this.dataFolder = dataFolder;
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataFolder, "master.sqlite"), Pooling = false }.ToString());
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        internal void Begin()
        {
            Run("BEGIN", new Dictionary<string, object?>());
            inTransaction = true;
        }

        internal void Commit()
        {
            if (inTransaction)
            {
                inTransaction = false;
                Run("COMMIT", new Dictionary<string, object?>());
            }
        }

        internal void Rollback()
        {
            if (inTransaction)
            {
                inTransaction = false;
                Run("ROLLBACK", new Dictionary<string, object?>());
            }
        }

        /// <summary>
        /// Runs one batch: CREATE DATABASE and CREATE LOGIN here, the rest translated and run by
        /// SQLite. Every database created so far is attached first, also one made by another
        /// connection after this one was opened.
        /// </summary>
        internal SqlResult Execute(string sql, Dictionary<string, object?> parameters)
        {
            AttachDatabases();

            Match match = createDatabase.Match(sql);
            // SQL Server refuses CREATE DATABASE inside a user transaction. Here the name is
            // recorded anyway, and AttachDatabases skips attaching while a transaction is open, so
            // the new database can be used only after the transaction ends.
            if (match.Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]");
                if (Count("SELECT COUNT(1) FROM main.sysdatabases WHERE [name] = @name", name) > 0)
                {
                    // The text matches SQL Server's message, but the ERROR token carries number
                    // 50000, not the number SQL Server gives this error.
                    throw new InvalidOperationException($"Database '{name}' already exists. Choose a different database name.");
                }
                Run("INSERT INTO main.sysdatabases ([name]) VALUES (@name)", new Dictionary<string, object?> { ["@name"] = name });
                AttachDatabases();
                return new SqlResult();
            }

            // Only the login name is kept. The password and the default language are dropped, and
            // no password is ever checked at login.
            match = createLogin.Match(sql);
            if (match.Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]");
                if (Count("SELECT COUNT(1) FROM main.syslogins WHERE [name] = @name", name) > 0)
                {
                    throw new InvalidOperationException($"The server principal '{name}' already exists.");
                }
                Run("INSERT INTO main.syslogins ([name]) VALUES (@name)", new Dictionary<string, object?> { ["@name"] = name });
                return new SqlResult();
            }

            foreach (var (pattern, replacement) in translations)
            {
                sql = pattern.Replace(sql, replacement);
            }
            return Run(sql, parameters);
        }

        private long Count(string sql, string name)
        {
            return (long)Run(sql, new Dictionary<string, object?> { ["@name"] = name }).ResultSets[0].Rows[0][0]!;
        }

        private void AttachDatabases()
        {
            // SQLite attaches nothing inside a transaction; the next batch after it does
            if (inTransaction)
            {
                return;
            }

            foreach (object?[] row in Run("SELECT [name] FROM main.sysdatabases", new Dictionary<string, object?>()).ResultSets[0].Rows)
            {
                string name = (string)row[0]!;
                if (attached.Add(name))
                {
                    string file = Path.Combine(dataFolder, string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ".sqlite");
                    Run($"ATTACH DATABASE @file AS [{name.Replace("]", "]]")}]", new Dictionary<string, object?> { ["@file"] = file });
                }
            }
        }

        private SqlResult Run(string sql, Dictionary<string, object?> parameters)
        {
            SqlResult result = new SqlResult { Command = CommandCode(sql) };
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (KeyValuePair<string, object?> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }

                        SqlResultSet resultSet = new SqlResultSet { ColumnNames = new string[reader.FieldCount] };
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            resultSet.ColumnNames[i] = reader.GetName(i);
                        }
                        while (reader.Read())
                        {
                            object?[] row = new object?[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            resultSet.Rows.Add(row);
                        }
                        result.ResultSets.Add(resultSet);
                    }
                    while (reader.NextResult());

                    reader.Close();
                    result.RecordsAffected = reader.RecordsAffected;
                }
            }
            return result;
        }

        /// <summary>
        /// The DONE token's command code: SELECT, INSERT, DELETE, UPDATE, else none.
        /// </summary>
        private static ushort CommandCode(string sql)
        {
            string verb = sql.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
            return verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        }
    }
}
