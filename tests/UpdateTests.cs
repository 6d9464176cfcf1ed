using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ixrira.Toaster;
using LanveBex.Platform.AutoUpdate;
using LanveBex.Platform.AutoUpdateEx;
using Popups;
using Xunit;

namespace Tests
{
    /// <summary>Debian's pyftpdlib on loopback, serving NewFiles/a.dll, b.txt and sub/c.xml.</summary>
    public sealed class FtpServer : IDisposable
    {
        readonly Process server;
        public readonly string Url, Root;

        public FtpServer()
        {
            Root = Path.Combine(Path.GetTempPath(), "ftp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "NewFiles", "sub"));
            File.WriteAllText(Path.Combine(Root, "NewFiles", "a.dll"), "new dll");
            File.WriteAllText(Path.Combine(Root, "NewFiles", "b.txt"), "notes");
            File.WriteAllText(Path.Combine(Root, "NewFiles", "sub", "c.xml"), "<c/>");
            int port = Wait.FreePort();
            Url = "ftp://127.0.0.1:" + port;
            // Login is user/pwd, and the shared root is Root.
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {Root} -u user -P pwd")
            { UseShellExecute = false, RedirectStandardError = true });
            server.ErrorDataReceived += (s, e) => { };
            // Stderr is read and discarded asynchronously, so the server never blocks on a full
            // pipe.
            server.BeginErrorReadLine();
            Assert.True(Wait.Until(() =>
            {
                try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; }
            }), "pyftpdlib did not start");
        }

        public void Dispose()
        {
            try { server.Kill(); } catch (Exception) { }
        }
    }

    /// <summary>The update path as a user runs it: the stand-in app, the dialog, the updater.</summary>
    public class UpdateTests : IClassFixture<FtpServer>
    {
        readonly FtpServer ftp;
        public UpdateTests(FtpServer ftp) { this.ftp = ftp; }

        [Fact]
        public void FtpHelperListsDownloadsAndReportsABadLogin()
        {
            var helper = new FtpHelper(ftp.Url, "user", "pwd");
            // The listing includes the subfolder's name; it is sorted because the server's order
            // is not asserted.
            Assert.Equal(new[] { "a.dll", "b.txt", "sub" }, helper.GetFilesDetailList("NewFiles").OrderBy(n => n));
            Assert.Equal(new[] { "c.xml" }, helper.GetFilesDetailList("NewFiles/sub"));
            var credential = new NetworkCredential("user", "pwd");
            Assert.True(FtpHelper.IsFtpDirectory(ftp.Url + "/NewFiles/sub", credential));
            Assert.False(FtpHelper.IsFtpDirectory(ftp.Url + "/NewFiles/a.dll", credential));
            // A missing path counts as not a directory rather than an error.
            Assert.False(FtpHelper.IsFtpDirectory(ftp.Url + "/NewFiles/none", credential));

            string target = Path.GetTempFileName();
            Assert.True(helper.Download(ftp.Url + "/NewFiles/sub/c.xml", target), helper.ErrMsg);
            Assert.Equal("<c/>", File.ReadAllText(target));
            Assert.False(helper.Download(ftp.Url + "/NewFiles/none", target));
            // 550 is the FTP reply for a file that is not there.
            Assert.Contains("550", helper.ErrMsg);

            var bad = new FtpHelper(ftp.Url, "user", "wrong");
            // With a rejected login (FTP reply 530) the listing is null instead of empty.
            Assert.Null(bad.GetFilesDetailList("NewFiles"));
            Assert.Contains("530", bad.ErrMsg);
        }

        /// <summary>An install folder at a lower-case path, as the updater needs: the stand-in app's output.</summary>
        static string Install()
        {
            string app = Wait.Output("stubs/CashierApp", "net48");
            string dir = Path.Combine("/tmp", "install" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(app, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the build output by cutting the prefix and
                // its separator.
                string to = Path.Combine(dir, file.Substring(app.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return dir;
        }

        static Process Run(string dir, string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", exe + " " + args) { UseShellExecute = false, WorkingDirectory = dir };
            // MONO_IOMAP=all makes mono match file names case-insensitively and accept backslash
            // paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>Processes started from the install folder by path, as the dialog and the updater start them.</summary>
        static int[] Running(string dir, string exe)
        {
            // Folders in /proc with all-digit names are process IDs. A process matches only if its
            // command line holds the exe's full path in this install folder. A process that exits
            // mid-scan is skipped.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit)).Where(p =>
            {
                try { return File.ReadAllText("/proc/" + p + "/cmdline").Contains(Path.Combine(dir, exe)); }
                catch (Exception) { return false; }
            }).Select(int.Parse).ToArray();
        }

        static string CurrentVersion(string dir)
        {
            // read while the updater may be writing it
            try
            {
                var ds = new DataSet();
                ds.ReadXml(Path.Combine(dir, "Config", "Supercaja.xml"));
                return ds.Tables[0].Rows[0]["CurrentVersion"].ToString();
            }
            catch (System.Xml.XmlException) { return null; }
        }

        [Fact]
        public void MandatoryUpdateDownloadsInstallsAndRestartsTheApp()
        {
            string dir = Install();
            Process app = Run(dir, "Supercaja.exe", ftp.Url + " user pwd 2.0.0.0 notes --mandatory");
            try
            {
                // the dialog downloads NewFiles into TempFiles, starts the updater and exits
                Assert.True(app.WaitForExit(30000), "the app did not exit after starting the updater");
                Assert.True(Wait.Until(() => CurrentVersion(dir) == "2.0.0.0", 40000), "CurrentVersion not written");
                // Exactly one copy of the app must be running again.
                Assert.True(Wait.Until(() => Running(dir, "Supercaja.exe").Length == 1, 20000), "the app was not started again");
                Assert.Equal("new dll", File.ReadAllText(Path.Combine(dir, "a.dll")));
                Assert.Equal("<c/>", File.ReadAllText(Path.Combine(dir, "sub", "c.xml")));
                // The downloaded files are removed once installed.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "TempFiles", "NewFiles")));
            }
            finally
            {
                // Kills the restarted app and any updater still running, whatever the outcome.
                foreach (int pid in Running(dir, "Supercaja.exe").Concat(Running(dir, "LanveBex.Platform.AutoUpdateEx.exe")))
                    try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
        }

        [Fact]
        public void UpdaterWithNoNewFilesSaysSoAndCloses()
        {
            string dir = Install();
            // The updater runs alone with nothing downloaded first.
            Process updater = Run(dir, "LanveBex.Platform.AutoUpdateEx.exe", "3.0.0.0");
            try
            {
                ClickOkUntilExit(updater);
                // The folder exists, though nothing was downloaded into it.
                Assert.True(Directory.Exists(Path.Combine(dir, "TempFiles", "NewFiles")));
                Assert.Equal("1.0.0.0", CurrentVersion(dir));
                // ReadConfig is given a bare file name and must still find the ProgramName entry.
                Assert.Equal("Supercaja.exe", AUXFunction.ReadConfig("Supercaja.xml").Tables[0].Rows[0]["ProgramName"]);
            }
            finally
            {
                if (!updater.HasExited) updater.Kill();
            }
        }

        [Fact]
        public void UpdaterKeepsTheOldVersionAndFilesWhenACopyFails()
        {
            string dir = Install();
            // a file stands where the folder sub/deeper goes, so the copy fails in a sub-folder
            string newFile = Path.Combine(dir, "TempFiles", "NewFiles", "sub", "deeper", "x.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(newFile));
            File.WriteAllText(newFile, "new");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // An empty file is named deeper in the install's sub folder.
            File.WriteAllText(Path.Combine(dir, "sub", "deeper"), "");
            Process updater = Run(dir, "LanveBex.Platform.AutoUpdateEx.exe", "3.0.0.0");
            try
            {
                ClickOkUntilExit(updater);
                Assert.Equal("1.0.0.0", CurrentVersion(dir));
                // The new file stays in TempFiles, and the app is not restarted.
                Assert.True(File.Exists(newFile));
                Assert.Empty(Running(dir, "Supercaja.exe"));
            }
            finally
            {
                foreach (int pid in Running(dir, "Supercaja.exe"))
                    try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
                if (!updater.HasExited) updater.Kill();
            }
        }

        static void ClickOkUntilExit(Process updater)
        {
            string ok = null;
            // Finds windows titled exactly "OK"; xdotool prints one window ID per line, and the
            // first one is used.
            Assert.True(Wait.Until(() => (ok = Xdotool("search --name ^OK$").Trim()) != "", 20000), "no message box");
            // a click that comes before the box takes input is lost, so it is repeated
            Assert.True(Wait.Until(() =>
            {
                Xdotool("mousemove --window " + ok.Split('\n')[0] + " 5 5 click 1");
                // Each click gets a second for the updater to exit before the next click.
                return updater.WaitForExit(1000);
            }, 10000), "the updater did not close");
        }

        static string Xdotool(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Stdout is read to the end before WaitForExit, so a full pipe cannot stall the child.
            using (var p = Process.Start(psi)) { string s = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return s; }
        }

        [Fact]
        public void ToastFadesInClosesAfterShortWaitsWhileHoveredAndClosesWhenItsWindowMoves()
        {
            // Parks the pointer outside the 800x500 host at the origin, so it does not count as
            // hovering.
            Xdotool("mousemove 1000 700");
            var host = new Form { ClientSize = new Size(800, 500), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            host.Show();
            try
            {
                Toast.show(host, "hello", ToastType.INFO, ToastDuration.SHORT, ToastTheme.DARK);
                ToastForm toast = Application.OpenForms.OfType<ToastForm>().Single();
                // The DARK theme gives a DimGray background.
                Assert.Equal(Color.DimGray, toast.BackColor);
                Pump(1000);
                Assert.True(toast.Visible);
                // After a second the fade-in has reached full opacity.
                Assert.Equal(1.0, toast.Opacity);
                Pump(2500);
                // SHORT has run out within 3.5 s in all, and the form is disposed.
                Assert.True(toast.IsDisposed);

                // hovering stops the countdown; leaving starts it again
                Toast.show(host, "hover", ToastType.INFO, ToastDuration.SHORT);
                toast = Application.OpenForms.OfType<ToastForm>().Single();
                Pump(300);
                // Moves the pointer inside the toast, 150 by 20 pixels from its corner.
                Xdotool("mousemove " + (toast.Left + 150) + " " + (toast.Top + 20));
                Pump(3000);
                Assert.True(toast.Visible);
                Xdotool("mousemove 1000 700");
                Pump(2500);
                Assert.True(toast.IsDisposed);

                Toast.show(host, "stays", ToastType.ERROR, ToastDuration.INDEFINITE);
                toast = Application.OpenForms.OfType<ToastForm>().Single();
                // INDEFINITE keeps the toast open past the time that closed the SHORT ones.
                Pump(2500);
                Assert.True(toast.Visible);
                host.Location = new Point(50, 50);
                // Moving the host closes the toast within 200 ms.
                Pump(200);
                Assert.True(toast.IsDisposed);

                // a message longer than the toast is the title's tooltip
                string message = new string('x', 100);
                using (var tipped = new ToastForm("title", message, false, new Point(0, 0), host, -1))
                {
                    // The ToolTip is found through the form's private components field.
                    var components = (System.ComponentModel.IContainer)typeof(ToastForm).GetField("components", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tipped);
                    // The tooltip on the control named t_title holds the whole message.
                    Assert.Equal(message, components.Components.OfType<ToolTip>().Single().GetToolTip(tipped.Controls.Find("t_title", true)[0]));
                }
            }
            finally
            {
                host.Close();
            }
        }

        /// <summary>
        /// Processes window messages for the given time on the test thread, so WinForms timers and
        /// fades run here; the 10 ms sleep keeps the loop from spinning.
        /// </summary>
        static void Pump(int milliseconds)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }

    public class AUFunctionTests
    {
        /// <summary>
        /// A 16-character key.
        /// </summary>
        const string Key = "0123456789abcdef";

        [Fact]
        public void AesRoundTripsInEcbAndCbcAndRefusesABadKey()
        {
            string ecb = AUFunction.Encrypt("收银 data", Key);
            Assert.Equal("收银 data", AUFunction.Decrypt(ecb, Key));
            string cbc = AUFunction.Encrypt("收银 data", Key, "fedcba9876543210");
            // Giving an IV switches to CBC, so the ciphertext differs from ECB.
            Assert.NotEqual(ecb, cbc);
            Assert.Equal("收银 data", AUFunction.Decrypt(cbc, Key, "fedcba9876543210"));
            // AUXFunction must produce the same ciphertext as AUFunction for the same input.
            Assert.Equal(cbc, AUXFunction.Encrypt("收银 data", Key, "fedcba9876543210"));
            Assert.Equal("指定的密钥长度不能少于16位。", Assert.Throws<Exception>(() => AUFunction.Encrypt("x", "short")).Message);
            // Both error messages are checked word for word: one for a key that is too short, one
            // for an 18-character key.
            Assert.Equal("指定的密钥长度不明确。", Assert.Throws<Exception>(() => AUFunction.Decrypt(ecb, Key + "12")).Message);
            // An empty key returns the text unchanged.
            Assert.Equal("plain", AUFunction.Encrypt("plain", ""));
        }

        [Fact]
        public void PasswordIsMd5OfMd5WithTheCountOfDigitsTwoToEight()
        {
            // MD5 of the text, as upper-case hexadecimal.
            Assert.Equal("E10ADC3949BA59ABBE56E057F20F883E", AUFunction.MD5Encrypt32("123456"));
            Assert.Equal("65B6071280B613BDFF918635F61097A7", AUFunction.PassWordEncrypt("123456"));
            // Both helper classes must hash passwords the same way.
            Assert.Equal(AUFunction.PassWordEncrypt("123456"), AUXFunction.PassWordEncrypt("123456"));
        }
    }
}
