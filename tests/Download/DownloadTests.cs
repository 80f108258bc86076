/*
 * Drives the download engine end to end against a local HttpListener server. Each test sets up a
 * Host, which creates the update engine and steps it by hand with FixedUpdate, and a Server, which
 * serves three 300 KB files and can hold one back. Tasks are created and started through
 * IDownloadEngine, and Pump polls GetDownloadInfo between steps until the expected state or
 * counter shows up. The cases cover a held-back then finished transfer, two transfers at once, a
 * second source taking over from a 404, a failing task with its message, and URLs or folders
 * refused up front.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using calrivio.Common;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.Download
{
    public class DownloadTests
    {
        /// <summary>
        /// 300 * 1024 = 307200 bytes, more than the 64 KB first part of /a, so some of /a is really
        /// held back.
        /// </summary>
        private const int Size = 300 * 1024;

        // serves /a, /b, /c (a pattern of their letter) and 404 for anything else; /a sends its
        // first 64 KB, then waits for Gate before the rest
        private sealed class Server : IDisposable
        {
            public readonly string Prefix;
            /// <summary>
            /// Set by the test, or by Dispose, to let the handlers send their remaining bytes and
            /// close.
            /// </summary>
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
            /// <summary>
            /// Written by a handler thread and read by the pumping test thread, hence volatile.
            /// </summary>
            public volatile bool NotFoundSent;
            private readonly HttpListener m_listener = new HttpListener();

            public Server()
            {
                // A TcpListener on port 0 finds a free port number, which is released again so
                // HttpListener can bind that same port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                m_listener.Prefixes.Add(Prefix);
                m_listener.Start();
                // This is the accept loop. Each request gets its own thread, so a held /a does not
                // block /b and /c. GetContext throws once the listener is closed, which ends the
                // loop.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext ctx = m_listener.GetContext();
                            new Thread(() => Answer(ctx)) { IsBackground = true }.Start();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            private void Answer(HttpListenerContext ctx)
            {
                try
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    if (path != "/a" && path != "/b" && path != "/c")
                    {
                        // Unknown paths end as a 404 with no body; NotFoundSent lets a test wait
                        // until the failing source has been answered.
                        ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                        NotFoundSent = true;
                        return;
                    }
                    byte[] body = Body(path[1]);
                    // /a sends 65536 bytes now and the other 241664 after Gate. The other paths
                    // send all 307200 bytes now, but still wait on Gate before closing, so the
                    // first test sets Gate before asking for /b and /c.
                    int head = path == "/a" ? 64 * 1024 : Size;
                    // The full length is announced up front, so nTotalBytes is known while /a is
                    // still held back.
                    ctx.Response.ContentLength64 = Size;
                    ctx.Response.OutputStream.Write(body, 0, head);
                    ctx.Response.OutputStream.Flush();
                    Gate.Wait(20000);
                    ctx.Response.OutputStream.Write(body, head, Size - head);
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                // Setting Gate first frees any handler still waiting, and Close then stops the
                // accept loop.
                Gate.Set();
                m_listener.Close();
            }
        }

        // The program's join, made for each test as TestEnv.Init restarts the tick count the timer
        // axis runs on: CUpdateEngine.Create registers the engine (Api.SetUpdateEngine), makes the
        // timer axis and CHttp, then news the CDownloadEngine and calls Initialize. Its last step,
        // InitEnvironment, throws here (no UpdateScheme.xml in the test folder); had it gone on, it
        // would start the update flows, not under test: their 300 ms timer (id 0) is taken off.
        private sealed class Host : IDisposable
        {
            public readonly CUpdateEngine Engine = new CUpdateEngine();
            /// <summary>
            /// The engine that was registered before this host; Dispose puts it back.
            /// </summary>
            private readonly object m_registered = Api.GetUpdateEngine();
            /// <summary>
            /// The trace backend in place before Create; Dispose restores it if Create replaced it.
            /// </summary>
            private readonly TRACE.CTraceImp m_trace = TRACE.m_cTrace;

            public Host()
            {
                try
                {
                    Engine.Create();
                }
                catch (FileNotFoundException)
                {
                }
                Engine.GetTimerAxis().RemoveTimer(Engine, 0);
            }

            // the host's frame step until done() or 20 s
            public bool Pump(Func<bool> done)
            {
                // The limit uses Api's tick count, the clock that TestEnv.Init restarts.
                int limit = Api.GetTickCount() + 20000;
                while (Api.GetTickCount() < limit)
                {
                    // One engine step per loop, with the condition checked after each step; the 2
                    // ms sleep gives the server threads time to send.
                    Engine.FixedUpdate();
                    if (done())
                    {
                        return true;
                    }
                    Thread.Sleep(2);
                }
                return false;
            }

            public void Dispose()
            {
                ((calrivio.DownloadEngine.CDownloadEngine)Engine.GetDownloadEngine()).Release();
                // Create's trace module took the place of the test backend
                if (TRACE.m_cTrace != m_trace)
                {
                    // Closes the module that Create installed before the saved backend returns.
                    TRACE.m_cTrace.Close();
                    TRACE.m_cTrace = m_trace;
                }
                // Restores the registration so later code sees the engine it had before this host.
                Api.SetUpdateEngine(m_registered);
            }
        }

        private static byte[] Body(char c)
        {
            // Byte i is the letter's code plus i mod 251, wrapped to a byte. For 'a' (97), byte 0
            // is 97 and byte 250 is 347, stored as 91, so a file from the wrong URL or a block at
            // a wrong offset fails the compare.
            return Enumerable.Range(0, Size).Select(i => (byte)(c + i % 251)).ToArray();
        }

        private static string TempDir()
        {
            // The trailing slash lets the tests append file names directly.
            return Directory.CreateTempSubdirectory("dl6").FullName + "/";
        }

        [Fact]
        public void OneFileThenTwoAtOnceAreWrittenWholeWithGrowingCounters()
        {
            TestEnv.Init();
            using Host host = new Host();
            using Server server = new Server();
            IDownloadEngine dl = Help_Update.GetDownloadEngine();
            string dir = TempDir();
            // An empty name takes the file name from the URL, so this task writes dir + "a".
            uint a = dl.CreateHttpDownloadTask(server.Prefix + "a", "", dir);
            Assert.True(dl.StartDownloadTask(a));
            CDownloadInfo info = null;
            // The first 64 KB arrive while the rest is held back, so the pump stops with the task
            // mid-transfer.
            Assert.True(host.Pump(() => (info = dl.GetDownloadInfo(a)).nCompleteBytes > 0));
            // the server holds the rest back: the counters have grown during the transfer, and the
            // size is known from the response's length
            Assert.Equal(DownloadTaskState.enStarted, info.nState);
            Assert.True(info.nCompleteBytes < Size && info.nP2SBytes > 0 && info.nActiveSource == 1);
            Assert.Equal((ulong)Size, info.nTotalBytes);
            server.Gate.Set();
            Assert.True(host.Pump(() => (info = dl.GetDownloadInfo(a)).nState != DownloadTaskState.enStarted));
            Assert.Equal(DownloadTaskState.enFinished, info.nState);
            Assert.True(info.nTotalBytes == Size && info.nCompleteBytes == Size);
            Assert.Equal(Body('a'), File.ReadAllBytes(dir + "a"));

            // b gets an explicit name and c takes "c" from its URL; both run at the same time.
            uint b = dl.CreateHttpDownloadTask(server.Prefix + "b", "b.bin", dir, true);
            uint c = dl.CreateHttpDownloadTask(server.Prefix + "c", "", dir, true);
            Assert.True(dl.StartDownloadTask(b) && dl.StartDownloadTask(c));
            // Waits until neither task is still in the started state.
            Assert.True(host.Pump(() => dl.GetDownloadInfo(b).nState != DownloadTaskState.enStarted
                && dl.GetDownloadInfo(c).nState != DownloadTaskState.enStarted));
            foreach (uint id in new[] { b, c })
            {
                info = dl.GetDownloadInfo(id);
                Assert.Equal(DownloadTaskState.enFinished, info.nState);
                Assert.True(info.nTotalBytes == Size && info.nCompleteBytes == Size);
            }
            Assert.Equal(Body('b'), File.ReadAllBytes(dir + "b.bin"));
            Assert.Equal(Body('c'), File.ReadAllBytes(dir + "c"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AnAddedSourceCarriesTheTaskWhenTheFirstFailsAndTheSameUrlIsRefused()
        {
            TestEnv.Init();
            using Host host = new Host();
            using Server server = new Server();
            IDownloadEngine dl = Help_Update.GetDownloadEngine();
            // a relative folder is under the work dir
            uint id = dl.CreateHttpDownloadTask(server.Prefix + "missing", "a.bin", "dl6test/");
            Assert.True(dl.StartDownloadTask(id));
            // The second source, /a, is the one that can deliver the file.
            Assert.True(dl.AddSourceToTask(id, EMSourceType.enSourceTypeHTTP, server.Prefix + "a", "", 0, 0));
            // CResourceManager holds each ID (the URL) once; an unknown task takes none
            Assert.False(dl.AddSourceToTask(id, EMSourceType.enSourceTypeHTTP, server.Prefix + "a", "", 0, 0));
            // The task's own first URL is an ID already held as well, so it is refused too.
            Assert.False(dl.AddSourceToTask(id, EMSourceType.enSourceTypeHTTP, server.Prefix + "missing", "", 0, 0));
            // id + 1 names no task here.
            Assert.False(dl.AddSourceToTask(id + 1, EMSourceType.enSourceTypeHTTP, server.Prefix + "b", "", 0, 0));
            CDownloadInfo info = null;
            // Waits until the 404 has been sent and the task has either data or a final state;
            // info is assigned only once NotFoundSent is true.
            Assert.True(host.Pump(() => server.NotFoundSent && ((info = dl.GetDownloadInfo(id)).nCompleteBytes > 0
                || info.nState != DownloadTaskState.enStarted)));
            // the 404 of the first source does not fail the task while the second still brings data
            int until = Api.GetTickCount() + 300;
            // Pumps for up to 300 ms more, so a failure caused by the 404 would have time to show.
            host.Pump(() => dl.GetDownloadInfo(id).nState != DownloadTaskState.enStarted || Api.GetTickCount() > until);
            Assert.Equal(DownloadTaskState.enStarted, dl.GetDownloadInfo(id).nState);
            server.Gate.Set();
            Assert.True(host.Pump(() => (info = dl.GetDownloadInfo(id)).nState != DownloadTaskState.enStarted));
            Assert.Equal(DownloadTaskState.enFinished, info.nState);
            // Both sources are counted, the failed one included.
            Assert.Equal(2, info.nTotalSource);
            // The relative folder ended up under the work folder.
            Assert.Equal(Body('a'), File.ReadAllBytes(Api.GetWorkDir() + "dl6test/a.bin"));
            Directory.Delete(Api.GetWorkDir() + "dl6test", true);
        }

        [Fact]
        public void NotFoundFailsWithAMessageAndDeletingIsHarmless()
        {
            TestEnv.Init();
            using Host host = new Host();
            using Server server = new Server();
            IDownloadEngine dl = Help_Update.GetDownloadEngine();
            string dir = TempDir();
            uint id = dl.CreateHttpDownloadTask(server.Prefix + "missing", "", dir);
            // Before Start, the task reports enCreated.
            Assert.Equal(DownloadTaskState.enCreated, dl.GetDownloadInfo(id).nState);
            Assert.True(dl.StartDownloadTask(id));
            CDownloadInfo info = null;
            Assert.True(host.Pump(() => (info = dl.GetDownloadInfo(id)).nState != DownloadTaskState.enStarted));
            Assert.Equal(DownloadTaskState.enFailed, info.nState);
            // The message names the failed URL's path.
            Assert.Contains("missing", info.szErrorMsg);
            dl.DeleteDownloadTask(id);
            // Deleting twice, and deleting an unknown id, must not throw.
            dl.DeleteDownloadTask(id);
            dl.DeleteDownloadTask(uint.MaxValue);
            Assert.Null(dl.GetDownloadInfo(id));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RefusedUrlsGiveMaxValueAndAFailedStartKeepsTheReason()
        {
            TestEnv.Init();
            using Host host = new Host();
            IDownloadEngine dl = Help_Update.GetDownloadEngine();
            string dir = TempDir();
            // Only http URLs with a file name are taken: the ftp scheme and a URL ending in '/'
            // both give uint.MaxValue.
            Assert.Equal(uint.MaxValue, dl.CreateHttpDownloadTask("ftp://127.0.0.1/a", "", dir));
            Assert.Equal(uint.MaxValue, dl.CreateHttpDownloadTask("http://127.0.0.1/dir/", "", dir));
            // no folder can be made under a file; the download flow reads szErrorMsg right after
            File.WriteAllText(dir + "file", "");
            // The task is created; the folder under a file only fails at Start.
            uint id = dl.CreateHttpDownloadTask("http://127.0.0.1/a", "", dir + "file/sub");
            Assert.False(dl.StartDownloadTask(id));
            CDownloadInfo info = dl.GetDownloadInfo(id);
            Assert.Equal(DownloadTaskState.enFailed, info.nState);
            // The reason is stored in szErrorMsg even though the task never transferred anything.
            Assert.False(string.IsNullOrEmpty(info.szErrorMsg));
            Directory.Delete(dir, true);
        }
    }
}
