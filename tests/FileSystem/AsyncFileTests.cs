using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.FileSystem
{
    /// <summary>
    /// Async file IO, whole-file loads, the virtual file system and the decode thread, with the
    /// completions pumped by the host's frame step (CallbackDispatcher.DispatchCallback).
    /// </summary>
    public class AsyncFileTests : IDisposable
    {
        private string m_dir = NewDir();
        private static string s_text = string.Concat(Enumerable.Repeat("a line of the test text\n", 120));

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "calrivio_fs_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The host's frame step, until done or a 10 s deadline.</summary>
        private static void Pump(Func<bool> done)
        {
            int limit = Environment.TickCount + 10000;
            while (!done() && Environment.TickCount < limit)
            {
                Singleton<CallbackDispatcher>.Instance.DispatchCallback(10);
                Thread.Sleep(1);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>Every handler and sink at once: logs what arrives, with the bytes.</summary>
        private class Sink : IAsyncFileHandler, IAsyncStreamSink, IMicroClientSink
        {
            public List<string> m_log = new List<string>();
            public List<byte[]> m_data = new List<byte[]>();
            public int m_thread;

            private void Got(string what, byte[] data)
            {
                m_log.Add(what);
                m_data.Add(data);
                m_thread = Environment.CurrentManagedThreadId;
            }

            public void HandleReadSuccess(IAsyncFile file, ulong pos, byte[] data, int len, object userdata)
            {
                Got("read " + pos + " " + len + " " + userdata, data);
            }

            public void HandleWriteSuccess(IAsyncFile file, ulong pos, int len, object userdata)
            {
                Got("write " + pos + " " + len + " " + userdata, null);
            }

            public void HandleReadFailed(IAsyncFile file, uint err, ulong pos, int expect_bytes, object userdata)
            {
                Got("readfail " + userdata, null);
            }

            public void HandleWriteFailed(IAsyncFile file, uint err, ulong pos, int len, object userdata)
            {
                Got("writefail " + userdata, null);
            }

            public void OnRequest(CStream stream, object userdata)
            {
                byte[] b = null;
                if (stream != null)
                {
                    b = new byte[stream.Length];
                    Assert.Equal(b.Length, stream.Read(b, 0, b.Length));
                }
                Got("request " + userdata, b);
            }

            public void OnDecode(CStream stream, object userdata)
            {
                Got("decode " + userdata, null);
            }

            public void OnGetFileData(string name, byte[] data, uint userdata_1, uint userdata_2)
            {
                Got(name + " " + userdata_1 + " " + userdata_2, data);
            }

            public string Text(int i)
            {
                return m_data[i] == null ? null : Encoding.UTF8.GetString(m_data[i]);
            }
        }

        [Fact]
        public void WritesAndReadsAtTheirPositionsWithCompletionsOnTheMainThread()
        {
            TestEnv.Init();
            Assert.True(AsynIoFrame.Initialize());
            Sink h = new Sink();
            IAsyncFile file = AsynIoFrame.CreateAsyncFile();
            Assert.True(file.Open(m_dir + "a.bin", EMOpenMode.READ | EMOpenMode.WRITE, h));
            Assert.True(file.Write(0, Encoding.ASCII.GetBytes("0123456789"), 10, "w1"));
            Pump(() => h.m_log.Count == 1);
            Assert.True(file.Write(4, Encoding.ASCII.GetBytes("abc"), 3, "w2"));
            Pump(() => h.m_log.Count == 2);
            Assert.Equal(10UL, file.Size());
            Assert.True(file.Read(2, 6, "r1"));
            Pump(() => h.m_log.Count == 3);
            Assert.Equal("23abc7", h.Text(2));
            Assert.Equal(Environment.CurrentManagedThreadId, h.m_thread);
            // the file stays open after a read; reading past the end fails
            Assert.True(file.Read(0, 2, "r2"));
            Pump(() => h.m_log.Count == 4);
            Assert.True(file.Read(8, 5, "r3"));
            Pump(() => h.m_log.Count == 5);
            Assert.Equal(new[] { "write 0 10 w1", "write 4 3 w2", "read 2 6 r1", "read 0 2 r2", "readfail r3" }, h.m_log);
            file.Release();

            IAsyncFile missing = AsynIoFrame.CreateAsyncFile();
            Assert.True(missing.Open(m_dir + "missing.bin", EMOpenMode.READ, h));
            Assert.True(missing.Read(0, 4, 9));
            Pump(() => h.m_log.Count == 6);
            Assert.Equal("readfail 9", h.m_log[5]);
            missing.Release();
        }

        /// <summary>A package holding the given entries, made and reopened by PkgOperation.</summary>
        private static PkgOperation MakePackage(string file, EMCryptType crypt, EMCompressType comp, params string[] nameData)
        {
            PkgOperation pkg = new PkgOperation();
            Assert.True(pkg.CreatePackage("", file, crypt, comp));
            for (int i = 0; i < nameData.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(nameData[i + 1]);
                MemoryStream ms = new MemoryStream();
                ms.Write(data, 0, data.Length);
                Assert.True(pkg.AddStream(nameData[i], ms, (uint)data.Length, true, false));
            }
            Assert.True(pkg.FlushPackage());
            pkg.ClosePackage();
            Assert.True(pkg.OpenPackage(file));
            return pkg;
        }

        [Fact]
        public void RequestHandsTheWholeFileAndTheDecodedEncodedFileToTheSink()
        {
            TestEnv.Init();
            AsynIoFrame.Initialize();
            File.WriteAllText(m_dir + "raw.txt", s_text);
            PkgOperation pkg = MakePackage(m_dir + "p.mpk", EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType.COMP_TYPE_EMPTY, "enc.txt", s_text);
            CStream entry = pkg.OpenStream("enc.txt");
            Assert.True(entry.Open());
            // XOR (4) and LZMA (1)
            Assert.True(entry.Save(m_dir, "enc.bin", 0x4100));
            pkg.ClosePackage();
            byte[] enc = File.ReadAllBytes(m_dir + "enc.bin");
            Assert.Equal(0x4100u, BitConverter.ToUInt32(enc, 12));
            Assert.True(enc.Length < s_text.Length / 2);

            Sink sink = new Sink();
            Assert.True(new CAsyncFileStream(m_dir + "raw.txt").Request(sink, 3));
            Pump(() => sink.m_log.Count == 1);
            Assert.True(new CAsyncEncodeFileStream(m_dir + "enc.bin").Request(sink, 5));
            Pump(() => sink.m_log.Count == 3);
            Assert.Equal(new[] { "request 3", "decode 5", "request 5" }, sink.m_log);
            Assert.Equal(s_text, sink.Text(0));
            Assert.Equal(s_text, sink.Text(2));
        }

        [Fact]
        public void FileEngineLooksInPackagesFirstThenOnDisk()
        {
            TestEnv.Init();
            AsynIoFrame.Initialize();
            File.WriteAllText(m_dir + "a.txt", "disk a");
            File.WriteAllText(m_dir + "c.txt", "disk c");
            PkgOperation pkg = MakePackage(m_dir + "p.mpk", EMCryptType.CRYPT_TYPE_DEFAULT, EMCompressType.COMP_TYPE_BZIP2,
                "a.txt", s_text, "b.txt", "pkg b");
            Assert.Equal(0x4200u, pkg.GetStreamInfo("a.txt").flags & 0xFF00);
            pkg.ClosePackage();
            MakePackage(m_dir + "m.mpk", EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType.COMP_TYPE_EMPTY, "m.txt", "mem m").ClosePackage();

            CFileEngine.Close();
            CFileEngine fe = CFileEngine.GetFileEngine();
            try
            {
                Assert.NotNull(fe.AddFindPath(m_dir + "p.mpk"));
                Assert.NotNull(fe.AddFindPath(m_dir));
                Assert.NotNull(fe.AddMemoryPkg(File.ReadAllBytes(m_dir + "m.mpk")));
                Assert.True(fe.IsExist("b.txt") && fe.IsExist("c.txt") && fe.IsExist("m.txt"));
                Assert.False(fe.IsExist("x.txt"));
                Assert.Null(fe.Open("x.txt"));
                Sink sink = new Sink();
                foreach (string name in new[] { "a.txt", "c.txt", "m.txt" })
                {
                    sink.OnRequest(fe.Open(name), name);
                }
                Assert.Equal("pkg b\0", Encoding.UTF8.GetString(CFileEngine.ReadTextFileToMemoryStream("b.txt", true).ToArray()));

                Assert.True(fe.Request("a.txt", sink, 1));
                Pump(() => sink.m_log.Count == 4);
                Assert.True(fe.Request("c.txt", sink, 2));
                Pump(() => sink.m_log.Count == 5);
                Assert.False(fe.Request("x.txt", sink, 3));
                Assert.Equal(new[] { s_text, "disk c", "mem m", s_text, "disk c" }, Enumerable.Range(0, 5).Select(sink.Text));
                Assert.Equal("request 2", sink.m_log[4]);
            }
            finally
            {
                CFileEngine.Close();
            }
        }

        [Fact]
        public void DecodeThreadHandsThePlainBytesToTheSink()
        {
            TestEnv.Init();
            AsynIoFrame.Initialize();
            byte[] plain = Encoding.UTF8.GetBytes(s_text);
            // a block as the package stores it: BZip2 (2), then XOR (4) with the key in seek
            MemoryStream comp = new MemoryStream();
            Assert.True(new Compress().Docompress(comp, new MemoryStream(plain), 2));
            byte[] block = comp.ToArray();
            Assert.True(Encrypt.encrypt(ref block, (uint)block.Length, 1234u, 4));
            // the same as an encoded 'H' file, keyed as CPkgStream.Save keys it
            byte[] payload = comp.ToArray();
            Assert.True(Encrypt.encrypt(ref payload, (uint)payload.Length, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER, 3), 4));
            byte[] hfile = new byte[16 + payload.Length];
            Buffer.BlockCopy(new uint[] { 72, 1, (uint)plain.Length, 0x4200 }, 0, hfile, 0, 16);
            Buffer.BlockCopy(payload, 0, hfile, 16, payload.Length);

            CDecodeThread dt = Singleton<CDecodeThread>.Instance;
            dt.SetDataDir(m_dir + "saved");
            Sink sink = new Sink();
            dt.AddDecompress(sink, block, block.Length, plain.Length, 0x4200, 1234u, 7);
            // no BZip2 stream: a null stream
            dt.AddDecompress(sink, new byte[] { 1, 2, 3, 4 }, 4, 100, 0x0200, 0, 8);
            Pump(() => sink.m_log.Count == 2);
            dt.AddDecode("h.bin", hfile, sink, 1, 2, true, true);
            // the same file again
            dt.AddDecode("h.bin", hfile, sink, 3, 4, false, true);
            Pump(() => sink.m_log.Count == 4);
            Assert.Equal(new[] { "request 7", "request 8", "h.bin 1 2", "h.bin 3 4" }, sink.m_log);
            Assert.Equal(new[] { s_text, null, s_text, s_text }, Enumerable.Range(0, 4).Select(sink.Text));
            // saved as it came (still encoded)
            string saved = m_dir + "saved//h.bin";
            Pump(() => File.Exists(saved) && new FileInfo(saved).Length == hfile.Length);
            Assert.Equal(hfile, File.ReadAllBytes(saved));
        }
    
        [Fact]
        public void FileWriterReplacesTheFile()
        {
            TestEnv.Init();
            AsynIoFrame.Initialize();
            File.WriteAllText(m_dir + "old.txt", "a longer old content");
            FileWriter w = new FileWriter();
            Assert.True(w.SaveFile(m_dir + "old.txt", new byte[] { 1, 2, 3 }));
            Assert.True(w.SaveFile(m_dir + "sub/new.txt", new byte[] { 4, 5 }));
            Pump(() => new FileInfo(m_dir + "old.txt").Length == 3 && new FileInfo(m_dir + "sub/new.txt").Length == 2);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(m_dir + "old.txt"));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(m_dir + "sub/new.txt"));
        }
    }
}
