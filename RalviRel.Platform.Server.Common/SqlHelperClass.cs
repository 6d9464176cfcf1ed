/*
 * Runs SQL Server work from a ConnInfo's connection string: queries and stored procedures filled
 * into a DataSet, and non-query statements that report affected rows or success. The public
 * methods funnel into Fill, Execute and RunAll, and commands get their parameters from Hashtable
 * entries through NewCommand. Failures are not thrown. Each call first clears the static errorMsg,
 * shared by all calls; on failure it sets errorMsg and returns an empty DataSet, 0 or false.
 * Callers therefore read errorMsg right after the call.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace SqlHelperClass
{
    /// <summary>
    /// 数据库连接信息
    /// </summary>
    public class ConnInfo
    {
        public string Server { get; set; }
        public string DataBase { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public ConnInfo(string server, string database, string user, string password)
        {
            Server = server;
            DataBase = database;
            User = user;
            Password = password;
        }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public override string ToString()
        {
            // The builder escapes values that hold ';' or quotes, and with no Integrated Security
            // set, the login uses SQL Server authentication with User and Password.
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = Server;
            builder.InitialCatalog = DataBase;
            builder.UserID = User;
            builder.Password = Password;
            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// SQL Server 数据库操作
    /// </summary>
    public class SqlHelper
    {
        /// <summary>
        /// 最近一次调用的错误信息，成功时为空
        /// </summary>
        public static string errorMsg = "";

        /// <summary>
        /// 执行查询语句
        /// </summary>
        public static DataSet ExecteSelect(ConnInfo conn, string sql, Hashtable ht)
        {
            return Fill(conn, sql, CommandType.Text, ht);
        }

        /// <summary>
        /// 执行存储过程并返回数据集
        /// </summary>
        public static DataSet ExecteProductsReturnDataSet(ConnInfo conn, string procedure, Hashtable ht)
        {
            return Fill(conn, procedure, CommandType.StoredProcedure, ht);
        }

        /// <summary>
        /// 执行增删改语句，返回影响行数
        /// </summary>
        public static int ExecteUpdateDeleteInsert(ConnInfo conn, string sql, SqlTransaction trans)
        {
            // No parameters are sent. With a null trans the statement runs on a connection opened
            // for this call; otherwise conn is ignored.
            return Execute(conn, sql, CommandType.Text, null, trans);
        }

        /// <summary>
        /// 执行存储过程，返回影响行数
        /// </summary>
        public static int ExecteProducts(ConnInfo conn, string procedure, Hashtable ht, SqlTransaction trans)
        {
            return Execute(conn, procedure, CommandType.StoredProcedure, ht, trans);
        }

        /// <summary>
        /// 在一个事务中执行多条语句，失败时回滚
        /// </summary>
        public static bool ExecteUpdateDeleteInsert(ConnInfo conn, string[] statements)
        {
            // Opens its own connection and transaction, runs the statements in order, and commits
            // only if all of them succeed.
            errorMsg = "";
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(conn.ToString()))
                {
                    sqlConn.Open();
                    SqlTransaction trans = sqlConn.BeginTransaction();
                    try
                    {
                        RunAll(statements, trans);
                        trans.Commit();
                        return true;
                    }
                    catch
                    {
                        // Undoes the statements already run, then rethrows so that the outer catch
                        // records the message and returns false.
                        trans.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 在给定事务中执行多条语句，失败时回滚
        /// </summary>
        public static bool ExecteUpdateDeleteInsert(ConnInfo conn, string[] statements, SqlTransaction trans)
        {
            // The caller owns trans: on success it is not committed here, so the caller must
            // commit it. On failure it is rolled back here. conn is not used.
            errorMsg = "";
            try
            {
                RunAll(statements, trans);
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                // A failing rollback is ignored so that errorMsg keeps the first error.
                try { trans.Rollback(); } catch (Exception) { }
                return false;
            }
        }

        static void RunAll(string[] statements, SqlTransaction trans)
        {
            foreach (string sql in statements)
            {
                // Each statement gets its own command on the transaction's connection. The first
                // failing statement stops the rest.
                using (SqlCommand cmd = new SqlCommand(sql, trans.Connection, trans))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// adapter.Fill opens the closed connection itself and closes it again, so there is no
        /// explicit Open here.
        /// </summary>
        static DataSet Fill(ConnInfo conn, string text, CommandType type, Hashtable ht)
        {
            errorMsg = "";
            DataSet ds = new DataSet();
            try
            {
                using (SqlConnection sqlConn = new SqlConnection(conn.ToString()))
                using (SqlCommand cmd = NewCommand(sqlConn, null, text, type, ht))
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(ds);
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                // Drops any tables filled before the error, so callers get an empty DataSet on
                // failure.
                ds = new DataSet();
            }
            return ds;
        }

        static int Execute(ConnInfo conn, string text, CommandType type, Hashtable ht, SqlTransaction trans)
        {
            errorMsg = "";
            try
            {
                // The transaction's connection is used and not disposed, since it stays with
                // whoever began the transaction.
                if (trans != null)
                {
                    using (SqlCommand cmd = NewCommand(trans.Connection, trans, text, type, ht))
                    {
                        return cmd.ExecuteNonQuery();
                    }
                }
                using (SqlConnection sqlConn = new SqlConnection(conn.ToString()))
                using (SqlCommand cmd = NewCommand(sqlConn, null, text, type, ht))
                {
                    sqlConn.Open();
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                // 0 also comes back for a statement that changed no rows, and ExecuteNonQuery
                // gives -1 for statements other than insert, update or delete. Only errorMsg marks
                // a failure.
                return 0;
            }
        }

        static SqlCommand NewCommand(SqlConnection sqlConn, SqlTransaction trans, string text, CommandType type, Hashtable ht)
        {
            SqlCommand cmd = new SqlCommand(text, sqlConn, trans);
            cmd.CommandType = type;
            if (ht != null)
            {
                foreach (DictionaryEntry entry in ht)
                {
                    // A null value becomes DBNull.Value, because a parameter whose Value is null
                    // is not sent and SQL Server then reports it as not supplied. Keys are used as
                    // the parameter names exactly as stored.
                    cmd.Parameters.AddWithValue(entry.Key.ToString(), entry.Value ?? DBNull.Value);
                }
            }
            return cmd;
        }
    }
}
