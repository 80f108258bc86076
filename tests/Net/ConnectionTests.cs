/*
 * Runs CConnectionManager connections against a loopback TcpListener that plays the server,
 * covering frames split across reads, the packed and keyed format of sent frames, unpacked raw
 * receives, refused connects and the manager's connection limit. Events are delivered only through
 * manager.DispatchNetwork, which Pump calls repeatedly, and NetSink records what arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace calrivio.Tests.Net
{
    public class ConnectionTests
    {
        private class NetSink : IConnectionEventHandler
        {
            public List<string> m_events = new List<string>();
            public List<byte[]> m_recv = new List<byte[]>();
            /// <summary>
            /// Running total of the lengths reported by OnSendFinish, compared against the bytes
            /// sent.
            /// </summary>
            public int m_sent;
            /// <summary>
            /// -1 means no receive time has been reported yet.
            /// </summary>
            public int m_lastRecvTick = -1;

            public void OnSendFinish(IConnection conn, int nLen) { m_sent += nLen; }
            public void OnError(IConnection conn, EMNetErrorCode error, string strErr) { m_events.Add("error " + error); }
            public void OnClose(IConnection conn) { m_events.Add("close"); }
            public void OnConnected(IConnection conn) { m_events.Add("connected"); }
            public void OnRecv(IConnection conn, byte[] data) { m_recv.Add(data); }
            public void SetLastRecvTime(int nTick) { m_lastRecvTick = nTick; }
        }

        // what the host does each frame, until the condition holds
        private static void Pump(IConnectionManager manager, Func<bool> done)
        {
            // A 10 s deadline, with a 5 ms sleep between dispatches.
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < limit)
            {
                manager.DispatchNetwork();
                Thread.Sleep(5);
            }
            Assert.True(done());
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            stream.ReadTimeout = 10000;
            // ReadExactly throws if the stream ends early or nothing arrives within the 10 s
            // timeout.
            stream.ReadExactly(buf, 0, count);
            return buf;
        }

        [Fact]
        public void FramesArriveWholeAndInOrderAndSentFramesCarryLengthFlagAndKey()
        {
            TestEnv.Init();
            // Port 0 lets the system pick a free port, which is then read back.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            IConnectionManager manager = CConnectionManager.Create();
            NetSink sink = new NetSink();
            IConnection conn = manager.NewConnection(sink);
            Assert.True(conn.Connect("127.0.0.1", port));
            using TcpClient server = listener.AcceptTcpClient();
            // Only one client is accepted, so the listener stops at once.
            listener.Stop();
            NetworkStream stream = server.GetStream();
            Pump(manager, () => sink.m_events.Contains("connected"));

            // the server frames a raw and an LZO-compressed payload the way LZOPacker packs them
            byte[] big = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("calrivio frame ", 300)));
            List<CPacketSend> list = new List<CPacketSend> { new CPacketSend(new byte[] { 10, 11, 12 }), new CPacketSend(big), new CPacketSend(new byte[] { 13, 14 }) };
            MemoryStream ms = new MemoryStream();
            List<CPacketSend> packed = new List<CPacketSend>();
            // Pack returns the number of bytes written to ms, as the next assert checks.
            int n = new LZOPacker().Pack(ref list, ref ms, ref packed);
            byte[] wire = ms.ToArray();
            Assert.Equal(wire.Length, n);
            // The first frame is a 2-byte length plus 3 payload bytes, so offset 5 is the second
            // frame's length word, whose top bits 01 mark the compressed payload.
            Assert.Equal(0x4000, BitConverter.ToUInt16(wire, 5) & 0xC000);
            Assert.True(wire.Length < big.Length);
            // in pieces that split a header and a payload
            foreach (int[] piece in new[] { new[] { 0, 1 }, new[] { 1, 10 }, new[] { 11, wire.Length - 11 } })
            {
                stream.Write(wire, piece[0], piece[1]);
                stream.Flush();
                Thread.Sleep(50);
            }
            Pump(manager, () => sink.m_recv.Count == 3);
            Assert.Equal(new byte[] { 10, 11, 12 }, sink.m_recv[0]);
            Assert.Equal(big, sink.m_recv[1]);
            Assert.Equal(new byte[] { 13, 14 }, sink.m_recv[2]);
            Assert.True(sink.m_lastRecvTick >= 0);

            byte[] first = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
            byte[] second = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            // The null entry is skipped, so only two packets are sent, each with a 2-byte length:
            // 2 + 10 + 2 + 3000.
            List<CPacketSend> sendList = new List<CPacketSend> { new CPacketSend(first), null, new CPacketSend(second) };
            MemoryStream sendStream = new MemoryStream();
            List<CPacketSend> sending = new List<CPacketSend>();
            int len = conn.PackData(ref sendList, ref sendStream, ref sending);
            Assert.Equal(2 + 10 + 2 + 3000, len);
            Assert.Equal(2, sending.Count);
            Assert.True(conn.SendData(sendStream.ToArray(), (ushort)len));
            byte[] got = ReadExactly(stream, len);
            // Waits until OnSendFinish has reported every sent byte.
            Pump(manager, () => sink.m_sent == len);

            // LZOExPacker: length | 0x8000, each byte encode_buf[b] ^ key byte; the key moves on after each frame
            byte[] table = (byte[])typeof(LZOExPacker).GetField("encode_buf", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(10 | 0x8000, BitConverter.ToUInt16(got, 0));
            Assert.Equal(3000 | 0x8000, BitConverter.ToUInt16(got, 12));
            // One four-byte key per frame, cycled by i & 3; the second frame's different key shows
            // that the key changes between frames.
            byte[][] keys = { new byte[] { 0x13, 0x0B, 0x10, 0x00 }, new byte[] { 0x6D, 0x61, 0x10, 0x00 } };
            for (int i = 0; i < first.Length; i++)
            {
                Assert.Equal((byte)(table[first[i]] ^ keys[0][i & 3]), got[2 + i]);
            }
            for (int i = 0; i < second.Length; i++)
            {
                Assert.Equal((byte)(table[second[i]] ^ keys[1][i & 3]), got[14 + i]);
            }

            server.Close();
            // Closing from the server side gives "close" with no error event.
            Pump(manager, () => sink.m_events.Contains("close"));
            Assert.Equal(new[] { "connected", "close" }, sink.m_events);
            conn.Release();
        }

        [Fact]
        public void UnpackedReceivesHandOnEveryByteInPiecesOfTheMaximumSize()
        {
            TestEnv.Init();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            IConnectionManager manager = CConnectionManager.Create();
            NetSink sink = new NetSink();
            // false opens the connection without framing, so received bytes are handed on as they
            // arrive.
            IConnection conn = manager.NewConnection(sink, false);
            Assert.True(conn.Connect("127.0.0.1", port));
            using TcpClient server = listener.AcceptTcpClient();
            listener.Stop();
            Pump(manager, () => sink.m_events.Contains("connected"));

            byte[] data = Enumerable.Range(0, 40000).Select(i => (byte)(i * 13)).ToArray();
            server.GetStream().Write(data, 0, data.Length);
            Pump(manager, () => sink.m_recv.Sum(r => r.Length) == data.Length);
            Assert.Equal(data, sink.m_recv.SelectMany(r => r).ToArray());
            // 40000 bytes arrive in several pieces, none larger than MAX_NET_PACKAGE_SIZE.
            Assert.All(sink.m_recv, r => Assert.True(r.Length <= CConnection.MAX_NET_PACKAGE_SIZE));
            conn.Release();
        }

        [Fact]
        public void RefusedConnectReachesOnErrorAndTheManagerHoldsTwoConnections()
        {
            TestEnv.Init();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener leaves the port closed, so the connect is refused.
            listener.Stop();
            IConnectionManager manager = CConnectionManager.Create();
            NetSink sink = new NetSink();
            IConnection conn = manager.NewConnection(sink);
            // A null handler gets no connection.
            Assert.Null(manager.NewConnection(null));
            Assert.NotNull(manager.NewConnection(new NetSink()));
            // With two connections already held, a third is refused.
            Assert.Null(manager.NewConnection(new NetSink()));
            Assert.True(conn.Connect("127.0.0.1", port));
            Pump(manager, () => sink.m_events.Count > 0);
            Assert.Equal(new[] { "error NetErrorCode_ConnectError" }, sink.m_events);
            conn.Release();
            // Releasing conn frees a slot for a new connection.
            Assert.NotNull(manager.NewConnection(new NetSink()));
        }
    }
}
