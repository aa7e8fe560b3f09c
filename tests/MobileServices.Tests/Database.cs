/*
 * Helpers that let tests reach the service's database directly. The root folder is found by
 * walking up from the test binaries until src/Web.config appears, and the first connection string
 * in that file is used. Scalar opens a fresh connection for each call and binds the values in
 * order as @p0, @p1 and so on. NewCode hands out increasing numbers that tests use to keep their
 * rows apart.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace MobileServices.Tests
{
    // Reaches the service's database (the SQL Server stand-in) with the connection string of src/Web.config.
    public static class Database
    {
        public static readonly string Root = FindRoot();
        static readonly string ConnectionString = XDocument.Load(Path.Combine(Root, "src", "Web.config"))
            .Descendants("connectionStrings").Elements("add").First().Attribute("connectionString").Value;

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "Web.config")))
            {
                // If no parent folder holds src/Web.config, GetDirectoryName eventually returns
                // null and Path.Combine throws, so the type's static setup fails.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // A null value is sent as DBNull, because AddWithValue with a plain null leaves
                // the parameter without a value.
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                object value = Command(connection, sql, values).ExecuteScalar();
                // SQL NULL comes back as C# null; a query that returns no rows also gives null
                // from ExecuteScalar.
                return value == DBNull.Value ? null : value;
            }
        }

        public static int Int(string sql, params object[] values)
        {
            return Convert.ToInt32(Scalar(sql, values));
        }

        /// <summary>
        /// The start is a random multiple of 100 between 100000 and 8999900, so each run draws from
        /// its own range; Interlocked keeps the codes unique when tests run in parallel.
        /// </summary>
        static int next = new Random().Next(1000, 90000) * 100;

        public static int NewCode()
        {
            return Interlocked.Increment(ref next);
        }
    }
}
