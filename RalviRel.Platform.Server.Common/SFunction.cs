/*
 * Reads one named value from the A0Platform_DB.XMl config. It uses the first row of the named
 * table, or of the first table when no table name is given. A missing config, table or row logs a
 * message and yields an empty string; a missing column yields an empty string without logging.
 */
using RalviRel.Platform.Common;
using System;
using System.Data;
using System.Linq;

namespace RalviRel.Platform.Server.Common
{
    public class SFunction
    {
        static string _StrConfigFileName = "A0Platform_DB.XMl";
        #region 获取配置
        /// <summary>
        /// 获取配置
        /// </summary>
        /// <param name="strConfigName"></param>
        public static string GetConfigValue(string strConfigName, string strTableName = "")
        {
            DataSet dsConfig = A0Function.ReadConfig(_StrConfigFileName);
            if (dsConfig == null || dsConfig.Tables.Count == 0
                || (!string.IsNullOrEmpty(strTableName) && (!dsConfig.Tables.Contains(strTableName) || dsConfig.Tables[strTableName].Rows.Count == 0))
                || (string.IsNullOrEmpty(strTableName) && dsConfig.Tables[0].Rows.Count == 0))
            {
                A0Function.SaveLog("读取WebSocket配置文件失败:请检查", A0Function.LogType.写入日志文件);
                return "";
            }
            DataRow row = string.IsNullOrEmpty(strTableName) ? (dsConfig.Tables[0].Rows[0]) : ((dsConfig.Tables[strTableName].Rows[0]));
            // The column check comes before the indexer, which would throw for an unknown name.
            if(!row.Table.Columns.Contains(strConfigName)) { return ""; }
            return row[strConfigName].ToString();
        }
        #endregion
    }
}
