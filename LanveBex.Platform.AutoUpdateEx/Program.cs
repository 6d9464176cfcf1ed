/*
 * Takes the first command-line argument as the new version, or empty when there is none, and runs
 * the update form until it closes.
 */
using LanveBex.Platform.AutoUpdateEx;
using System;
using System.Windows.Forms;

namespace LanveBex.Platform.AutoUpdateEx
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] strNewVersion)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var newVersion = "";
            if (strNewVersion != null && strNewVersion.Length>0)
            {
                newVersion = strNewVersion[0];

            }
            Application.Run(new FrmUpload(newVersion));
        }
    }
}
