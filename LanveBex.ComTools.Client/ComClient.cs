/*
 * Wraps a SerialPort and turns incoming bytes into packets of space-separated uppercase hex, split
 * by the rule chosen in chkType. Start or ReConnect opens the port and calls TaskPlan, which
 * starts two background polling loops. The reader loop converts each chunk with
 * Common.Bytes2HexStr and, under bufferLock, appends it to bufferCache or hands it to DealCRC,
 * DealChar or DealCallBackChk; the timer loop flushes bufferCache in Span mode once no bytes have
 * arrived for pkgSpan ms. Each finished packet passes through SendMsgReviced, which stores it in
 * strLastReviceMsg and raises DataReviced. SendMsg writes a request and then polls that field for
 * a reply, and Close clears the running flag so both loops stop.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanveBex.ComTools.Client
{
    /// <summary>
    /// 串口通讯器
    /// </summary>
    public class ComClient
    {
        #region 字段

        /// <summary>
        /// Null until the first Start, which replaces it each time; IsOpen, BaudRate, ReConnect and
        /// SendMsgSyn all check for null before using it.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// Milliseconds of silence after which Span mode flushes a packet and CRC and CallBackChk
        /// modes drop an unfinished one.
        /// </summary>
        private int pkgSpan = 100;
        /// <summary>
        /// SendMsg waits this many milliseconds for a reply; the default of 100 gives about twenty
        /// 5 ms polls.
        /// </summary>
        private int timeOutSec = 100;

        /// <summary>
        /// Time of the latest read, set by the reader loop under bufferLock; before any read it is
        /// DateTime.MinValue, but bufferCache is empty then, so the huge gap discards nothing.
        /// </summary>
        private DateTime dteLastTime;
        /// <summary>
        /// Set once any port has opened, so SendMsgSyn raises Closed only for a port that was open
        /// before and not when none was ever opened.
        /// </summary>
        private bool blPortOpened = false;
        /// <summary>
        /// Written by Start, ReConnect and Close on the caller's thread and read by both loops as
        /// their stop signal.
        /// </summary>
        private bool blIsTaskRunning = false;
        /// <summary>
        /// Bytes received but not yet part of a packet, as space-separated hex; read and replaced
        /// only under bufferLock.
        /// </summary>
        private string bufferCache = "";
        /// <summary>
        /// Last packet delivered; SendMsg clears it before writing and treats the next non-empty
        /// value as the reply.
        /// </summary>
        private string strLastReviceMsg = "";
        private string strFrameStart = "";

        private bool blCrcIncludeFrameStart = false;
        /// <summary>
        /// Raised by each TaskPlan; each loop keeps its own copy and exits once the field has moved
        /// on.
        /// </summary>
        private int taskGeneration = 0;
        /// <summary>
        /// Guards bufferCache and dteLastTime between the reader loop and the timer loop.
        /// </summary>
        private readonly object bufferLock = new object();

        #endregion 字段

        #region 属性

        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrMsg { get; set; }

        /// <summary>
        /// CRC校验
        /// </summary>
        public Enums.ChkType chkType { get; set; }

        /// <summary>
        /// 拆分字符
        /// </summary>
        public string SpitString { get; set; }

        /// <summary>
        /// 当chkType.Span时，设置仍和拆分包的时间跨度
        /// </summary>
        public int PkgSpan { get => pkgSpan; set => pkgSpan = value; }

        /// <summary>
        /// 设置超时时长单位毫秒
        /// </summary>
        public int TimeOutSec { get => timeOutSec; set => timeOutSec = value; }

        /// <summary>
        /// 波特率
        /// </summary>
        public int BaudRate { set { if (serialPort == null) return; serialPort.BaudRate = value; } }

        /// <summary>
        /// 是否打开
        /// </summary>
        public bool IsOpen { get => serialPort != null && serialPort.IsOpen; }

        /// <summary>
        /// 帧头
        /// </summary>
        public string FrameStart { get => strFrameStart; set => strFrameStart = value; }

        /// <summary>
        /// CRC校验是否包含起始帧
        /// </summary>
        public bool CrcIncludeFrameStart { get => blCrcIncludeFrameStart; set => blCrcIncludeFrameStart = value; }

        #endregion 属性

        #region 事件

        /// <summary>
        /// 接收数据事件
        /// </summary>
        public event DataReviceHandler DataReviced;

        /// <summary>
        /// 线程异常事件
        /// </summary>
        public event IOErrorHandler Errored;

        /// <summary>
        /// 显示日志事件
        /// </summary>
        public event ShowLogHandler ShowLog;

        /// <summary>
        /// 显示调试日志事件
        /// </summary>
        public event ShowDebugHandler ShowDebugLog;

        /// <summary>
        /// 关闭事件
        /// </summary>
        public event ClosedHander Closed;

        /// <summary>
        /// 打开事件
        /// </summary>
        public event OpenedHander Opened;

        /// <summary>
        /// 回调的委托事件
        /// </summary>
        public event CallBackChkHandler CallBackChk;

        #endregion 事件

        #region 方法

        /// <summary>
        /// 串口启动
        /// </summary>
        /// <param name="strComName"></param>
        /// <param name="iBaudRate"></param>
        /// <param name="iDataBits"></param>
        /// <param name="parity"></param>
        /// <param name="stopBits"></param>
        /// <returns></returns>
        public bool Start(string strComName, int iBaudRate = 9600, int iDataBits = 8, Parity parity = Parity.None, StopBits stopBits = StopBits.One)
        {
            // A new port object is created on every call; an earlier one is closed first, so its
            // handle is freed.
            Close();
            // A port name that does not exist is not rejected here; the error surfaces at Open
            // below and ends up in ErrMsg.
            serialPort = new SerialPort(strComName);
            serialPort.BaudRate = iBaudRate;
            serialPort.DataBits = iDataBits;
            serialPort.Parity = parity;
            serialPort.StopBits = stopBits;
            // A threshold of 1 raises DataReceived for every byte, although the handler is empty
            // and reading is done by polling. Mono has no setter for it off Windows.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) serialPort.ReceivedBytesThreshold = 1;
            serialPort.WriteTimeout = 1500;
            serialPort.ReadTimeout = 1500;

            // The loops start before Open; while the port is closed they sleep 5 ms per pass, so
            // they are already waiting when Open succeeds.
            TaskPlan();

            try
            {
                serialPort.Open();
                if (serialPort.IsOpen)
                {
                    // Opened is raised before blPortOpened is set and before DataReceived is
                    // attached.
                    if (Opened != null)
                        Opened(strComName);

                    blPortOpened = true;
                    // Each Start makes a new SerialPort, so the handler is attached once per port
                    // object.
                    serialPort.DataReceived += SerialPort_DataReceived;
                    return true;
                }
                // Open returned without throwing but the port is still closed; the loops keep
                // running and sleeping.
                return false;
            }
            catch (Exception e)
            {
                // On failure the loops started above stay alive and idle until Close or a later
                // Start.
                ErrMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// 重新打开串口
        /// </summary>
        /// <returns></returns>
        public bool ReConnect()
        {
            // ReConnect reuses the port object and settings from the last Start, so Start must
            // have run at least once.
            if (serialPort == null)
            {
                ErrMsg = "请先初始化";
                return false;
            }
            // An already open port counts as success, and neither Opened nor ShowLog is raised.
            if (serialPort.IsOpen)
            {
                return true;
            }

            // Close stopped the polling loops; they resume as in Start.
            TaskPlan();

            try
            {
                serialPort.Open();
                if (serialPort.IsOpen)
                {
                    if (Opened != null)
                        Opened(serialPort.PortName);

                    if (ShowLog != null)
                        ShowLog("串口重新打开");

                    // The port object is the one Start built, so the DataReceived handler attached
                    // there is still in place.
                    blPortOpened = true;

                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                ErrMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// 串口关闭
        /// </summary>
        public void Close()
        {
            // The flag is cleared before closing, so the loops leave at their next check instead
            // of reading from a closing port.
            blIsTaskRunning = false;

            // The SerialPort object is kept, not set to null, so ReConnect can reopen it with the
            // same settings.
            if (serialPort != null && serialPort.IsOpen)
            {
                serialPort.Close();
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Runs under bufferLock with the current bufferCache and one new chunk; it grows the
        /// pending text one byte at a time and asks CallBackChk after each byte whether a whole
        /// packet is present. With buffer "01 03" and chunk "02 AA BB ", the handler sees "01 03
        /// 02", then "01 03 02 AA", then "01 03 02 AA BB"; whatever has not been accepted is left
        /// in bufferCache.
        /// </summary>
        private void DealCallBackChk(string strHexOld, string strHexAdd)
        {
            double MillisecondsSpan = (DateTime.Now - dteLastTime).TotalMilliseconds;
            // The gap is measured against the previous read, because dteLastTime is updated only
            // after this method returns.
            if (MillisecondsSpan > pkgSpan && bufferCache.Length > 0)
            {
                if (ShowLog != null)
                    ShowLog("CallBackChk 丢弃" + MillisecondsSpan.ToString() + "**" + strHexOld);

                bufferCache = "";
                strHexOld = "";
            }

            // Chunks from Bytes2HexStr end in a space, so the split yields a last empty token; it
            // adds nothing, so the handler sees the same text again, or an empty string right
            // after a packet was sent.
            foreach (string strHex in strHexAdd.Split(' '))
            {
                strHexOld = strHexOld + " " + strHex;
                strHexOld = strHexOld.Trim().Replace("  ", " ");
                // With no subscriber Invoke yields null, which is not true, so nothing is sent and
                // bytes keep piling up until a gap longer than pkgSpan clears them; with several
                // subscribers only the last one's result counts.
                if (CallBackChk?.Invoke(strHexOld) == true)
                {
                    SendMsgReviced(strHexOld);
                    strHexOld = "";
                }
            }

            bufferCache = strHexOld;
        }

        /// <summary>
        /// Works like DealCallBackChk but tests each growing prefix with Common.ChkCRC. Because of
        /// this, a packet ends at the first prefix whose last two bytes match the CRC of the bytes
        /// before them.
        /// </summary>
        private void DealCRC(string strHexOld, string strHexAdd)
        {
            double MillisecondsSpan = (DateTime.Now - dteLastTime).TotalMilliseconds;
            if (MillisecondsSpan > pkgSpan && bufferCache.Length > 0)
            {
                if (ShowLog != null)
                    ShowLog("CRC丢弃" + MillisecondsSpan.ToString() + "**" + strHexOld);

                bufferCache = "";
                strHexOld = "";
            }

            foreach (string strHex in strHexAdd.Split(' '))
            {
                strHexOld = strHexOld + " " + strHex;
                strHexOld = strHexOld.Trim().Replace("  ", " ");
                // Removes the frame header before the CRC test unless the header is part of the
                // CRC; the buffer keeps it, so payload bytes equal to the header stay.
                string strFrame = strHexOld;
                if (!blCrcIncludeFrameStart && strHexOld.StartsWith(strFrameStart))
                {
                    // The header length is in characters, so header "AA" turns "AA 01 03 ..." into
                    // " 01 03 ...", and Trim removes the leading space.
                    strFrame = strHexOld.Substring(strFrameStart.Length).Trim();
                }
                if (Common.ChkCRC(strFrame))
                {
                    // The packet is delivered without the header when it was stripped above.
                    SendMsgReviced(strFrame);
                    strHexOld = "";
                }
            }

            bufferCache = strHexOld;
        }

        /// <summary>
        /// Runs under bufferLock after the chunk has been appended. bufferCache is split with
        /// SpitString as a regex pattern, and every piece but the last is sent with the separator
        /// added back. With SpitString "0D 0A" and buffer "31 32 0D 0A 33", "31 32 0D 0A" is sent
        /// and "33" is kept.
        /// </summary>
        private void DealChar()
        {
            if (bufferCache.Length > 0)
            {
                string[] arr = Regex.Split(bufferCache, SpitString);
                for (int i = 0; i < arr.Length; i++)
                {
                    string strTmp = arr[i];
                    // The last piece is the unfinished tail. When the buffer ends with the
                    // separator, for example "31 0D 0A", the split leaves an empty last piece, and
                    // the buffer becomes empty.
                    if (i == arr.Length - 1)
                    {
                        if (strTmp.EndsWith(SpitString))
                        {
                            SendMsgReviced(strTmp);
                            bufferCache = "";
                        }
                        else
                        {
                            bufferCache = strTmp.Trim();
                        }
                        break;
                    }
                    // The piece keeps its trailing space, so this produces a double space that
                    // SendMsgReviced collapses.
                    SendMsgReviced(strTmp + " " + SpitString);
                }
            }
        }

        /// <summary>
        /// Starts two loops: one flushes Span packets on a time gap, the other reads bytes. The
        /// flag stops a second Start from starting them twice; loops of an earlier start end once
        /// a new one begins.
        /// </summary>
        private void TaskPlan()
        {
            if (blIsTaskRunning)
            {
                return;
            }

            blIsTaskRunning = true;
            // For example, Start gives generation 1, Close clears the flag, and another Start sets
            // it again with generation 2. A generation-1 loop that was asleep then sees the flag
            // true but 1 ≠ 2, and exits.
            int generation = ++taskGeneration;
            Task.Factory.StartNew(() => {
                try
                {
                    while (blIsTaskRunning && generation == taskGeneration)
                    {
                        // The lambda reads the serialPort field on each pass, so after a new Start
                        // an old loop sees the new port until it notices the generation change.
                        if (!serialPort.IsOpen)
                        {
                            System.Threading.Thread.Sleep(5);
                            continue;
                        }

                        // The gap is counted from the last read, so in Span mode a packet is sent
                        // once no bytes have arrived for pkgSpan ms. The lock keeps a read from
                        // adding bytes between the send and the clear.
                        lock (bufferLock)
                        {
                            double MillisecondsSpan = (DateTime.Now - dteLastTime).TotalMilliseconds;
                            if (chkType == Enums.ChkType.Span)
                            {
                                // With pkgSpan 100 and the last chunk read at time t, the packet
                                // goes out at the first pass at or after t + 100 ms; passes come
                                // about every 2 ms.
                                if (MillisecondsSpan >= pkgSpan && bufferCache.Length > 0)
                                {
                                    // SendMsgReviced runs while bufferLock is held, so a
                                    // DataReviced handler that blocks also stops the reader loop
                                    // from storing data.
                                    SendMsgReviced(bufferCache);
                                    bufferCache = "";
                                }
                            }
                        }

                        // The sleep sets how often the gap is checked and how late a Span packet
                        // can be.
                        System.Threading.Thread.Sleep(2);
                    }
                }
                catch (Exception e)
                {
                    // Any exception ends this loop; blIsTaskRunning stays true, so only a later
                    // Start, or ReConnect after Close, starts it again.
                    if (Errored != null)
                        Errored(e.Message);
                }
            });

            Task.Factory.StartNew(() => {
                try
                {
                    while (blIsTaskRunning && generation == taskGeneration)
                    {
                        if (!serialPort.IsOpen)
                        {
                            System.Threading.Thread.Sleep(5);
                            continue;
                        }
                        try
                        {
                            // Reading is done by polling BytesToRead rather than through the
                            // DataReceived event.
                            int intReciveBytesToRead = serialPort.BytesToRead;
                            if (intReciveBytesToRead == 0)
                            {
                                System.Threading.Thread.Sleep(2);
                                continue;
                            }
                            byte[] recibuf = new byte[intReciveBytesToRead];
                            serialPort.Read(recibuf, 0, intReciveBytesToRead);

                            // The chunk text ends with a space, for example {0x01, 0x03} becomes
                            // "01 03 "; the modes below either trim it or account for it.
                            string data = Common.Bytes2HexStr(recibuf);

                            // The debug event is raised outside the lock, with each raw chunk
                            // before any packet splitting.
                            if (ShowDebugLog != null)
                            {
                                ShowDebugLog("原始数据" + data);
                            }

                            lock (bufferLock)
                            {
                                if (chkType == Enums.ChkType.CRC)
                                {
                                    DealCRC(bufferCache, data);
                                }
                                else if (chkType == Enums.ChkType.Char)
                                {
                                    // The Trim and Replace keep single spaces between bytes, so
                                    // DealChar's pattern can match across chunk boundaries.
                                    bufferCache = bufferCache + " " + data;
                                    bufferCache = bufferCache.Trim().Replace("  ", " ");
                                    DealChar();
                                }
                                else if (chkType == Enums.ChkType.Span)
                                {
                                    // Span mode only collects bytes here; the timer loop decides
                                    // when the packet ends.
                                    bufferCache = bufferCache + " " + data;
                                    bufferCache = bufferCache.Trim().Replace("  ", " ");
                                }
                                else if (chkType == Enums.ChkType.CallBackChk)
                                {
                                    DealCallBackChk(bufferCache, data);
                                }
                                // This is set after the mode handlers run, so their gap checks
                                // compare against the read before this one.
                                dteLastTime = DateTime.Now;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed read or a handler error is reported, and the loop goes on;
                            // a port closing in the middle of a read ends up here.
                            if (Errored != null)
                                Errored(e.Message);
                        }

                        System.Threading.Thread.Sleep(2);
                    }
                }
                catch (Exception e)
                {
                    // Reached only when an exception escapes the inner catch, which stops this
                    // loop.
                    if (Errored != null)
                        Errored(e.Message);
                }
            });
        }

        /// <summary>
        /// Every delivered packet passes through here, on a loop thread and under bufferLock, so
        /// DataReviced handlers run there too.
        /// </summary>
        private void SendMsgReviced(string strHex)
        {
            // Collapses the double space DealChar leaves before the separator. A packet emitted
            // whole from the buffer stays as it was.
            strHex = strHex.Replace("  ", " ").Trim();

            strLastReviceMsg = strHex;
            DataReviced?.Invoke(strHex);
        }

        /// <summary>
        /// 发送串口消息
        /// </summary>
        /// <param name="strHex"></param>
        /// <returns></returns>
        public string SendMsg(string strHex)
        {
            // HexStr2Bytes throws on invalid hex, and this overload does not catch the exception.
            return SendMsg(Common.HexStr2Bytes(strHex));
        }

        /// <summary>
        /// 发送串口消息
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public string SendMsg(byte[] bytes)
        {
            // Cleared before writing so an earlier packet is not taken as the reply; any packet
            // arriving after this point is returned, whether or not it answers the request.
            strLastReviceMsg = "";

            DateTime dteStart = DateTime.Now;
            bool blSent = SendMsgSyn(bytes);
            if (!blSent)
            {
                // ErrMsg has already been set by SendMsgSyn.
                return null;
            }
            // The time spent writing counts against TimeOutSec, because dteStart is taken before
            // the write.
            while ((DateTime.Now - dteStart).TotalMilliseconds < TimeOutSec)
            {
                if (!string.IsNullOrEmpty(strLastReviceMsg))
                {
                    return strLastReviceMsg;
                }
                System.Threading.Thread.Sleep(5);
            }
            // A timeout gives null, just like a failed send, so callers tell the two apart only
            // through ErrMsg.
            ErrMsg = "等待超时";
            return null;
        }

        /// <summary>
        /// 发送串口消息
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool SendMsgSyn(byte[] bytes)
        {
            if (serialPort == null || !serialPort.IsOpen)
            {
                // Closed reports a port that has dropped since it was opened; if no port was ever
                // opened, only ErrMsg is set.
                if (blPortOpened && Closed != null)
                {
                    Closed("串口已关闭");
                }

                ErrMsg = "端口未打开";
                return false;
            }
            try
            {
                // Write waits at most the 1500 ms WriteTimeout set in Start, and a timeout there
                // is caught below.
                serialPort.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception e)
            {
                ErrMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// 发送串口消息
        /// </summary>
        /// <param name="strHex"></param>
        /// <returns></returns>
        public bool SendMsgSyn(string strHex)
        {
            return SendMsgSyn(Common.HexStr2Bytes(strHex));
        }

        /// <summary>
        /// 获取所有串口
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllComs()
        {
            try
            {
                List<string> serials = new List<string>();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_PnPEntity"))
                {
                    ManagementObjectCollection collection = searcher.Get();
                    foreach (ManagementObject manage in collection)
                    {
                        if (manage.Properties["Name"].Value != null)
                        {
                            if (manage.Properties["Name"].Value.ToString().Contains("(COM"))
                            {
                                string strFullName = manage.Properties["Name"].Value.ToString();
                                // For "USB Serial Port (COM3)", text is "USB Serial Port " and
                                // strCom becomes "COM3", so the entry added is "USB Serial Port
                                // .COM3".
                                string text = strFullName.Substring(0, strFullName.LastIndexOf("("));

                                string strCom = strFullName.Replace(text, "").Replace("(", "").Replace(")", "");
                                if (strCom.Contains("->"))
                                {
                                    // For a name such as "Virtual Port (COM5->COM6)", strCom
                                    // becomes "COM5" and the full name is kept before the dot.
                                    strCom = strCom.Substring(0, strCom.IndexOf("->"));

                                    serials.Add(strFullName + "." + strCom);
                                }
                                else
                                {
                                    serials.Add(text + "." + strCom);
                                }
                            }
                        }
                    }
                }
                return serials;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// 16进制转字符串
        /// </summary>
        /// <param name="strHex"></param>
        /// <returns></returns>
        public string Hex2String(string strHex)
        {
            string strValue = "";
            foreach (string value in strHex.Split(' '))
            {
                strValue += AsciiCode2Char(Hex2Int(value));
            }
            return strValue;
        }

        /// <summary>
        /// ASCIIEncoding turns bytes 0x80 to 0xFF into '?', so only codes 0 to 127 map to their own
        /// characters.
        /// </summary>
        private string AsciiCode2Char(int asciiCode)
        {
            if (asciiCode < 0 || asciiCode > 255)
            {
                return "";
            }

            System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
            byte[] byteArray = new byte[] { (byte)asciiCode };

            return asciiEncoding.GetString(byteArray);
        }

        private int Hex2Int(string strHex)
        {
            // A two-digit token is padded to four digits so it is parsed as Int16: "41" becomes
            // "0041", which is 65.
            if (strHex.Length == 2)
            {
                strHex = "00" + strHex;
            }
            strHex = strHex.Replace(" ", "");
            int value = 0;
            if (strHex.Length > 4)
            {
                value = Convert.ToInt32(strHex, 16);
            }
            else
            {
                value = Convert.ToInt16(strHex, 16);
            }
            return value;
        }

        #endregion 方法

        /// <summary>
        /// 委托接收数据
        /// </summary>
        /// <param name="strHex"></param>
        public delegate void DataReviceHandler(string strHex);

        /// <summary>
        /// 线程异常事件委托
        /// </summary>
        /// <param name="strHex"></param>
        public delegate void IOErrorHandler(string strHex);

        /// <summary>
        /// 日志事件委托
        /// </summary>
        /// <param name="strMsg"></param>
        public delegate void ShowLogHandler(string strMsg);

        /// <summary>
        /// 调试日志事件委托
        /// </summary>
        /// <param name="strMsg"></param>
        public delegate void ShowDebugHandler(string strMsg);

        /// <summary>
        /// 串口关闭事件委托
        /// </summary>
        /// <param name="strErrMsg"></param>
        public delegate void ClosedHander(string strErrMsg);

        /// <summary>
        /// 串口打开事件委托
        /// </summary>
        /// <param name="strComIndex"></param>
        public delegate void OpenedHander(string strComIndex);

        /// <summary>
        /// 回调检验的委托方法
        /// </summary>
        /// <param name="strMsg">需要检验的字符</param>
        /// <returns>返回true时为成功接收一个完整包</returns>
        public delegate bool CallBackChkHandler(string strMsg);
    }
}
