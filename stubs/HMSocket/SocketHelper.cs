// Stand-in for the HMSocket library, which NuGet does not serve here. It holds only the members
// that LanveBex.ComTools.Client.TcpClientHelper calls, written from those calls: a TCP client on a
// real socket that raises Connected, DisConnected, MsgReviced and Exceptioned.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace HMSocket.SocketHelper
{
    /// <summary>One receive: NewBuffer holds exactly the bytes that arrived.</summary>
    public class Sockets
    {
        public byte[] NewBuffer { get; set; }
    }

    public delegate void TcpClientExHandler(TcpClientEx client);
    public delegate void MsgRevicedHandler(Sockets sk);
    public delegate void ExceptionedHandler(string strMsg);

    public class TcpClientEx
    {
        IPEndPoint remote;
        Socket socket;

        public event TcpClientExHandler Connected;
        public event TcpClientExHandler DisConnected;
        public event MsgRevicedHandler MsgReviced;
        public event ExceptionedHandler Exceptioned;

        public string ID { get; private set; } = "";

        public bool IsConnected { get; private set; }

        public void InitSocket(string ip, int port)
        {
            remote = new IPEndPoint(IPAddress.Parse(ip), port);
        }

        /// <summary>A server on this machine.</summary>
        public void InitSocket(int port)
        {
            remote = new IPEndPoint(IPAddress.Loopback, port);
        }

        public bool Start()
        {
            try
            {
                Socket s = new Socket(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(remote);
                socket = s;
                IsConnected = true;
                ID = s.LocalEndPoint.ToString();
                Connected?.Invoke(this);
                Task.Factory.StartNew(() => ReceiveLoop(s), TaskCreationOptions.LongRunning);
                return true;
            }
            catch (Exception ex)
            {
                Exceptioned?.Invoke(ex.Message);
                return false;
            }
        }

        public void Stop()
        {
            IsConnected = false;
            socket?.Close();
        }

        public void SendData(byte[] bytes)
        {
            try
            {
                socket.Send(bytes);
            }
            catch (Exception ex)
            {
                Exceptioned?.Invoke(ex.Message);
            }
        }

        void ReceiveLoop(Socket s)
        {
            try
            {
                byte[] buffer = new byte[65536];
                int len;
                while ((len = s.Receive(buffer)) > 0)
                {
                    byte[] data = new byte[len];
                    Array.Copy(buffer, data, len);
                    MsgReviced?.Invoke(new Sockets { NewBuffer = data });
                }
            }
            catch (Exception ex)
            {
                Exceptioned?.Invoke(ex.Message);
            }
            s.Close();
            if (s == socket) IsConnected = false;
            DisConnected?.Invoke(this);
        }
    }
}
