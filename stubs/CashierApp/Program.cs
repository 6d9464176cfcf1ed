// Stand-in for the cashier app that hosts the update dialog and the toast, and that the updater
// ends and starts again. It does the host's part and no more: its window, a toast on it, and
// FrmUploadDialog opened with the FTP settings and the new version it is given; the current version
// comes from Config/Supercaja.xml.
// Usage: Supercaja.exe [ftpUrl user password newVersion [notes] [--mandatory]]
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ixrira.Toaster;
using LanveBex.Platform.AutoUpdate;

namespace Supercaja
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            bool mandatory = args.Contains("--mandatory");
            args = args.Where(a => a != "--mandatory").ToArray();
            string curVer = AUFunction.ReadConfig("Supercaja.xml").Tables[0].Rows[0]["CurrentVersion"].ToString();

            Form main = new Form { Text = "Supercaja " + curVer, ClientSize = new Size(800, 500), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            main.Shown += (s, e) =>
            {
                Toast.show(main, "Supercaja " + curVer, ToastType.INFO, ToastDuration.LONG, ToastTheme.DARK);
                if (args.Length < 4) return;
                FrmUploadDialog dialog = new FrmUploadDialog
                {
                    FtpServerUrl = args[0],
                    FtpUser = args[1],
                    FtpPwd = args[2],
                    CurVer = curVer,
                    NewVer = args[3],
                    LogContent = args.Length > 4 ? args[4] : ""
                };
                if (mandatory) dialog.Mandatory = true;
                dialog.ShowDialog(main);
            };
            Application.Run(main);
        }
    }
}
