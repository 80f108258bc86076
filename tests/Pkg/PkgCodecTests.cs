using System;
using System.IO;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.Pkg
{
    public class PkgCodecTests
    {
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
                Assert.True(pkg.AddStream("data/f.bin", env.P("patch")));
                Assert.True(pkg.AddStream("data/g.bin", env.P("patch")));
                pkg.ClosePackage();
                byte[] bytes = File.ReadAllBytes(env.P("p.mpk"));
                Assert.True(pkg.OpenPackage(bytes, (uint)bytes.Length));

                CMpkStream stream = new CMpkStream();
                PkgBlock blk = pkg.GetStreamInfo("data/f.bin");
                Assert.True(stream.SetStreamInfo(new CMemoryStream(bytes), ref blk));
                Assert.True(stream.Open());
                Assert.True(stream.Save(env.P("game/"), "data/f.bin"));
                Assert.Equal(newData, File.ReadAllBytes(env.P("game/data/f.bin")));
                Assert.Equal(new[] { env.P("game/data/f.bin") }, Directory.GetFiles(env.P("game/data")));

                // The package's extraction applies it the same way through the coroutine form.
                File.WriteAllBytes(env.P("game/data/f.bin"), oldData);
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
                Assert.Equal(i, map.find("data/file" + i + ".BIN"));
            }
            Assert.True(map.erase("Data/file5.bin"));
            Assert.False(map.erase("Data/file5.bin"));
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
                Assert.False(fs.Open((uint)EMFileModels.FM_READ));
                Assert.True(fs.Open(514));
                BlockInfo info = new BlockInfo { size = 7, prevPos = 8, nextPos = 9 };
                fs.Write(new byte[] { 1, 2, 3 }, 0, 3);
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
                Assert.Equal(15, fs.Seek(0, SeekOrigin.Current));
                fs.Release();

                CMemoryStream ms = new CMemoryStream(File.ReadAllBytes(env.P("g.bin")));
                Assert.Equal(15u, ms.Length);
                ms.Write(new byte[] { 9 }, 0, 1);
                back = new BlockInfo();
                Assert.Equal(3, ms.Seek(3, SeekOrigin.Begin));
                Assert.Equal(12, ms.Read(ref back));
                Assert.Equal(info, back);
                Assert.True(ms.Save(env.P("m/"), "m.bin"));
                Assert.Equal(new byte[] { 9, 2, 3, 7 }, File.ReadAllBytes(env.P("m/m.bin")).AsSpan(0, 4).ToArray());
            }
        }
    }
}
