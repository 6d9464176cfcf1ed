/*
 * Receives UDP datagrams from any peer, turns each into a hex string and groups them by sending
 * endpoint ("ip:port") into frames, then raises DataReviced with the endpoint and the frame.
 * StartServer binds the socket and starts two background loops: the receive loop and the TaskPlan
 * timer loop. Both share lstClients, and each client entry is locked while its buffer changes.
 * DataChkType picks how a frame ends: a CRC check, a separator, a caller callback, or a quiet gap
 * of PkgSpan ms, which TaskPlan handles. SendMsgSyn sends and then polls the client's
 * LastReviceMsg until a frame arrives or TimeOutSec ms pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common;

namespace LanveBex.ComTools.Client
{
    /// <summary>
    /// DataChkType, SpitString, FrameStart and the callbacks are read on every datagram, so they
    /// should be set before StartServer is called.
    /// </summary>
    public class UDPHelper
    {
        #region 属性

        /// <summary>
        ///     数据类型
        /// </summary>
        public Enums.ChkType DataChkType { get; set; }

        /// <summary>
        ///     包间隔时间
        /// </summary>
        public int PkgSpan { get { return pkgSpan; } set { pkgSpan = value; } }


        /// <summary>
        ///     超时毫秒数
        /// </summary>
        public int TimeOutSec { get { return timeOutSec; } set { timeOutSec = value; } }

        /// <summary>
        ///     拆分字符串
        /// </summary>
        public string SpitString { get; set; }

        /// <summary>
        ///     打开状态
        /// </summary>
        public bool IsOpened { get; set; }

        /// <summary>
        ///     帧头字符串
        /// </summary>
        public string FrameStart { get { return strFrameStart; } set { strFrameStart = value; } }

        /// <summary>
        ///     CRC计算是否包括帧头
        /// </summary>
        public bool CrcIncludeFrameStart { get { return blCrcIncludeFrameStart; } set { blCrcIncludeFrameStart = value; } }

        #endregion

        #region 委托和事件

        /// <summary>
        ///     客户端发送数据
        /// </summary>
        public event DataReviceHandler DataReviced;
        /// <summary>
        /// Carries text for start failures, dropped partial frames and timer-loop exceptions.
        /// </summary>
        public event ShowLogHandler ShowLog;

        /// <summary>
        ///     指定C#委托类型
        /// </summary>
        /// <param name="strMsg"></param>
        public delegate void DataReviceHandler(string strClientID, string strHex);

        public delegate void ShowLogHandler(string strMsg);


        /// <summary>
        ///     回调checl包是否正确
        /// </summary>
        public event CallBackChkHandler CallBackChk;

        /// <summary>
        ///     指定C#委托类型,进行回调判断是否为完整包
        /// </summary>
        /// <param name="strMsg"></param>
        public delegate bool CallBackChkHandler(string strMsg);

        #endregion

        #region 定义私有变量

        /// <summary>
        /// Read as milliseconds against the gap since the client's last datagram. A longer gap
        /// drops a partial buffer in CRC and callback modes, or flushes it as a frame in Span mode.
        /// </summary>
        private int pkgSpan = 100; //包间隔时间间隔

        /// <summary>
        /// Compared with TotalMilliseconds in SendMsgSyn, so the default of 100 waits 100 ms.
        /// </summary>
        private int timeOutSec = 100; //发送返回超时时间

        /// <summary>
        /// Holds one entry per endpoint string, and the shown code never removes entries. TaskPlan
        /// enumerates the bag while receives add to it; ConcurrentBag enumerates a snapshot, so
        /// this does not throw.
        /// </summary>
        private ConcurrentBag<UDPClientModel> lstClients =
            new ConcurrentBag<UDPClientModel>(); //存放当前Client列表信息

        /// <summary>
        /// Lets only one TaskPlan loop start; StopServer clears it so the loop exits.
        /// </summary>
        private bool blIsTaskRunning; //标记 任务是否执行


        /// <summary>
        /// Set only when SendMsgSyn times out and not cleared on success.
        /// </summary>
        public string LastErrorMsg = ""; //发生错误时的提示信息

        private UdpClient udpClient;


        /// <summary>
        /// Matched with StartsWith against the buffered hex text, so it must be written in the same
        /// space-separated hex form.
        /// </summary>
        private string strFrameStart = ""; //帧头字符串

        private bool blCrcIncludeFrameStart; //CRC计算是否包括帧头

        #endregion

        #region 创建服务

        /// <summary>
        ///     服务端配置监听
        /// </summary>
        /// <param name="strIP"></param>
        /// <param name="iPort"></param>
        /// <returns></returns>
        public bool StartServer(string strIP, int iPort)
        {
            try
            {
                // A bad address or a busy port throws here; the catch below reports it through
                // ShowLog and returns false.
                udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(strIP), iPort));

                // Each Receive overwrites this with the sender's address, which becomes the client
                // key.
                var groupEP = new IPEndPoint(IPAddress.Any, 0);
                IsOpened = true;

                const uint IOC_IN = 0x80000000;
                const uint IOC_VENDOR = 0x18000000;
                var SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
                // Without this control code, an ICMP "port unreachable" from an earlier send would
                // make the next Receive throw a SocketException on Windows, which would end the
                // receive loop below. The code is Windows-only; other systems reject it.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) udpClient.Client.IOControl((int)SIO_UDP_CONNRESET, new[] { Convert.ToByte(false) }, null);

                // Datagrams are handled one at a time inside this loop, in arrival order,
                // including the 5 ms pause in UdpServer_MsgReviced.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Blocks until a datagram arrives.
                            var receiveBytes = udpClient.Receive(ref groupEP);
                            var dat = new byte[receiveBytes.Length];
                            // Gives the handler its own array.
                            Array.Copy(receiveBytes, dat, receiveBytes.Length); // 优化拷贝异常
                            UdpServer_MsgReviced(dat, groupEP.Address + ":" + groupEP.Port);
                        }
                    }
                    catch (SocketException ex)
                    {
                        // Loop failures go to the console, not to ShowLog.
                        Console.WriteLine(ex);
                    }
                    finally
                    {
                        // Closing here frees the port even when the loop ends by an error.
                        udpClient.Close();
                    }
                });


                // Started in every mode, though it only flushes buffers in Span mode.
                TaskPlan();
                return true;
            }
            catch (Exception ex)
            {
                ShowLog?.Invoke("启动UDP监听失败,错误信息:\n" + ex.Message);
                return false;
            }
        }

        public bool StartServer(int iPort)
        {
            // Listens on every local address.
            return StartServer("0.0.0.0", iPort);
        }

        /// <summary>
        ///     停止Server
        /// </summary>
        public void StopServer()
        {
            // Closing the socket ends the receive task and frees the port.
            blIsTaskRunning = false;
            IsOpened = false;
            udpClient?.Close();
        }


        /// <summary>
        ///     UDP接收数据方法
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="strEndPort"></param>
        private void UdpServer_MsgReviced(byte[] buffer, string strEndPort)
        {
            // Runs once per datagram, so every frame and every SendMsgSyn reply is delayed by at
            // least this much.
            Thread.Sleep(5); //延时等待完整接收

            var strHex = Common.Bytes2HexStr(buffer); //当前收到信息

            // The first datagram from a new endpoint creates its entry, so the lookup below finds
            // it.
            AddClient(strEndPort);


            var clientInfo = GetClientByEndPort(strEndPort);
            // TaskPlan locks the same entry, so a flush and an append cannot interleave on one
            // buffer.
            lock (clientInfo)
            {
                switch (DataChkType)
                {
                    case Enums.ChkType.CRC:
                        DealCRC(clientInfo.DataBufferCache, strHex, clientInfo);

                        break;
                    case Enums.ChkType.Char:
                        // Example: a buffer of "01 02" and new data "03 0D" give "01 02 03 0D",
                        // which DealChar then splits.
                        clientInfo.DataBufferCache = clientInfo.DataBufferCache + " " + strHex;
                        clientInfo.DataBufferCache = clientInfo.DataBufferCache.Trim().Replace("  ", " ");
                        DealChar(clientInfo);
                        break;
                    case Enums.ChkType.CallBackChk:
                        // The buffer is passed in as a separate string; DealCallBackChk writes the
                        // leftover back.
                        DealCallBackChk(clientInfo.DataBufferCache.Trim().Replace("  ", " "), strHex, clientInfo);

                        break;
                    default:
                        // Covers Span mode: data only accumulates here, and TaskPlan emits it
                        // after a quiet gap.
                        clientInfo.DataBufferCache = clientInfo.DataBufferCache + " " + strHex;
                        clientInfo.DataBufferCache = clientInfo.DataBufferCache.Trim().Replace("  ", " ");
                        break;
                }

                // Stamped after handling, so the next gap check measures from this datagram.
                clientInfo.LastReviceTime = DateTime.Now;
            }
        }


        /// <summary>
        ///     数据发送方法
        /// </summary>
        /// <param name="strEndPort"></param>
        /// <param name="bytes"></param>
        public void SendMsg(string strEndPort, byte[] bytes)
        {
            // strEndPort must be "ip:port"; the port text is converted with ToInt. The socket
            // exists only after StartServer.
            udpClient.Send(bytes, bytes.Length,
                new IPEndPoint(IPAddress.Parse(strEndPort.Split(':')[0]), strEndPort.Split(':')[1].ToInt()));
        }


        /// <summary>
        ///     适合快速开发，客户端同步发送指令回复信息
        /// </summary>
        /// <param name="strEndPort"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public string SendMsgSyn(string strEndPort, byte[] bytes)
        {
            // Creating the entry before sending gives a reply from exactly this "ip:port" a place
            // to land.
            var client = GetClientByEndPort(strEndPort);
            if (client == null)
            {
                AddClient(strEndPort);
                client = GetClientByEndPort(strEndPort);
            }

            // Cleared before sending so that a frame received earlier is not returned as the
            // reply.
            client.LastReviceMsg = "";
            var dTimeStart = DateTime.Now;
            SendMsg(strEndPort, bytes);

            // Polls every 5 ms; with TimeOutSec at 100 that is about 20 checks.
            while ((DateTime.Now - dTimeStart).TotalMilliseconds < TimeOutSec)
            {
                if (!string.IsNullOrEmpty(client.LastReviceMsg)) return client.LastReviceMsg;
                Thread.Sleep(5);
            }

            LastErrorMsg = "等待超时";
            // Null means timeout, with the reason in LastErrorMsg.
            return null;
        }

        #endregion

        #region 处理信息

        /// <summary>
        ///     客户端列表，通过此方法添加
        /// </summary>
        /// <param name="strEndPort"></param>
        private void AddClient(string strEndPort)
        {
            lock (lstClients)
            {
                // Checking and then adding are one step under the lock, so two threads adding the
                // same endpoint insert it once.
                var clients = lstClients.Where(m => m.EndPort == strEndPort).ToList();

                if (clients.Count == 0)
                {
                    lstClients.Add(new UDPClientModel { EndPort = strEndPort });
                }
            }
        }


        /// <summary>
        ///     通过ID获取客户端对象
        /// </summary>
        /// <param name="strEndPort"></param>
        /// <returns></returns>
        private UDPClientModel GetClientByEndPort(string strEndPort)
        {
            // Runs without the lock and scans the whole bag on each call; returns the first match.
            var clients = lstClients.Where(m => m.EndPort == strEndPort).ToList();
            if (clients.Count > 0)
                return clients[0];
            return null;
        }

        #endregion

        #region UDP对象集合

        /// <summary>
        /// Per-endpoint state. Entries are locked by the receive and timer loops.
        /// </summary>
        internal class UDPClientModel
        {
            internal string EndPort = ""; //消息执行

            internal DateTime LastReviceTime = DateTime.MinValue; //最后接收数据时间

            internal string LastReviceMsg = ""; //返回数据

            /// <summary>
            /// Space-separated hex tokens of a frame that is not yet complete.
            /// </summary>
            internal string DataBufferCache = ""; //数据缓存
        }


        /// <summary>
        ///     设置回调函数,进行判断是否完整,判断是否是完整一包
        /// </summary>
        /// <param name="strHexOld"></param>
        /// <param name="strHexAdd"></param>
        /// <param name="client"></param>
        private void DealCallBackChk(string strHexOld, string strHexAdd, UDPClientModel client)
        {
            // For a new client LastReviceTime is MinValue, so dT is huge, but its buffer is empty
            // and nothing is dropped.
            var dT = (DateTime.Now - client.LastReviceTime).TotalMilliseconds;

            if (dT > PkgSpan)
                if (client.DataBufferCache.Length > 0)
                {
                    ShowLog?.Invoke("CallBackChk" + " 丢弃" + dT + "**" + strHexOld);
                    client.DataBufferCache = "";
                    strHexOld = "";
                }

            // Tokens are added one at a time and the callback is asked after each. Example: with
            // new tokens "01 02 03" and a callback that is true at "01 02", it raises "01 02" and
            // keeps "03".
            foreach (var strHexTemp in strHexAdd.Split(' '))
            {
                strHexOld = strHexOld + " " + strHexTemp;
                strHexOld = strHexOld.Trim().Replace("  ", " ");

                var blFound = CallBackChk?.Invoke(strHexOld);
                // With no handler this is null, so data keeps building until a gap drops it.
                if (blFound.GetValueOrDefault())
                {
                    SendMsgReviced(strHexOld, client);

                    strHexOld = "";
                }
            }

            client.DataBufferCache = strHexOld;
        }

        /// <summary>
        ///     CRC算法处理
        /// </summary>
        /// <param name="strHexOld"></param>
        /// <param name="strHexAdd"></param>
        private void DealCRC(string strHexOld, string strHexAdd, UDPClientModel client)
        {
            var dT = (DateTime.Now - client.LastReviceTime).TotalMilliseconds;

            if (dT > PkgSpan)
                if (client.DataBufferCache.Length > 0)
                {
                    ShowLog?.Invoke("CRC丢弃" + dT + "**" + strHexOld);
                    client.DataBufferCache = "";
                    strHexOld = "";
                }


            // The CRC is tested after each added token, so the first prefix that passes ends the
            // frame and later tokens start a new one.
            foreach (var strHexTemp in strHexAdd.Split(' '))
            {
                strHexOld = strHexOld + " " + strHexTemp;
                strHexOld = strHexOld.Trim().Replace("  ", " ");
                //2 是否去掉开头CRC计算
                var strFrame = strHexOld;
                if (!blCrcIncludeFrameStart)
                {
                    // The frame header is left out of the CRC check and the raised frame; the
                    // buffer keeps it, so payload bytes equal to the header stay.
                    if (strHexOld.StartsWith(strFrameStart)) strFrame = strHexOld.Substring(strFrameStart.Length).Trim();
                }

                // Common.ChkCRC alone decides whether the text so far is a whole frame.
                var blCRC = Common.ChkCRC(strFrame);
                if (blCRC)
                {
                    SendMsgReviced(strFrame, client);
                    strHexOld = "";
                }
            }

            client.DataBufferCache = strHexOld;
        }

        /// <summary>
        ///     拆包方式处理
        /// </summary>
        /// <param name="client"></param>
        private void DealChar(UDPClientModel client)
        {
            if (client.DataBufferCache.Length > 0)
            {
                // SpitString is used as a regex pattern, so special characters need escaping, and
                // the matched separators are removed. Example: "01 0D 02 03" with "0D" gives "01 "
                // and " 02 03".
                var lstStr = System.Text.RegularExpressions.Regex.Split(client.DataBufferCache, SpitString);
                for (var i = 0; i < lstStr.Length; i++)
                {
                    var strHexTemp = lstStr[i];
                    if (i == lstStr.Length - 1)
                    {
                        // The last piece is raised whole only if its text ends with SpitString;
                        // otherwise it stays as the start of the next frame.
                        if (strHexTemp.EndsWith(SpitString))
                        {
                            SendMsgReviced(strHexTemp, client);
                            client.DataBufferCache = "";
                        }
                        else
                        {
                            client.DataBufferCache = strHexTemp.Trim();
                        }

                        break;
                    }

                    // The separator is added back, so "01 " is raised as "01 0D" once
                    // SendMsgReviced collapses the double space.
                    SendMsgReviced(strHexTemp + " " + SpitString, client);
                }
            }
        }

        #endregion

        #region Task任务计划方法

        /// <summary>
        ///     任务计划，定时输出缓存字符，不然一直等待结束符
        /// </summary>
        private void TaskPlan()
        {
            // StopServer clears the flag, so a later StartServer starts a fresh loop.
            if (blIsTaskRunning) return;
            blIsTaskRunning = true;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    while (blIsTaskRunning)
                    {
                        // Every client is visited about every 3 ms plus the time the lock waits
                        // take.
                        foreach (var client in lstClients)
                        {
                            lock (client)
                            {
                                var dT = (DateTime.Now - client.LastReviceTime).TotalMilliseconds;
                                // Example with PkgSpan at 100: a buffer of "01 02" last received
                                // 120 ms ago is raised and cleared.
                                if (DataChkType == Enums.ChkType.Span)
                                    if (dT >= PkgSpan && client.DataBufferCache.Length > 0)
                                    {
                                        SendMsgReviced(client.DataBufferCache, client);
                                        client.DataBufferCache = "";
                                    }
                            }
                        }

                        Thread.Sleep(3);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the timer loop; it is reported once and the loop does not
                    // restart until TaskPlan is called again with the flag cleared.
                    ShowLog?.Invoke("异常：" + ex.Message);
                }
            });
        }

        #endregion

        #region 数据接收和发送

        /// <summary>
        /// Records the frame for SendMsgSyn and then notifies listeners.
        /// </summary>
        private void SendMsgReviced(string strHex, UDPClientModel client)
        {
            // The reply is stored here, so a later SendMsgSyn's reset is not overwritten by it.
            // Each frame is raised on its own task, so event handlers may run at the same time and
            // out of order with respect to the data received.
            strHex = strHex.Replace("  ", " ").Trim();
            client.LastReviceMsg = strHex;
            Task.Factory.StartNew(() =>
            {
                // The endpoint string is passed as the client id.
                DataReviced?.Invoke(client.EndPort, strHex);
            });
        }

        #endregion
    }
}
