// A small stand-in for Microsoft SQL Server, used only on machines without it: it speaks TDS (7.x) to
// SqlClient and runs the SQL on SQLite, on a database file.
// Usage: dotnet stubs/SqlServer/bin/SqlServer.dll <path to Web.config> <database file> <schema file>
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: SqlServer <Web.config> <database file> <schema file>");
                return 2;
            }
            int port = ReadPort(args[0]);
            string path = Path.GetFullPath(args[1]);
            if (!File.Exists(path) && !CreateDatabase(path, args[2]))
            {
                return 1;
            }
            string connectionString = ConnectionString(path);
            using (SqliteConnection db = OpenDatabase(connectionString))
            using (SqliteCommand wal = db.CreateCommand())
            {
                wal.CommandText = "PRAGMA journal_mode=WAL";
                wal.ExecuteNonQuery();
            }

            var stop = new ManualResetEventSlim();
            using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
            using PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var sessions = new ConcurrentDictionary<TdsSession, bool>();
            var acceptor = new Thread(() => Accept(listener, connectionString, sessions)) { IsBackground = true };
            acceptor.Start();
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:" + port);

            stop.Wait();
            listener.Stop();
            foreach (TdsSession session in sessions.Keys)
            {
                session.Close();
            }
            SpinWait.SpinUntil(() => sessions.IsEmpty, 2000);
            return 0;
        }

        private static void Accept(TcpListener listener, string connectionString, ConcurrentDictionary<TdsSession, bool> sessions)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                client.NoDelay = true;
                var thread = new Thread(() =>
                {
                    TdsSession session = null;
                    try
                    {
                        session = new TdsSession(client, connectionString);
                        sessions[session] = true;
                        session.Run();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("SqlServer stand-in: " + e.Message);
                        client.Close();
                    }
                    finally
                    {
                        if (session != null)
                        {
                            sessions.TryRemove(session, out _);
                        }
                    }
                })
                { IsBackground = true };
                thread.Start();
            }
        }

        // The port of the first connection string's Data Source (or Server) value "host,port"; 1433 if none.
        private static int ReadPort(string webConfig)
        {
            XElement add = XDocument.Load(webConfig).Descendants()
                .Where(e => e.Name.LocalName == "connectionStrings")
                .Elements().FirstOrDefault(e => e.Name.LocalName == "add");
            string connection = (string)add?.Attribute("connectionString") ?? "";
            foreach (string part in connection.Split(';'))
            {
                string[] pair = part.Split('=', 2);
                string key = pair[0].Trim().ToLowerInvariant();
                if (pair.Length == 2 && (key == "data source" || key == "server"))
                {
                    string[] hostPort = pair[1].Trim().Split(',');
                    return hostPort.Length > 1 && int.TryParse(hostPort[1].Trim(), out int port) ? port : 1433;
                }
            }
            return 1433;
        }

        private static string ConnectionString(string path)
        {
            return new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 30 }.ToString();
        }

        public static SqliteConnection OpenDatabase(string connectionString)
        {
            var db = new SqliteConnection(connectionString);
            db.Open();
            using SqliteCommand command = db.CreateCommand();
            command.CommandText = "PRAGMA busy_timeout=30000";
            command.ExecuteNonQuery();
            return db;
        }

        // Creates the database from the T-SQL schema file (rewritten for SQLite); the file appears only when complete.
        private static bool CreateDatabase(string path, string schemaFile)
        {
            string temporary = path + ".creating";
            foreach (string leftover in new[] { temporary, temporary + "-wal", temporary + "-shm", temporary + "-journal" })
            {
                File.Delete(leftover);
            }
            string current = "";
            try
            {
                using (SqliteConnection db = OpenDatabase(ConnectionString(temporary)))
                {
                    foreach (string sql in new[] { "PRAGMA journal_mode=WAL", "BEGIN" })
                    {
                        Execute(db, sql);
                    }
                    foreach (Statement statement in SqlRewriter.Translate(File.ReadAllText(schemaFile), table => BatchRunner.InsertColumns(db, table)))
                    {
                        if (statement.Kind == StatementKind.Run)
                        {
                            current = statement.Sql;
                            Execute(db, current);
                            MakeViewUpdatable(db, current);
                        }
                    }
                    Execute(db, "COMMIT");
                }
                File.Move(temporary, path);
                return true;
            }
            catch (Exception e) when (e is SqliteException || e is IOException)
            {
                Console.Error.WriteLine("SqlServer stand-in: cannot create the database: " + e.Message + "\n" + current);
                File.Delete(temporary);
                return false;
            }
        }

        // SQL Server updates a view's plain columns in the one table under them; SQLite needs an INSTEAD OF trigger.
        // Where two columns of the view show one column of the table, the one that the UPDATE changes is written.
        private static void MakeViewUpdatable(SqliteConnection db, string sql)
        {
            Match view = Regex.Match(sql, @"^\s*CREATE\s+VIEW\s+(""?)(\w+)\1", RegexOptions.IgnoreCase);
            if (!view.Success)
            {
                return;
            }
            string name = view.Groups[2].Value;
            var columns = new List<(string Name, string Table, string Origin)>();
            SQLitePCL.raw.sqlite3_prepare_v2(db.Handle, "SELECT * FROM " + Quote(name), out SQLitePCL.sqlite3_stmt prepared);
            using (prepared)
            {
                for (int i = 0; i < SQLitePCL.raw.sqlite3_column_count(prepared); i++)
                {
                    string table = SQLitePCL.raw.sqlite3_column_table_name(prepared, i).utf8_to_string();
                    if (table != null)
                    {
                        columns.Add((SQLitePCL.raw.sqlite3_column_name(prepared, i).utf8_to_string(), table, SQLitePCL.raw.sqlite3_column_origin_name(prepared, i).utf8_to_string()));
                    }
                }
            }
            // A view whose columns come from more than one table gets no trigger, so SQLite
            // refuses every UPDATE on it. SQL Server accepts such an update when it changes
            // columns of a single base table.
            if (columns.Select(c => c.Table).Distinct().Count() != 1)
            {
                return;
            }
            IEnumerable<string> set = columns.GroupBy(c => c.Origin).Select(g => Quote(g.Key) + " = CASE "
                + string.Concat(g.Select(c => "WHEN NEW." + Quote(c.Name) + " IS NOT OLD." + Quote(c.Name) + " THEN NEW." + Quote(c.Name) + " "))
                + "ELSE OLD." + Quote(g.First().Name) + " END");
            string match = string.Join(" AND ", columns.Select(c => Quote(c.Origin) + " IS OLD." + Quote(c.Name)));
            Execute(db, "CREATE TRIGGER " + Quote(name + "_update") + " INSTEAD OF UPDATE ON " + Quote(name) + " BEGIN UPDATE " + Quote(columns[0].Table)
                + " SET " + string.Join(", ", set) + " WHERE " + match + "; END");
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static void Execute(SqliteConnection db, string sql)
        {
            using SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
