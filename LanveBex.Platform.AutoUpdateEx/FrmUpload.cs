/*
 * Applies a staged update. On load it reads the program name from Supercaja.xml, then a background
 * task repeatedly ends every process with that name. Only after a full scan finds none does it
 * wait five seconds and copy the TempFiles\NewFiles tree over the working directory. The top-level
 * copy then returns to the UI thread to write the new version into the config, empty the staging
 * folder, start the program and close the form. Files are staged and copied under
 * Environment.CurrentDirectory, while the config is read from the folder of the running
 * executable.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanveBex.Platform.AutoUpdateEx
{
    public partial class FrmUpload : Form
    {
        /// <summary>
        /// The whole path is lowercased before the executable name is removed, so an assembly named
        /// X at C:\App\X.exe gives c:\app\.
        /// </summary>
        public static string BaseDir
        {
            get
            {
                string dllStr = System.Reflection.Assembly.GetExecutingAssembly().Location.ToLower();
                string dllName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + ".exe";
                return dllStr.ToLower().Replace(dllName.ToLower(), "");
            }
        }
        /// <summary>
        /// Replaced during load by a non-empty ProgramName column from the config, and used both to
        /// find processes to end and to start the program afterwards.
        /// </summary>
        private string ProgramName = "商铺管理supercaja.exe";//程序名称，如果配置，则从配置中获取。
        /// <summary>
        /// The version comes from the command line and is shown as the window title. SaveNewVersion
        /// later stores it as CurrentVersion.
        /// </summary>
        public FrmUpload(string strNewVersion = "0.0.0.0")
        {
            InitializeComponent();
            strNewVersionCode = strNewVersion;
            this.Text = strNewVersion;
        }
        private string strNewVersionCode = "";
        private void FrmUpload_Load(object sender, EventArgs e)
        {
            DealUpdate();
        }

        private void DealUpdate()
        {
            // When the staging folder is missing, it is created empty for later runs and the form
            // closes without updating.
            string strPath = Environment.CurrentDirectory + @"\TempFiles\NewFiles";
            if (!Directory.Exists(strPath))
            {
                Directory.CreateDirectory(strPath);
                MessageBox.Show("没有可以更新的文件。");
                this.Close();
            }
            else
            {
                // ReadConfig throws if the Config folder or the file is missing, and nothing here
                // catches it. Only the first row of the first table is read, so a table without
                // rows throws.
                var dsSet = ReadConfig("Supercaja.xml");
                if (dsSet.Tables.Count == 0)
                {
                    MessageBox.Show("读取配置文件错误，请检查。");
                }
                else
                {
                    var dtRow = dsSet.Tables[0].Rows[0];

                    if (dtRow.Table.Columns.Contains("ProgramName"))
                    {
                        var tempProgramName = dtRow["ProgramName"].ToString();
                        if(!string.IsNullOrEmpty(tempProgramName))
                        {
                            this.ProgramName = tempProgramName;
                        }
                    }

                    this.BringToFront();
                    this.Activate();


                    // Runs off the UI thread so the form stays drawn. After any pass that ended a
                    // process, the loop waits 100 ms and rescans, so instances still shutting down
                    // or newly started are caught. Names are compared without extension and
                    // case-insensitively.
                    Task.Factory.StartNew(() =>
                    {
                        while(true)
                        {
                            bool blKilled = false;
                            Process[] processArray = Process.GetProcesses();
                            foreach (Process pi in processArray)
                            {
                                // A process that exits meanwhile (its name can no longer be read)
                                // or cannot be ended throws; it is passed over so the copy still runs.
                                try
                                {
                                    if (pi.ProcessName.ToLower() == Path.GetFileNameWithoutExtension(ProgramName).ToLower())
                                    {
                                        pi.Kill();
                                        blKilled = true;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            if(blKilled)
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            else
                            {
                                // The copy starts five seconds after the first scan that found no
                                // matching process. CopyFiles runs on this background thread.
                                System.Threading.Thread.Sleep(5 * 1000);
                                CopyFiles(strPath);
                                break;
                            }
                        }
                    });
                }
            }
        }
        #region 读取配置文件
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
            // Same checks and behaviour as AUXFunction.ReadConfig, but relative to this class's
            // lowercased BaseDir.
            if (!Directory.Exists(cfgPath))
            {
                throw new Exception(cfgPath + "文件夹不存在");
            }
            if (!File.Exists(cfgPath + "\\" + fileName))
            {
                throw new Exception("未找到配置文件" + cfgPath + "\\" + fileName);
            }
            DataSet dsContent = new DataSet();
            dsContent.ReadXml(cfgPath + "\\" + fileName);
            return dsContent;
        }
        #endregion
        /// <summary>
        /// 拷贝新文件  这里传进来的是新文件的目录
        /// </summary>
        /// <param name="strDirPath">新文件的目录</param>

        private void CopyFiles(string strDirPath)
        {
            try
            {
                // Each target path is the source with "\TempFiles\NewFiles" removed, so
                // C:\App\TempFiles\NewFiles\sub\a.dll lands at C:\App\sub\a.dll, overwriting any
                // existing file.
                string[] strFileNames = Directory.GetFiles(strDirPath);//获取所有文件名称
                foreach (string strFileName in strFileNames)
                {
                    FileInfo fileInfo = new FileInfo(strFileName);
                    //如果遍历是当前程序域名称，pass
                    if(fileInfo.Name.ToLower() == "LanveBex.Platform.AutoUpdateEx.exe".ToLower())
                    {
                        continue;
                    }

                    File.Copy(strFileName, strDirPath.Replace(@"\TempFiles\NewFiles", "") + @"\" + fileInfo.Name, true);
                }

                // Each subfolder is created at its target before recursing, so File.Copy always
                // finds its destination folder.
                string[] strDirNames = Directory.GetDirectories(strDirPath);
                foreach (string dirName in strDirNames)
                {
                    if (!Directory.Exists(dirName.Replace(@"\TempFiles\NewFiles", "")))
                    {
                        Directory.CreateDirectory(dirName.Replace(@"\TempFiles\NewFiles", ""));
                    }
                    CopyFiles(dirName);//递归
                }
                // Every folder level, nested calls included, ends with a 1.5-second pause.
                System.Threading.Thread.Sleep(500 * 3);
            }
            // A failure in a sub-folder reaches the top call, which keeps the old version and the
            // new files and closes.
            catch (Exception ex) when (strDirPath == Environment.CurrentDirectory + @"\TempFiles\NewFiles")
            {
                MessageBox.Show("复制新文件失败，请检测程序是否退出，错误信息:\n" + ex.Message);
                this.BeginInvoke(new MethodInvoker(this.Close));
                return;
            }

            // Nested calls stop here, so only the top-level call finishes the update once the
            // whole tree is copied.
            if (strDirPath != Environment.CurrentDirectory + @"\TempFiles\NewFiles")
            {
                return;
            }

            // BeginInvoke moves this work onto the UI thread, where the label and Close must be
            // used.
            this.BeginInvoke(new MethodInvoker(() =>
            {
                //将配置文件中的版本更改成最新的
                SaveNewVersion();

                string strNewFilesDir = Environment.CurrentDirectory + @"\TempFiles\NewFiles";
                // Deleting the staging tree keeps the copied files from being applied again, and
                // it is recreated empty for the next run.
                Directory.Delete(strNewFilesDir, true); //删除文件目录
                Directory.CreateDirectory(strNewFilesDir);//创建文件夹

                label1.Text="更新完成！";

                StartApp();
                this.Close();
            }));
        }
        /// <summary>
        /// 保存新版本号到配置文件
        /// </summary>
        private void SaveNewVersion()
        {
            // The first row must have a CurrentVersion column, or the assignment throws.
            // SaveConfig rewrites the whole file without a schema.
            var dsSet = ReadConfig("Supercaja.xml");
            if (dsSet.Tables.Count == 0)
            {
                MessageBox.Show("读取配置文件错误，请检查。\nError al leer el archivo de configuración.");
            }
            else
            {
                var dtRow = dsSet.Tables[0].Rows[0];
                dtRow["CurrentVersion"] = strNewVersionCode;
                SaveConfig("Supercaja.xml", dsSet);
            }
        }
        #region 保存配置文件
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
            if (!Directory.Exists(cfgPath))
            {
                Directory.CreateDirectory(cfgPath);
            }
            dsContent.WriteXml(cfgPath + "\\" + fileName, XmlWriteMode.IgnoreSchema);
            return true;
        }
        #endregion

        //安装完成后，自动启动应用程序
        private void StartApp()
        {
            // 创建启动信息，用于启动外部程序  
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
            // The program starts, minimized, from the working directory the files were copied
            // into.
            start.FileName = Path.Combine(Environment.CurrentDirectory, ProgramName);//目标应用程序  
            start.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;              // 以最小化窗口启动  
            System.Diagnostics.Process.Start(start);

        }

    }
}
