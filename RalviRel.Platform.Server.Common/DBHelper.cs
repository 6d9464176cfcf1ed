/*
 * Turns the pending changes of a DataSet into INSERT, UPDATE and DELETE statements and hands them
 * to SqlHelperClass.SqlHelper as one batch, and passes plain select, procedure and statement calls
 * straight through. GetServ builds connection details from the first row of an XML config, default
 * A0Platform_DB.XMl, and re-reads the file on every call. Column metadata for each saved table
 * comes from the P0TableInfoGet procedure. BeginTran, Commit and RollBack share one cached
 * connection and transaction, and callers pass the returned transaction into SaveData, ExecteUDI
 * or ExecteProducts.
 */
using System;
using System.Collections;
using RalviRel.Platform.Common;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Collections.Generic;
using Common;

namespace RalviRel.Platform.Server.Common
{
    /// <summary>
    /// 操作数据库
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// Null when the one-argument constructor is used; GetServ then calls ReadConfig without a
        /// folder.
        /// </summary>
        string strConfigPath;
        /// <summary>
        /// GetServ replaces an empty name with the default the first time and keeps it, so later
        /// calls skip that step.
        /// </summary>
        string strDBConfigName = "";
        SqlConnection sqlConn = null;
        SqlTransaction sqlTran = null;
        /// <summary>
        /// Set by every pass-through call and by SaveData's early exits and failures; SaveData does
        /// not clear it on success, so it then holds what the last P0TableInfoGet call left.
        /// </summary>
        string errorMsg = "";
        /// <summary>
        /// 数据库操作构造函数
        /// </summary>
        /// <param name="strDBConfigName">配置文件名(*.xml)包含扩展名</param>
        public DBHelper(string strDBConfigName = "")
        {
           
            this.strDBConfigName = strDBConfigName;
        }

        /// <summary>
        /// 数据库操作构造函数
        /// </summary>
        /// <param name="strPath">configpath</param>
        /// <param name="strDBConfigName">配置文件名(*.xml)包含扩展名</param>
        public DBHelper(string strPath, string strDBConfigName = "")
        {

            this.strDBConfigName = strDBConfigName;
            strConfigPath = strPath;
        }

        public string ErrorMsg
        {
            get
            {
                return errorMsg;
            }
        }



        /// <summary>
        /// Created on first use from the config file; CloseConn disposes and clears it, so the next
        /// transaction gets a new connection.
        /// </summary>
        SqlConnection SqlConn
        {
            get
            {
                if (sqlConn == null)
                {
                    // GetServ returns a ConnInfo, and its ToString is used as the connection
                    // string.
                    sqlConn = new SqlConnection(GetServ().ToString());
                }
                return sqlConn;
            }
        }

        public DataSet ExecteSelect(string sql, Hashtable ht = null)
        {
            // Null is replaced with an empty Hashtable, so SqlHelper always receives a parameter
            // collection.
            if (ht == null) { ht = new Hashtable(); }
            DataSet ds = SqlHelperClass.SqlHelper.ExecteSelect(GetServ(), sql, ht);
            errorMsg = SqlHelperClass.SqlHelper.errorMsg;
            return ds;
        }
        public DataSet ExecteProductsRDataSet(string produName, Hashtable ht = null)
        {
            if (ht == null) { ht = new Hashtable(); }
            DataSet ds = SqlHelperClass.SqlHelper.ExecteProductsReturnDataSet(GetServ(), produName, ht);
            errorMsg = SqlHelperClass.SqlHelper.errorMsg;
            return ds;
        }
        public int ExecteUDI(string sql, SqlTransaction trans = null)
        {
            // Runs one statement, inside trans when it is given, and returns the count SqlHelper
            // reports.
            int count = SqlHelperClass.SqlHelper.ExecteUpdateDeleteInsert(GetServ(), sql, trans);
            errorMsg = SqlHelperClass.SqlHelper.errorMsg;
            return count;

        }
        public int ExecteProducts(string produName, Hashtable ht, SqlTransaction trans = null)
        {
            int count = SqlHelperClass.SqlHelper.ExecteProducts(GetServ(), produName, ht, trans);
            errorMsg = SqlHelperClass.SqlHelper.errorMsg;
            return count;

        }
        /// <summary>
        /// 取连接字符串
        /// </summary>
        SqlHelperClass.ConnInfo GetServ()
        {
            //取数据库配置表数据
            try
            {
                //取配置
                if (string.IsNullOrEmpty(strDBConfigName))
                {
                    strDBConfigName = "A0Platform_DB.XMl";
                }

                DataSet ds = null;
                if (string.IsNullOrEmpty(strConfigPath))
                {
                    ds = A0Function.ReadConfig(strDBConfigName);
                }
                else
                {
                    ds = A0Function.ReadConfig(strDBConfigName, strConfigPath);
                }             
                // Only the first row of the first table is used. A missing table, row or
                // DBAdd/DBName/DBUser/DBPwd column throws and lands in the catch.
                DataRow drServ = ds.Tables[0].Rows[0];
                SqlHelperClass.ConnInfo servConn = new SqlHelperClass.ConnInfo(drServ["DBAdd"].ToString()
                    , drServ["DBName"].ToString(),
                    drServ["DBUser"].ToString(),
                    drServ["DBPwd"].ToString());
                return servConn;
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown with the original message appended, so callers
                // see a config failure as an exception, not in errorMsg.
                A0Function.SaveLog(ex, "读取数据库配置文件失败");
                throw new Exception("读取数据库配置文件失败：" + ex.Message);
            }
        }
        #region 数据保存

        /// <summary>
        /// 保存数据（Table名必须与数据库表名称相同）
        /// </summary>
        /// <param name="dsForSave">要插入的数据集</param>
        /// <param name="trans">事务</param>
        public bool SaveData(DataSet dsForSave, SqlTransaction trans=null)
        {
            List<string> sqlList = new List<string>();
            // GetChanges returns null when no row is added, modified or deleted, so an unchanged
            // set returns false with a message instead of running an empty batch.
            if (dsForSave.GetChanges() == null) { errorMsg = "没有要插入的数据。"; return false; }
            foreach (DataTable dt in dsForSave.GetChanges().Tables)
            {
                if (dt.Rows.Count == 0) continue;
                string tableName = dt.TableName;
                // One P0TableInfoGet call per changed table; its result needs ColName, IsPK,
                // Colstat and xType columns for the lookups below.
                DataTable tableInfo = GetTableInfo(tableName);
                // A failed P0TableInfoGet gives no table info, and the table is skipped.
                if (tableInfo == null || dt.GetChanges() == null) continue;
                // Only the first IsPK row is used, so the WHERE clauses below match on that one
                // column.
                DataRow[] pkRow = tableInfo.Select("IsPK=1");
                if (pkRow.Length == 0) { errorMsg = string.Format("表[{0}]没有主键", tableName); return false; }
                string pk = pkRow[0]["ColName"].ToString();
                string quotedTable = QuoteTableName(tableName);
                string quotedPk = QuoteName(pk);
                // Deleted rows are included here and expose only their Original version, which is
                // why the key is read with DataRowVersion.Original.
                foreach (DataRow dr in dt.GetChanges().Rows)
                {
                    if (dr.RowState == DataRowState.Added)
                    {
                        string sql = "Insert into " + quotedTable + "(";
                        string sqlValues = " Values(";
                        foreach (DataColumn col in dt.Columns)
                        {
                            // Columns that P0TableInfoGet does not list are left out of the
                            // statement.
                            if (tableInfo.Select(ColNameFilter(col.ColumnName)).Length == 0) continue;
                            string cValue = GetColumnValue(tableInfo, dr, col.ColumnName);
                            DataRow drCol = tableInfo.Select(ColNameFilter(col.ColumnName))[0];
                            // A nonzero Colstat excludes the column, and so does a null from
                            // GetColumnValue, so the database applies its default or NULL.
                            // Example: Id=5, Name=O'Neil and an empty INTn Age give Insert into
                            // [T]([Id],[Name]) Values(N'5',N'O''Neil').
                            if (drCol["Colstat"].ToInt() == 0 && cValue != null)
                            {
                                sql += QuoteName(col.ColumnName) + ",";
                                sqlValues += cValue;
                            }
                        }
                        // Each name and each value ends with a comma, and these two Substring
                        // calls cut off the last one.
                        sql = sql.Substring(0, sql.Length - 1);
                        sql += ")";
                        sqlValues = sqlValues.Substring(0, sqlValues.Length - 1);
                        sql += sqlValues + ")";
                        sqlList.Add(sql);
                    }
                    if (dr.RowState == DataRowState.Modified)
                    {
                        string sql = "Update " + quotedTable + " Set ";
                        foreach (DataColumn col in dt.Columns)
                        {
                            // The key is excluded from SET, so a changed key value is never
                            // written; the WHERE uses the original key value.
                            if (col.ColumnName == pk || tableInfo.Select(ColNameFilter(col.ColumnName)).Length == 0) continue;
                            DataRow drCol = tableInfo.Select(ColNameFilter(col.ColumnName))[0];
                            string cValue = GetColumnValue(tableInfo, dr, col.ColumnName);
                            // An empty bit, date or numeric value is skipped, not set to NULL, so
                            // clearing such a field in the DataSet leaves the stored value
                            // unchanged.
                            if (drCol["Colstat"].ToInt() == 0 && cValue != null)
                                sql += QuoteName(col.ColumnName) + "=" + cValue;
                        }
                        // The last SET item's comma is cut before WHERE. The key is compared as a
                        // quoted string with quotes doubled; an Original Id of 5 gives Where
                        // [Id]='5'.
                        sql = sql.Substring(0, sql.Length - 1) + " Where " + quotedPk + "='" + dr[pk, DataRowVersion.Original].ToString().Replace("'", "''") + "'";
                        sqlList.Add(sql);
                    }
                    if (dr.RowState == DataRowState.Deleted)
                    {
                        // A Deleted row has no Current version, so its key comes from the Original
                        // version.
                        string sql = "Delete From " + quotedTable + " Where " + quotedPk + "='" + dr[pk, DataRowVersion.Original].ToString().Replace("'", "''") + "'";
                        sqlList.Add(sql);
                    }
                }
            }
            // Reached when every changed table was skipped, for example because it has no table
            // info.
            if (sqlList.Count == 0) { errorMsg = "没有要插入的数据。"; return false; }
            bool success = false;
            // With trans, the statements run inside the caller's transaction from BeginTran.
            if (trans == null)
            {
                success = SqlHelperClass.SqlHelper.ExecteUpdateDeleteInsert(GetServ(), sqlList.ToArray());
            }
            else
            {
                success = SqlHelperClass.SqlHelper.ExecteUpdateDeleteInsert(GetServ(), sqlList.ToArray(), trans);
            }
            // On failure, the full statement list is appended to SqlHelper's message and the
            // result is written to the log file.
            if (!success) { errorMsg = SqlHelperClass.SqlHelper.errorMsg + " 错误语句:" + string.Join("\n", sqlList); A0Function.SaveLog(errorMsg, A0Function.LogType.写入日志文件); }
            return success;
        }
        #endregion
        #region 事务
        /// <summary>
        /// 开启事务
        /// </summary>
        public SqlTransaction BeginTran()
        {
            // The connection is opened once and reused. A second BeginTran before Commit or
            // RollBack returns the same transaction.
            if (SqlConn.State != ConnectionState.Open) { SqlConn.Open(); }
            if (sqlTran == null)
            {
                sqlTran = SqlConn.BeginTransaction();
            }
            return sqlTran;
        }

        /// <summary>
        /// 提交
        /// </summary>
        public void Commit()
        {

            // Throws if BeginTran was never called; the finished transaction is cleared, so a later
            // BeginTran starts a new one.
            sqlTran.Commit();
            sqlTran = null;
            // CloseConn disposes the connection, so SqlConn builds a new one from config on the
            // next BeginTran.
            CloseConn();
        }

        public void RollBack()
        {
            try
            {
                // Errors from Rollback are swallowed so the reset below still runs.
                if (sqlTran != null)
                {
                    sqlTran.Rollback();
                }
            }
            catch (Exception)
            {
            }
            // Cleared even when the transaction was already ended (SqlHelper rolls back a failed
            // batch itself), so the next BeginTran starts anew.
            sqlTran = null;
            this.CloseConn();

        }

        /// <summary>
        /// Does nothing when no connection exists, and ignores errors from Close or Dispose.
        /// Clearing the field makes SqlConn create a new connection next time.
        /// </summary>
        public void CloseConn()
        {
            try
            {
                if (sqlConn != null)
                {
                    sqlConn.Close();
                    sqlConn.Dispose();
                    sqlConn = null;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region 帮助方法
        /// <summary>
        /// 获取表字段值
        /// </summary>
        string GetColumnValue(DataTable dtTableInfo, DataRow dr, string columnName)
        {
            // The column must be listed in dtTableInfo; SaveData checks this before calling.
            DataRow drTableColumn = dtTableInfo.Select(ColNameFilter(columnName))[0];

            // DBNull gives an empty string here, so null and "" are both treated as empty.
            if (string.IsNullOrEmpty(dr[columnName].ToString()))
            {
                switch (drTableColumn["xType"].ToInt())
                {
                    case (int)SqlxType.BIT:
                    case (int)SqlxType.DATETIME:
                    case (int)SqlxType.date:
                    case (int)SqlxType.datetime2:
                    case (int)SqlxType.decimalintn:
                    case (int)SqlxType.floatn:
                    case (int)SqlxType.INTn:
                        // Null tells SaveData to omit the column; every other type gets an empty
                        // N'' literal.
                        return null;
                    default:
                        return "N'',";
                }
            }
            else
            {
                if (drTableColumn["xType"].ToInt() == (int)SqlxType.DATETIME)
                {
                    // DATETIME is written as yyyy-MM-dd HH:mm:ss, so fractions of a second are
                    // dropped.
                    return "N'" + dr[columnName].ToDateTime().ToString("yyyy-MM-dd HH:mm:ss") + "',";
                }
                // Every other value, numbers included, becomes an N'...' literal with quotes
                // doubled. Invariant culture keeps 1.5 as 1.5 whatever the server culture is. The
                // trailing comma is for the caller to trim.
                return "N'" + Convert.ToString(dr[columnName], CultureInfo.InvariantCulture).Replace("'", "''") + "',";
            }
        }
        /// <summary>
        /// 获取数据库表信息
        /// </summary>
        /// <param name="tableName">表名称</param>
        DataTable GetTableInfo(string tableName)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@TableName", tableName);
            DataSet dsResult = ExecteProductsRDataSet("P0TableInfoGet", ht);
            // A result with no tables yields null, and SaveData then skips that table.
            if (dsResult.Tables.Count > 0)
            {

                return dsResult.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// 字段名筛选条件
        /// </summary>
        static string ColNameFilter(string columnName)
        {
            // Quotes are doubled for DataTable.Select filter syntax; a'b becomes ColName='a''b'.
            return "ColName='" + columnName.Replace("'", "''") + "'";
        }

        /// <summary>
        /// 标识符加方括号
        /// </summary>
        static string QuoteName(string name)
        {
            // Closing brackets are doubled so the name stays one identifier; a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// 表名(可含架构)加方括号
        /// </summary>
        static string QuoteTableName(string tableName)
        {
            // Each dot-separated part is bracketed separately, so dbo.Orders becomes
            // [dbo].[Orders].
            string[] parts = tableName.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = QuoteName(parts[i]);
            }
            return string.Join(".", parts);
        }


        #endregion
    }
}
