/*
 * Downloads an update from an FTP server and then hands off to a separate program. The host sets
 * the FTP user, password, server URL and version texts before showing the form. Update runs
 * DownloadFile as a task, which lists the NewFiles folder recursively, saves each file under
 * TempFiles in the current directory, and advances the progress bar through BeginInvoke. It then
 * starts the companion executable on the UI thread with the new version and ends the process.
 * blIsRunning is shared by the worker and the UI: it blocks a second start, lets closing the form
 * stop the loop between files, and is cleared on the failure paths.
 */
using LanveBex.Platform.AutoUpdate;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanveBex.Platform.AutoUpdate
{
    public partial class FrmUploadDialog : Form
    {
        /// <summary>
        /// Used after launch to bring the started program's main window to the front.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 需要下载的文件后缀
        /// </summary>
        private string strFileSuffix = @".dll,.exe,.frx,.doc,.xls,.docx,.xlsx,
                                        .xml,.log,.txt,.bmp,.jpg,.jpeg,.png,
                                        .gif,.zip,.rar,.ico,.html,.js,.css,.bak";

        /// <summary>
        /// 是否强制更新
        /// </summary>
        public bool Mandatory
        {
            set
            {
                // Only true has an effect, and a later false does not re-enable Cancel. The Shown
                // handler reads the disabled Cancel button as the mandatory signal.
                if (value)
                {
                    this.ControlBox = false;
                    this.btnUpdate.Text = "确定\nConfirmar";
                    this.btnCancel.Enabled = false;
                }
            }
        }
        /// <summary>
        /// 日志
        /// </summary>
        public string LogContent { set { this.ricMsg.Text = value; } }
        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurVer { set { this.txtCurVer.Text = value; } }
        /// <summary>
        /// 新的版本
        /// </summary>
        public string NewVer { set { this.txtLastVer.Text = value; } }

        /// <summary>
        /// Ftp用户名
        /// </summary>
        public string FtpUser { get; set; }
        /// <summary>
        /// Ftp密码
        /// </summary>
        public string FtpPwd { get; set; }
        /// <summary>
        /// FTP服务器路径
        /// </summary>
        public string FtpServerUrl { get; set; }

        public FrmUploadDialog()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Set on the UI thread at start and cleared from either thread. DownloadFile checks it
        /// before each file.
        /// </summary>
        private bool blIsRunning = false;
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (blIsRunning) return;
            blIsRunning = true;
            // The download runs off the UI thread. Exceptions are marshalled back to reset the
            // flag and report, but only while the form's handle still exists.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    DownloadFile();
                }
                catch (Exception ex)
                {
                    if (IsHandleCreated && !IsDisposed)
                    {
                        BeginInvoke((MethodInvoker)(() =>
                        {
                            blIsRunning = false;
                            AUUIFunction.ShowMsg("更新失败，错误信息:\nError al actualizar\n" + ex.Message + ex.GetBaseException().StackTrace);
                        }));
                    }
                }
            });



        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Ignored during a download. Closing the window instead goes through FormClosing,
            // which asks for confirmation.
            if (blIsRunning) return;
            this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        private void DownloadFile()
        {
            //获取文件列表
            FtpHelper helper = new FtpHelper(this.FtpServerUrl, this.FtpUser, this.FtpPwd);
            // Returned paths keep the folder prefix, for example "NewFiles/bin/a.dll".
            var lstFilePath = GetAllFiles(helper, "NewFiles");
            if (lstFilePath.Count == 0)
            {
                blIsRunning = false;
                AUUIFunction.ShowMsg("没有文件可以更新。\nNo hay archivos disponibles para actualizar.");
                return;
            }
            // The bar's maximum is the file count, and each finished download posts one step.
            this.BeginInvoke((MethodInvoker)(() =>
            {
                this.progressBar1.Visible = true;
                this.progressBar1.Maximum = lstFilePath.Count;
            }));
            // Incremented inside the UI callbacks, which run in queue order, so the bar shows 1,
            // 2, … up to Count.
            int iCurIndex = 1;
            foreach (var p in lstFilePath)
            {
                // Cleared when the user confirms closing, so the loop stops at the next file
                // boundary and never partway through a file.
                if (!blIsRunning)
                {
                    MessageBox.Show("更新已停止。\nLa actualización se ha detenido.");

                    return;
                }

                //创建目录
                string strTempDir = Environment.CurrentDirectory + "\\" + "TempFiles";
                string strTempRoot = Path.GetFullPath(strTempDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // The remote path is resolved under the temp root. "NewFiles/bin/a.dll" becomes
                // "<cwd>\TempFiles\NewFiles\bin\a.dll", and a path that resolves outside the root
                // stops the whole update.
                string strTargetFile = Path.GetFullPath(Path.Combine(strTempRoot, p.Replace('/', '\\')));
                if (!strTargetFile.StartsWith(strTempRoot, StringComparison.OrdinalIgnoreCase))
                {
                    blIsRunning = false;
                    AUUIFunction.ShowMsg("下载文件失败，错误信息:\nError al descargar el archivo." + p);
                    return;
                }
                string strTargetDir = Path.GetDirectoryName(strTargetFile);
                if (!Directory.Exists(strTargetDir))
                {
                    Directory.CreateDirectory(strTargetDir);
                }
                //开始下载文件
                string strSourceFile = FtpServerUrl + "/" + p;
                // On failure FtpHelper leaves a message in ErrMsg, and the run ends without
                // touching the remaining files.
                var blDownloaded = helper.Download(strSourceFile, strTargetFile);
                if (blDownloaded == false)
                {
                    blIsRunning = false;
                    AUUIFunction.ShowMsg("下载文件失败，错误信息:\nError al descargar el archivo." + helper.ErrMsg);
                    return;
                }
                this.BeginInvoke((MethodInvoker)(() =>
                {
                    this.progressBar1.Value = iCurIndex++;
                }));
            }
            this.BeginInvoke((Action)(() =>
            {
                // Runs on the UI thread only after every file has downloaded.
                CopyFiles();
            }));
        }

        private void SaveNewVersion()
        {
            System.Data.DataSet dsConfig = AUFunction.ReadConfig("Supercaja.xml");
            if (dsConfig.Tables.Count == 0)
            {
                AUUIFunction.ShowMsg("读取配置文件错误，请检查。\nError al leer el archivo de configuración.");
                return;
            }
            else
            {
                // Reads the config file, writes the new version text into CurrentVersion in the
                // first row of the first table, and saves it back. An empty table makes Rows[0]
                // throw.
                DataRow dr = dsConfig.Tables[0].Rows[0];
                dr["CurrentVersion"] = txtLastVer.Text;
                AUFunction.SaveConfig("Supercaja.xml", dsConfig);
            }
        }

        private void CopyFiles()
        {
            // The new version text is passed as the only argument, and the executable is looked up
            // in the current directory.
            var process = System.Diagnostics.Process.Start(Path.Combine(Environment.CurrentDirectory, "LanveBex.Platform.AutoUpdateEx.exe"), txtLastVer.Text);

            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetForegroundWindow(process.MainWindowHandle);

            // The flag is cleared, then Environment.Exit ends the process without returning to the
            // form's caller.
            this.blIsRunning = false;
            //启动完成退出应用程序
            Environment.Exit(0);
        }

        /// <summary>
        /// 获取FTP目录下所有文件
        /// </summary>
        /// <returns></returns>
        private List<string> GetAllFiles(FtpHelper helper, string strDirName)
        {
            // A null listing is reported on the UI thread through Invoke, which blocks the worker
            // until the box closes, and an empty list is returned.
            string[] strListFiles = helper.GetFilesDetailList(strDirName);
            List<string> lstFiles = new List<string>();
            if (strListFiles == null)
            {
                this.Invoke(new MethodInvoker(() => {
                    AUUIFunction.ShowMsg($"获取更新文件列表失败，错误信息:\nError al leer el archivo de configuración. Por favor, verifique.\n" + helper.ErrMsg);

                }));
               
                return lstFiles;
            }
            foreach (var fileName in strListFiles)
            {
                bool blHas = false;
                // The literal spans lines, so each piece is trimmed. Matching is by substring, so
                // "setup.exe.config" counts as a file because it contains ".exe".
                foreach (var suffix in strFileSuffix.Split(',').Select(s => s.Trim()).ToList())
                {

                    if (fileName.ToLower().Contains(suffix))
                    {
                        string strFileName = fileName;
                        //建议下载目录，如果文件夹中包含子文件夹子文件则遍历下载文件如果只是一个文件则直接下载
                        if (fileName.Contains("/")) strFileName = fileName.Split('/')[1];

                        lstFiles.Add(strDirName + "/" + strFileName);
                        blHas = true;
                        break;
                    }
                }
                // Every entry is checked with a separate request, including entries already
                // matched as files.
                bool blIsDir =FtpHelper.IsFtpDirectory(FtpServerUrl + "/" + strDirName + "/" + fileName, new System.Net.NetworkCredential(FtpUser, FtpPwd));

                // A folder entry is searched recursively with the path extended, giving results
                // such as "NewFiles/sub/a.dll".
                if (!blHas & blIsDir)
                {
                    foreach (var p in GetAllFiles(helper, strDirName + "/" + fileName))
                        lstFiles.Add(p);
                }
            }
            return lstFiles;
        }

        private void FrmUploadDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (blIsRunning)
            {
                // Yes clears the flag, so the worker stops at the next file and the form closes.
                // No cancels the close.
                DialogResult dr = AUUIFunction.ShowMsg("正在下载数据，确定取消更新吗?\nSe están descargando datos. ¿Está seguro de que desea cancelar la actualización?", AUUIFunction.MsgBoxType.Question);
                if (dr == System.Windows.Forms.DialogResult.Yes) blIsRunning = false;
                else e.Cancel = true;
            }

        }

        private void FrmUploadDialog_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// 强制更新时显示后自动开始下载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrmUploadDialog_Shown(object sender, EventArgs e)
        {
            // A disabled Cancel button marks a mandatory update, so the download starts as soon as
            // the form appears.
            if (!this.btnCancel.Enabled)
            {
                this.btnUpdate.PerformClick();
            }
        }
    }
}
