/*
 * Exercises the asynchronous file layer end to end: positional reads and writes through
 * IAsyncFile, whole-file requests through CAsyncFileStream and CAsyncEncodeFileStream, lookups in
 * CFileEngine across packages, disk folders and in-memory packages, the CDecodeThread worker,
 * FileWriter and CFileStream. Any test that starts asynchronous work calls Pump, which drives the
 * singleton CallbackDispatcher as the host's frame step does until the expected number of
 * completions has been logged. Completions therefore arrive on the test thread. A single Sink
 * implements every handler interface and records a label and the received bytes per callback, so
 * tests assert on the ordered log and on m_data by index.
 */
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
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty directory; the
        /// trailing "/" lets the tests append file names by plain concatenation.
        /// </summary>
        private string m_dir = NewDir();
        /// <summary>
        /// 120 copies of a 24-character line give 2880 characters; the heavy repetition is what
        /// lets the compressed file come out under half that size.
        /// </summary>
        private static string s_text = string.Concat(Enumerable.Repeat("a line of the test text\n", 120));

        public void Dispose()
        {
            // The delete is recursive so that it also removes the saved/ and sub/ folders that
            // some tests create.
            Directory.Delete(m_dir, true);
        }

        private static string NewDir()
        {
            // The GUID in "N" format keeps the folders of tests running in parallel apart.
            string dir = Path.Combine(Path.GetTempPath(), "calrivio_fs_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The host's frame step, until done or a 10 s deadline.</summary>
        private static void Pump(Func<bool> done)
        {
            // TickCount is in milliseconds, so the deadline is 10 s from now.
            int limit = Environment.TickCount + 10000;
            while (!done() && Environment.TickCount < limit)
            {
                // Each step gives the dispatcher a 10 ms budget; the 1 ms sleep lets worker
                // threads make progress between steps.
                Singleton<CallbackDispatcher>.Instance.DispatchCallback(10);
                Thread.Sleep(1);
            }
            // The final re-check turns a timeout into a clear "timed out" failure instead of a
            // confusing mismatch in a later assertion.
            Assert.True(done(), "timed out");
        }

        /// <summary>Every handler and sink at once: logs what arrives, with the bytes.</summary>
        private class Sink : IAsyncFileHandler, IAsyncStreamSink, IMicroClientSink
        {
            public List<string> m_log = new List<string>();
            public List<byte[]> m_data = new List<byte[]>();
            public int m_thread;
            public string m_line;
            public string m_saveTo;

            /// <summary>
            /// The thread id of the latest callback is kept so a test can check that completions
            /// ran on the pumping thread.
            /// </summary>
            private void Got(string what, byte[] data)
            {
                m_log.Add(what);
                m_data.Add(data);
                m_thread = Environment.CurrentManagedThreadId;
            }

            public void HandleReadSuccess(IAsyncFile file, ulong pos, byte[] data, int len, object userdata)
            {
                // Position, length and userdata all go into the label, so one log comparison
                // checks where, how much and which request.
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

            /// <summary>
            /// A failed request passes a null stream, leaving b null; otherwise the stream is saved
            /// first when m_saveTo is set, and is then read in full, with the assert requiring that
            /// Read returns every byte.
            /// </summary>
            public void OnRequest(CStream stream, object userdata)
            {
                byte[] b = null;
                if (stream != null)
                {
                    if (m_saveTo != null)
                    {
                        Assert.True(stream.Save(m_saveTo, "saved" + userdata));
                    }
                    b = new byte[stream.Length];
                    Assert.Equal(b.Length, stream.Read(b, 0, b.Length));
                }
                Got("request " + userdata, b);
            }

            /// <summary>
            /// Only the first line, up to 512 characters, is read; the seek back to the start lets
            /// the later OnRequest read the whole stream, which is why Text(2) holds the full text.
            /// </summary>
            public void OnDecode(CStream stream, object userdata)
            {
                int n = 512;
                stream.ReadString(out m_line, ref n);
                stream.SeekToBegin();
                Got("decode " + userdata, null);
            }

            /// <summary>
            /// Both userdata values are logged so that repeated decodes of the same file name stay
            /// distinguishable.
            /// </summary>
            public void OnGetFileData(string name, byte[] data, uint userdata_1, uint userdata_2)
            {
                Got(name + " " + userdata_1 + " " + userdata_2, data);
            }

            public string Text(int i)
            {
                // A null entry marks a write completion, a failure, or a request with no stream.
                return m_data[i] == null ? null : Encoding.UTF8.GetString(m_data[i]);
            }
        }

        /// <summary>
        /// Each Pump waits for an exact log count, so every request completes before the next one
        /// is issued.
        /// </summary>
        [Fact]
        public void WritesAndReadsAtTheirPositionsWithCompletionsOnTheMainThread()
        {
            TestEnv.Init();
            // Initialize must succeed before CreateAsyncFile can hand out files.
            Assert.True(AsynIoFrame.Initialize());
            Sink h = new Sink();
            IAsyncFile file = AsynIoFrame.CreateAsyncFile();
            // A single handle opened for both reading and writing, with h receiving every
            // completion.
            Assert.True(file.Open(m_dir + "a.bin", EMOpenMode.READ | EMOpenMode.WRITE, h));
            Assert.True(file.Write(0, Encoding.ASCII.GetBytes("0123456789"), 10, "w1"));
            Pump(() => h.m_log.Count == 1);
            // a running reactor completes nothing a second time
            Assert.True(Singleton<CReactor>.Instance.HandleEvents(0));
            // This overwrites bytes 4 to 6 of "0123456789", giving "0123abc789" without changing
            // the size of 10.
            Assert.True(file.Write(4, Encoding.ASCII.GetBytes("abc"), 3, "w2"));
            Pump(() => h.m_log.Count == 2);
            Assert.Equal(10UL, file.Size());
            // Six bytes from position 2 of "0123abc789" are "23abc7".
            Assert.True(file.Read(2, 6, "r1"));
            Pump(() => h.m_log.Count == 3);
            Assert.Equal("23abc7", h.Text(2));
            // m_thread comes from the latest callback, so completions were delivered on the thread
            // that called DispatchCallback.
            Assert.Equal(Environment.CurrentManagedThreadId, h.m_thread);
            // the file stays open after a read; reading past the end fails
            Assert.True(file.Read(0, 2, "r2"));
            Pump(() => h.m_log.Count == 4);
            // 8 + 5 = 13 runs past the 10-byte end, so this read logs "readfail r3".
            Assert.True(file.Read(8, 5, "r3"));
            Pump(() => h.m_log.Count == 5);
            // a read of no bytes completes, empty
            Assert.True(file.Read(3, 0, "r4"));
            Pump(() => h.m_log.Count == 6);
            Assert.Equal(new[] { "write 0 10 w1", "write 4 3 w2", "read 2 6 r1", "read 0 2 r2", "readfail r3", "read 3 0 r4" }, h.m_log);
            file.Release();

            IAsyncFile missing = AsynIoFrame.CreateAsyncFile();
            // Opening a missing file for reading still returns true; the failure only shows at the
            // read, logged with the int userdata 9.
            Assert.True(missing.Open(m_dir + "missing.bin", EMOpenMode.READ, h));
            Assert.True(missing.Read(0, 4, 9));
            Pump(() => h.m_log.Count == 7);
            Assert.Equal("readfail 9", h.m_log[6]);
            missing.Release();
        }

        /// <summary>A package holding the given entries, made and reopened by PkgOperation.</summary>
        private static PkgOperation MakePackage(string file, EMCryptType crypt, EMCompressType comp, params string[] nameData)
        {
            // nameData is taken as name/content pairs, stepping by two; an odd count would index
            // past the end.
            PkgOperation pkg = new PkgOperation();
            Assert.True(pkg.CreatePackage("", file, crypt, comp));
            for (int i = 0; i < nameData.Length; i += 2)
            {
                byte[] data = Encoding.UTF8.GetBytes(nameData[i + 1]);
                MemoryStream ms = new MemoryStream();
                ms.Write(data, 0, data.Length);
                Assert.True(pkg.AddStream(nameData[i], ms, (uint)data.Length, true, false));
            }
            // The package is flushed, closed and reopened so that the returned object reads what
            // was actually written to the file.
            Assert.True(pkg.FlushPackage());
            pkg.ClosePackage();
            Assert.True(pkg.OpenPackage(file));
            return pkg;
        }

        /// <summary>
        /// A plain stream produces one "request" callback, while an encoded stream produces
        /// "decode" followed by "request", so the expected counts rise by two per encoded request.
        /// </summary>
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
            // The saved file begins with a 16-byte header of four uints; the fourth, at byte 12,
            // is the flag word passed to Save.
            Assert.Equal(0x4100u, BitConverter.ToUInt32(enc, 12));
            // The compressed file must be smaller than 1440 bytes, half of the 2880-character
            // text.
            Assert.True(enc.Length < s_text.Length / 2);

            Sink sink = new Sink();
            Assert.True(new CAsyncFileStream(m_dir + "raw.txt").Request(sink, 3));
            Pump(() => sink.m_log.Count == 1);
            Assert.True(new CAsyncEncodeFileStream(m_dir + "enc.bin").Request(sink, 5));
            Pump(() => sink.m_log.Count == 3);
            Assert.Equal(new[] { "request 3", "decode 5", "request 5" }, sink.m_log);
            Assert.Equal(s_text, sink.Text(0));
            Assert.Equal(s_text, sink.Text(2));
            // OnDecode read the first line without its line feed.
            Assert.Equal("a line of the test text", sink.m_line);

            // encrypted (XOR) and smaller than the stream's buffer; plain (served raw); empty; each
            // saved. Then the map cipher, decrypted in place: its table is a placeholder, so only
            // the length is checked.
            byte[] small = Encoding.UTF8.GetBytes("a small text");
            byte[] payload = (byte[])small.Clone();
            // The small text is encrypted in place with type 4, the XOR type, using the same key
            // the decode thread test describes as CPkgStream.Save's key.
            Assert.True(Encrypt.encrypt(ref payload, (uint)payload.Length, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER, 3), 4));
            byte[] hfile = new byte[16 + payload.Length];
            // A hand-built header of four uints: 72, 1, the plain length, and flag 0x4000, which
            // is XOR alone according to the 0x4100 breakdown above.
            Buffer.BlockCopy(new uint[] { 72, 1, (uint)small.Length, 0x4000 }, 0, hfile, 0, 16);
            Buffer.BlockCopy(payload, 0, hfile, 16, payload.Length);
            File.WriteAllBytes(m_dir + "small.bin", hfile);
            File.WriteAllBytes(m_dir + "empty.bin", new byte[0]);
            // Save writes "saved" plus the userdata into this folder during OnRequest.
            sink.m_saveTo = m_dir + "saved/";
            Assert.True(new CAsyncEncodeFileStream(m_dir + "small.bin").Request(sink, 6));
            Pump(() => sink.m_log.Count == 5);
            Assert.True(new CAsyncEncodeFileStream(m_dir + "raw.txt").Request(sink, 7));
            Pump(() => sink.m_log.Count == 7);
            Assert.True(new CAsyncEncodeFileStream(m_dir + "empty.bin").Request(sink, 8));
            Pump(() => sink.m_log.Count == 9);
            // Log entries 4, 6 and 8 are the "request" callbacks for userdata 6, 7 and 8; each is
            // preceded by its "decode" entry, and raw.txt, which has no header, comes back
            // unchanged.
            Assert.Equal(new[] { "a small text", s_text, "" }, new[] { 4, 6, 8 }.Select(sink.Text));
            // The saved copy holds the decrypted bytes rather than the encrypted file.
            Assert.Equal(small, File.ReadAllBytes(m_dir + "saved/saved6"));
            Assert.Equal(s_text, File.ReadAllText(m_dir + "saved/saved7"));
            // Only the flag word at offset 12 is changed, to 0x2000; the header and payload stay
            // the same.
            Buffer.BlockCopy(new uint[] { 0x2000 }, 0, hfile, 12, 4);
            File.WriteAllBytes(m_dir + "map.bin", hfile);
            sink.m_saveTo = null;
            Assert.True(new CAsyncEncodeFileStream(m_dir + "map.bin").Request(sink, 9));
            Pump(() => sink.m_log.Count == 11);
            // Entry 10 is the "request 9" callback, since entry 9 is its "decode".
            Assert.Equal(small.Length, sink.m_data[10].Length);

            // a failed read still reaches the sink, with no stream
            CAsyncFileStream rawFail = new CAsyncFileStream(m_dir + "raw.txt");
            Assert.True(rawFail.Request(sink, 10));
            rawFail.HandleReadFailed(null, 38, 0, s_text.Length, 10);
            CAsyncEncodeFileStream encFail = new CAsyncEncodeFileStream(m_dir + "enc.bin");
            Assert.True(encFail.Request(sink, 11));
            encFail.HandleReadFailed(null, 38, 0, enc.Length, 11);
            // The failed encoded request logs no "decode" entry, only the "request" entry carrying
            // null data.
            Assert.Equal(new[] { "request 10", "request 11" }, sink.m_log.Skip(11));
            Assert.Equal(new byte[][] { null, null }, sink.m_data.Skip(11));
        }

        /// <summary>
        /// Package, folder and memory package are all searched; a.txt exists both in the package
        /// and on disk, and the package copy wins.
        /// </summary>
        [Fact]
        public void FileEngineLooksInPackagesFirstThenOnDisk()
        {
            TestEnv.Init();
            AsynIoFrame.Initialize();
            File.WriteAllText(m_dir + "a.txt", "disk a");
            File.WriteAllText(m_dir + "c.txt", "disk c");
            PkgOperation pkg = MakePackage(m_dir + "p.mpk", EMCryptType.CRYPT_TYPE_DEFAULT, EMCompressType.COMP_TYPE_BZIP2,
                "a.txt", s_text, "b.txt", "pkg b");
            // 0x4200 is the same flag pair that the decode test labels BZip2 (2) and XOR (4).
            Assert.Equal(0x4200u, pkg.GetStreamInfo("a.txt").flags & 0xFF00);
            pkg.ClosePackage();
            MakePackage(m_dir + "m.mpk", EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType.COMP_TYPE_EMPTY, "m.txt", "mem m").ClosePackage();

            // Closing first means GetFileEngine starts with no find paths from earlier tests; the
            // finally block resets it again afterwards.
            CFileEngine.Close();
            CFileEngine fe = CFileEngine.GetFileEngine();
            try
            {
                Assert.NotNull(fe.AddFindPath(m_dir + "p.mpk"));
                Assert.NotNull(fe.AddFindPath(m_dir));
                // The memory package is added from its raw bytes, and its entries are found like
                // the others.
                Assert.NotNull(fe.AddMemoryPkg(File.ReadAllBytes(m_dir + "m.mpk")));
                Assert.True(fe.IsExist("b.txt") && fe.IsExist("c.txt") && fe.IsExist("m.txt"));
                Assert.False(fe.IsExist("x.txt"));
                Assert.Null(fe.Open("x.txt"));
                Sink sink = new Sink();
                foreach (string name in new[] { "a.txt", "c.txt", "m.txt" })
                {
                    // These synchronous Open results go through OnRequest by hand, giving log
                    // entries 0 to 2, with each name as the userdata.
                    sink.OnRequest(fe.Open(name), name);
                }
                // Passing true yields a trailing zero byte after the text, as "pkg b\0" shows.
                Assert.Equal("pkg b\0", Encoding.UTF8.GetString(CFileEngine.ReadTextFileToMemoryStream("b.txt", true).ToArray()));

                Assert.True(fe.Request("a.txt", sink, 1));
                Pump(() => sink.m_log.Count == 4);
                Assert.True(fe.Request("c.txt", sink, 2));
                Pump(() => sink.m_log.Count == 5);
                // An unknown name returns false and logs nothing, so the log still holds five
                // entries.
                Assert.False(fe.Request("x.txt", sink, 3));
                Assert.Equal(new[] { s_text, "disk c", "mem m", s_text, "disk c" }, Enumerable.Range(0, 5).Select(sink.Text));
                Assert.Equal("request 2", sink.m_log[4]);

                // no userdata; then the package cut short on disk: the sink hears of the failure
                Assert.True(fe.Request("b.txt", sink));
                Pump(() => sink.m_log.Count == 6);
                // FileShare.ReadWrite is needed because the engine may still hold the package
                // open; cutting the file to zero length makes the next package read fail.
                using (FileStream cut = new FileStream(m_dir + "p.mpk", FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    cut.SetLength(0);
                }
                // The request is still accepted, and the failure reaches the sink as a null
                // stream.
                Assert.True(fe.Request("a.txt", sink, 4));
                Pump(() => sink.m_log.Count == 7);
                Assert.Equal(new[] { "request 0", "request 4" }, sink.m_log.Skip(5));
                Assert.Equal(new[] { "pkg b", null }, new[] { 5, 6 }.Select(sink.Text));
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
            // Type 2 is BZip2, per the comment above; the result is the block as the package
            // stores it.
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
            // The arguments are the block, its length, the plain length, flags 0x4200, the key
            // 1234 that was used to encrypt it, and userdata 7.
            dt.AddDecompress(sink, block, block.Length, plain.Length, 0x4200, 1234u, 7);
            // no BZip2 stream: a null stream
            dt.AddDecompress(sink, new byte[] { 1, 2, 3, 4 }, 4, 100, 0x0200, 0, 8);
            Pump(() => sink.m_log.Count == 2);
            // Only this call passes true for the first flag; after both calls, a copy identical to
            // hfile appears under the data directory.
            dt.AddDecode("h.bin", hfile, sink, 1, 2, true, true);
            // the same file again
            dt.AddDecode("h.bin", hfile, sink, 3, 4, false, true);
            Pump(() => sink.m_log.Count == 4);
            Assert.Equal(new[] { "request 7", "request 8", "h.bin 1 2", "h.bin 3 4" }, sink.m_log);
            Assert.Equal(new[] { s_text, null, s_text, s_text }, Enumerable.Range(0, 4).Select(sink.Text));
            // saved as it came (still encoded)
            string saved = m_dir + "saved//h.bin";
            // The copy is written in the background, so the test waits for its full length before
            // comparing bytes.
            Pump(() => File.Exists(saved) && new FileInfo(saved).Length == hfile.Length);
            Assert.Equal(hfile, File.ReadAllBytes(saved));

            // each request wakes the worker: ten in a row take far less than its 100 ms idle wait each
            int start = Environment.TickCount;
            for (int i = 0; i < 10; i++)
            {
                // With both flags false, the plain bytes come back unchanged; after the first four
                // entries these ten fill indices 4 to 13.
                dt.AddDecode("r.bin", plain, sink, 5, 6, false, false);
                Pump(() => sink.m_log.Count == 5 + i);
            }
            // Ten idle waits of 100 ms would take about 1000 ms, so staying under 500 ms shows
            // that each request wakes the worker.
            Assert.True(Environment.TickCount - start < 500, "slow wake");
            Assert.Equal(s_text, sink.Text(13));
        }
    
        [Fact]
        public void FileWriterReplacesTheFile()
        {
            TestEnv.Init();
            AsynIoFrame.Initialize();
            File.WriteAllText(m_dir + "old.txt", "a longer old content");
            FileWriter w = new FileWriter();
            // Three bytes written over a 20-character file; the exact length of 3 checked below
            // shows the old tail was cut off.
            Assert.True(w.SaveFile(m_dir + "old.txt", new byte[] { 1, 2, 3 }));
            // The sub folder does not exist yet and is created by the writer.
            Assert.True(w.SaveFile(m_dir + "sub/new.txt", new byte[] { 4, 5 }));
            // The writes complete asynchronously, so the test pumps until both files reach their
            // expected lengths.
            Pump(() => new FileInfo(m_dir + "old.txt").Length == 3 && new FileInfo(m_dir + "sub/new.txt").Length == 2);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(m_dir + "old.txt"));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(m_dir + "sub/new.txt"));
        }

        [Fact]
        public void FileStreamSavesOverALongerFileAndReadsLineFeedLines()
        {
            TestEnv.Init();
            File.WriteAllText(m_dir + "lines.txt", "one\ntwo\r\nthree");
            File.WriteAllText(m_dir + "old.txt", "a much longer old content");
            CFileStream fs = new CFileStream(m_dir + "lines.txt");
            // The old file is longer, so an exact match proves nothing of the old content is left
            // over.
            Assert.True(fs.Save(m_dir, "old.txt"));
            Assert.Equal("one\ntwo\r\nthree", File.ReadAllText(m_dir + "old.txt"));
            // The same line reading is checked on a file-backed stream and a memory-backed stream.
            foreach (CStream s in new CStream[] { fs, new CMemoryStream(File.ReadAllBytes(m_dir + "lines.txt")) })
            {
                Assert.True(s.Open());
                List<string> lines = new List<string>();
                string line;
                // len is passed by ref and changed by ReadString, so it is reset to 512 before
                // each call.
                int len = 512;
                while (s.ReadString(out line, ref len))
                {
                    lines.Add(line);
                    len = 512;
                }
                s.Close();
                // Both "\n" and "\r\n" end a line, and the last line, which has no line feed, is
                // still returned.
                Assert.Equal(new[] { "one", "two", "three" }, lines);
            }
        }
    }
}
