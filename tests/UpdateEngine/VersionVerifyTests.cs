/*
 * Checks CVersionVerify against version info served over HTTP by a local listener and read from a
 * local file. Answers arrive through a handler that records each callback as text and signals an
 * event, so a test can wait for a result that may come on another thread. The last test compares
 * the reported file version with the one .NET reads from the same assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.UpdateEngine
{
    public class VersionVerifyTests
    {
        /// <summary>
        /// Records each callback as a line such as "match 5" or "failed 6 &lt;url&gt;", which lets
        /// the tests compare every answer with a single array.
        /// </summary>
        private class Handler : IVersionVerifyHandler
        {
            public List<string> m_calls = new List<string>();
            public ManualResetEventSlim m_done = new ManualResetEventSlim();

            public void onVersionMatch(int nVersion) { Add("match " + nVersion); }
            public void onVersionNotMatch(int nVersion, string szErrInfo) { Add("not match " + nVersion); }
            public void onVersionMatchFailed(int nVersion, string szErrInfo) { Add("failed " + nVersion + " " + szErrInfo); }

            private void Add(string call)
            {
                // The list is locked because callbacks and the reading test thread can run at the
                // same time.
                lock (m_calls) m_calls.Add(call);
                m_done.Set();
            }

            public string[] Wait()
            {
                Assert.True(m_done.Wait(20000));
                // The extra 100 ms lets any further callback arrive, so a repeated answer would
                // show in the array.
                Thread.Sleep(100);
                lock (m_calls) return m_calls.ToArray();
            }
        }

        private const string INFO = "<version_info><version ver=\"5\"/></version_info>";

        // serves INFO at /versioninfo.xml, 404 elsewhere
        private static HttpListener Serve(out string prefix)
        {
            // Port 0 lets the OS choose a free port. The probe is stopped so the HttpListener can
            // take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // The loop ends when the listener is disposed by the test's using: GetContext
                    // then throws, and the catch lets the thread finish.
                    while (true)
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(INFO);
                        if (ctx.Request.Url.AbsolutePath == "/versioninfo.xml")
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        else
                            ctx.Response.StatusCode = 404;
                        ctx.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void VerifyAgainstServedVersionInfoAnswersTheHandler()
        {
            TestEnv.Init();
            using HttpListener listener = Serve(out string prefix);
            Handler handler = new Handler();
            // The requested version 5 equals the ver in INFO, so the only answer is a match.
            CVersionVerify.CreateVersionVerify().VerifyVersion(5, prefix + "versioninfo.xml", handler);
            Assert.Equal(new[] { "match 5" }, handler.Wait());
        }

        [Fact]
        public void AVersionInfoThatCannotBeHadAnswersFailed()
        {
            TestEnv.Init();
            using HttpListener listener = Serve(out string prefix);
            Handler handler = new Handler();
            IVersionVerify verify = CVersionVerify.CreateVersionVerify();
            verify.VerifyVersion(6, prefix + "missing.xml", handler);
            // A 404 is reported as failed, with the requested URL as the error info.
            Assert.Equal(new[] { "failed 6 " + prefix + "missing.xml" }, handler.Wait());

            // a version info that is no URL is a local XML file
            string file = Path.Combine(Path.GetTempPath(), "ue7_versioninfo.xml");
            File.WriteAllText(file, INFO);
            Handler local = new Handler();
            // No Wait is used here: m_calls is read directly, so each local check must have
            // answered before VerifyVersion returned. The file is deleted between the two calls,
            // which is why the second check fails.
            verify.VerifyVersion(7, file, local);
            File.Delete(file);
            verify.VerifyVersion(8, file, local);
            Assert.Equal(new[] { "match 7", "failed 8 " + file }, local.m_calls);
        }

        [Fact]
        public void GetFileVersionAnswersTheVersionOfAFile()
        {
            string path = typeof(CVersionVerify).Assembly.Location;
            // The assembly's own location gives a file that always exists and has a version to
            // compare.
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion, ((CVersionVerify)CVersionVerify.CreateVersionVerify()).GetFileVersion(path));
        }
    }
}
