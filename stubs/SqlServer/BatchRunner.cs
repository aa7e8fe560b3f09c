// Part of a small stand-in for Microsoft SQL Server, used only on machines without it: it speaks TDS
// to SqlClient and runs the SQL on SQLite. This file runs the statements of one batch on SQLite and
// writes their results as TDS tokens.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class BatchRunner
    {
        // Runs the batch; returns false when a statement failed (an ERROR token has then been written).
        public static bool Run(SqliteConnection db, string sql, Dictionary<string, object> parameters, TokenWriter output, bool inProc)
        {
            var variables = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            byte done = inProc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken;
            try
            {
                foreach (Statement statement in SqlRewriter.Translate(sql, table => InsertColumns(db, table)))
                {
                    switch (statement.Kind)
                    {
                        case StatementKind.Declare:
                            // TryAdd keeps a variable that was already declared, while SQL Server
                            // rejects declaring the same variable twice in one batch.
                            statement.Parameters.ForEach(name => variables.TryAdd(name, DBNull.Value));
                            break;
                        case StatementKind.Assign:
                            using (SqliteCommand command = Command(db, statement, variables))
                            {
                                variables[statement.Variable] = command.ExecuteScalar() ?? DBNull.Value;
                            }
                            break;
                        case StatementKind.Run:
                            Execute(db, statement, variables, output, done);
                            break;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Every failure is sent as error number 50000 with SQLite's message, whereas SQL
                // Server sends the number and text of the actual error.
                output.Error(50000, e.Message);
                output.Done(done, TokenWriter.DoneError | TokenWriter.DoneMore, 0, 0);
                return false;
            }
        }

        // The column list of a table without its identity (INTEGER PRIMARY KEY) column, for INSERT ... VALUES.
        public static string InsertColumns(SqliteConnection db, string table)
        {
            var columns = new List<(string Name, string Type, long Key)>();
            using (SqliteCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT name, type, pk FROM pragma_table_info($table)";
                command.Parameters.AddWithValue("$table", table);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    columns.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2)));
                }
            }
            bool singleKey = columns.Count(c => c.Key > 0) == 1;
            var kept = columns.Where(c => !(singleKey && c.Key > 0 && c.Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)));
            return string.Join(", ", kept.Select(c => "\"" + c.Name.Replace("\"", "\"\"") + "\""));
        }

        private static SqliteCommand Command(SqliteConnection db, Statement statement, Dictionary<string, object> variables)
        {
            SqliteCommand command = db.CreateCommand();
            command.CommandText = statement.Sql;
            foreach (string name in statement.Parameters)
            {
                if (variables.TryGetValue(name, out object value))
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
            }
            return command;
        }

        private static void Execute(SqliteConnection db, Statement statement, Dictionary<string, object> variables, TokenWriter output, byte done)
        {
            using SqliteCommand command = Command(db, statement, variables);
            string verb = statement.Sql.TrimStart().Split(' ', '\t', '\r', '\n', '(')[0].ToUpperInvariant();
            ushort dml = verb switch
            {
                "INSERT" => TokenWriter.CmdInsert,
                "UPDATE" => TokenWriter.CmdUpdate,
                "DELETE" => TokenWriter.CmdDelete,
                _ => 0,
            };
            if (dml != 0)
            {
                // total_changes counts the rows that a view's INSTEAD OF trigger changes too, as SQL Server counts them.
                long before = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
                command.ExecuteNonQuery();
                int count = (int)(SQLitePCL.raw.sqlite3_total_changes(db.Handle) - before);
                output.Done(done, TokenWriter.DoneMore | TokenWriter.DoneCount, dml, Math.Max(count, 0));
                return;
            }
            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                output.Done(done, TokenWriter.DoneMore, 0, 0);
                return;
            }
            var names = new string[reader.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = reader.GetName(i);
            }
            string[] declared = DeclaredTypes(db, statement.Sql, names.Length);
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[names.Length];
                reader.GetValues(row);
                rows.Add(row);
            }
            var kinds = new ColumnKind[names.Length];
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = Classify(declared[i], rows.Select(row => row[i]));
            }
            output.ResultSet(names, kinds, rows);
            output.Done(done, TokenWriter.DoneMore, TokenWriter.CmdSelect, 0);
        }

        // The declared types of the result columns, "" for expressions (count(*), ifnull(...), computed columns).
        private static string[] DeclaredTypes(SqliteConnection db, string sql, int count)
        {
            var types = new string[count];
            SQLitePCL.raw.sqlite3_prepare_v2(db.Handle, sql, out SQLitePCL.sqlite3_stmt prepared);
            using (prepared)
            {
                for (int i = 0; i < count; i++)
                {
                    types[i] = prepared.IsInvalid ? "" : SQLitePCL.raw.sqlite3_column_decltype(prepared, i).utf8_to_string() ?? "";
                }
            }
            return types;
        }

        // The SQL Server type a column is sent as: from its declared type, else from the values it holds.
        private static ColumnKind Classify(string declared, IEnumerable<object> values)
        {
            string type = declared.ToUpperInvariant();
            ColumnKind kind;
            if (type.Contains("INT") || type == "BIT")
            {
                // Integer and bit columns go out as bigint, and decimal or money columns as float,
                // unlike SQL Server, which sends each column's own type. A reader therefore gets
                // long or double where SQL Server would give int, bool or decimal.
                kind = ColumnKind.BigInt;
            }
            else if (new[] { "REAL", "FLOA", "DOUB", "DEC", "NUM", "MONEY" }.Any(type.Contains))
            {
                kind = ColumnKind.Float;
            }
            else if (type.Length > 0 || !values.Any(v => v is long || v is double))
            {
                kind = ColumnKind.NVarChar;
            }
            else
            {
                kind = ColumnKind.BigInt;
            }
            if (kind != ColumnKind.NVarChar && values.Any(v => v is string || v is byte[]))
            {
                kind = ColumnKind.NVarChar;
            }
            if (kind == ColumnKind.BigInt && values.Any(v => v is double))
            {
                kind = ColumnKind.Float;
            }
            if (kind == ColumnKind.NVarChar && values.Any(v => TokenWriter.Text(v ?? "").Length > 4000))
            {
                kind = ColumnKind.NVarCharMax;
            }
            return kind;
        }
    }
}
