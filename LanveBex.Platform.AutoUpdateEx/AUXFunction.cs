/*
 * Static helpers with no shared state. SaveLog writes timestamped entries into one text file per
 * log type inside a folder per day, and starts a numbered file once the current one passes 5 MB.
 * ReadConfig and SaveConfig load and store a DataSet as XML in a Config folder beside the
 * assembly. Encrypt and Decrypt apply AES and exchange Base64 text. The MD5 helpers return hex or
 * Base64 digests, and PassWordEncrypt builds a second hash on top of one of them. IsDesignMode
 * reports whether the code runs inside the Visual Studio designer.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Data.SqlClient;

namespace LanveBex.Platform.AutoUpdateEx
{
    public class AUXFunction
    {
        /// <summary>
        /// GetFileName maps each value to its own file, so entries of different types never share a
        /// file within a day's folder.
        /// </summary>
        public enum LogType
        {
            Info,
            Warning,
            Error,
            Exception,
            Debug
        }

        #region Logs日志文件
        /// <summary>
        /// Builds the day's folder under the AppDomain base directory, creating it when missing. It
        /// wraps the timestamped text between a start marker line and an end marker line, then
        /// creates or appends to the type's file. Every exception is swallowed, so a failed write
        /// never reaches the caller.
        /// </summary>
        public static void SaveLog(string logString, LogType type)
        {
            try
            {
                string strLogPath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";

                if (!Directory.Exists(strLogPath))
                    Directory.CreateDirectory(strLogPath);

                string titleString = "-----------------------------开始---------------------------------";
                string endsString = "-----------------------------结束---------------------------------";

                // The "fff" part adds milliseconds, so entries written within the same second can
                // still be ordered.
                logString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + ":\r\n" + logString;
                string strFilePath = strLogPath + GetFileName(type);

                if (!File.Exists(strFilePath))
                {
                    System.IO.File.WriteAllText(strFilePath, "\r\n" + titleString + "\r\n" + logString + "\r\n" + endsString + "\r\n");
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(strFilePath, true))
                    {
                        sw.WriteLine(" ");
                        sw.WriteLine(titleString);
                        sw.WriteLine(logString);
                        sw.WriteLine(endsString);
                    }
                }

                FileInfo fi = new FileInfo(strFilePath);
                // The size check runs after the write, so the entry that crosses 5,242,880 bytes
                // stays in the renamed file. The next call then finds no file and creates a fresh
                // one.
                if (fi.Length > 1024 * 1024 * 5)
                {
                    // The pattern "Info*.txt" also matches the live Info.txt. With only that file
                    // present the count is 1 and it becomes Info_1.txt. At the next rollover
                    // Info.txt and Info_1.txt give 2, so the name is Info_2.txt.
                    int iCount = Directory.GetFiles(strLogPath, GetFileName(type).Replace(".txt", "*.txt")).Length;
                    string strFlag = "_" + iCount + ".txt";
                    System.IO.File.Move(strFilePath, strFilePath.Replace(".txt", strFlag));
                }

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Joins the optional caller name, the message and the stack trace, and logs them under
        /// LogType.Exception. funcName defaults to empty, so the text then starts directly with the
        /// label.
        /// </summary>
        public static void SaveLog(Exception ex,string funcName="")
        {
            string strLog = funcName+"异常信息：" + ex.Message + "\r\n 调用堆栈:" + ex.StackTrace;
            SaveLog(strLog, LogType.Exception);
        }
        /// <summary>
        /// 获取日志对应的文件名
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static string GetFileName(LogType type)
        {
            // A value outside the enum leaves the name empty. The path then points at the day
            // folder itself, the write fails inside SaveLog's try, and nothing is logged.
            string fileName = "";
            switch (type)
            {
                case LogType.Info: fileName = "Info.txt"; break;
                case LogType.Warning: fileName = "Warning.txt"; break;
                case LogType.Error: fileName = "Error.txt"; break;
                case LogType.Exception: fileName = "Exception.txt"; break;
                case LogType.Debug: fileName = "Debug.txt"; break;
                default: break;
            }
            return fileName;
        }
        #endregion

        /// <summary>
        /// Removes the assembly's file name from its full path and keeps the folder with its
        /// trailing separator, so C:\App\Tool.dll gives C:\App\.
        /// </summary>
        public static string BaseDir
        {
            get
            {
                string dllStr = Assembly.GetExecutingAssembly().Location;
                string dllName = Path.GetFileName(dllStr);
                return dllStr.Replace(dllName, "");
            }
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <returns></returns>
        public static DataSet ReadConfig(string fileName)
        {
            string cfgPath = BaseDir + "\\Config";
            return ReadConfig(fileName, cfgPath);
        }

        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="cfgPath">文件路径</param>
        /// <returns></returns>
        public static DataSet ReadConfig(string fileName, string cfgPath)
        {
            // The folder and the file are checked separately, so the exception text names which
            // one is missing.
            if (!Directory.Exists(cfgPath))
            {
                throw new Exception(cfgPath + "文件夹不存在");
            }
            if (!File.Exists(cfgPath + "\\" + fileName))
            {
                throw new Exception("未找到配置文件" + cfgPath + "\\" + fileName);
            }
            DataSet dsContent = new DataSet();
            // ReadXml infers tables and columns from the XML, so the shape of the DataSet follows
            // whatever the file contains.
            dsContent.ReadXml(cfgPath + "\\" + fileName);
            return dsContent;
        }

        /// <summary>
        /// 将配置内容保存到文件
        /// </summary>
        /// <param name="fileName">文件名称</param>
        /// <param name="dsContent">配置内容，以Key的的A值和B值保存</param>
        /// <returns></returns>
        public static bool SaveConfig(string fileName, DataSet dsContent)
        {
            string cfgPath = BaseDir + "\\Config";
            return SaveConfig(fileName, cfgPath, dsContent);
        }

        /// <summary>
        /// 将配置内容保存到文件
        /// </summary>
        /// <param name="fileName">文件名称</param>
        /// <param name="cfgPath">文件路径</param>
        /// <param name="dsContent">配置内容，以Key的的A值和B值保存</param>
        /// <returns></returns>
        public static bool SaveConfig(string fileName, string cfgPath, DataSet dsContent)
        {
            // The Config folder is created on demand and any existing file is overwritten.
            // IgnoreSchema writes the data without an inline schema, so a later ReadConfig infers
            // the schema again. The method returns true whenever WriteXml returns, and write
            // errors propagate as exceptions.
            if (!Directory.Exists(cfgPath))
            {
                Directory.CreateDirectory(cfgPath);
            }
            dsContent.WriteXml(cfgPath + "\\" + fileName, XmlWriteMode.IgnoreSchema);
            return true;
        }

        #region AES加解密
        /// <summary>    
        /// AES加密算法
        /// </summary>    
        /// <param name="plainStr">明文</param> 
        /// <param name="key">密钥</param>  
        /// <param name="iv">vi从IV(初始向量)截取）,如果iv为空，则mode设置为ECB模式,否者为CBC</param>  
        /// <returns></returns>
        public static string Encrypt(string plainStr, string key, string iv = "")
        {
            // An empty key turns encryption off and returns the input unchanged. Only after that
            // does an empty plaintext return string.Empty.
            if(string.IsNullOrEmpty(key))
            {
                return plainStr;
            }
            else if (string.IsNullOrEmpty(plainStr))
                return string.Empty;

            if (key == null) throw new Exception("未将对象引用设置到对象的实例。");

            // The checks count characters, while the key bytes come from UTF-8. A key with
            // non-ASCII characters therefore yields a byte count other than 16, 24 or 32, and the
            // Key setter rejects it.
            if (key.Length < 16) throw new Exception("指定的密钥长度不能少于16位。");
            if (key.Length > 32) throw new Exception("指定的密钥长度不能多于32位。");
            if (key.Length != 16 && key.Length != 24 && key.Length != 32) throw new Exception("指定的密钥长度不明确。");

            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(plainStr);

            using (RijndaelManaged rDel = new RijndaelManaged())
            {
                // A given iv is used as UTF-8 bytes and must come to 16 bytes, the AES block size.
                // Without one, the first 16 key characters fill the IV, which ECB mode does not
                // use.
                rDel.IV = !string.IsNullOrEmpty(iv) ? Encoding.UTF8.GetBytes(iv) : Encoding.UTF8.GetBytes(key.Substring(0, 16));
                rDel.Key = keyArray;
                rDel.Mode = string.IsNullOrEmpty(iv) ? CipherMode.ECB : CipherMode.CBC;
                rDel.Padding = PaddingMode.PKCS7;

                ICryptoTransform cryptoTransform = rDel.CreateEncryptor();
                // PKCS7 always adds padding and rounds up to the next multiple of 16. A 5-byte
                // input gives 16 bytes (24 Base64 characters), and a 16-byte input gives 32 bytes.
                byte[] resultArray = cryptoTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }

        }

        /// <summary>  
        /// AES解密  
        /// </summary>  
        /// <param name="encryptStr">密文</param>  
        /// <param name="key">密钥 </param>
        /// <param name="iv">vi从IV(初始向量)截取）,如果iv为空，则mode设置为ECB模式,否者为CBC</param>  
        /// <returns></returns>
        public static string Decrypt(string encryptStr, string key, string iv = "")
        {
            // Mirrors Encrypt and needs the same key and iv to reverse it. An empty key returns
            // the input as it stands.
            if (string.IsNullOrEmpty(key))
            {
                return encryptStr;
            }
            else if (string.IsNullOrEmpty(encryptStr))
                return string.Empty;

            if (key == null) throw new Exception("未将对象引用设置到对象的实例。");

            if (key.Length < 16) throw new Exception("指定的密钥长度不能少于16位。");
            if (key.Length > 32) throw new Exception("指定的密钥长度不能多于32位。");
            if (key.Length != 16 && key.Length != 24 && key.Length != 32) throw new Exception("指定的密钥长度不明确。");

            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            // Input that is not Base64 makes FromBase64String throw a FormatException before any
            // decryption.
            byte[] toEncryptArray = Convert.FromBase64String(encryptStr);

            using (RijndaelManaged rDel = new RijndaelManaged())
            {
                rDel.IV = !string.IsNullOrEmpty(iv) ? Encoding.UTF8.GetBytes(iv) : Encoding.UTF8.GetBytes(key.Substring(0, 16));
                rDel.Key = keyArray;
                rDel.Mode = string.IsNullOrEmpty(iv) ? CipherMode.ECB : CipherMode.CBC;
                rDel.Padding = PaddingMode.PKCS7;

                ICryptoTransform cryptoTransform = rDel.CreateDecryptor();
                byte[] resultArray = cryptoTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

                // UTF-8 decoding matches the encoding Encrypt used for the plaintext.
                return Encoding.UTF8.GetString(resultArray);
            }

        }

        #endregion

        #region MD5加密 16位  
        /// <summary>
        /// md5加密  16位 2020-6-13添加
        /// </summary>
        /// <param name="strEnString"></param>
        /// <returns></returns>
        public static string MD5Encrypt16(string strEnString)
        {
            MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
            // Takes digest bytes 4 through 11 (8 of the 16) as hex pairs separated by hyphens,
            // then drops the hyphens, leaving 16 uppercase characters. Encoding.Default is used
            // here, unlike the UTF-8 used by the other two MD5 helpers, so non-ASCII input may not
            // give the middle of MD5Encrypt32's result.
            string str = System.BitConverter.ToString(md5Hash.ComputeHash(Encoding.Default.GetBytes(strEnString)), 4, 8);
            str = str.Replace("-", "");
            return str;
        }
        #endregion

        #region MD5加密 32位
        /// <summary>
        /// MD5加密 32位
        /// </summary>
        ///<param name="strEnString">要加密的字符串</param>
        /// <returns></returns>
        public static string MD5Encrypt32(string strEnString)
        {
            string sMd5Pwd = "";//取得加密后的密码
            MD5 md5 = MD5.Create();//实例化一个md5对像
                                   // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] bfPwd = md5.ComputeHash(Encoding.UTF8.GetBytes(strEnString));
            // Each of the 16 digest bytes becomes two uppercase hex characters, for 32 in all.
            for (int i = 0; i < bfPwd.Length; i++)
            {
                // 将得到的字节使用十六进制格式，X2格式后的字符是大写字母
                sMd5Pwd += bfPwd[i].ToString("X2");
            }
            return sMd5Pwd;
        }
        #endregion

        #region MD5加密 64位
        /// <summary>
        /// MD5加密 64位
        /// </summary>
        /// <param name="strEnString"></param>
        /// <returns></returns>
        public static string MD5Encrypt64(string strEnString)
        {
            MD5 md5 = MD5.Create();//实例化一个md5对像
                                   // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] bfPwd = md5.ComputeHash(Encoding.UTF8.GetBytes(strEnString));
            // Base64 of the 16-byte digest is always 24 characters and ends in "==".
            return Convert.ToBase64String(bfPwd);
        }
        #endregion

        #region 密码加密算法  
        /// <summary>
        /// 密码加密
        /// </summary>
        /// <param name="strPwd">字串</param>
        /// <returns></returns>
        public static string PassWordEncrypt(string strPwd)
        {
            // Hashes the input, counts the characters 2 to 8 in that hex digest, appends the count
            // and hashes again. If the first digest holds twelve such characters, the result is
            // MD5Encrypt32(digest + "12"), always 32 uppercase hex characters.
            string strMd5Pwd = MD5Encrypt32(strPwd); //进行32为MD5加密

            // The regex deletes every run of characters outside 2 to 8, so only those digits
            // remain. The letters A to F and the digits 0, 1 and 9 are never counted.
            int iNum = Regex.Replace(strMd5Pwd, "[^2-8]+", "").Length;  //统计数字2-8的个数

            return MD5Encrypt32(strMd5Pwd + iNum.ToString()); //再进行32为MD5加密

        }
        #endregion

        /// <summary>
        /// 当前处理模式是否为设计模式
        /// </summary>
        /// <returns></returns>
        public static bool IsDesignMode()
        {
            // Checks LicenseManager first. Failing that, it still returns true for code running
            // inside the devenv process, whatever UsageMode reports.
            bool blnIsDesign = false;

            //VS设计模式
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                blnIsDesign = true;
            }
            else//进程名是否为VS
            {
                if (Process.GetCurrentProcess().ProcessName == "devenv")
                {
                    blnIsDesign = true;
                }
            }

            return blnIsDesign;
        }

    }
}
