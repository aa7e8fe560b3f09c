/*
 * Static helpers that run raw SQL text on SQL Server. Each call opens and disposes its own
 * connection from the DefaultConnection string. The transaction overloads are the exception: they
 * use the caller's open connection and leave commit or rollback to the caller. VerifyAccount
 * checks a request's app key, then the token stored for the user in SO. It reports failure in
 * Result.Status and Message, and success as Status -1.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace MobileServices
{
    public static class DbFile
    {
        /// <summary>
        /// Read when the class is first used, so a missing DefaultConnection entry makes that first
        /// use fail.
        /// </summary>
        public static string cs = ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString;
        static string app_key = "YOUR_APP_KEY";

        public static DataTable IList_GetTable(string sql)
        {
            DataTable dt = new DataTable();
            using (SqlConnection con = new SqlConnection(cs))
            using (SqlDataAdapter da = new SqlDataAdapter(sql, con))
            {
                // Fill opens and closes the connection itself, so no Open call is needed.
                da.Fill(dt);
            }
            return dt;
        }

        public static string IList_GetTable_Json(string sql)
        {
            return JsonConvert.SerializeObject(IList_GetTable(sql));
        }

        public static int IList_execute(string sql)
        {
            using (SqlConnection con = new SqlConnection(cs))
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                con.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        // Runs the SQL inside the caller's transaction, so that what fails after it undoes it too.
        public static int IList_execute(string sql, SqlTransaction trans)
        {
            using (SqlCommand cmd = new SqlCommand(sql, trans.Connection, trans))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private static object Scalar(string sql, SqlTransaction trans = null)
        {
            if (trans != null)
            {
                using (SqlCommand cmd = new SqlCommand(sql, trans.Connection, trans))
                {
                    return cmd.ExecuteScalar();
                }
            }
            using (SqlConnection con = new SqlConnection(cs))
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                con.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static int IList_ExecuteScalerValue(string sql, SqlTransaction trans = null)
        {
            object value = Scalar(sql, trans);
            // A query with no rows gives null and a NULL first column gives DBNull, and both
            // become 0. A decimal 2.5 becomes 2 (banker's rounding).
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        public static string IList_ExecuteScalerValue_String(string sql)
        {
            object value = Scalar(sql);
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value);
        }

        public static Result VerifyAccount(Result obj, string App_Key, string user_id, string token)
        {
            if (App_Key == null || App_Key.Trim() != app_key)
            {
                obj.Status = 404;
                obj.Message = "App Key Mismatched";
                return obj;
            }
            string current;
            using (SqlConnection con = new SqlConnection(cs))
            using (SqlCommand cmd = new SqlCommand("select token from SO where CODE=@user_id", con))
            {
                // A null user id is sent as an empty code, because AddWithValue with null would
                // leave the parameter without a value and the command would fail.
                cmd.Parameters.AddWithValue("@user_id", user_id ?? "");
                con.Open();
                current = Convert.ToString(cmd.ExecuteScalar());
            }
            // No row or a NULL token gives an empty string and so 403. The comparison itself is
            // not trimmed, so a stored "abc " does not match a sent "abc".
            if (current.Trim() == String.Empty || current != token)
            {
                obj.Status = 403;
                obj.Message = "Invalid Token";
                return obj;
            }
            obj.Status = -1;
            return obj;
        }
    }
}
