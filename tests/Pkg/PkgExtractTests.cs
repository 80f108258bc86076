/*
 * Tests extraction from a package. The coroutine-style Extract methods are driven to completion by
 * PkgEnv.Run and report their result afterwards through GetRet. Names that climb out of the target
 * folder are refused. CStream.Save with a flag value writes a header and a compressed, encrypted
 * payload that Decode reverses. Make builds x.pkg for each test, and extracting the whole package
 * nests entries under a folder named after the package, as "all/x/..." shows.
 */
using System.IO;
using System.Linq;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.Pkg
{
    public class PkgExtractTests
    {
        /// <summary>
        /// Entry i gets 2000 + i bytes seeded by i, so the third name holds Data(2, 2002); the
        /// package is flushed, closed and reopened so reads see what is on disk, and the caller
        /// closes it.
        /// </summary>
        private static IPkgOperation Make(PkgEnv env, EMCompressType comp, params string[] names)
        {
            IPkgOperation pkg = PkgOperation.CreatePkgOperation();
            Assert.True(pkg.CreatePackage("", env.P("x.pkg"), EMCryptType.CRYPT_TYPE_DEFAULT, comp));
            for (int i = 0; i < names.Length; i++)
            {
                Assert.True(pkg.AddStream(names[i], PkgEnv.Buffer(PkgEnv.Data(i, 2000 + i)), 0, true, false));
            }
            Assert.True(pkg.FlushPackage());
            pkg.ClosePackage();
            Assert.True(pkg.OpenPackage(env.P("x.pkg")));
            return pkg;
        }

        [Fact]
        public void ExtractsThroughTheCoroutineStepAndReportsTheResult()
        {
            using (PkgEnv env = new PkgEnv())
            {
                IPkgOperation pkg = Make(env, EMCompressType.COMP_TYPE_LZMA, "a.txt", "d/b.txt", "d/e/c.txt", "dx/f.txt");
                // Entries go under the target plus the package's base name, so d/e/c.txt in x.pkg
                // lands at all/x/d/e/c.txt.
                PkgEnv.Run(pkg.ExtractPackage(env.P("all")));
                // GetRet reports the outcome of the run that has just finished, so it is read only
                // after Run returns.
                Assert.True(pkg.GetRet());
                Assert.Equal(PkgEnv.Data(2, 2002), File.ReadAllBytes(env.P("all/x/d/e/c.txt")));

                // One CPkgStream object is passed to several extractions in turn.
                CStream stream = new CPkgStream();
                // With a full target path exactly that file is written, its "one" folder included.
                PkgEnv.Run(pkg.ExtractStream(stream, "d/b.txt", env.P("one/b.copy")));
                Assert.True(pkg.GetRet());
                Assert.Equal(PkgEnv.Data(1, 2001), File.ReadAllBytes(env.P("one/b.copy")));

                // The entry keeps its own name under the given folder.
                PkgEnv.Run(pkg.ExtractStreamToDir(stream, "a.txt", env.P("to/")));
                Assert.True(pkg.GetRet());
                Assert.Equal(PkgEnv.Data(0, 2000), File.ReadAllBytes(env.P("to/a.txt")));

                // One stream object serves every entry of the folder; "dx" is not under "d".
                PkgEnv.Run(pkg.ExtractDir(stream, "d", env.P("dir/")));
                Assert.True(pkg.GetRet());
                Assert.Equal(PkgEnv.Data(1, 2001), File.ReadAllBytes(env.P("dir/d/b.txt")));
                Assert.Equal(PkgEnv.Data(2, 2002), File.ReadAllBytes(env.P("dir/d/e/c.txt")));
                Assert.False(File.Exists(env.P("dir/dx/f.txt")));

                // A name that is not stored leaves GetRet false.
                PkgEnv.Run(pkg.ExtractStreamToDir(stream, "missing", env.P("to/")));
                Assert.False(pkg.GetRet());

                // Without a target name each stream goes under the work folder, which the first
                // extraction leaves as it was for the next.
                string work = Path.Combine(Api.GetWorkDir(), "x") + "/";
                // The finally removes the work folder even when an assertion fails, since it does
                // not lie under env's folder.
                try
                {
                    PkgEnv.Run(pkg.ExtractStream(stream, "a.txt"));
                    Assert.True(pkg.GetRet());
                    PkgEnv.Run(pkg.ExtractStream(stream, "d/b.txt"));
                    Assert.True(pkg.GetRet());
                    Assert.Equal(PkgEnv.Data(0, 2000), File.ReadAllBytes(work + "a.txt"));
                    Assert.Equal(PkgEnv.Data(1, 2001), File.ReadAllBytes(work + "d/b.txt"));
                }
                finally
                {
                    Directory.Delete(work, true);
                }
                pkg.ClosePackage();
            }
        }

        [Fact]
        public void NamesThatLeaveTheTargetFolderAreNotWritten()
        {
            using (PkgEnv env = new PkgEnv())
            {
                // Parent steps appear with a forward slash, with a backslash, and behind a folder
                // step in "s/../../deep.txt", which still resolves above the target.
                IPkgOperation pkg = Make(env, EMCompressType.COMP_TYPE_EMPTY, "ok.txt", "../up.txt", "..\\back.txt", "s/../../deep.txt");
                PkgEnv.Run(pkg.ExtractPackage(env.P("all")));
                // The whole-package extraction still succeeds; it writes ok.txt and skips the
                // climbing names.
                Assert.True(pkg.GetRet());
                Assert.True(File.Exists(env.P("all/x/ok.txt")));
                foreach (string name in new[] { "../up.txt", "..\\back.txt", "s/../../deep.txt" })
                {
                    // Single-entry extraction of each climbing name reports failure.
                    PkgEnv.Run(pkg.ExtractStreamToDir(new CPkgStream(), name, env.P("to/")));
                    Assert.False(pkg.GetRet(), name);
                }
                // From all/x a parent step lands in "all", and from to/ it lands in env's own
                // folder; these checks cover both places.
                Assert.Equal(new[] { "x.pkg" }, Directory.GetFiles(env.m_dir).Select(Path.GetFileName).ToArray());
                Assert.Empty(Directory.GetFiles(env.P("all")));
                Assert.Equal(new[] { "x" }, Directory.GetDirectories(env.P("all")).Select(Path.GetFileName).ToArray());
                pkg.ClosePackage();
            }
        }

        /// <summary>
        /// An encoded file: {id 'H', ver 1, plain size, flags}, then the payload compressed first
        /// and encrypted second with the key of KEY_BLOCK_BUFFER.
        /// </summary>
        private static byte[] Decode(string file, uint flags, int size)
        {
            // The file holds a 16-byte header followed by the stored body.
            byte[] all = File.ReadAllBytes(file);
            // The header is read as four uint32 values with BitConverter and compared in one
            // array, 72 and 1 first.
            Assert.Equal(new uint[] { 72, 1, (uint)size, flags }, Enumerable.Range(0, 4).Select(i => System.BitConverter.ToUInt32(all, i * 4)).ToArray());
            byte[] body = all.Skip(16).ToArray();
            // Decryption comes first because encryption was the last step, with the crypt type
            // from bits 12-15 of the flags.
            Assert.True(Encrypt.decrypt(ref body, (uint)body.Length, StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER, 3), (flags >> 12) & 0xF));
            // A zero compression field in bits 8-11 means the decrypted body is already the plain
            // data.
            if (((flags >> 8) & 0xF) == 0)
            {
                return body;
            }
            // A compressed body must be shorter than the plain size it expands to.
            Assert.True(body.Length < size);
            MemoryStream plain = new MemoryStream();
            // The output stream is sized to the plain length before Decompress fills it.
            plain.SetLength(size);
            Assert.True(new Compress().Decompress(plain, new MemoryStream(body, 0, body.Length, false, true), (flags >> 8) & 0xF));
            return plain.ToArray();
        }

        [Fact]
        public void SaveWithFlagsWritesAnEncodedFile()
        {
            using (PkgEnv env = new PkgEnv())
            {
                IPkgOperation pkg = Make(env, EMCompressType.COMP_TYPE_EMPTY, "a.txt", "d/b.txt");
                CStream s = pkg.OpenStream("a.txt");
                Assert.True(s.Open());
                // 0x4100 puts 4 in the crypt field and 1 in the compression field, and 0x0200
                // selects compression 2 with no encryption.
                Assert.True(s.Save(env.P("h/"), "a.lz", 0x4100));
                Assert.Equal(PkgEnv.Data(0, 2000), Decode(env.P("h/a.lz"), 0x4100, 2000));
                Assert.True(s.Save(env.P("h/"), "a.bz", 0x0200));
                Assert.Equal(PkgEnv.Data(0, 2000), Decode(env.P("h/a.bz"), 0x0200, 2000));
                // Flags of 0 write the raw bytes with no header, so the file equals the entry.
                Assert.True(s.Save(env.P("h/"), "a.plain", 0));
                Assert.Equal(PkgEnv.Data(0, 2000), File.ReadAllBytes(env.P("h/a.plain")));

                // Extraction with masks goes through the coroutine form of the same save.
                PkgEnv.Run(pkg.ExtractStreamToDir(s, "d/b.txt", env.P("h/"), 4, 2));
                Assert.True(pkg.GetRet());
                Assert.Equal(PkgEnv.Data(1, 2001), Decode(env.P("h/d/b.txt"), 0x4200, 2001));
                pkg.ClosePackage();
            }
        }

        [Fact]
        public void DecryptUndoesTheMapAndXorStepsInTheReverseOrder()
        {
            // Encrypt is called directly with no PkgEnv here, so the test environment is set up
            // first.
            TestEnv.Init();
            uint key = StringHash.hashString(EMPkgStruct_Def.KEY_BLOCK_BUFFER, 3);
            // The map tables are placeholders, so the map step's own round trip is the reference;
            // the XOR step on top of it has to cancel out.
            byte[] mapOnly = PkgEnv.Data(1, 37);
            // Type 6 is type 2 with bit 4 set, and decrypting it must undo both steps to reach the
            // same bytes as the type-2 round trip.
            Assert.True(Encrypt.encrypt(ref mapOnly, 37, key, 2));
            Assert.True(Encrypt.decrypt(ref mapOnly, 37, key, 2));
            byte[] both = PkgEnv.Data(1, 37);
            Assert.True(Encrypt.encrypt(ref both, 37, key, 6));
            Assert.True(Encrypt.decrypt(ref both, 37, key, 6));
            Assert.Equal(mapOnly, both);
        }
    }
}
