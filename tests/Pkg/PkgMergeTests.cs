/*
 * Tests merging one package into another, either from a file with AddMpk or from memory with
 * AddMemoryMpk, with replacement of existing names on or off. It also checks the counts the
 * progress callback receives. A merge stopped by a throwing callback leaves a .bak copy from which
 * the next open restores the package. CleanPackage rebuilds a package without dead space and
 * recodes its streams; on failure it returns an error code and leaves the package readable. Make
 * builds the packages, and Old and New give the target's and the source's entries, which share
 * only "b.txt".
 */
using System;
using System.Collections.Generic;
using System.IO;
using calrivio.Common;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.Pkg
{
    public class PkgMergeTests
    {
        /// <summary>
        /// Each entry is written with default encryption and the given compression, then the
        /// package is flushed and closed; callers reopen it as needed.
        /// </summary>
        private static void Make(string file, EMCompressType comp, Dictionary<string, byte[]> entries)
        {
            IPkgOperation pkg = PkgOperation.CreatePkgOperation();
            Assert.True(pkg.CreatePackage("", file, EMCryptType.CRYPT_TYPE_DEFAULT, comp));
            foreach (KeyValuePair<string, byte[]> kv in entries)
            {
                Assert.True(pkg.AddStream(kv.Key, PkgEnv.Buffer(kv.Value), 0, true, false));
            }
            Assert.True(pkg.FlushPackage());
            pkg.ClosePackage();
        }

        private static Dictionary<string, byte[]> Old()
        {
            return new Dictionary<string, byte[]> { { "a.txt", PkgEnv.Data(1) }, { "b.txt", PkgEnv.Data(2) } };
        }

        private static Dictionary<string, byte[]> New()
        {
            // Besides the shared b.txt the source adds a nested name and an empty entry, so a
            // merge covers replacement, new folders and zero length.
            return new Dictionary<string, byte[]> { { "b.txt", PkgEnv.Data(3, 4000) }, { "c/c.txt", PkgEnv.Data(4) }, { "e", new byte[0] } };
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        [InlineData(true, false)]
        public void MergesAnotherPackageFromFileOrMemoryWithReplaceOnOrOff(bool memory, bool replace)
        {
            using (PkgEnv env = new PkgEnv())
            {
                Make(env.P("t.pkg"), EMCompressType.COMP_TYPE_EMPTY, Old());
                Make(env.P("s.pkg"), EMCompressType.COMP_TYPE_BZIP2, New());
                byte[] bytes = File.ReadAllBytes(env.P("s.pkg"));
                List<string> seen = new List<string>();
                // The callback gets the entry name, its running number cur, the total max and the
                // block; returning true lets the merge go on.
                PKGPROC proc = (name, cur, max, blk) =>
                {
                    // max is 3 in every call, the source's entry count without its list file, even
                    // when entries are skipped.
                    Assert.Equal(3u, max);
                    seen.Add(name + " " + cur);
                    return true;
                };

                IPkgOperation pkg = PkgOperation.CreatePkgOperation();
                Assert.True(pkg.OpenPackage(env.P("t.pkg")));
                Assert.True(memory ? pkg.AddMemoryMpk(bytes, (uint)bytes.Length, replace, proc) : pkg.AddMpk(env.P("s.pkg"), replace, proc));
                // A completed merge leaves no .bak copy behind.
                Assert.False(File.Exists(env.P("t.pkg.bak")));
                // With replace on, all three source entries are reported as 1 to 3; with it off,
                // b.txt is skipped, so the rest are numbered 1 and 2.
                Assert.Equal(replace ? new[] { "b.txt 1", "c/c.txt 2", "e 3" } : new[] { "c/c.txt 1", "e 2" }, seen);
                pkg.ClosePackage();

                Assert.True(pkg.OpenPackage(env.P("t.pkg")));
                Assert.Equal(PkgEnv.Data(1), PkgEnv.Read(pkg, "a.txt"));
                // Without replace the target keeps its own b.txt.
                Assert.Equal(replace ? PkgEnv.Data(3, 4000) : PkgEnv.Data(2), PkgEnv.Read(pkg, "b.txt"));
                Assert.Equal(PkgEnv.Data(4), PkgEnv.Read(pkg, "c/c.txt"));
                Assert.Empty(PkgEnv.Read(pkg, "e"));
                // Five names: the list file, a.txt, b.txt, c/c.txt and e.
                Assert.Equal(5, pkg.GetFileList().Count);
                pkg.ClosePackage();
            }
        }

        [Fact]
        public void AMergeFailsOnASourceThatDoesNotOpenAndAnInterruptedOneIsRestoredFromTheBackup()
        {
            using (PkgEnv env = new PkgEnv())
            {
                Make(env.P("t.pkg"), EMCompressType.COMP_TYPE_EMPTY, Old());
                Make(env.P("s.pkg"), EMCompressType.COMP_TYPE_EMPTY, New());
                // bad.pkg is 200 generated bytes that do not open as a package, from the file or
                // from memory.
                File.WriteAllBytes(env.P("bad.pkg"), PkgEnv.Data(9, 200));
                byte[] bad = File.ReadAllBytes(env.P("bad.pkg"));

                IPkgOperation pkg = PkgOperation.CreatePkgOperation();
                Assert.True(pkg.OpenPackage(env.P("t.pkg")));
                // A missing source fails, and a null callback is accepted.
                Assert.False(pkg.AddMpk(env.P("missing.pkg"), true, null));
                Assert.False(pkg.AddMpk(env.P("bad.pkg"), true, null));
                Assert.False(pkg.AddMemoryMpk(bad, (uint)bad.Length, true, null));

                // The process "stops" during the merge, after the first entry was written over the
                // old list and tables.
                Assert.Throws<InvalidOperationException>(() => pkg.AddMpk(env.P("s.pkg"), true, (name, cur, max, blk) => { throw new InvalidOperationException(); }));
                // Closing after the exception leaves t.pkg.bak in place.
                pkg.ClosePackage();
                Assert.True(File.Exists(env.P("t.pkg.bak")));

                // The reopen restores the pre-merge state: the list file plus a.txt and b.txt, and
                // no c/c.txt.
                Assert.True(pkg.OpenPackage(env.P("t.pkg")));
                Assert.Equal(3, pkg.GetFileList().Count);
                Assert.Equal(PkgEnv.Data(1), PkgEnv.Read(pkg, "a.txt"));
                Assert.Equal(PkgEnv.Data(2), PkgEnv.Read(pkg, "b.txt"));
                Assert.Equal(-1, pkg.FindStream("c/c.txt"));

                // The next merge completes and drops the backup (the stopped merge still holds s.pkg).
                Make(env.P("s2.pkg"), EMCompressType.COMP_TYPE_EMPTY, New());
                // A merge that completes removes the backup.
                Assert.True(pkg.AddMpk(env.P("s2.pkg"), true, null));
                Assert.False(File.Exists(env.P("t.pkg.bak")));
                pkg.ClosePackage();
                Assert.True(pkg.OpenPackage(env.P("t.pkg")));
                Assert.Equal(PkgEnv.Data(3, 4000), PkgEnv.Read(pkg, "b.txt"));
                Assert.Equal(PkgEnv.Data(4), PkgEnv.Read(pkg, "c/c.txt"));
                pkg.ClosePackage();
            }
        }

        [Fact]
        public void CleaningDropsDeadSpaceAndRecodesEveryStream()
        {
            using (PkgEnv env = new PkgEnv())
            {
                // CleanPackage works through c.seg.mpk and c.old.mpk next to this file, named from
                // its base name; neither remains after it finishes.
                string file = env.P("c.mpk");
                Dictionary<string, byte[]> entries = New();
                entries["a.png"] = PkgEnv.Data(5);
                entries["gone.txt"] = PkgEnv.Data(6);
                Make(file, EMCompressType.COMP_TYPE_EMPTY, entries);
                IPkgOperation pkg = PkgOperation.CreatePkgOperation();
                Assert.True(pkg.OpenPackage(file));
                // Replacing one entry and removing another leave unused space, so the ratio taken
                // afterwards serves as the baseline for the clean.
                Assert.True(pkg.AddStream("c/c.txt", PkgEnv.Buffer(PkgEnv.Data(7, 6000)), 0));
                Assert.True(pkg.RemoveStream("gone.txt"));
                float before = pkg.CalcSegmentRatio();
                pkg.ClosePackage();

                List<uint> seen = new List<uint>();
                // The callback counts 1 to 4: b.txt, c/c.txt, e and a.png survive while the
                // removed gone.txt is dropped.
                Assert.Equal(EMPkgResult.PR_OK, PkgOperation.CleanPackage(file, 0, (int)EMCompressType.COMP_TYPE_BZIP2, (name, cur, max, blk) => { seen.Add(cur); return true; }, 1.0f, "png"));
                Assert.Equal(new uint[] { 1, 2, 3, 4 }, seen);
                Assert.False(File.Exists(env.P("c.seg.mpk")));
                Assert.False(File.Exists(env.P("c.old.mpk")));
                Assert.True(pkg.OpenPackage(file));
                // A lower ratio shows the dead space was reclaimed.
                Assert.True(pkg.CalcSegmentRatio() < before);
                Assert.Equal(-1, pkg.FindStream("gone.txt"));
                Assert.Equal(PkgEnv.Data(7, 6000), PkgEnv.Read(pkg, "c/c.txt"));
                Assert.Equal(PkgEnv.Data(3, 4000), PkgEnv.Read(pkg, "b.txt"));
                Assert.Empty(PkgEnv.Read(pkg, "e"));
                // The package was created without compression, so BZIP2 in bits 8-11 proves the
                // stream was recoded; the crypt field in bits 12-15 is zero after this clean.
                Assert.Equal(0x0200u, pkg.GetStreamInfo("b.txt").flags & 0xFF00);
                // Extensions on the ignore list stay uncompressed.
                Assert.Equal(0u, pkg.GetStreamInfo("a.png").flags & 0xFF00);
                Assert.Equal(PkgEnv.Data(5), PkgEnv.Read(pkg, "a.png"));
                // A broken stream stops the clean; the package is left as it was and opens again.
                PkgBlock blk = pkg.GetStreamInfo("b.txt");
                pkg.ClosePackage();
                // OpenWrite does not truncate, so only the single byte is changed.
                using (FileStream fs = File.OpenWrite(file))
                {
                    fs.Position = blk.fOffset + 4;
                    fs.WriteByte(1);
                }
                // The damaged stream stops the clean with PR_ERR_OPEN_STREAM, leaves no temporary
                // package behind, and the package still reads.
                Assert.Equal(EMPkgResult.PR_ERR_OPEN_STREAM, PkgOperation.CleanPackage(file, -1, -1, null, 1.0f, ""));
                Assert.False(File.Exists(env.P("c.seg.mpk")));
                Assert.True(pkg.OpenPackage(file));
                Assert.Equal(PkgEnv.Data(7, 6000), PkgEnv.Read(pkg, "c/c.txt"));
                pkg.ClosePackage();
                // A folder named like the temporary package blocks its creation, giving
                // PR_ERR_CREATE_PACKAGE.
                Directory.CreateDirectory(env.P("c.seg.mpk"));
                Assert.Equal(EMPkgResult.PR_ERR_CREATE_PACKAGE, PkgOperation.CleanPackage(file, -1, -1, null, 1.0f, ""));
                Assert.True(pkg.OpenPackage(file));
                pkg.ClosePackage();
                // A source path that does not exist gives PR_ERR_OPEN_PACKAGE.
                Assert.Equal(EMPkgResult.PR_ERR_OPEN_PACKAGE, PkgOperation.CleanPackage(env.P("missing.mpk"), -1, -1, null, 1.0f, ""));
            }
        }
    }
}
