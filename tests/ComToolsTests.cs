/*
 * Checks the LanveBex.ComTools.Client helpers end to end: the hex and Modbus CRC conversions in
 * Common, ComClient against a socat pseudo-terminal pair, TcpServerHelper with TcpClientHelper on
 * loopback, and UDPHelper with a plain UdpClient peer. Each link test feeds bytes in a chosen
 * split and checks that DataReviced reports packets cut by the chosen ChkType (CRC, Char, Span,
 * CallBackChk or ModbusTCP) and frame header. Packets are pushed into a BlockingCollection and the
 * test thread takes them with a ten-second timeout, so a missing packet fails the test instead of
 * hanging it. The serial tests need socat on the path and the Linux /proc file system.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanveBex.ComTools.Client;
using Hex = LanveBex.ComTools.Client.Common;
using Xunit;
using static Tests.CommonConversionTests;

namespace Tests
{
    public class CommonConversionTests
    {
        /// <summary>A Modbus RTU frame: the bytes and their CRC16.</summary>
        public static string Frame(string hex) => hex + " " + Hex.GetCRC(Hex.HexStr2Bytes(hex));

        [Fact]
        public void ModbusCrcIsComputedAndChecked()
        {
            // GetCRC gives the CRC16 low byte first, as Modbus sends it: the read request 01 03 00
            // 00 00 01 goes on the wire as 01 03 00 00 00 01 84 0A.
            Assert.Equal("84 0A", Hex.GetCRC(Hex.HexStr2Bytes("01 03 00 00 00 01")));
            Assert.True(Hex.ChkCRC("01 03 02 00 01 79 84"));
            // Changing one data byte (01 to 02) while keeping the same CRC makes the check fail.
            Assert.False(Hex.ChkCRC("01 03 02 00 02 79 84"));
            // a read reply whose byte count does not fit its length is refused before the CRC
            Assert.False(Hex.ChkCRC("01 03 04 00 01 79 84"));
            // The byte-array overload applies the same test; the next line differs only in the
            // last CRC byte.
            Assert.True(Hex.ChkCRC(Hex.HexStr2Bytes("02 03 04 00 0A 01 F4 E9 26")));
            Assert.False(Hex.ChkCRC(Hex.HexStr2Bytes("02 03 04 00 0A 01 F4 E9 27")));
        }

        [Fact]
        public void HexConversionsKeepByteOrderAndSign()
        {
            // Bytes2HexStr leaves a space after every byte, the last one included, unlike the
            // other formatters here.
            Assert.Equal("0A FF ", Hex.Bytes2HexStr(new byte[] { 0x0A, 0xFF }));
            // Two bytes, high byte first: 4660 is 0x1234.
            Assert.Equal("12 34", Hex.Int2Hex(4660));
            Assert.Equal("00 00 00 01", Hex.Int322Hex(1));
            // The two bytes are read as a signed 16-bit value, so 0x8000 becomes -32768 rather
            // than 32768.
            Assert.Equal(-32768, Hex.Hex2Int("80 00"));
            // Text that is not hex yields 0 instead of an exception.
            Assert.Equal(0u, Hex.Hex2UInt("zz"));
            // IEEE 754 single precision, high byte first: 1.0f is 0x3F800000.
            Assert.Equal("3F 80 00 00", Hex.Float2Hex(1.0f));
            // This exact comparison with the double 1.23 passes only if Hex2Float returns a value
            // equal to 1.23, not the float nearest 3F 9D 70 A4, which widens to
            // 1.2300000190734863.
            Assert.Equal(1.23, Hex.Hex2Float("3F 9D 70 A4"));
            Assert.Equal("AB", Hex.Hex2String(Hex.String2Hex("AB")));
        }
    }

    /// <summary>A socat pty pair: the test holds one end as the device, ComClient opens the other.</summary>
    public sealed class PtyPair : IDisposable
    {
        readonly Process socat;
        public readonly string Port, Device;

        public PtyPair()
        {
            // A fresh temporary folder per pair keeps the two link names from colliding between
            // tests or with links left by an earlier run.
            string dir = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Port = Path.Combine(dir, "port");
            Device = Path.Combine(dir, "device");
            // raw and echo=0 pass bytes unchanged and stop the pty from echoing writes back, which
            // the reader would take as received data; link= puts symlinks to the two /dev/pts
            // devices at Port and Device.
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Device}") { UseShellExecute = false });
            // socat creates the links only after it has started, so the constructor waits for both
            // before any test opens them.
            Assert.True(Wait.Until(() => File.Exists(Port) && File.Exists(Device)), "socat made no pty pair");
        }

        public void Dispose()
        {
            // Kill can throw when socat has already exited; that case is ignored.
            try { socat.Kill(); } catch (Exception) { }
        }
    }

    /// <summary>Each test has its own pty pair: socat ends once the port side is closed.</summary>
    public sealed class ComClientTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test method, so each test gets its own pty pair, and
        /// Dispose kills that socat afterwards.
        /// </summary>
        readonly PtyPair pty = new PtyPair();
        public void Dispose() { pty.Dispose(); }

        [Fact]
        public void SerialPacketsByCrcCharAndCallBack()
        {
            var client = new ComClient { chkType = Enums.ChkType.CRC, PkgSpan = 500, TimeOutSec = 2000 };
            var got = new BlockingCollection<string>();
            client.DataReviced += got.Add;
            Assert.True(client.Start(pty.Port), client.ErrMsg);
            using (var device = new SerialPort(pty.Device))
            {
                device.Open();
                try
                {
                    // a Modbus reply split over two writes is one CRC packet
                    byte[] reply = Hex.HexStr2Bytes(Frame("01 03 02 00 01"));
                    // Three bytes, a 30 ms pause, then the other four: the CRC matches only over
                    // all seven bytes, so the two writes must come out as one packet.
                    device.Write(reply, 0, 3);
                    Thread.Sleep(30);
                    device.Write(reply, 3, reply.Length - 3);
                    Assert.True(got.TryTake(out string packet, 10000));
                    Assert.Equal(Frame("01 03 02 00 01"), packet);

                    // SendMsg returns the device's reply
                    var answer = new Thread(() =>
                    {
                        var buf = new byte[8];
                        int n = 0;
                        while (n < 8) n += device.Read(buf, n, 8 - n);
                        device.Write(reply, 0, reply.Length);
                    });
                    answer.Start();
                    // SendMsg waits for the device's answer and returns it as hex.
                    Assert.Equal(Frame("01 03 02 00 01"), client.SendMsg(Frame("01 03 00 00 00 01")));
                    // The same reply may also be raised on DataReviced; taking it here keeps it
                    // from being mistaken for the next packet.
                    got.TryTake(out _, 1000);

                    // the frame header is stripped before the CRC test
                    client.FrameStart = "AA BB";
                    byte[] framed = Hex.HexStr2Bytes("AA BB " + Frame("01 06 00 01 00 03"));
                    device.Write(framed, 0, framed.Length);
                    Assert.True(got.TryTake(out packet, 10000));
                    Assert.Equal(Frame("01 06 00 01 00 03"), packet);
                    // payload bytes equal to the header are kept
                    framed = Hex.HexStr2Bytes("AA BB " + Frame("AA BB 00 01"));
                    device.Write(framed, 0, framed.Length);
                    Assert.True(got.TryTake(out packet, 10000));
                    Assert.Equal(Frame("AA BB 00 01"), packet);

                    client.chkType = Enums.ChkType.Char;
                    client.SpitString = "0D 0A";
                    // Char cuts after the 0D 0A delimiter, which stays in the packet; the 33 after
                    // it must not show up in any later packet the test takes.
                    byte[] text = Hex.HexStr2Bytes("31 32 0D 0A 33");
                    device.Write(text, 0, text.Length);
                    Assert.True(got.TryTake(out packet, 10000));
                    Assert.Equal("31 32 0D 0A", packet);

                    client.chkType = Enums.ChkType.CallBackChk;
                    client.PkgSpan = 10;
                    Thread.Sleep(50);
                    // The callback accepts a hex string of exactly three bytes starting with 7E;
                    // the six bytes written at once must be reported as two packets of three.
                    client.CallBackChk += s => s.Split(' ').Length == 3 && s.StartsWith("7E");
                    byte[] two = Hex.HexStr2Bytes("7E 01 02 7E 03 04");
                    device.Write(two, 0, two.Length);
                    Assert.True(got.TryTake(out packet, 10000));
                    Assert.Equal("7E 01 02", packet);
                    Assert.True(got.TryTake(out packet, 10000));
                    Assert.Equal("7E 03 04", packet);
                }
                finally
                {
                    // Closing in finally releases the port side even when an assertion fails.
                    client.Close();
                }
            }
        }

        [Fact]
        public void SendingOnAClosedPortFailsAndReConnectReceivesAgain()
        {
            var client = new ComClient { chkType = Enums.ChkType.CRC };
            var got = new BlockingCollection<string>();
            client.DataReviced += got.Add;
            string closed = null;
            client.Closed += m => closed = m;
            // a second Start closes the port of the first
            Assert.True(client.Start(pty.Port), client.ErrMsg);
            Assert.True(client.Start(pty.Port), client.ErrMsg);
            // One open handle on the port means the second Start closed the first one's handle
            // instead of opening a second alongside it.
            Assert.Equal(1, Handles(pty.Port));
            client.Close();
            // After Close, SendMsgSyn fails at once and sets ErrMsg to the message checked below;
            // the Closed handler has already run with its own message.
            Assert.False(client.SendMsgSyn("01 02"));
            Assert.Equal("端口未打开", client.ErrMsg);
            Assert.Equal("串口已关闭", closed);
            // ReConnect takes no port name: it reopens the port used by the last Start.
            Assert.True(client.ReConnect());
            Assert.True(client.IsOpen);
            using (var device = new SerialPort(pty.Device))
            {
                device.Open();
                byte[] reply = Hex.HexStr2Bytes(Frame("01 03 02 00 01"));
                // Bytes written after the reconnect must still reach DataReviced, so the handler
                // attached before Close stays in effect.
                device.Write(reply, 0, reply.Length);
                Assert.True(got.TryTake(out string packet, 10000));
                Assert.Equal(Frame("01 03 02 00 01"), packet);
            }
            client.Close();
        }

        /// <summary>How many handles this process holds open on the port.</summary>
        static int Handles(string port)
        {
            // find -L follows the /proc/<pid>/fd links and the port symlink, and -samefile lists
            // each descriptor of this process that resolves to the same pty device, one per output
            // line.
            var psi = new ProcessStartInfo("find", $"-L /proc/{Process.GetCurrentProcess().Id}/fd -samefile {port}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // The trailing newline leaves an empty last piece, which the count skips.
            using (var p = Process.Start(psi)) { string s = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return s.Split('\n').Count(l => l != ""); }
        }
    }

    public class TcpHelperTests
    {
        [Fact]
        public void ServerAndClientTalkOnLoopback()
        {
            int port = Wait.FreePort();
            var server = new TcpServerHelper { DataChkType = Enums.ChkType.CRC, TimeOutSec = 3000, PkgSpan = 500 };
            var serverGot = new BlockingCollection<string>();
            var connected = new BlockingCollection<string>();
            var disconnected = new BlockingCollection<string>();
            server.DataReviced += (id, hex) => serverGot.Add(id + "|" + hex);
            server.ClientConnected += connected.Add;
            server.ClientDisconnected += disconnected.Add;
            server.StartServerNew("127.0.0.1", port);

            var client = new TcpClientHelper { DataChkType = Enums.ChkType.ModbusTCP, TimeOutSec = 3000 };
            var clientGot = new BlockingCollection<string>();
            client.DataReviced += clientGot.Add;
            bool clientSawDisconnect = false;
            client.ClientDisconnected += id => clientSawDisconnect = true;
            Assert.True(client.Start("localhost", port), client.LastErrorMsg);
            // The id the server gives this client comes through ClientConnected and addresses the
            // server's sends below.
            Assert.True(connected.TryTake(out string id1, 10000));

            try
            {
                // CRC, split over two sends
                byte[] frame = Hex.HexStr2Bytes(Frame("01 03 02 00 01"));
                // The seven-byte CRC frame goes in two sends with a 30 ms gap; the server must
                // join them and reports the packet with the client id before the bar.
                client.SendMsg("", frame.Take(3).ToArray());
                Thread.Sleep(30);
                client.SendMsg("", frame.Skip(3).ToArray());
                Assert.True(serverGot.TryTake(out string got, 10000));
                Assert.Equal(id1 + "|" + Frame("01 03 02 00 01"), got);

                // Char
                server.DataChkType = Enums.ChkType.Char;
                server.SpitString = "0D 0A";
                client.SendMsg("", Hex.HexStr2Bytes("31 0D 0A 32"));
                Assert.True(serverGot.TryTake(out got, 10000));
                Assert.Equal(id1 + "|31 0D 0A", got);

                // Span: the rest is flushed after the gap
                server.DataChkType = Enums.ChkType.Span;
                server.PkgSpan = 100;
                Assert.True(serverGot.TryTake(out got, 10000));
                Assert.Equal(id1 + "|32", got);
                client.SendMsg("", Hex.HexStr2Bytes("05 06 07"));
                Assert.True(serverGot.TryTake(out got, 10000));
                Assert.Equal(id1 + "|05 06 07", got);

                // ModbusTCP: two frames in one receive, then a frame split 6 + 6 over two receives
                string f1 = "00 01 00 00 00 06 01 03 00 00 00 01", f2 = "00 02 00 00 00 06 01 03 00 00 00 02";
                server.SendMsg(id1, Hex.HexStr2Bytes(f1 + " " + f2));
                Assert.True(clientGot.TryTake(out string a, 10000));
                Assert.True(clientGot.TryTake(out string b, 10000));
                // The two packets are compared sorted, so the test does not depend on the order in
                // which they are raised.
                Assert.Equal(new[] { f1, f2 }, new[] { a, b }.OrderBy(s => s));
                string f3 = "00 03 00 00 00 06 01 03 00 00 00 03";
                // Substring(0, 17) is the first six bytes "00 03 00 00 00 06" and Substring(18)
                // the other six, skipping the space between; the 100 ms pause lets them arrive in
                // separate receives.
                server.SendMsg(id1, Hex.HexStr2Bytes(f3.Substring(0, 17)));
                Thread.Sleep(100);
                server.SendMsg(id1, Hex.HexStr2Bytes(f3.Substring(18)));
                Assert.True(clientGot.TryTake(out a, 10000));
                Assert.Equal(f3, a);
                // an exception reply to a read, then the next frame
                string f4 = "00 04 00 00 00 03 01 83 02", f5 = "00 05 00 00 00 06 01 03 00 00 00 05";
                server.SendMsg(id1, Hex.HexStr2Bytes(f4 + " " + f5));
                Assert.True(clientGot.TryTake(out a, 10000));
                Assert.True(clientGot.TryTake(out b, 10000));
                Assert.Equal(new[] { f4, f5 }, new[] { a, b }.OrderBy(s => s));

                // SendMsgSyn by client id and from the client side
                server.DataChkType = Enums.ChkType.CRC;
                // This handler answers the frame starting 00 09 with a CRC frame, which the
                // server, back in CRC mode, returns from SendMsgSyn; the handler stays attached
                // for the rest of the test.
                client.DataReviced += hex => { if (hex.StartsWith("00 09")) client.SendMsg("", Hex.HexStr2Bytes(Frame("01 06 00 01 00 03"))); };
                Assert.Equal(Frame("01 06 00 01 00 03"), server.SendMsgSyn(id1, Hex.HexStr2Bytes("00 09 00 00 00 06 01 03 00 00 00 01")));
                // An unknown client id returns null and sets LastErrorMsg to the
                // disconnected-client message instead of throwing.
                Assert.Null(server.SendMsgSyn("nobody", new byte[] { 1 }));
                Assert.Equal("客户端已断开连接", server.LastErrorMsg);

                // From here the server answers every packet it gets with a Modbus TCP frame, which
                // the client's SendMsgSyn returns as hex.
                server.DataReviced += (id, hex) => server.SendMsg(id, Hex.HexStr2Bytes("00 0A 00 00 00 06 01 03 00 00 00 01"));
                Assert.Equal("00 0A 00 00 00 06 01 03 00 00 00 01", client.SendMsgSyn(Hex.HexStr2Bytes(Frame("01 06 00 01 00 04"))));

                // StopServer on the client drops the connection; the server reports it under the
                // same id, and ReConnect opens a new one.
                client.StopServer();
                Assert.True(disconnected.TryTake(out string gone, 10000));
                Assert.Equal(id1, gone);
                Assert.True(client.ReConnect());
                Assert.True(connected.TryTake(out _, 10000));

                // Start again on the same client: each event and each chunk comes once
                client.StopServer();
                Assert.True(disconnected.TryTake(out _, 10000));
                // Char mode with 0D 0A makes the greeting 33 0D 0A one packet.
                client.DataChkType = Enums.ChkType.Char;
                client.SpitString = "0D 0A";
                // the replies to the two SendMsgSyn calls reach DataReviced too, on worker tasks
                Assert.True(clientGot.TryTake(out _, 10000) && clientGot.TryTake(out _, 10000));
                // the server greets the client from its connect handler
                server.ClientConnected += id => server.SendMsg(id, Hex.HexStr2Bytes("33 0D 0A"));
                Assert.True(client.Start("127.0.0.1", port), client.LastErrorMsg);
                Assert.True(connected.TryTake(out _, 10000));
                Assert.True(clientGot.TryTake(out a, 10000));
                Assert.Equal("33 0D 0A", a);
                // The two SendMsgSyn replies were taken above, so any packet within 500 ms would
                // be a duplicate.
                Assert.False(clientGot.TryTake(out a, 500));
            }
            finally
            {
                // Stopping the server in finally frees the port even when an assertion fails; the
                // client then notices the disconnect by itself, which is polled below rather than
                // checked once.
                server.StopServer();
            }
            Assert.True(Wait.Until(() => clientSawDisconnect));
            client.StopServer();
        }
    }

    public class UdpHelperTests
    {
        [Fact]
        public void UdpPacketsBySenderAndStopFreesThePort()
        {
            int port = Wait.FreePort();
            // The helper strips the AA BB header and then checks the CRC of the rest.
            var udp = new UDPHelper { DataChkType = Enums.ChkType.CRC, FrameStart = "AA BB", TimeOutSec = 3000 };
            var got = new BlockingCollection<string>();
            udp.DataReviced += (ep, hex) => got.Add(ep + "|" + hex);
            Assert.True(udp.StartServer("127.0.0.1", port));
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                string ep = "127.0.0.1:" + ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                var server = new IPEndPoint(IPAddress.Loopback, port);

                byte[] framed = Hex.HexStr2Bytes("AA BB " + Frame("01 03 02 00 07"));
                peer.Send(framed, framed.Length, server);
                Assert.True(got.TryTake(out string packet, 10000));
                Assert.Equal(ep + "|" + Frame("01 03 02 00 07"), packet);

                udp.DataChkType = Enums.ChkType.CallBackChk;
                // This callback accepts any packet ending in 0D, so 41 0D is reported as soon as
                // it arrives.
                udp.CallBackChk += s => s.EndsWith("0D");
                peer.Send(new byte[] { 0x41, 0x0D }, 2, server);
                Assert.True(got.TryTake(out packet, 10000));
                Assert.Equal(ep + "|41 0D", packet);

                udp.DataChkType = Enums.ChkType.Span;
                // The peer thread receives the request, which gives it the helper's address, and
                // answers to that address; SendMsgSyn picks the peer by its "ip:port" string and
                // returns the answer as hex.
                var reply = new Thread(() =>
                {
                    IPEndPoint from = null;
                    peer.Receive(ref from);
                    peer.Send(new byte[] { 9, 8 }, 2, from);
                });
                reply.Start();
                Assert.Equal("09 08", udp.SendMsgSyn(ep, new byte[] { 1 }));
            }
            udp.StopServer();
            // Binding a new socket to the same port succeeds only once the helper's socket is
            // closed, so the bind is retried until then.
            Assert.True(Wait.Until(() =>
            {
                try { new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close(); return true; }
                catch (SocketException) { return false; }
            }));
            // Port -1 is out of range; the one-argument StartServer returns false for it instead
            // of throwing.
            Assert.False(new UDPHelper().StartServer(-1));
        }
    }
}
