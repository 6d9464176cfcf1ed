/*
 * Runs a TouchSocket TcpService and cuts each client's received bytes into packets by CRC match,
 * separator pattern or idle time; any other DataChkType value only gathers bytes. Clients are kept
 * in a ConcurrentBag of TcpClientModel entries keyed by the service's client Id. Each entry holds
 * its own buffer, last receive time and reply slot, and serves as the lock for that data.
 * StartServerNew wires the callbacks, starts the TaskPlan flush loop, then starts the service.
 * Bytes flow through TcpServer_MsgReviced to SendMsgReviced, which raises DataReviced with the
 * client Id. SendMsg and SendMsgSyn find the target client by Id.
 */
using RalviRel.Platform.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HMSocket.SocketHelper;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TouchSocket.Core;
using TouchSocket.Sockets;
using ConnectedEventArgs = TouchSocket.Sockets.ConnectedEventArgs;
using DisconnectEventArgs = TouchSocket.Sockets.DisconnectEventArgs;
using ReceivedDataEventArgs = TouchSocket.Sockets.ReceivedDataEventArgs;
using Socket = System.Net.Sockets.Socket;
using TcpClient = System.Net.Sockets.TcpClient;
using TcpListener = System.Net.Sockets.TcpListener;

namespace LanveBex.ComTools.Client
{
    /// <summary>
    /// TCP服务器
    /// </summary>
    public class TcpServerHelper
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
        /// Milliseconds of silence after which Span mode emits a client's buffer, and after which
        /// CRC mode drops it; default 100.
        /// </summary>
        public int PkgSpan
        {
            get { return pkgSpan; }
            set { pkgSpan = value; }
        }
        /// <summary>
        /// 超时时间
        /// </summary>
        private int timeOutSec = 100;

        /// <summary>
        /// Compared against TotalMilliseconds in SendMsgSyn, so the default 100 is a 100 ms wait.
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
        /// RemoveClient replaces this reference, so a reader that took the old bag keeps
        /// enumerating it until it finishes.
        /// </summary>
        private ConcurrentBag<TcpClientModel> lstClients = new ConcurrentBag<TcpClientModel>();
        /// <summary>
        /// Guards AddClient's check-then-add and RemoveClient's swap; GetTcpClientByID and the
        /// flush loop read without it.
        /// </summary>
        private readonly object clientsLock = new object();
        private bool blIsTaskRunning = false;
        public string LastErrorMsg = "";
        /// <summary>
        /// One service per helper; StartServerNew configures and starts this instance.
        /// </summary>
        private TouchSocket.Sockets.TcpService service=new TouchSocket.Sockets.TcpService();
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
        /// <param name="strClientID">收到客户端ID</param>
        /// <param name="strHex">显示的信息</param>
        public delegate void DataReviceHandler(string strClientID,string strHex);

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
        /// 客户端连接委托实例声明
        /// </summary>
        public event ClientConnectExHandler ClientConnectedEx;

        /// <summary>
        /// 程序定义的客户端连接委托
        /// </summary>
        /// <param name="strClientID">客户端ID</param>
        public delegate void ClientConnectHandler(string strClientID);

            /// <summary>
        /// 程序定义的客户端连接委托
        /// </summary>
        /// <param name="client">客户端</param>
        public delegate void ClientConnectExHandler(TouchSocket.Sockets.SocketClient client);

        #endregion 委托事件模型



        #region 启动

        public void StartServerNew(string strIP,int iPort)
        {
            service.Connecting = (client, e) => { return EasyTask.CompletedTask; };
            service.Connected = new TouchSocket.Sockets.ConnectedEventHandler<SocketClient>(
                (client, e) =>
                {
                    TcpServer_Connected(client);
                return EasyTask.CompletedTask;
            });
            service.Disconnecting = (client, e) => { return EasyTask.CompletedTask; };
            service.Disconnected= new TouchSocket.Sockets.DisconnectEventHandler<SocketClient>(
                (client, e) =>
                {
                    TcpServer_DisConnectedEx(client.Id, e.Message);
                return EasyTask.CompletedTask;
            });

            service.Received = (client,e)=>
            {
            // Only Len bytes are copied, so the array holds just this receive's data and no
            // further bytes of the block's Buffer.
            var bytes = new byte[e.ByteBlock.Len];
            Array.Copy(e.ByteBlock.Buffer, bytes, e.ByteBlock.Len);
                TcpServer_MsgReviced(bytes,client );

                return EasyTask.CompletedTask;
            };


            // Configured with a console logger and no plugins.
            service.Setup(new TouchSocketConfig()
             .SetListenIPHosts(new IPHost[] { new IPHost("tcp://" + strIP + ":" + iPort.ToString()) })
             .ConfigureContainer(a =>
             {
                 a.AddConsoleLogger();
             })
             .ConfigurePlugins(a =>
              {
              })

            );

            // Flush loop starts before the service listens, and returns at once if it is already
            // running.
            this.TaskPlan();

            service.Start();
        }

        /// <summary>
        /// ClientDisconnected is raised before the entry is removed; the disconnect is then written
        /// to debug output and saved to the runtime log.
        /// </summary>
        private void TcpServer_DisConnectedEx(string strClientID, string strMsg)
        {
            ClientDisconnected?.Invoke(strClientID);
            RemoveClient(strClientID);
            Debug.WriteLine(DateTime.Now + "断开连接"+ strClientID+"，消息："+strMsg);
            A0Function.SaveLog("断开连接"  + strClientID, A0Function.LogType.Runtime);
        }

        private void TcpServer_Exceptioned(string strMsg)
        {
            Debug.WriteLine(DateTime.Now + "TCPServer异常" + strMsg);
            LastErrorMsg = strMsg;
        }

        /// <summary>
        /// 启动TCP服务器
        /// </summary>
        /// <param name="iPort">端口号</param>
        /// <returns>True：启动成功|False：启动失败</returns>
        public bool StartServer(int iPort)
        {
            // Listens on all IPv4 interfaces and returns true in every case; exceptions from Setup
            // or Start reach the caller.
            StartServerNew("0.0.0.0",iPort);
            return true;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public void StopServer()
        {
            // The flush loop ends on its next pass; client entries and their buffers are kept.
            blIsTaskRunning = false;
            service.Stop();
        }

        /// <summary>
        /// 接收消息
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="tcpClient"></param>
        private void TcpServer_MsgReviced(byte[] buffer, SocketClient tcpClient)
        {
            Thread.Sleep(5);
            string strMsgHex = Common.Bytes2HexStr(buffer);

            // Registers a client whose data arrives before its Connected callback ran, so the
            // lookup below finds an entry; duplicates are ignored.
            AddClient(tcpClient);
            TcpClientModel client = GetTcpClientByID(tcpClient.Id);
                
                
            // Per-client lock shared with TaskPlan, so buffering for one client does not wait on
            // another.
            lock (client)
            {
                if (DataChkType == Enums.ChkType.CRC)
                {
                    DealCRC(client.DataBufferCache, strMsgHex, client);
                }
                else if (DataChkType == Enums.ChkType.Char)
                {
                    client.DataBufferCache += " " + strMsgHex;
                    client.DataBufferCache = client.DataBufferCache.Trim().Replace("  ", " ");
                    DealChar(client);
                }
                else
                {

                    // Span and every mode other than CRC and Char only gather bytes here; TaskPlan
                    // flushes only Span.
                    client.DataBufferCache += " " + strMsgHex;
                    client.DataBufferCache = client.DataBufferCache.Trim().Replace("  "," ");
                }

                // DealCRC and TaskPlan measure idle time from this stamp.
                client.LastReviceTime = DateTime.Now;
            }
        }

        /// <summary>
        /// 有客户端连接 
        /// </summary>
        /// <param name="client"></param>
        private void TcpServer_Connected( TouchSocket.Sockets.SocketClient client)
        {
            // Registered before the events, so a handler can send to the new client at once.
            AddClient(client);
            ClientConnectedEx?.Invoke(client);
            ClientConnected?.Invoke(client.Id);
            Debug.WriteLine("连接" + client.Id);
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
            // An Id that never connected or was already removed drops the bytes without error.
            var tcpClientModel = GetTcpClientByID(strClientID);
            if (tcpClientModel == null)
            {
                return;
            }

            tcpClientModel.Client.Send(bytes);

        }


        /// <summary>
        /// Clears this client's reply slot, sends, then polls it every 5 ms for up to TimeOutSec
        /// ms. Any packet from that client in the window counts as the reply. An unknown Id or a
        /// timeout returns null and sets LastErrorMsg.
        /// </summary>
        public string SendMsgSyn(string strClientID, byte[] bytes)
        {
            var tcpClientModel = GetTcpClientByID(strClientID);

            if (tcpClientModel == null)
            {
                LastErrorMsg = "客户端已断开连接";
                return null;
            }

            tcpClientModel.LastReviceMsg = "";

            DateTime dtSend = DateTime.Now;
            SendMsg(strClientID,bytes);
            while ((DateTime.Now - dtSend).TotalMilliseconds < TimeOutSec)
            {
                if (string.IsNullOrEmpty(tcpClientModel.LastReviceMsg )== false)
                {
                    return tcpClientModel.LastReviceMsg;
                }

                Thread.Sleep(5);
            }

            LastErrorMsg = "等待超时";
            return null;
        }

        #endregion 发送消息

        #region TCPClients

        /// <summary>
        /// 移除Tcp客户端
        /// </summary>
        /// <param name="strClientID">要移除的Client的Id</param>
        private void RemoveClient(string strClientID)
        {
            // Removes only the first entry with the Id; AddClient keeps Ids unique.
            List<TcpClientModel> clients = lstClients.Where(m => m.TcpClientID == strClientID).ToList();
            if (clients.Count > 0)
            {
                TcpClientModel client = clients[0];
                Debug.WriteLine("移除" +client.TcpClientID );
                // ConcurrentBag cannot remove a given item, so a new bag without this client
                // replaces the field; the lock keeps a client added meanwhile from being lost.
                lock (clientsLock)
                {
                    lstClients = new ConcurrentBag<TcpClientModel>(lstClients.Where(m => m != client));
                }
            }
        }

        /// <summary>
        /// 添加客户端
        /// </summary>
        /// <param name="client"></param>
        private void AddClient(TouchSocket.Sockets.SocketClient client)
        {
            lock (clientsLock)
            {
                // Check and add happen under one lock, so concurrent Connected and Received
                // callbacks for a client create a single entry.
                List<TcpClientModel> clients = lstClients.Where(m => m.TcpClientID  == client.Id).ToList();
                if (clients.Count > 0)
                {
                    return;
                }
                lstClients.Add(new TcpClientModel()
                {
                    TcpClientID = client.Id,
                    Client = client

                });
            }


        }

        /// <summary>
        /// 根据ID获取TCP客户端
        /// </summary>
        /// <param name="strTcpClientID">TcpClientModel模型</param>
        /// <returns>存在返回TcpClientModel模型|不存在返回null</returns>
        private TcpClientModel GetTcpClientByID(string strTcpClientID)
        {
            // Returns the first entry with the Id, or null.
            List<TcpClientModel> clients = lstClients.Where(m => m.TcpClientID  == strTcpClientID).ToList();
            if (clients.Count > 0)
            {
                return clients[0];
            }

            return null;
        }

        /// <summary>
        /// Tcp客户端信息
        /// </summary>
        internal class TcpClientModel
        {
            /// <summary>
            /// Tcp客户端
            /// </summary>
            internal TouchSocket.Sockets.SocketClient Client;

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
        #endregion TCPClients

        #region 数据包处理

        /// <summary>
        /// CRC数据包处理
        /// </summary>
        /// <param name="strHexOld">客户的缓存数据</param>
        /// <param name="strHexAdd">新接收到数据</param>
        /// <param name="client">TcpClient</param>
        private void DealCRC(string strHexOld,string strHexAdd, TcpClientModel client)
        {
            //3.1是否超时，超时就丢弃
            double iTimeSpan =(DateTime.Now - client.LastReviceTime).TotalMilliseconds ;
            // With & both operands are evaluated. A client buffer older than PkgSpan ms since that
            // client's last receive is logged and dropped before the new bytes are added.
            if (iTimeSpan > pkgSpan &  client.DataBufferCache.Length >0)
            {
                ShowLog?.Invoke("CRC丢弃" + iTimeSpan.ToString() + "**" + strHexOld);
                client.DataBufferCache = "";
                strHexOld = "";
            }
           
            // Adds one byte at a time and emits at the first prefix whose CRC matches; the
            // remaining bytes start the next packet, and the unmatched rest stays in the client's
            // buffer.
            foreach (string strMsgHex in strHexAdd.Split(' '))
            {
                //4.把字符串添加到缓存中
                strHexOld += " " + strMsgHex;
                strHexOld=strHexOld.Trim().Replace("  ", " ");

                //5.判断缓存中是否有正确的数据包
                bool blCheckCRC = Common.ChkCRC(strHexOld);

                if (blCheckCRC)
                {
                    SendMsgReviced(strHexOld, client);

                    //找到符合的，把数据包发送出去后，清空报文缓存
                    strHexOld = "";
                }
            }

            //6.剩下的数据字符串保存到缓存中
            client.DataBufferCache = strHexOld;
        }

        /// <summary>
        /// 字符数据包处理
        /// </summary>
        /// <param name="client"></param>
        private void DealChar(TcpClientModel client)
        {
            if (client.DataBufferCache.Length > 0)
            {
                // SpitString is a regex pattern; complete pieces are emitted with the separator
                // appended, and the last piece is kept unless it ends in the separator.
                string[] SplitStr = Regex.Split(client.DataBufferCache, SpitString);
                for (int iSpitLen = 0; iSpitLen < SplitStr .Length; iSpitLen++)
                {
                    string strCut = SplitStr[iSpitLen];

                    //4.1最后一个字符串，表示可能是不完整的
                    if (iSpitLen == SplitStr.Length -1)
                    {
                        if (strCut.EndsWith(SpitString))
                        {
                            SendMsgReviced(strCut, client);
                            client.DataBufferCache = "";
                        }
                        else
                        {
                            client.DataBufferCache = strCut.Trim();
                        }

                        break;
                    }

                    //4.2前面的几个字符串
                    SendMsgReviced(strCut +" "+ SpitString, client);
                }
            }
        }
        #endregion 数据包处理

        #region 任务计划

        /// <summary>
        /// 开启任务计划
        /// </summary>
        private void TaskPlan()
        {
            // Only one flush loop per instance; StopServer clears the flag, which ends it, and
            // StartServerNew starts it again.
            if (blIsTaskRunning) return;

            blIsTaskRunning = true;

            // Every 3 ms, walks the clients and, in Span mode, emits each buffer whose client has
            // been silent for PkgSpan ms. Enumerating a ConcurrentBag walks a snapshot, so clients
            // added during a pass appear on the next one. After an exception is logged, the loop
            // does not resume.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    while (blIsTaskRunning)
                    {
                        //遍历客户端，超时的把数据显示出来
                        foreach (TcpClientModel client in lstClients)
                        {
                            lock (client)
                            {
                                double iTimeSpan = (DateTime.Now - client.LastReviceTime).TotalMilliseconds;
                                if (DataChkType == Enums.ChkType.Span)
                                {
                                    //超过时间，表示数据已经接收完成，如果报文缓存中还有字符，表示一个数据包，显示出来并且清空
                                    if (iTimeSpan >= pkgSpan && client.DataBufferCache.Length > 0)
                                    {
                                        SendMsgReviced(client.DataBufferCache, client);
                                        client.DataBufferCache = "";
                                    }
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
        private void SendMsgReviced(string strHex,TcpClientModel client)
        {
            // The reply is stored here, so a later SendMsgSyn's reset is not overwritten by it.
            // DataReviced is raised on a worker task, so it runs off the UI thread and the order
            // between packets is not guaranteed.
            strHex=strHex.Replace("  "," ").Trim();
            // Stored on this client's entry, where that client's SendMsgSyn polls for it.
            client.LastReviceMsg = strHex;
            Task.Factory.StartNew(() =>
            {
                //显示MSG
                DataReviced?.Invoke(client.TcpClientID,strHex);
            });
        }
        #endregion 数据接收
    }
}
