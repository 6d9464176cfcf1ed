/*
 * Wraps FtpWebRequest for three jobs: listing the names in a folder under a base server URL,
 * downloading one file to a local path, and testing whether a URL is a directory. An instance
 * keeps the trimmed base URL and one credential for its two methods, while the static
 * IsFtpDirectory takes its own credential. Every request is built by CreateRequest. The instance
 * methods do not throw: they put the exception message in ErrMsg and return null or false. ErrMsg
 * is never cleared, so it holds the last failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace LanveBex.Platform.AutoUpdate
{
    /// <summary>
    /// FTP 文件操作
    /// </summary>
    public class FtpHelper
    {
        private string ftpServerUrl;
        private NetworkCredential credential;

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrMsg { get; set; }

        /// <summary>
        /// FTP操作构造函数
        /// </summary>
        /// <param name="url">FTP服务器路径，如 ftp://127.0.0.1:21</param>
        /// <param name="user">用户名</param>
        /// <param name="password">密码</param>
        public FtpHelper(string url, string user, string password)
        {
            ftpServerUrl = url.TrimEnd('/');
            credential = new NetworkCredential(user, password);
        }

        /// <summary>
        /// 获取FTP目录下的文件和文件夹名称，失败返回null
        /// </summary>
        /// <param name="folder">相对服务器路径的目录</param>
        public string[] GetFilesDetailList(string folder)
        {
            try
            {
                List<string> names = new List<string>();
                // ListDirectory returns bare names, one per line, not a detailed listing. The
                // trailing "/" asks for the folder's contents; an empty folder argument gives the
                // base URL followed by "//".
                FtpWebRequest request = CreateRequest(ftpServerUrl + "/" + folder + "/", WebRequestMethods.Ftp.ListDirectory, credential);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines are dropped and names are trimmed, so an empty folder gives
                        // an empty array, which is distinct from the null returned on failure.
                        if (line.Trim().Length > 0) names.Add(line.Trim());
                    }
                }
                return names.ToArray();
            }
            catch (Exception ex)
            {
                ErrMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="sourceUrl">FTP文件完整路径</param>
        /// <param name="targetFile">本地保存文件</param>
        public bool Download(string sourceUrl, string targetFile)
        {
            try
            {
                // sourceUrl is a full URL used as given, not joined to the base URL as in
                // GetFilesDetailList.
                FtpWebRequest request = CreateRequest(sourceUrl, WebRequestMethods.Ftp.DownloadFile, credential);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = File.Create(targetFile))
                {
                    stream.CopyTo(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 判断FTP路径是否为文件夹：文件夹的详细列表是它的内容，文件的详细列表是它自己的一行("-"开头，以文件名结尾)
        /// </summary>
        public static bool IsFtpDirectory(string url, NetworkCredential credential)
        {
            try
            {
                url = url.TrimEnd('/');
                string name = url.Substring(url.LastIndexOf('/') + 1);
                FtpWebRequest request = CreateRequest(url + "/", WebRequestMethods.Ftp.ListDirectoryDetails, credential);
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string[] lines = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    return !(lines.Length == 1 && lines[0].StartsWith("-") && lines[0].EndsWith(" " + name));
                }
            }
            catch (Exception)
            {
                // Any failure, such as a path that does not exist, reads as not a directory.
                return false;
            }
        }

        private static FtpWebRequest CreateRequest(string url, string method, NetworkCredential credential)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(url));
            request.Method = method;
            request.Credentials = credential;
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            return request;
        }
    }
}
