using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    static class Wait
    {
        // The helpers keep endless polling loops on pool threads; more threads up front keep new
        // receive loops from waiting for the pool to grow.
        static Wait() { ThreadPool.SetMinThreads(64, 64); }

        /// <summary>Polls until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>A build output of another project: its bin/&lt;configuration&gt;/&lt;framework&gt; folder.</summary>
        public static string Output(string project, string framework)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string config = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(bin));
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(bin, "..", "..", "..", "..", project, "bin", config, framework));
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
