/*
 * Gives each package test a unique temporary folder and swaps in a fresh update engine, which
 * Dispose puts back. Between those calls, tests build deterministic data, read entries back in
 * full, and drive coroutines to completion through CoroutineManager frame updates.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.Pkg
{
    /// <summary>
    /// What the package tests share: a scratch folder, test data, a coroutine pump as the host runs
    /// it, and the update engine that compressed entries ask for the frame rate.
    /// </summary>
    internal sealed class PkgEnv : IDisposable
    {
        public readonly string m_dir;
        private readonly object m_oldEngine;

        public PkgEnv()
        {
            TestEnv.Init();
            // The trailing slash lets P join names by plain concatenation.
            m_dir = Path.Combine(Path.GetTempPath(), "calrivio_pkg_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(m_dir);
            // Saved so Dispose can restore whatever engine was installed before this test.
            m_oldEngine = Api.GetUpdateEngine();
            Api.SetUpdateEngine(new calrivio.UpdateEngine.CUpdateEngine());
        }

        public void Dispose()
        {
            Api.SetUpdateEngine(m_oldEngine);
            // Only IOException is swallowed, so a folder that can't be deleted doesn't fail the
            // test; other exceptions still propagate.
            try { Directory.Delete(m_dir, true); } catch (IOException) { }
        }

        public string P(string name)
        {
            return m_dir + name;
        }

        /// <summary>
        /// Compressible bytes that differ per seed.
        /// </summary>
        public static byte[] Data(int seed, int size = 3000)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; sb.Length < size; i++)
            {
                sb.Append("line ").Append(seed).Append(' ').Append(i % 17).Append('\n');
            }
            return Encoding.ASCII.GetBytes(sb.ToString(0, size));
        }

        public static MemoryStream Buffer(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // Write leaves Position at data.Length, so readers must rewind first.
            ms.Write(data, 0, data.Length);
            return ms;
        }

        public static byte[] Read(IPkgOperation pkg, string name)
        {
            CStream s = pkg.OpenStream(name);
            Assert.NotNull(s);
            Assert.True(s.Open(), name);
            byte[] buf = new byte[s.Length];
            // An empty entry skips Read; otherwise one Read call must return the whole length.
            Assert.Equal((int)s.Length, buf.Length == 0 ? 0 : s.Read(buf, 0, buf.Length));
            s.Release();
            return buf;
        }

        /// <summary>
        /// Runs a coroutine as the host does, one CoroutineManager.Update() per frame.
        /// </summary>
        public static void Run(IEnumerator routine)
        {
            bool done = false;
            CoroutineManager.Instance.Start(Wrap(routine, () => done = true));
            // Twenty-second wall-clock limit; the assert below fails if the routine hasn't
            // finished by then.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done && DateTime.Now < end)
            {
                CoroutineManager.Instance.Update();
                Thread.Sleep(1);
            }
            Assert.True(done);
        }

        private static IEnumerator Wrap(IEnumerator routine, Action end)
        {
            yield return new WaitForIEnumerator(routine);
            end();
        }
    }
}
