/*
 * Gives callers a DBHelper, created on first access, that reads A0Platform_DB.XMl from the Config
 * folder under the application base directory. Its SaveData methods pass the data to that helper
 * and copy the helper's error message into ErrMsg after each save. The single-table overload goes
 * through the DataSet path.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using RalviRel.Platform.Common;
namespace RalviRel.Platform.Server.Common
{
    public class A0DBase
    {
        DBHelper dbh = null;
        /// <summary>
        /// 取数据库操作，请钩子
        /// </summary>
        public DBHelper DBH
        {
            get
            {
                if (dbh == null)
                {
                    dbh = new DBHelper(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config"), "A0Platform_DB.XMl");
                }
                return dbh;
            }
        }


        /// <summary>
        /// The message SaveData leaves, from DBH.ErrorMsg.
        /// </summary>
        public string ErrMsg;
        /// <summary>
        /// 保存数据集
        /// </summary>
        /// <param name="dsSave"></param>
        public bool SaveData(DataSet dsSave)
        {
            bool success = DBH.SaveData(dsSave);
            ErrMsg = DBH.ErrorMsg;
            return success;
        }

        /// <summary>
        /// 保存单表
        /// </summary>
        /// <param name="dtSave"></param>
        public bool SaveData(DataTable dtSave)
        {
            DataSet ds = new DataSet();
            // A DataTable can belong to only one DataSet, so a copy is added; Copy keeps row
            // states, so DBHelper's GetChanges still finds the edits.
            ds.Tables.Add(dtSave.Copy());
            return SaveData(ds);
        }
    }
}
