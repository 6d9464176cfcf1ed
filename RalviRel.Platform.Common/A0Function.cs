using System;
using System.Data;
using System.IO;

namespace RalviRel.Platform.Common
{
    /// <summary>
    /// 平台通用函数
    /// </summary>
    public class A0Function
    {
        #region 日志方法
        /// <summary>
        /// 日志文件类型
        /// </summary>
        public enum LogType
        {
            /// <summary>
            /// 写入日志文件
            /// </summary>
            写入日志文件 = 0,

            /// <summary>
            /// 运行日志
            /// </summary>
            Runtime
        }

        /// <summary>
        /// Never throws; any failure drops the entry. Each LogType writes to
        /// Logs\yyyy-MM-dd\&lt;enum name&gt;.txt, so renaming an enum member renames its file.
        /// </summary>
        public static void SaveLog(string logString, LogType type)
        {
            try
            {
                string pathDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(pathDir))
                {
                    Directory.CreateDirectory(pathDir);
                }
                string strSplitStart = "-----------------------------开始---------------------------------";
                string strSplitEnd = "-----------------------------结束---------------------------------";
                logString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + ":" + "\r\n" + logString;
                string fileName = Path.Combine(pathDir, type.ToString() + ".txt");
                File.AppendAllText(fileName, "\r\n" + strSplitStart + "\r\n" + logString + "\r\n" + strSplitEnd + "\r\n");
                ////日志文件每5M保存一个新的日志文件
                FileInfo info = new FileInfo(fileName);
                // Above 5 MiB (5,242,880 bytes) the file is renamed to <type>_N.txt, where N
                // counts the matching files including the current one. The first rollover of
                // Runtime.txt gives Runtime_1.txt.
                if (info.Length > (5 * 1024 * 1024))
                {
                    int nsCount = Directory.GetFiles(pathDir, type.ToString() + "*.txt").Length;
                    File.Move(fileName, fileName.Replace(".txt", "_" + nsCount.ToString() + ".txt"));
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// 保存异常日志(异常信息：func+ex+call stack)
        /// </summary>
        public static void SaveLog(Exception ex, string funcName = "")
        {
            // An empty funcName leaves the entry starting with the message text.
            string strlog = funcName + "异常信息：" + ex.Message + "\r\n 调用堆栈:" + ex.StackTrace;
            SaveLog(strlog, LogType.写入日志文件);
        }
        #endregion

        #region 系统配置文件读取
        /// <summary>
        /// Looks in Config under the AppDomain base directory, not the working directory.
        /// </summary>
        public static DataSet ReadConfig(string fileName)
        {
            return ReadConfig(fileName, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config"));
        }

        /// <summary>
        /// 读取配置文件；文件夹或文件不存在时返回没有表的 DataSet
        /// </summary>
        public static DataSet ReadConfig(string fileName, string cfgPath)
        {
            DataSet dsContent = new DataSet();
            string strFile = Path.Combine(cfgPath, fileName);
            if (File.Exists(strFile))
            {
                dsContent.ReadXml(strFile);
            }
            return dsContent;
        }
        #endregion
    }
}
