// Stand-in for the TouchSocket library, which NuGet does not serve here. It holds only the members
// that LanveBex.ComTools.Client.TcpServerHelper calls, written from those calls: a TcpService that
// listens on real sockets and raises its handlers per client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Sockets;

namespace TouchSocket.Core
{
    public static class EasyTask
    {
        public static Task CompletedTask { get; } = Task.FromResult(0);
    }

    /// <summary>Received bytes: Buffer holds them from index 0, Len of them are valid.</summary>
    public class ByteBlock
    {
        public ByteBlock(byte[] buffer, int len) { Buffer = buffer; Len = len; }
        public byte[] Buffer { get; }
        public int Len { get; }
    }

    public class Container
    {
        internal bool ConsoleLogger;
        /// <summary>
        /// Only switches on the stub's own console lines about listening; TouchSocket registers a
        /// console logger in the container instead.
        /// </summary>
        public Container AddConsoleLogger() { ConsoleLogger = true; return this; }
    }

    public class PluginManager
    {
    }

    public class TouchSocketConfig
    {
        internal IPHost[] ListenIPHosts = new IPHost[0];
        internal Container Container = new Container();
        internal PluginManager Plugins = new PluginManager();

        public TouchSocketConfig SetListenIPHosts(IPHost[] hosts) { ListenIPHosts = hosts; return this; }
        public TouchSocketConfig ConfigureContainer(Action<Container> action) { action(Container); return this; }
        /// <summary>
        /// PluginManager has no members here, so the action cannot add plugins and no plugin ever
        /// sees a connection, unlike TouchSocket, where added plugins receive the service's events.
        /// </summary>
        public TouchSocketConfig ConfigurePlugins(Action<PluginManager> action) { action(Plugins); return this; }
    }
}

namespace TouchSocket.Sockets
{
    using TouchSocket.Core;

    /// <summary>An address as "tcp://ip:port".</summary>
    public class IPHost
    {
        public IPHost(string uri)
        {
            Uri u = new Uri(uri);
            EndPoint = new IPEndPoint(IPAddress.Parse(u.Host), u.Port);
        }
        public IPEndPoint EndPoint { get; }
    }

    /// <summary>
    /// No members here, so a Connecting handler cannot refuse a client as it can in TouchSocket by
    /// setting IsPermitOperation to false; every accepted socket is kept.
    /// </summary>
    public class ConnectingEventArgs : EventArgs { }
    public class ConnectedEventArgs : EventArgs { }
    public class DisconnectEventArgs : EventArgs
    {
        public DisconnectEventArgs(string message) { Message = message; }
        public string Message { get; }
    }
    public class ReceivedDataEventArgs : EventArgs
    {
        public ReceivedDataEventArgs(ByteBlock byteBlock) { ByteBlock = byteBlock; }
        public ByteBlock ByteBlock { get; }
    }

    public delegate Task ConnectingEventHandler<TClient>(TClient client, ConnectingEventArgs e);
    public delegate Task ConnectedEventHandler<TClient>(TClient client, ConnectedEventArgs e);
    public delegate Task DisconnectEventHandler<TClient>(TClient client, DisconnectEventArgs e);
    public delegate Task ReceivedEventHandler<TClient>(TClient client, ReceivedDataEventArgs e);

    /// <summary>One accepted connection.</summary>
    public class SocketClient
    {
        internal Socket Socket;
        public string Id { get; internal set; }

        public void Send(byte[] buffer)
        {
            Socket.Send(buffer);
        }
    }

    public class TcpService
    {
        readonly List<TcpListener> listeners = new List<TcpListener>();
        readonly ConcurrentDictionary<string, SocketClient> clients = new ConcurrentDictionary<string, SocketClient>();
        TouchSocketConfig config;
        int lastId;

        public ConnectingEventHandler<SocketClient> Connecting { get; set; }
        public ConnectedEventHandler<SocketClient> Connected { get; set; }
        public DisconnectEventHandler<SocketClient> Disconnecting { get; set; }
        public DisconnectEventHandler<SocketClient> Disconnected { get; set; }
        public ReceivedEventHandler<SocketClient> Received { get; set; }

        public TcpService Setup(TouchSocketConfig config)
        {
            this.config = config;
            return this;
        }

        public TcpService Start()
        {
            foreach (IPHost host in config.ListenIPHosts)
            {
                TcpListener listener = new TcpListener(host.EndPoint);
                listener.Start();
                listeners.Add(listener);
                Log("listening on " + host.EndPoint);
                Task.Factory.StartNew(() => AcceptLoop(listener), TaskCreationOptions.LongRunning);
            }
            return this;
        }

        public TcpService Stop()
        {
            foreach (TcpListener listener in listeners) listener.Stop();
            listeners.Clear();
            foreach (SocketClient client in clients.Values) client.Socket.Close();
            return this;
        }

        void AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    SocketClient client = new SocketClient { Socket = socket, Id = Interlocked.Increment(ref lastId).ToString() };
                    Connecting?.Invoke(client, new ConnectingEventArgs());
                    clients[client.Id] = client;
                    Connected?.Invoke(client, new ConnectedEventArgs());
                    Task.Factory.StartNew(() => ReceiveLoop(client), TaskCreationOptions.LongRunning);
                }
            }
            catch (Exception ex)
            {
                Log("stopped listening: " + ex.Message);
            }
        }

        void ReceiveLoop(SocketClient client)
        {
            string message = "远程终端主动断开";
            try
            {
                byte[] buffer = new byte[65536];
                int len;
                while ((len = client.Socket.Receive(buffer)) > 0)
                {
                    Received?.Invoke(client, new ReceivedDataEventArgs(new ByteBlock(buffer, len)));
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            DisconnectEventArgs e = new DisconnectEventArgs(message);
            Disconnecting?.Invoke(client, e);
            client.Socket.Close();
            clients.TryRemove(client.Id, out _);
            Disconnected?.Invoke(client, e);
        }

        void Log(string message)
        {
            if (config.Container.ConsoleLogger) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " TcpService " + message);
        }
    }
}
