/*
 * Tests package creation and in-place editing through IPkgOperation. The first test builds a
 * package from four kinds of input: a source folder, memory buffers, a single file and a mapped
 * extra folder. It then reopens the package both from its path and from its raw bytes, and reads
 * every entry back. The second test edits a closed package by replacing, renaming and removing
 * entries and by renaming and removing folders, then checks the outcome after another close and
 * open. PkgEnv supplies the temporary paths through P, the test bytes through Data and the entry
 * reads through Read, and each test disposes it when done.
 */
using System.Collections.Generic;
using System.IO;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.Pkg
{
    public class PkgCreateTests
    {
        /// <summary>
        /// Four crypt and compression pairs are covered: no coding, encryption alone, encryption
        /// plus LZMA, and BZIP2 alone.
        /// </summary>
        [Theory]
        [InlineData(EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType.COMP_TYPE_EMPTY)]
        [InlineData(EMCryptType.CRYPT_TYPE_DEFAULT, EMCompressType.COMP_TYPE_EMPTY)]
        [InlineData(EMCryptType.CRYPT_TYPE_DEFAULT, EMCompressType.COMP_TYPE_LZMA)]
        [InlineData(EMCryptType.CRYPT_TYPE_EMPTY, EMCompressType.COMP_TYPE_BZIP2)]
        public void CreateFromBuffersFilesAndFoldersThenReopenFromFileAndBytes(EMCryptType crypt, EMCompressType comp)
        {
            using (PkgEnv env = new PkgEnv())
            {
                // Maps each in-package name to its expected bytes and drives both the inputs and
                // the checks, so a new entry here also needs a matching source below or the list
                // count check fails.
                Dictionary<string, byte[]> want = new Dictionary<string, byte[]>();
                Directory.CreateDirectory(env.P("src/sub"));
                Directory.CreateDirectory(env.P("more"));
                want["a.txt"] = PkgEnv.Data(1);
                // At 5000 bytes this entry passes the 1000-byte threshold, so it gets the flag and
                // size checks below.
                want["sub/b.bin"] = PkgEnv.Data(2, 5000);
                // A zero-length entry must survive packing and read back as an empty array.
                want["sub/e"] = new byte[0];
                want["extra/c.txt"] = PkgEnv.Data(4);
                want["one.bin"] = PkgEnv.Data(5, 100);
                want["x"] = PkgEnv.Data(6);
                want["buf/d.txt"] = PkgEnv.Data(3);
                // Only these three go under src, the folder CreatePackage packs; the rest arrive
                // through AddStream and AddDir so each input path is exercised.
                foreach (string name in new[] { "a.txt", "sub/b.bin", "sub/e" })
                {
                    File.WriteAllBytes(env.P("src/" + name), want[name]);
                }
                File.WriteAllBytes(env.P("more/c.txt"), want["extra/c.txt"]);
                File.WriteAllBytes(env.P("one.bin"), want["one.bin"]);

                IPkgOperation pkg = PkgOperation.CreatePkgOperation();
                // Entries from the source folder are named relative to it, so src/sub/b.bin is
                // looked up as "sub/b.bin".
                Assert.True(pkg.CreatePackage(env.P("src"), env.P("t.pkg"), crypt, comp));
                // The two buffer adds use different argument lists; both must read back
                // identically.
                Assert.True(pkg.AddStream("buf/d.txt", PkgEnv.Buffer(want["buf/d.txt"]), 0, true, false));
                Assert.True(pkg.AddStream("x", PkgEnv.Buffer(want["x"]), 0));
                // The file-path overload takes the bytes of one.bin from disk under the given
                // name.
                Assert.True(pkg.AddStream("one.bin", env.P("one.bin")));
                // AddDir maps the absolute folder "more" onto the in-package prefix "extra", so
                // more/c.txt reads back as "extra/c.txt".
                CPath abs = new CPath(env.P("more"), false);
                CPath rel = new CPath("extra", false);
                Assert.True(pkg.AddDir(ref abs, ref rel));
                // Flush and close must succeed before the file is read from disk for the reopen.
                Assert.True(pkg.FlushPackage());
                Assert.True(pkg.ClosePackage());

                byte[] bytes = File.ReadAllBytes(env.P("t.pkg"));
                IPkgOperation fromFile = PkgOperation.CreatePkgOperation();
                Assert.True(fromFile.OpenPackage(env.P("t.pkg")));
                IPkgOperation fromBytes = PkgOperation.CreatePkgOperation();
                // The in-memory open needs the buffer and its length; both opened packages must
                // show the same list and contents.
                Assert.True(fromBytes.OpenPackage(bytes, (uint)bytes.Length));
                foreach (IPkgOperation p in new[] { fromFile, fromBytes })
                {
                    List<string> list = p.GetFileList();
                    // The list holds the package's own list file first plus every entry, so seven
                    // entries give eight names.
                    Assert.Equal(want.Count + 1, list.Count);
                    Assert.Equal(EMPkgStruct_Def.PKG_LIST_FILE_NAME, list[0]);
                    foreach (KeyValuePair<string, byte[]> kv in want)
                    {
                        Assert.Contains(kv.Key, list);
                        // FindStream gives a non-negative index for a stored name and -1 for an
                        // absent one.
                        Assert.True(p.FindStream(kv.Key) >= 0);
                        Assert.Equal(kv.Value, PkgEnv.Read(p, kv.Key));
                        PkgBlock blk = p.GetStreamInfo(kv.Key);
                        if (kv.Value.Length > 1000)
                        {
                            // Bits 8-11 and 12-15 record what was applied.
                            Assert.Equal((uint)comp, (blk.flags >> 8) & 0xF);
                            Assert.Equal((uint)crypt, (blk.flags >> 12) & 0xF);
                            // A compressed block must be stored smaller than its plain size, while
                            // with no compression cSize must not be below fSize.
                            Assert.Equal(comp != EMCompressType.COMP_TYPE_EMPTY, blk.cSize < blk.fSize);
                        }
                    }
                    Assert.Equal(-1, p.FindStream("missing"));
                    Assert.Null(p.OpenStream("missing"));
                    // Each reopened package is closed inside the loop once its checks pass.
                    p.ClosePackage();
                }
            }
        }
    

        [Fact]
        public void EditsInPlaceSurviveCloseAndReopen()
        {
            using (PkgEnv env = new PkgEnv())
            {
                IPkgOperation pkg = PkgOperation.CreatePkgOperation();
                // An empty source path starts an empty package with only encryption set.
                Assert.True(pkg.CreatePackage("", env.P("e.pkg"), EMCryptType.CRYPT_TYPE_DEFAULT));
                // Each name gets 500 bytes seeded by its length, so equal-length names share
                // content: keep.txt, gone.txt and dx/c.txt use seed 8, old.txt, d/a.txt, r/a.txt
                // and r/b.txt use seed 7.
                foreach (string name in new[] { "keep.txt", "small.txt", "big.txt", "old.txt", "gone.txt", "d/a.txt", "d/s/b.txt", "dx/c.txt", "r/a.txt", "r/b.txt" })
                {
                    Assert.True(pkg.AddStream(name, PkgEnv.Buffer(PkgEnv.Data(name.Length, 500)), 0));
                }
                pkg.ClosePackage();

                // The package is reopened from disk so the edits below apply to an existing file.
                Assert.True(pkg.OpenPackage(env.P("e.pkg")));
                // A smaller replacement goes in place, a larger one is appended.
                Assert.True(pkg.AddStream("small.txt", PkgEnv.Buffer(PkgEnv.Data(7, 100)), 0));
                Assert.True(pkg.AddStream("big.txt", PkgEnv.Buffer(PkgEnv.Data(8, 2000)), 0));
                // With the fourth argument false an existing name is not replaced, so keep.txt
                // keeps its original Data(8, 500).
                Assert.False(pkg.AddStream("keep.txt", PkgEnv.Buffer(PkgEnv.Data(9, 10)), 0, false));
                Assert.True(pkg.RenameStream("old.txt", "new.txt"));
                // Renaming a name that is not stored fails.
                Assert.False(pkg.RenameStream("missing.txt", "other.txt"));
                Assert.True(pkg.RemoveStream("gone.txt"));
                // Only whole folder names match the prefix: d/a.txt and d/s/b.txt move under "n"
                // while dx/c.txt keeps its name.
                Assert.True(pkg.RenameDir("d", "n"));
                // The folder is given with a trailing slash and removes both r/a.txt and r/b.txt.
                Assert.True(pkg.RemoveDir("r/"));
                // The edits must persist through this close to be seen after the next open.
                Assert.True(pkg.ClosePackage());

                Assert.True(pkg.OpenPackage(env.P("e.pkg")));
                // The refused replacement left keep.txt as created.
                Assert.Equal(PkgEnv.Data(8, 500), PkgEnv.Read(pkg, "keep.txt"));
                Assert.Equal(PkgEnv.Data(7, 100), PkgEnv.Read(pkg, "small.txt"));
                Assert.Equal(PkgEnv.Data(8, 2000), PkgEnv.Read(pkg, "big.txt"));
                Assert.Equal(PkgEnv.Data(7, 500), PkgEnv.Read(pkg, "new.txt"));
                Assert.Equal(PkgEnv.Data(7, 500), PkgEnv.Read(pkg, "n/a.txt"));
                Assert.Equal(PkgEnv.Data(9, 500), PkgEnv.Read(pkg, "n/s/b.txt"));
                Assert.Equal(PkgEnv.Data(8, 500), PkgEnv.Read(pkg, "dx/c.txt"));
                // Old names of renamed entries and folders no longer resolve.
                foreach (string name in new[] { "old.txt", "d/a.txt", "d/s/b.txt" })
                {
                    Assert.Equal(-1, pkg.FindStream(name));
                }
                // A removed entry keeps its name and hash but no longer opens.
                foreach (string name in new[] { "gone.txt", "r/a.txt", "r/b.txt" })
                {
                    Assert.True(pkg.FindStream(name) >= 0);
                    Assert.Null(pkg.OpenStream(name));
                }
                // The file list reports the renamed entry under its new name.
                Assert.Contains("new.txt", pkg.GetFileList());
                pkg.ClosePackage();
            }
        }
    }
}
