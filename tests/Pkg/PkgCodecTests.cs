/*
 * Round-trips package data through the file-system layer. It covers BsDiff patches made and
 * applied both directly and as coroutines, and .mpk entries that hold a patch and are applied onto
 * an existing file by Save and by the package's extraction. It also covers chained and encrypted
 * entries read through CPkgStream and CMpkStream, compression, the block cipher, the
 * case-insensitive StrHashMap, and the file and memory stream classes. Changed, OneEntry and Chain
 * build the inputs. Most tests work in a PkgEnv directory, and coroutine forms run through
 * PkgEnv.Run before GetRet or their output is checked.
 */
using System;
using System.IO;
using System.Text;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.Pkg
{
    public class PkgCodecTests
    {
        /// <summary>
        /// Makes a new buffer with three kinds of change: byte 10 is XORed with 0x55, bytes
        /// 1500..1699 are replaced by 300 other bytes, and the rest is shifted by 100. A 20000-byte
        /// input gives 20100 bytes.
        /// </summary>
        private static byte[] Changed(byte[] data)
        {
            byte[] copy = (byte[])data.Clone();
            copy[10] ^= 0x55;
            MemoryStream ms = new MemoryStream();
            ms.Write(copy, 0, 1500);
            ms.Write(PkgEnv.Data(77, 300), 0, 300);
            ms.Write(copy, 1700, copy.Length - 1700);
            return ms.ToArray();
        }

        [Fact]
        public void BsDiffMakesAPatchThatBsPatchAndAsynBsPatchApply()
        {
            using (PkgEnv env = new PkgEnv())
            {
                byte[] oldData = PkgEnv.Data(1, 20000);
                byte[] newData = Changed(oldData);
                File.WriteAllBytes(env.P("old"), oldData);
                File.WriteAllBytes(env.P("new"), newData);
                BsManager.BsDiff(env.P("old"), env.P("new"), env.P("patch"));
                // Most of the 20100 new bytes match the old file, so the patch stays under 2000
                // bytes.
                Assert.True(new FileInfo(env.P("patch")).Length < 2000);

                BsManager.BsPatch(env.P("old"), env.P("out1"), env.P("patch"));
                Assert.Equal("", BsManager.GetMessage());
                Assert.Equal(newData, File.ReadAllBytes(env.P("out1")));
                PkgEnv.Run(BsManager.AsynBsPatch(env.P("old"), env.P("out2"), env.P("patch")));
                Assert.Equal(newData, File.ReadAllBytes(env.P("out2")));
                // The patch buffer may be longer than the patch, as a stream's GetBuffer() is.
                MemoryStream patch = new MemoryStream();
                patch.Write(File.ReadAllBytes(env.P("patch")));
                patch.Capacity += 100;
                PkgEnv.Run(BsManager.AsynBsPatch(env.P("old"), env.P("out3"), patch));
                Assert.Equal("", BsManager.GetMessage());
                Assert.Equal(newData, File.ReadAllBytes(env.P("out3")));

                // A 100-byte file of generated data, given as the patch, must leave GetMessage
                // non-empty.
                File.WriteAllBytes(env.P("bad"), PkgEnv.Data(3, 100));
                BsManager.BsPatch(env.P("old"), env.P("out4"), env.P("bad"));
                Assert.NotEqual("", BsManager.GetMessage());
            }
        }

        [Fact]
        public void AnMpkStreamEntryHoldingAPatchIsAppliedBySave()
        {
            using (PkgEnv env = new PkgEnv())
            {
                byte[] oldData = PkgEnv.Data(1, 20000);
                byte[] newData = Changed(oldData);
                Directory.CreateDirectory(env.P("game/data"));
                File.WriteAllBytes(env.P("game/data/f.bin"), oldData);
                File.WriteAllBytes(env.P("old"), oldData);
                File.WriteAllBytes(env.P("new"), newData);
                BsManager.BsDiff(env.P("old"), env.P("new"), env.P("patch"));

                IPkgOperation pkg = PkgOperation.CreatePkgOperation();
                Assert.True(pkg.CreatePackage("", env.P("p.mpk"), EMCryptType.CRYPT_TYPE_DEFAULT, EMCompressType.COMP_TYPE_EMPTY));
                // Both entries hold the same patch, built against oldData; Save and extraction
                // apply it to the file already at the target path instead of writing out the patch
                // bytes.
                Assert.True(pkg.AddStream("data/f.bin", env.P("patch")));
                Assert.True(pkg.AddStream("data/g.bin", env.P("patch")));
                pkg.ClosePackage();
                byte[] bytes = File.ReadAllBytes(env.P("p.mpk"));
                // The package is closed and reopened from its bytes, so the entries are read back
                // from what was written.
                Assert.True(pkg.OpenPackage(bytes, (uint)bytes.Length));

                CMpkStream stream = new CMpkStream();
                PkgBlock blk = pkg.GetStreamInfo("data/f.bin");
                Assert.True(stream.SetStreamInfo(new CMemoryStream(bytes), ref blk));
                Assert.True(stream.Open());
                // Save joins the directory and entry name into game/data/f.bin and patches that
                // file in place; the listing shows no other file left behind in game/data.
                Assert.True(stream.Save(env.P("game/"), "data/f.bin"));
                Assert.Equal(newData, File.ReadAllBytes(env.P("game/data/f.bin")));
                Assert.Equal(new[] { env.P("game/data/f.bin") }, Directory.GetFiles(env.P("game/data")));

                // The package's extraction applies it the same way through the coroutine form.
                File.WriteAllBytes(env.P("game/data/f.bin"), oldData);
                // ExtractStreamToDir runs as a coroutine, and the package's GetRet gives its
                // result.
                PkgEnv.Run(pkg.ExtractStreamToDir(new CMpkStream(), "data/f.bin", env.P("game/")));
                Assert.True(pkg.GetRet());
                Assert.Equal(newData, File.ReadAllBytes(env.P("game/data/f.bin")));

                // One stream object serves the folder's patch entries one after another.
                File.WriteAllBytes(env.P("game/data/f.bin"), oldData);
                File.WriteAllBytes(env.P("game/data/g.bin"), oldData);
                PkgEnv.Run(pkg.ExtractDir(new CMpkStream(), "data", env.P("game/")));
                Assert.True(pkg.GetRet());
                Assert.Equal(newData, File.ReadAllBytes(env.P("game/data/f.bin")));
                Assert.Equal(newData, File.ReadAllBytes(env.P("game/data/g.bin")));
                pkg.ClosePackage();
            }
        }

        /// <summary>
        /// An in-memory package of one entry, made by PkgOperation; returns its bytes and the
        /// entry's block.
        /// </summary>
        private static byte[] OneEntry(PkgEnv env, EMCryptType crypt, byte[] data, out PkgBlock block)
        {
            IPkgOperation pkg = PkgOperation.CreatePkgOperation();
            Assert.True(pkg.CreatePackage("", env.P("one.pkg"), crypt, EMCompressType.COMP_TYPE_EMPTY));
            Assert.True(pkg.AddStream("e.bin", PkgEnv.Buffer(data), 0, true, false));
            Assert.True(pkg.FlushPackage());
            block = pkg.GetStreamInfo("e.bin");
            pkg.ClosePackage();
            return File.ReadAllBytes(env.P("one.pkg"));
        }

        /// <summary>
        /// An uncompressed entry stored as a chain of blocks of the given payload sizes, behind a
        /// zeroed package header; other bytes follow the chain.
        /// </summary>
        private static byte[] Chain(out PkgBlock block, out byte[] data, params int[] sizes)
        {
            MemoryStream ms = new MemoryStream();
            MemoryStream plain = new MemoryStream();
            ms.Write(new byte[40], 0, 40);
            uint prev = 0;
            // For sizes {300, 5}, block 0 sits at 40 with size 312, prev 0 and next 352. Block 1
            // sits at 352 with size 17, prev 40 and next 0. The 305 payload bytes are followed by
            // 400 other bytes starting at 369, for 769 bytes in all.
            for (int i = 0; i < sizes.Length; i++)
            {
                uint pos = (uint)ms.Length;
                // The size field counts the 12-byte BlockInfo header plus the payload; the last
                // block's next is 0.
                uint next = (i + 1 < sizes.Length) ? pos + 12 + (uint)sizes[i] : 0;
                ms.Write(Api.StructToBytes(new BlockInfo { size = 12 + (uint)sizes[i], prevPos = prev, nextPos = next }), 0, 12);
                byte[] part = PkgEnv.Data(10 + i, sizes[i]);
                ms.Write(part, 0, part.Length);
                plain.Write(part, 0, part.Length);
                prev = pos;
            }
            ms.Write(PkgEnv.Data(99, 400), 0, 400);
            data = plain.ToArray();
            // fSize and cSize both equal the summed payloads, as nothing is compressed.
            block = new PkgBlock { flags = 1, fOffset = 40, fSize = (uint)data.Length, cSize = (uint)data.Length };
            return ms.ToArray();
        }

        /// <summary>
        /// Opens the entry on both stream kinds, at once and through the coroutine, and checks that
        /// each gives back exactly the data.
        /// </summary>
        private static void OpensTo(byte[] bytes, PkgBlock blk, byte[] data, string what)
        {
            // One stream object is set up again with SetStreamInfo before each of its two opens,
            // so a reopened stream is covered too.
            foreach (CStream s in new CStream[] { new CPkgStream(), new CMpkStream() })
            {
                for (int asyn = 0; asyn < 2; asyn++)
                {
                    Assert.True(s.SetStreamInfo(new CMemoryStream(bytes), ref blk), what);
                    if (asyn == 0)
                    {
                        Assert.True(s.Open(), what);
                    }
                    else
                    {
                        PkgEnv.Run(s.AsynOpen());
                        Assert.True(s.GetRet(), what);
                    }
                    // The buffer is 300 bytes larger than the entry, so Read must stop at the
                    // entry's end and return its exact length instead of reading into the bytes
                    // after it.
                    byte[] back = new byte[data.Length + 300];
                    Assert.Equal(data.Length, s.Read(back, 0, back.Length));
                    Assert.Equal(data, back.AsSpan(0, data.Length).ToArray());
                }
            }
        }

        [Fact]
        public void AChainedEntryReadsEachBlockAtItsOwnSize()
        {
            using (PkgEnv env = new PkgEnv())
            {
                // A last block shorter than the first, one longer, and a tail of more than 12 bytes.
                foreach (int[] sizes in new[] { new[] { 300, 5 }, new[] { 100, 150 }, new[] { 300, 100 } })
                {
                    byte[] bytes = Chain(out PkgBlock blk, out byte[] data, sizes);
                    OpensTo(bytes, blk, data, string.Join(",", sizes));
                }
            }
        }

        [Fact]
        public void AnEncryptedEntryShorterThan256BytesKeepsItsLength()
        {
            using (PkgEnv env = new PkgEnv())
            {
                byte[] data = PkgEnv.Data(6, 100);
                byte[] bytes = OneEntry(env, EMCryptType.CRYPT_TYPE_DEFAULT, data, out PkgBlock blk);
                OpensTo(bytes, blk, data, "xor");
                // The map cipher decodes in place; its placeholder table gives zeros.
                bytes = OneEntry(env, (EMCryptType)2, data, out blk);
                OpensTo(bytes, blk, new byte[100], "map");
            }
        }

        [Fact]
        public void ReadStringEndsALineAtCrLfCrOrLf()
        {
            using (PkgEnv env = new PkgEnv())
            {
                // The last line has no terminator and ends at the data's end, and CrLf counts as
                // one break, so four reads give four lines and no empty one.
                byte[] bytes = OneEntry(env, EMCryptType.CRYPT_TYPE_EMPTY, Encoding.ASCII.GetBytes("one\ntwo\r\nthree\rfour"), out PkgBlock blk);
                foreach (CStream s in new CStream[] { new CPkgStream(), new CMpkStream() })
                {
                    Assert.True(s.SetStreamInfo(new CMemoryStream(bytes), ref blk));
                    Assert.True(s.Open());
                    foreach (string line in new[] { "one", "two", "three", "four" })
                    {
                        int len = 64;
                        Assert.True(s.ReadString(out string str, ref len));
                        Assert.Equal(line, str);
                    }
                }
            }
        }

        [Fact]
        public void AnAsynSaveOfAStreamThatIsNotOpenWritesNothing()
        {
            using (PkgEnv env = new PkgEnv())
            {
                File.WriteAllBytes(env.P("keep.bin"), PkgEnv.Data(8, 100));
                foreach (CStream s in new CStream[] { new CPkgStream(), new CMpkStream() })
                {
                    // Neither stream was opened, so AsynSave must fail without truncating the
                    // existing keep.bin or creating gone.bin.
                    PkgEnv.Run(s.AsynSave(env.m_dir, "keep.bin"));
                    Assert.False(s.GetRet());
                    Assert.Equal(PkgEnv.Data(8, 100), File.ReadAllBytes(env.P("keep.bin")));
                    PkgEnv.Run(s.AsynSave(env.m_dir, "gone.bin"));
                    Assert.False(s.GetRet());
                    Assert.False(File.Exists(env.P("gone.bin")));
                }
            }
        }

        [Fact]
        public void AnMpkStreamSavedWithACompressionFlagIsStoredCompressed()
        {
            using (PkgEnv env = new PkgEnv())
            {
                byte[] data = PkgEnv.Data(5, 3000);
                byte[] bytes = OneEntry(env, EMCryptType.CRYPT_TYPE_EMPTY, data, out PkgBlock blk);
                CMpkStream s = new CMpkStream();
                Assert.True(s.SetStreamInfo(new CMemoryStream(bytes), ref blk));
                Assert.True(s.Open());
                // Save and AsynSave with flag 0x0100 both write a file whose uint at offset 12 is
                // that flag. Its bytes from offset 16 on decompress with mask 1 to the original
                // 3000 bytes and take under half that size.
                Assert.True(s.Save(env.m_dir, "c.lz", 0x0100));
                PkgEnv.Run(s.AsynSave(env.m_dir, "d.lz", 0x0100));
                Assert.True(s.GetRet());
                foreach (string name in new[] { "c.lz", "d.lz" })
                {
                    byte[] enc = File.ReadAllBytes(env.P(name));
                    Assert.Equal(0x0100u, BitConverter.ToUInt32(enc, 12));
                    Assert.True(enc.Length < data.Length / 2, name);
                    byte[] body = enc.AsSpan(16).ToArray();
                    MemoryStream plain = new MemoryStream();
                    plain.SetLength(data.Length);
                    // The source stream is built with publiclyVisible true, which lets GetBuffer
                    // be called on it; the target is given the expected length beforehand.
                    Assert.True(new Compress().Decompress(plain, new MemoryStream(body, 0, body.Length, false, true), 1));
                    Assert.Equal(data, plain.ToArray());
                }
            }
        }

        [Theory]
        [InlineData(1u)]
        [InlineData(2u)]
        public void BuffersRoundTripThroughCompressAndDecompress(uint mask)
        {
            using (PkgEnv env = new PkgEnv())
            {
                byte[] data = PkgEnv.Data(4, 70000);
                MemoryStream packed = new MemoryStream();
                MemoryStream input = PkgEnv.Buffer(data);
                // Masks 1 and 2 both shrink 70000 bytes to less than half; further down, mask 3
                // makes Docompress return false, and a null source makes Decompress return false.
                Assert.True(new Compress().Docompress(packed, input, mask));
                Assert.True(packed.Length > 0 && packed.Length < data.Length / 2);
                byte[] comp = packed.ToArray();

                MemoryStream plain = new MemoryStream();
                plain.SetLength(data.Length);
                Assert.True(new Compress().Decompress(plain, new MemoryStream(comp, 0, comp.Length, false, true), mask));
                Assert.Equal(data, plain.ToArray());

                Compress asyn = new Compress();
                MemoryStream plain2 = new MemoryStream();
                plain2.SetLength(data.Length);
                // The coroutine form decompresses the same bytes into a fresh target; its result
                // is read from GetRet after the run.
                PkgEnv.Run(asyn.AsynDecompress(plain2, new MemoryStream(comp, 0, comp.Length, false, true), mask, 1));
                Assert.True(asyn.GetRet());
                Assert.Equal(data, plain2.ToArray());

                Assert.False(new Compress().Docompress(packed, input, 3));
                Assert.False(new Compress().Decompress(plain, null, mask));
            }
        }

        [Fact]
        public void EncryptAndDecryptRoundTripWithTheXorMask()
        {
            TestEnv.Init();
            uint key = StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER);
            // Buffers of 1, 8 and 37 bytes each change under encrypt, even the single byte, and
            // decrypt restores them.
            foreach (int size in new[] { 1, 8, 37 })
            {
                byte[] data = PkgEnv.Data(size, size);
                byte[] buf = (byte[])data.Clone();
                Assert.True(Encrypt.encrypt(ref buf, (uint)size, key, 4));
                Assert.NotEqual(data, buf);
                Assert.True(Encrypt.decrypt(ref buf, (uint)size, key, 4));
                Assert.Equal(data, buf);
            }
            byte[] one = new byte[] { 1, 2 };
            // With 0 as the last argument the bytes stay {1, 2} and the call still returns true; a
            // length of 0 returns false.
            Assert.True(Encrypt.encrypt(ref one, 2, key, 0));
            Assert.Equal(new byte[] { 1, 2 }, one);
            Assert.False(Encrypt.encrypt(ref one, 0, key, 4));
        }

        [Fact]
        public void StrHashMapFindsEveryKeyItHolds()
        {
            TestEnv.Init();
            StrHashMap<int> map = new StrHashMap<int>();
            for (int i = 0; i < 300; i++)
            {
                map["Data/file" + i + ".bin"] = i;
            }
            // Setting a held key keeps its value; names that differ only in case are one key.
            map["data/FILE7.bin"] = -1;
            for (int i = 0; i < 300; i++)
            {
                // Lookups in another case find the first value stored, including 7 for the key
                // that was set again to -1.
                Assert.Equal(i, map.find("data/file" + i + ".BIN"));
            }
            Assert.True(map.erase("Data/file5.bin"));
            Assert.False(map.erase("Data/file5.bin"));
            // After erase, find gives 0, the same value file0.bin holds, while file6.bin is still
            // found.
            Assert.Equal(0, map.find("Data/file5.bin"));
            Assert.Equal(6, map.find("Data/file6.bin"));
        }

        [Fact]
        public void FileAndMemoryStreamsOpenReadWriteAndSeek()
        {
            using (PkgEnv env = new PkgEnv())
            {
                string file = env.P("f.bin");
                CFileStream fs = new CFileStream(file);
                // Reading fails before the file exists; the writes that follow use mode 514.
                Assert.False(fs.Open((uint)EMFileModels.FM_READ));
                Assert.True(fs.Open(514));
                BlockInfo info = new BlockInfo { size = 7, prevPos = 8, nextPos = 9 };
                fs.Write(new byte[] { 1, 2, 3 }, 0, 3);
                // 3 bytes plus the 12-byte BlockInfo make a 15-byte file.
                fs.Write(Api.StructToBytes(info), 0, 12);
                fs.Close();
                Assert.True(fs.Open(273));
                // Readers share the file; a writer may not open it.
                CFileEX.Open(file, 273).Dispose();
                Assert.Null(CFileEX.Open(file, (uint)EMFileModels.FM_WRITE));
                BlockInfo back = new BlockInfo();
                Assert.Equal(3, fs.Seek(3, SeekOrigin.Begin));
                Assert.Equal(12, fs.Read(ref back));
                Assert.Equal(info, back);
                Assert.True(fs.Save(env.m_dir, "g.bin"));
                // 15 is both where Read left the position (3 + 12) and the file's end, after Save
                // has copied the file to g.bin.
                Assert.Equal(15, fs.Seek(0, SeekOrigin.Current));
                fs.Release();

                CMemoryStream ms = new CMemoryStream(File.ReadAllBytes(env.P("g.bin")));
                Assert.Equal(15u, ms.Length);
                // Writing at position 0 overwrites the first byte with 9; Save then writes into
                // the m/ folder, which did not exist before.
                ms.Write(new byte[] { 9 }, 0, 1);
                back = new BlockInfo();
                Assert.Equal(3, ms.Seek(3, SeekOrigin.Begin));
                Assert.Equal(12, ms.Read(ref back));
                Assert.Equal(info, back);
                Assert.True(ms.Save(env.P("m/"), "m.bin"));
                // 7 is the first byte of the serialized BlockInfo, which starts with its size
                // field.
                Assert.Equal(new byte[] { 9, 2, 3, 7 }, File.ReadAllBytes(env.P("m/m.bin")).AsSpan(0, 4).ToArray());
            }
        }
    }
}
