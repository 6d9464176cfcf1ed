/*
 * Wraps one TcpClientEx connection and cuts the received bytes into packets before raising
 * DataReviced. Start resolves a host name if needed, sets up the socket, wires its events and
 * starts the DealSpan flush loop. Each receive becomes a space-separated hex string, which is
 * added to the single buffer in tcpClientModel. That buffer is then split according to
 * DataChkType: by CRC match, by separator pattern, by idle time or by Modbus TCP header length.
 * Finished packets go through SendMsgReviced, which stores the latest reply for SendMsgSyn and
 * raises DataReviced. The receive handler and the flush loop both lock tcpClientModel.
 */
using HMSocket.SocketHelper;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LanveBex.ComTools.Client
{
    /// <summary>
    /// TCP客户端
    /// </summary>
    public class TcpClientHelper
    {
        #region 属性

        #region 公有属性

        /// <summary>
        /// 数据接收完整的分断方式
        /// </summary>
        public Enums.ChkType DataChkType { get; set; }

        /// <summary>
        /// 分包间隔时间
        /// </summary>
        private int pkgSpan = 100;

        /// <summary>
        /// Milliseconds of silence after which Span mode emits the buffered bytes as one packet,
        /// and after which CRC mode drops an unfinished buffer; default 100.
        /// </summary>
        public int PkgSpan
        {
            get { return pkgSpan; }
            set { pkgSpan = value; }
        }

        /// <summary>
        /// 超时时间
        /// </summary>
        private int timeOutSec = 500;

        /// <summary>
        /// Compared against TotalMilliseconds in SendMsgSyn, so the default 500 is half a second of
        /// waiting.
        /// </summary>
        public int TimeOutSec
        {
            get { return timeOutSec; }
            set { timeOutSec = value; }
        }

        /// <summary>
        /// 分隔字符
        /// </summary>
        public string SpitString { get; set; }

        #endregion 公有属性

        #region 内部属性

        /// <summary>
        /// Holds the buffer, the last receive time and the reply slot for the one connection, and
        /// is the lock object shared by TcpClient_MsgReviced and the flush loop.
        /// </summary>
        private TcpClientModel tcpClientModel = new TcpClientModel();
        private TcpClientEx tcpClient = new TcpClientEx();
        /// <summary>
        /// Set by DealSpan and cleared by StopServer; the flush loop tests it on every pass.
        /// </summary>
        private bool blIsTaskRunning = false;
        /// <summary>
        /// Set on a resolve failure, on a socket exception or on a SendMsgSyn timeout, and never
        /// cleared on success.
        /// </summary>
        public string LastErrorMsg = "";
        /// <summary>
        /// Matched with a substring test, so a function code must be two hex digits and appear in
        /// this comma list; "81" to "90" are the exception replies to the normal codes.
        /// </summary>
        string strFunctionCodes = "01,02,03,04,05,06,0F,10,81,82,83,84,85,86,8F,90";
        #endregion 内部属性

        #endregion 属性

        #region 委托事件模型

        /// <summary>
        /// 数据收到显示委托实例声明
        /// </summary>
        public event DataReviceHandler DataReviced;

        /// <summary>
        /// 程序定义的委托,在主线程中显示报文
        /// </summary>
        /// <param name="strHex">显示的信息</param>
        public delegate void DataReviceHandler(string strHex);

        /// <summary>
        /// 日志记录委托实例声明
        /// </summary>
        public event ShowLogHandler ShowLog;

        /// <summary>
        /// 程序定义的委托,在主线程中记录日志
        /// </summary>
        /// <param name="strMsg">显示的日志信息</param>
        public delegate void ShowLogHandler(string strMsg);

        /// <summary>
        /// 客户端连接委托实例声明
        /// </summary>
        public event ClientConnectHandler ClientConnected;

        /// <summary>
        /// 客户端断开连接委托实例声明
        /// </summary>
        public event ClientConnectHandler ClientDisconnected;

        /// <summary>
        /// 程序定义的客户端连接委托
        /// </summary>
        /// <param name="strClientID">客户端ID</param>
        public delegate void ClientConnectHandler(string strClientID);

        #endregion 委托事件模型

        #region 启动

        /// <summary>
        /// 启动TCP客户端
        /// </summary>
        /// <param name="strIp">地址</param>
        /// <param name="iPort">端口</param>
        /// <returns></returns>
        public bool Start(string strIp, int iPort)
        {
            // 域名解析成IP
            try
            {
                foreach (char C in strIp)
                {
                    if (C.ToString() == "." || "1234567890".Contains(C.ToString()))
                        continue;
                    var ips = System.Net.Dns.GetHostAddresses(strIp);
                    if (ips.Length <= 0)
                    {
                        LastErrorMsg = "域名解析失败";
                        return false;
                    }
                    else
                    {
                        // Only the first address in the returned list is used.
                        strIp = ips[0].ToString();
                    }

                    break;
                }
            }
            catch (Exception ex)
            {
                LastErrorMsg = "网络错误/域名解析失败" + ex.Message;
                return false;
            }



            // An empty strIp skips the loop above unchanged and takes the port-only InitSocket
            // overload.
            if (string.IsNullOrEmpty(strIp))
            {
                tcpClient.InitSocket(iPort);
            }
            else
            {
                tcpClient.InitSocket(strIp, iPort);
            }
            // Handlers are removed before they are added, so calling Start again on one instance
            // raises each event once.
            tcpClient.Connected -= TcpClient_Connected;
            tcpClient.DisConnected -= TcpClient_DisConnected;
            tcpClient.MsgReviced -= TcpClient_MsgReviced;
            tcpClient.Exceptioned -= TcpClient_Exceptioned;
            tcpClient.Connected += TcpClient_Connected;
            tcpClient.DisConnected += TcpClient_DisConnected;
            tcpClient.MsgReviced += TcpClient_MsgReviced;
            tcpClient.Exceptioned += TcpClient_Exceptioned;
            // Starts the flush loop before connecting; it returns at once if the loop is already
            // running.
            DealSpan();
            // Returns the result of TcpClientEx.Start; ClientConnected is raised separately,
            // through the Connected event.
            return tcpClient.Start();
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected { get { return tcpClient.IsConnected; } }

        /// <summary>
        /// 重新连接
        /// </summary>
        /// <returns></returns>
        public bool ReConnect()
        {
            // A connection that is still up returns true without touching the socket.
            if (tcpClient.IsConnected == false)
            {
                // StopServer ended the Span flush loop; it resumes as in Start.
                DealSpan();
                return tcpClient.Start();
            }

            return true;
        }

        /// <summary>
        /// 异常出现
        /// </summary>
        /// <param name="strMsg"></param>
        private void TcpClient_Exceptioned(string strMsg)
        {
            // Only recorded; no event is raised for it.
            LastErrorMsg = strMsg;
        }

        /// <summary>
        /// 停止tcp客户端
        /// </summary>
        public void StopServer()
        {
            // The flag is cleared first, so the flush loop exits on its next pass, within about 3
            // ms; the buffered data is not cleared.
            blIsTaskRunning = false;
            tcpClient.Stop();
        }

        /// <summary>
        /// 收到报文
        /// </summary>
        /// <param name="sk"></param>
        private void TcpClient_MsgReviced(Sockets sk)
        {
            Thread.Sleep(5);
            // The modes below split this text on spaces and treat each token as one byte.
            string strMsgHex = Common.Bytes2HexStr(sk.NewBuffer);

            // Same lock as the flush loop, so a Span flush never sees a half-updated buffer.
            lock (tcpClientModel)
            {
                if (DataChkType == Enums.ChkType.CRC)
                {
                    // DealCRC adds the new bytes itself, while the other modes add them here
                    // first.
                    DealCRC(tcpClientModel.DataBufferCache, strMsgHex);
                }
                else if (DataChkType == Enums.ChkType.Char)
                {
                    tcpClientModel.DataBufferCache += " " + strMsgHex;
                    // Trim removes the leading space left when the buffer was empty, so "" + " 01
                    // 02" becomes "01 02"; Replace collapses a double space into one.
                    tcpClientModel.DataBufferCache = tcpClientModel.DataBufferCache.Trim().Replace("  ", " ");
                    DealChar(tcpClientModel);
                }
                else if (DataChkType == Enums.ChkType.Span)
                {
                    // Span mode only gathers bytes; the flush loop cuts the packet once PkgSpan ms
                    // pass with no new data.
                    tcpClientModel.DataBufferCache += " " + strMsgHex;
                    tcpClientModel.DataBufferCache = tcpClientModel.DataBufferCache.Trim().Replace("  ", " ");
                }
                else if (DataChkType == Enums.ChkType.ModbusTCP)
                {
                    tcpClientModel.DataBufferCache += " " + strMsgHex;
                    tcpClientModel.DataBufferCache = tcpClientModel.DataBufferCache.Trim().Replace("  ", " ");
                    // Whatever DealModbusTcp cannot use yet, either a partial frame or nothing,
                    // becomes the new buffer.
                    tcpClientModel.DataBufferCache = DealModbusTcp(tcpClientModel.DataBufferCache);
                }

                // Set after processing; DealCRC and the flush loop measure idle time from this
                // stamp.
                tcpClientModel.LastReviceTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Scans the tokens for Modbus TCP frames. A start i qualifies when tokens i+2..3 are "00
        /// 00", the length at i+4..5 is nonzero, the unit id at i+6 is nonzero and i+7 is a listed
        /// function code. A frame is 6 header bytes plus the length: "00 01 00 00 00 06 01 03 00 00
        /// 00 0A" has length 6 and is 12 tokens. Complete frames are emitted in order, and the
        /// unused tail is returned.
        /// </summary>
        private string DealModbusTcp(string strCache)
        {
            string[] strCaches = strCache.Split(' ');

            // Fewer than 9 tokens are returned whole, to wait for more data.
            if (strCaches.Length < 9)
            {
                return strCache;
            }
            int i;
            // The last start checked is Length-9, so indexes up to i+8 always exist.
            for (i = 0; i <= strCaches.Length - 9; i++)
            {
                string strFlag = strCaches[i + 2] + " " + strCaches[i + 3];
                // Big-endian 16-bit length from tokens i+4 and i+5; unparsable hex gives 0, which
                // the check below rejects.
                int iLen = (int)Hex2UInt(strCaches[i + 4] + strCaches[i + 5]);
                int iUnitIdentify = (int)Hex2UInt(strCaches[i + 6]);
                string strFunCode = strCaches[i + 7];

                if (strFunctionCodes.Contains(strFunCode) != true)
                {
                    continue;
                }

                if (iLen == 0 || iUnitIdentify == 0)
                {
                    continue;
                }
                if (strFlag.Equals("00 00") != true)
                {
                    continue;
                }

                // When the header claims more bytes than are buffered, everything from i on is
                // kept for the next receive.
                if (strCaches.Length - i < iLen + 6)
                {
                    // 截取1段字符串
                    return getSplitStrByIndex(strCaches, i, strCaches.Length - 1);
                }

                string strSends = getSplitStrByIndex(strCaches, i, i + iLen + 6 - 1);
                SendMsgReviced(strSends);
                // Moves to the frame's last byte, so the loop's own i++ lands on the next frame.
                i += iLen + 6 - 1;
            }
            // After the loop, i is either the end of the consumed data or Length-8 when the last
            // start failed. In the second case the final 8 tokens are kept, because a header may
            // be beginning there, and earlier unmatched tokens are dropped. With 20 tokens and no
            // frame, i ends at 12 and tokens 12..19 are returned.
            if (i < strCaches.Length)
            {
                // 截取1段字符串
                return getSplitStrByIndex(strCaches, i, strCaches.Length - 1);
            }

            // Reached when the last frame ends exactly at the end of the buffer.
            return "";

        }

        /// <summary>
        /// Joins tokens iStartIndex to iEndIndex inclusive with single spaces; an empty range gives
        /// "".
        /// </summary>
        private string getSplitStrByIndex(string[] strSplit, int iStartIndex, int iEndIndex)
        {
            string strResult = "";

            for (int i = iStartIndex; i <= iEndIndex; i++)
            {
                strResult += strSplit[i] + " ";
            }

            return strResult.Trim();
        }


        /// <summary>
        /// Removes spaces, then parses up to 4 hex digits as UInt16 and longer strings as UInt32;
        /// any parse error returns 0.
        /// </summary>
        private UInt32 Hex2UInt(string strHex)
        {
            try
            {
                strHex = strHex.Replace(" ", "");
                if (strHex.Length > 4)
                {
                    return Convert.ToUInt32(strHex, 16);
                }
                else
                {
                    return Convert.ToUInt16(strHex, 16);
                }
            }
            catch (Exception ex)
            {
                return 0;
            }
        }

        /// <summary>
        /// TCP服务器掉线
        /// </summary>
        /// <param name="client"></param>
        private void TcpClient_DisConnected(TcpClientEx client)
        {
            // Passes through the ID reported by TcpClientEx.
            ClientDisconnected?.Invoke(client.ID);
        }

        /// <summary>
        /// TCP客户端连接
        /// </summary>
        /// <param name="client"></param>
        private void TcpClient_Connected(TcpClientEx client)
        {
            ClientConnected?.Invoke(client.ID);
        }
        #endregion 启动

        #region 发送消息

        /// <summary>
        /// 发送报文
        /// </summary>
        /// <param name="strClientID">收到客户端ID</param>
        /// <param name="bytes"></param>
        public void SendMsg(string strClientID, byte[] bytes)
        {
            // strClientID is ignored; every message goes to the one connection.
            tcpClient.SendData(bytes);
        }

        /// <summary>
        /// Clears the reply slot, sends, then polls every 5 ms until SendMsgReviced stores a packet
        /// or TimeOutSec ms have passed. Any packet finished in that window counts as the reply,
        /// whichever request it answers. The calling thread is blocked; on timeout the method
        /// returns null.
        /// </summary>
        public string SendMsgSyn(byte[] bytes)
        {

            tcpClientModel.LastReviceMsg = "";

            DateTime dtSend = DateTime.Now;
            SendMsg("", bytes);
            while ((DateTime.Now - dtSend).TotalMilliseconds < TimeOutSec)
            {
                if (string.IsNullOrEmpty(tcpClientModel.LastReviceMsg) == false)
                {
                    return tcpClientModel.LastReviceMsg;
                }

                Thread.Sleep(5);
            }

            LastErrorMsg = "等待超时";
            return null;
        }

        #endregion 发送消息

        #region 数据包处理

        /// <summary>
        /// CRC数据包处理
        /// </summary>
        /// <param name="strHexOld">客户的缓存数据</param>
        /// <param name="strHexAdd">新接收到数据</param>
        private void DealCRC(string strHexOld, string strHexAdd)
        {
            //3.1是否超时，超时就丢弃
            double iTimeSpan = (DateTime.Now - tcpClientModel.LastReviceTime).TotalMilliseconds;
            // With & both operands are evaluated. A buffer older than PkgSpan ms since the last
            // receive is logged and dropped before the new bytes are added.
            if (iTimeSpan > pkgSpan & tcpClientModel.DataBufferCache.Length > 0)
            {
                ShowLog?.Invoke("CRC丢弃" + iTimeSpan.ToString() + "**" + strHexOld);
                tcpClientModel.DataBufferCache = "";
                strHexOld = "";
            }

            // Bytes are added one at a time, with a CRC check after each, so a packet ends at the
            // first prefix whose CRC matches. For "01 03 02 00 0A c1 c2", where c1 c2 is its CRC,
            // the check runs 7 times and succeeds on the last; any later bytes start a new packet.
            foreach (string strMsgHex in strHexAdd.Split(' '))
            {
                //4.把字符串添加到缓存中
                strHexOld += " " + strMsgHex;
                strHexOld = strHexOld.Trim().Replace("  ", " ");

                //5.判断缓存中是否有正确的数据包
                bool blCheckCRC = Common.ChkCRC(strHexOld);

                if (blCheckCRC)
                {
                    SendMsgReviced(strHexOld);

                    //找到符合的，把数据包发送出去后，清空报文缓存
                    strHexOld = "";
                }
            }

            //6.剩下的数据字符串保存到缓存中
            tcpClientModel.DataBufferCache = strHexOld;
        }

        /// <summary>
        /// 字符数据包处理
        /// </summary>
        /// <param name="client"></param>
        private void DealChar(TcpClientModel client)
        {
            if (client.DataBufferCache.Length > 0)
            {
                // Regex.Split treats SpitString as a pattern and removes its matches. Every piece
                // except the last is emitted with the separator appended. With SpitString "0D 0A",
                // "01 02 0D 0A 03" splits into "01 02 " and " 03"; "01 02 0D 0A" is emitted and
                // "03" is kept.
                string[] SplitStr = Regex.Split(client.DataBufferCache, SpitString);
                for (int iSpitLen = 0; iSpitLen < SplitStr.Length; iSpitLen++)
                {
                    string strCut = SplitStr[iSpitLen];

                    //4.1最后一个字符串，表示可能是不完整的
                    if (iSpitLen == SplitStr.Length - 1)
                    {
                        // The split removes separators, so a buffer ending in one gives an empty
                        // last piece, and the buffer becomes "".
                        if (strCut.EndsWith(SpitString))
                        {
                            SendMsgReviced(strCut);
                            client.DataBufferCache = "";
                        }
                        else
                        {
                            client.DataBufferCache = strCut.Trim();
                        }

                        break;
                    }

                    //4.2前面的几个字符串
                    SendMsgReviced(strCut + " " + SpitString);
                }
            }
        }

        #endregion 数据包处理

        #region 任务计划

        /// <summary>
        /// 开启任务计划
        /// </summary>
        private void DealSpan()
        {
            // Guards against starting a second flush loop; StopServer clears the flag, which ends
            // the loop.
            if (blIsTaskRunning) return;

            blIsTaskRunning = true;

            // Every 3 ms, under the receive lock, checks the idle time and in Span mode emits the
            // whole buffer once PkgSpan ms have passed; in other modes each pass does nothing.
            // After an exception is logged, the loop does not resume.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    while (blIsTaskRunning)
                    {
                        lock (tcpClientModel)
                        {
                            //超时的把数据显示出来
                            double iTimeSpan = (DateTime.Now - tcpClientModel.LastReviceTime).TotalMilliseconds;

                            if (DataChkType == Enums.ChkType.Span)
                            {
                                //超过时间，表示数据已经接收完成，如果报文缓存中还有字符，表示一个数据包，显示出来并且清空
                                if (iTimeSpan >= pkgSpan && tcpClientModel.DataBufferCache.Length > 0)
                                {
                                    SendMsgReviced(tcpClientModel.DataBufferCache);
                                    tcpClientModel.DataBufferCache = "";
                                }
                            }
                        }

                        Thread.Sleep(3);
                    }
                }
                catch (Exception ex)
                {
                    ShowLog?.Invoke("异常：" + ex.Message);
                }
            });
        }
        #endregion 任务计划

        #region 数据接收

        /// <summary>
        /// 接收到响应结果
        /// </summary>
        private void SendMsgReviced(string strHex)
        {
            // The reply is stored here, so a later SendMsgSyn's reset is not overwritten by it.
            // DataReviced is raised on a worker task so the receive thread is not held by handlers;
            // it therefore fires off the UI thread and packet order across tasks is not guaranteed.
            strHex = strHex.Replace("  ", " ").Trim();
            // Collapses a double space and trims before storing and raising.
            tcpClientModel.LastReviceMsg = strHex;
            Task.Factory.StartNew(() =>
            {
                //显示MSG
                DataReviced?.Invoke( strHex);
            });
        }
        #endregion 数据接收

        #region 数据模型

        /// <summary>
        /// Tcp客户端信息
        /// </summary>
        internal class TcpClientModel
        {
            /// <summary>
            /// tcp客户端ID
            /// </summary>
            internal string TcpClientID = "";

            /// <summary>
            /// 最后接收数据时间
            /// </summary>
            internal DateTime LastReviceTime = DateTime.MinValue;


            /// <summary>
            /// 最后同步操作的消息
            /// </summary>
            internal string LastReviceMsg = "";

            /// <summary>
            /// 接收到的不连续数据包，部分数据
            /// </summary>
            internal string DataBufferCache = "";
        }

        #endregion 数据模型
    }
}
