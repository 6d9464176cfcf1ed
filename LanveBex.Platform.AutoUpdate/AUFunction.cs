/*
 * Static helpers used by the updater: locating the assembly's folder, writing timestamped entries
 * to per-day, per-type log files, loading and saving XML configuration as a DataSet, Rijndael
 * string encryption with Base64 output, and MD5 digests as hex or Base64. The config helpers look
 * in a Config folder under BaseDir, while logs go under the AppDomain base directory, so the two
 * locations can differ. The text logger catches every exception, so a failed log write never
 * reaches the caller. PassWordEncrypt runs MD5Encrypt32 twice, so its output depends on that
 * method's UTF-8 input and uppercase hex format.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanveBex.Platform.AutoUpdate
{
    /// <summary>
    /// 通用函数
    /// </summary>
    public class AUFunction
    {
        /// <summary>
        /// 程序运行跟目录
        /// </summary>
        public static string BaseDir
        {
            get
            {
                // The full assembly path is lowercased and every occurrence of "<assembly
                // name>.dll" is removed, leaving the folder with its trailing separator; for
                // example "C:\App\Updater.dll" becomes "c:\app\". Only a .dll file name is
                // stripped, and the returned folder is always lowercase.
                return Assembly.GetExecutingAssembly().Location.ToLower().Replace((Assembly.GetExecutingAssembly().GetName().Name + ".dll").ToLower(), "");
            }
        }
        #region 日志方法
        /// <summary>
        /// 日志文件类型
        /// </summary>
        public enum LogType
        {
            /// <summary>
            /// 记录的信息日志
            /// </summary>
            Info = 0,

            /// <summary>
            /// 警告日志
            /// </summary>
            Warning,

            /// <summary>
            /// 错误日志
            /// </summary>
            Error,

            /// <summary>
            /// 记录的异常信息
            /// </summary>
            Exception,

            /// <summary>
            /// 记录调试的信息
            /// </summary>
            Debug
        }
        /// <summary>
        /// Appends one entry, framed by start and end separator lines, to
        /// Logs\&lt;yyyy-MM-dd&gt;\&lt;Type&gt;.txt. After each write the file size is checked, and
        /// a file over 5 MB is renamed aside so the next call starts a new file.
        /// </summary>
        public static void SaveLog(string logString, LogType type)
        {
            try
            {
                // One folder per calendar day, named from the local clock at the moment of
                // writing.
                string pathDir = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(pathDir))
                {
                    Directory.CreateDirectory(pathDir);
                }
                string strSplitStart = "-----------------------------开始---------------------------------";
                string strSplitEnd = "-----------------------------结束---------------------------------";
                // Each entry begins with a millisecond timestamp on its own line.
                logString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + ":" + "\r\n" + logString;
                string fileName = pathDir + GetFileName(type);
                if (!File.Exists(fileName))
                {
                    // The first entry creates the file with a leading blank line. Later entries go
                    // through an appending StreamWriter, so existing content is kept.
                    File.WriteAllText(fileName, "\r\n" + strSplitStart + "\r\n" + logString + "\r\n" + strSplitEnd + "\r\n");
                }
                else
                {
                    ////同一个文件打开写入的时候需要先关闭，保存后并使文件向文件尾移动，如果写入的文件过大，不建议用这种方法。
                    using (StreamWriter sw = new StreamWriter(fileName, true))
                    {
                        sw.WriteLine(" ");
                        sw.WriteLine(strSplitStart);
                        sw.WriteLine(logString);
                        sw.WriteLine(strSplitEnd);
                    }
                }
                ////日志文件每5M保存一个新的日志文件
                FileInfo info = new FileInfo(fileName);
                // The size is checked after the write, so a file can pass 5,242,880 bytes by one
                // entry before it is rolled.
                if (info.Length > (5 * 1024 * 1024))
                {
                    // The roll number counts files matching "<Type>*.txt", the live file included.
                    // With Info.txt and Info_1.txt present the count is 2, so Info.txt is renamed
                    // to Info_2.txt.
                    int nsCount = Directory.GetFiles(pathDir, GetFileName(type).Replace(".txt", "*.txt")).Length;
                    string newFileName = "_" + nsCount.ToString() + ".txt";
                    File.Move(fileName, fileName.Replace(".txt", newFileName));
                }
            }
            catch (Exception)
            {
                // Any I/O failure, such as a locked file or a missing permission, is dropped
                // silently.
                return;
            }
        }
        /// <summary>
        /// 保存异常日志(异常信息：func+ex+call stack)
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <param name="funcName">调用异常的方法</param>
        public static void SaveLog(Exception ex, string funcName = "")
        {
            // Builds caller name, exception message and stack trace into one entry for
            // Exception.txt. This line is outside the logger's try block, so a null ex throws
            // here.
            string strlog = funcName + "异常信息：" + ex.Message + "\r\n 调用堆栈:" + ex.StackTrace;
            SaveLog(strlog, LogType.Exception);
        }
        /// <summary>
        /// 获取日志文件类型
        /// </summary>
        /// <param name="type">日志类型</param>
        /// <returns></returns>
        private static string GetFileName(LogType type)
        {
            string strFileName = "";
            // A value outside the enum falls to default and returns an empty name.
            switch (type)
            {
                case LogType.Info:
                    strFileName = "Info.txt";
                    break;
                case LogType.Warning:
                    strFileName = "Warning.txt";
                    break;
                case LogType.Error:
                    strFileName = "Error.txt";
                    break;
                case LogType.Exception:
                    strFileName = "Exception.txt";
                    break;
                case LogType.Debug:
                    strFileName = "Debug.txt";
                    break;
                default:
                    break;
            }
            return strFileName;
        }
        #endregion

        #region 系统配置文件读写
        public static DataSet ReadConfig(string fileName)
        {
            string cfgDir = AUFunction.BaseDir + "\\Config";
            // Reads from BaseDir\Config; for a folder chosen by the caller, use the two-argument
            // overload.
            return ReadConfig(fileName, cfgDir);
        }

        public static DataSet ReadConfig(string fileName, string cfgPath)
        {
            // A missing folder and a missing file each raise a plain Exception with the path. When
            // both exist, DataSet.ReadXml infers tables from the XML.
            if (!Directory.Exists(cfgPath))
            {
                throw new Exception(cfgPath + "文件夹不存在");
            }
            if (!File.Exists(cfgPath + "\\" + fileName))
            {
                throw new Exception("未找到配置文件" + cfgPath + "\\" + fileName);
            }
            else
            {
                DataSet dsContent = new DataSet();
                dsContent.ReadXml(cfgPath + "\\" + fileName);
                return dsContent;
            }
        }

        public static bool SaveConfig(string fileName, DataSet dsContent)
        {
            string cfgDir = AUFunction.BaseDir + "\\Config";
            // Writes to the same BaseDir\Config folder that ReadConfig uses, so a read followed by
            // a save round-trips.
            return SaveConfig(fileName, cfgDir, dsContent);
        }

        public static bool SaveConfig(string fileName, string cfgPath, DataSet dsContent)
        {
            if (!Directory.Exists(cfgPath))
            {
                // The folder is created on demand, so a first save succeeds even when ReadConfig
                // would still throw.
                Directory.CreateDirectory(cfgPath);
            }
            // The file is overwritten without an inline schema. The method returns true or throws;
            // it never returns false.
            dsContent.WriteXml(cfgPath + "\\" + fileName, XmlWriteMode.IgnoreSchema);
            return true;
        }
        #endregion

        #region 加解密算法
        /// <summary>
        /// 加密方法，密码长度不能小于16
        /// </summary>
        /// <param name="plainStr">明文</param>
        /// <param name="key">密钥</param>
        /// <param name="iv">向量</param>
        /// <returns>密文</returns>
        public static string Encrypt(string plainStr, string key, string iv = "")
        {
            // An empty key returns the input unchanged, and empty plaintext gives an empty string.
            // Otherwise the key must be exactly 16, 24 or 32 characters, which sets a 128-, 192-
            // or 256-bit key.
            if (string.IsNullOrEmpty(key)) return plainStr;
            if (string.IsNullOrEmpty(plainStr)) return string.Empty;
            if (key == null) throw new Exception("未将对象引用设置到对象的实例。");
            if (key.Length < 16) throw new Exception("指定的密钥长度不能少于16位。");
            if (key.Length > 32) throw new Exception("指定的密钥长度不能多于32位。");
            if (key.Length != 16 && key.Length != 24 && key.Length != 32) throw new Exception("指定的密钥长度不明确。");
            // Length is checked in characters but the key is taken as UTF-8 bytes. A key with
            // non-ASCII characters gives more bytes, and assigning Key then throws.
            var keyArray = Encoding.UTF8.GetBytes(key);
            var toEncryptArray = Encoding.UTF8.GetBytes(plainStr);
            using (var rm = new RijndaelManaged())
            {
                // With no iv the mode is ECB and the IV, the key's first 16 characters, does not
                // enter the result. With an iv the mode is CBC, and its UTF-8 form must be 16
                // bytes.
                rm.IV = string.IsNullOrEmpty(iv) ? Encoding.UTF8.GetBytes(key.Substring(0, 16)) : Encoding.UTF8.GetBytes(iv);
                rm.Key = keyArray;
                rm.Mode = string.IsNullOrEmpty(iv) ? CipherMode.ECB : CipherMode.CBC;
                rm.Padding = PaddingMode.PKCS7;
                var cryptoTransform = rm.CreateEncryptor();
                // PKCS7 always adds padding, so 5 bytes of plaintext give one 16-byte block (24
                // Base64 characters), and 16 bytes give two blocks.
                var resultArray = cryptoTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
        }
        /// <summary>
        /// 解密方法，密码长度不能小于16
        /// </summary>
        /// <param name="encryptStr">密文</param>
        /// <param name="key">密钥</param>
        /// <param name="iv">向量</param>
        /// <returns>明文</returns>
        public static string Decrypt(string encryptStr, string key, string iv = "")
        {
            // Mirrors Encrypt and needs the same key and iv. Text that is not Base64 throws
            // FormatException; a wrong key or iv typically fails the padding check and throws.
            if (string.IsNullOrEmpty(key)) return encryptStr;
            if (string.IsNullOrEmpty(encryptStr)) return string.Empty;
            if (key == null) throw new Exception("未将对象引用设置到对象的实例。");
            if (key.Length < 16) throw new Exception("指定的密钥长度不能少于16位。");
            if (key.Length > 32) throw new Exception("指定的密钥长度不能多于32位。");
            if (key.Length != 16 && key.Length != 24 && key.Length != 32) throw new Exception("指定的密钥长度不明确。");
            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            var toEncryptArray = Convert.FromBase64String(encryptStr);
            using (var rm = new RijndaelManaged())
            {
                rm.IV = string.IsNullOrEmpty(iv) ? Encoding.UTF8.GetBytes(key.Substring(0, 16)) : Encoding.UTF8.GetBytes(iv);
                rm.Key = keyArray;
                rm.Mode = string.IsNullOrEmpty(iv) ? CipherMode.ECB : CipherMode.CBC;
                rm.Padding = PaddingMode.PKCS7;
                var cryptoTransform = rm.CreateDecryptor();
                var resultArray = cryptoTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                return Encoding.UTF8.GetString(resultArray);
            }
        }
        /// <summary>
        /// MD5 16位加密
        /// </summary>
        /// <param name="strEnString">需要加密的字符</param>
        /// <returns>加密后字符</returns>
        public static string MD5Encrypt16(string strEnString)
        {
            //实例化一个md5对像
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            string retSTR = BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(strEnString)), 4, 8);
            // The hash bytes go through Encoding.Default, not UTF-8. BitConverter formats bytes 4
            // to 11 of the 16-byte digest as "XX-XX-…", and removing the dashes leaves 16
            // uppercase hex characters.
            retSTR = retSTR.Replace("-", "");//替换掉生成的“-”
            return retSTR;
        }
        /// <summary>
        /// MD5 32位加密
        /// </summary>
        /// <param name="strEnString">需要加密的字符</param>
        /// <returns>加密后字符</returns>
        public static string MD5Encrypt32(string strEnString)
        {
            // Two uppercase hex digits per digest byte give a 32-character result.
            string pwd = "";
            MD5 md5 = MD5.Create(); //实例化一个md5对像
            // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(strEnString));
            for (int i = 0; i < s.Length; i++)
            {
                // 将得到的字符串使用十六进制类型格式，使用大写（X）则格式后的字符是大写字符 
                pwd = pwd + s[i].ToString("X2");

            }
            return pwd;
        }
        /// <summary>
        /// MD5 64位加密
        /// </summary>
        /// <param name="strEnString">需要加密的字符</param>
        /// <returns>加密后字符</returns>
        public static string MD5Encrypt64(string strEnString)
        {
            MD5 md5 = MD5.Create();//实例化一个md5对像
            // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] s = md5.ComputeHash(Encoding.UTF8.GetBytes(strEnString));
            // The 16-byte digest becomes 24 Base64 characters ending in "==".
            return Convert.ToBase64String(s);
        }

        /// <summary>
        /// 获取密码加密后的字符串(非可逆密码)
        /// </summary>
        /// <param name="strPwd"></param>
        /// <returns></returns>
        public static string PassWordEncrypt(string strPwd)
        {
            string strTemp = MD5Encrypt32(strPwd);
            // The regex removes everything except the digits 2 to 8, so Length counts those digits
            // in the first hash. For example, 11 such digits make the second input "<hash>11". The
            // result is again 32 hex characters.
            int iCount = Regex.Replace(strTemp, "[^2-8]+", "").Length;
            return MD5Encrypt32(strTemp + iCount.ToString());
        }

        #endregion

        /// <summary>
        /// 返回是否设计模式
        /// </summary>
        /// <returns></returns>
        public static bool IsDesignMode()
        {
            bool designMode = false;
            // True either when LicenseManager reports design time or when the host process is
            // named devenv, the Visual Studio designer process.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
                designMode = true;
            if (System.Diagnostics.Process.GetCurrentProcess().ProcessName == "devenv")
                designMode = true;
            return designMode;
        }

    }
}
