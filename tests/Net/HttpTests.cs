/*
 * Runs CHttp and CHTTPWebRequest against a local HttpListener that serves two fixed 1 MiB bodies
 * and returns 404 for any other path. A Handler collects streamed chunks into a buffer, records
 * each final callback and signals an event, so the test thread can wait with a 20-second limit.
 * The tests check that a whole body streams in and ends in one response, that two concurrent
 * requests keep their bodies apart, and that a 404 ends in exactly one error even after the
 * inactivity timer ticks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace calrivio.Tests.Net
{
    public class HttpTests
    {
        /// <summary>
        /// Chunks from OnDataStream build m_body; OnResponse and OnError each log one entry under a
        /// lock, because callbacks can run on pool threads, and each releases m_done.
        /// </summary>
        private class Handler : HTTP_Response_Handler
        {
            public MemoryStream m_body = new MemoryStream();
            public List<string> m_calls = new List<string>();
            public ManualResetEventSlim m_done = new ManualResetEventSlim();

            public bool OnDataStream(byte[] pData, uint dwLen, float fProgress, string url)
            {
                m_body.Write(pData, 0, (int)dwLen);
                return true;
            }

            public void OnResponse(byte[] pContent, uint dwLen, string url)
            {
                lock (m_calls) m_calls.Add("response " + dwLen);
                m_done.Set();
            }

            public void OnError(uint dwError, string url)
            {
                lock (m_calls) m_calls.Add("error " + dwError);
                m_done.Set();
            }

            public void OnLocation(string new_url, string url)
            {
            }
        }

        // serves /a and /b (bodies of their letter's pattern) and 404 for anything else
        private static HttpListener Serve(out string prefix)
        {
            // Binding to port 0 lets the system choose a free port; the probe is stopped at once
            // so HttpListener can take that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until the next request arrives. Once the listener is
                        // disposed at the end of a test it throws, and the empty catch ends the
                        // loop. Each request gets its own thread, so two downloads are served at
                        // the same time.
                        HttpListenerContext ctx = listener.GetContext();
                        new Thread(() =>
                        {
                            string path = ctx.Request.Url.AbsolutePath;
                            if (path == "/a" || path == "/b")
                            {
                                byte[] body = Body(path[1]);
                                ctx.Response.ContentLength64 = body.Length;
                                ctx.Response.OutputStream.Write(body, 0, body.Length);
                            }
                            else
                            {
                                ctx.Response.StatusCode = 404;
                            }
                            ctx.Response.Close();
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static byte[] Body(char c)
        {
            // 1,048,576 bytes, where byte i is (c + i % 251) cut to 8 bits. For 'a' (97), byte 158
            // is 255 and byte 159 wraps to 0. The 'b' body differs from the 'a' body by 1 at every
            // position, so a swapped or mixed body fails the comparison.
            return Enumerable.Range(0, 1024 * 1024).Select(i => (byte)(c + i % 251)).ToArray();
        }

        [Fact]
        public void GetStreamsTheWholeBodyAndEndsWithOneResponse()
        {
            TestEnv.Init();
            string prefix;
            using HttpListener listener = Serve(out prefix);
            Handler handler = new Handler();
            Assert.True(Singleton<CHttp>.Instance.Request(EMHTTP_METHOD.EMHTTP_GET, prefix + "a", handler));
            Assert.True(handler.m_done.Wait(20000));
            // The body arrives only through OnDataStream; the single final call reports length 0.
            Assert.Equal(new[] { "response 0" }, handler.m_calls);
            Assert.Equal(Body('a'), handler.m_body.ToArray());
        }

        [Fact]
        public void TwoRequestsAtOnceEachGetTheirOwnBody()
        {
            TestEnv.Init();
            string prefix;
            using HttpListener listener = Serve(out prefix);
            Handler a = new Handler(), b = new Handler();
            ThreadPool.SetMinThreads(8, 8);     // pool threads enough for the callbacks of both to run at once
            Assert.True(Singleton<CHttp>.Instance.Request(EMHTTP_METHOD.EMHTTP_GET, prefix + "a", a));
            Assert.True(Singleton<CHttp>.Instance.Request(EMHTTP_METHOD.EMHTTP_GET, prefix + "b", b));
            Assert.True(a.m_done.Wait(20000) && b.m_done.Wait(20000));
            Assert.Equal(Body('a'), a.m_body.ToArray());
            Assert.Equal(Body('b'), b.m_body.ToArray());
        }

        [Fact]
        public void NotFoundEndsWithOneErrorAndTheTimeoutReportsNoSecond()
        {
            TestEnv.Init();
            string prefix;
            using HttpListener listener = Serve(out prefix);
            Handler handler = new Handler();
            // A CHTTPWebRequest is built directly so its private CheckTimeOut can be invoked by
            // reflection.
            CHTTPWebRequest request = new CHTTPWebRequest();
            Assert.True(request.Request(EMHTTP_METHOD.EMHTTP_GET, prefix + "missing", handler));
            Assert.True(handler.m_done.Wait(20000));
            // The pause lets any late second callback land before the log is checked.
            Thread.Sleep(200);
            // the 21 one-second ticks of the inactivity timer, without waiting for them
            MethodInfo tick = typeof(CHTTPWebRequest).GetMethod("CheckTimeOut", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 21; i++)
            {
                // CheckTimeOut takes one state argument, passed here as null.
                tick.Invoke(request, new object[] { null });
            }
            Assert.Equal(new[] { "error 0" }, handler.m_calls);
            // A method value of EMHTTP_METHOD_MAX is refused with false.
            Assert.False(Singleton<CHttp>.Instance.Request(EMHTTP_METHOD.EMHTTP_METHOD_MAX, prefix + "a", handler));
        }
    }
}
