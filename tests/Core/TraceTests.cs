/*
 * Tests CTraceModule's two outputs. The first test writes through each TRACE level to an HTML log
 * and releases the module. It then checks each level's colour, the closing tag, and that an
 * earlier log of the same name was renamed with an "old" prefix. The second test attaches a socket
 * listener to a local TCP server and reads one length-prefixed frame from it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace calrivio.Tests.Core
{
    public class TraceTests
    {
        [Fact]
        public void HtmlLogHoldsEveryLineAfterReleaseAndRotatesTheEarlierLog()
        {
            TestEnv.Init();
            string dir = Api.GetApplicationUserPath();
            Directory.CreateDirectory(dir);
            // Create is expected to move this content to oldtrace_test.html before it writes the
            // new log.
            File.WriteAllText(dir + "trace_test.html", "earlier log");

            CTraceModule module = new CTraceModule();
            Assert.True(module.Create("trace_test.html"));
            TRACE.TraceLn("line trace");
            TRACE.EmphasisLn("line emphasis");
            TRACE.WarningLn("line warning");
            TRACE.ErrorLn("line error");
            TRACE.DebugLog("line debug");
            // The log only ends with </html> after Release, so the file is read after that call.
            module.Release();

            string log = File.ReadAllText(dir + "trace_test.html");
            // TraceLn is black; the emphasis, warning, error and debug lines are blue, magenta,
            // red and orange. Each message follows " :", and a trace line closes with </font><br>.
            Assert.Contains("<font color=\"#000000\">", log);
            Assert.Contains(" :line trace</font><br>", log);
            Assert.Contains("#0000FF\">", log);
            Assert.Contains(" :line emphasis", log);
            Assert.Contains("#FF00FF\">", log);
            Assert.Contains(" :line warning", log);
            Assert.Contains("#FF0000\">", log);
            Assert.Contains(" :line error", log);
            Assert.Contains("#FF8000\">", log);
            Assert.Contains(" :line debug", log);
            Assert.EndsWith("</html>", log);
            Assert.Equal("earlier log", File.ReadAllText(dir + "oldtrace_test.html"));
        }

        [Fact]
        public void SocketListenerSendsFramesAtItsLevelToTheCollector()
        {
            TestEnv.Init();
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;

            CTraceModule module = new CTraceModule();
            module.Create("trace_socket.html");
            module.AddSocketTraceListener("127.0.0.1", (ushort)port);
            // Blocks until the listener has connected; the receive timeout below keeps a missing
            // frame from hanging the reads.
            using (TcpClient peer = server.AcceptTcpClient())
            {
                peer.ReceiveTimeout = 5000;
                TRACE.TraceLn("below the level");
                TRACE.DebugLog("to collector");
                NetworkStream stream = peer.GetStream();
                byte[] head = ReadExactly(stream, 3);
                // A frame is a two-byte length, a level byte and the UTF-8 text. The length counts
                // the level byte, so len - 1 text bytes follow.
                int len = BitConverter.ToUInt16(head, 0);
                byte[] text = ReadExactly(stream, len - 1);
                // The first frame read is the DebugLog one, so TraceLn, below the listener's
                // level, sent nothing; DebugLog arrives with level Info.
                Assert.Equal((byte)EMTraceLevel.Info, head[2]);
                Assert.EndsWith(" to collector", Encoding.UTF8.GetString(text));
            }
            module.RemoveSocketTraceListener();
            module.Release();

            // A message traced after Close is dropped.
            SocketTraceListener closed = new SocketTraceListener("127.0.0.1", (ushort)port);
            Assert.True(closed.create(EMTraceLevel.Info));
            closed.Close();
            // The test passes as long as this call does not throw on the closed listener.
            closed.onTrace(DateTime.Now, "after close", EMTraceLevel.Info);
            server.Stop();
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            // Read may return fewer bytes than asked, so it loops; a return of 0 means the peer
            // closed before the frame was complete, and the test fails.
            byte[] data = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(data, got, count - got);
                Assert.True(n > 0);
                got += n;
            }
            return data;
        }
    }
}
