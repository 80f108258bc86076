/*
 * Exercises CFile in two ways: as an instance writer that is started on a file name and folder,
 * then appends text and bytes until closed, and through its static helpers for writing, reading,
 * moving, deleting and removing a tree. Each test works in a fresh folder under the system temp
 * path and removes it at the end. The second test covers the failure paths: a repeated Start, a
 * folder path that is really a file, missing sources, and folders kept by the '$' rule.
 */
using System;
using System.IO;
using Xunit;

namespace calrivio.Tests.Core
{
    public class FileTests
    {
        private static string NewDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets its own folder
            // name.
            return Path.Combine(Path.GetTempPath(), "calrivio_file_" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void WriterAndStaticsOnATree()
        {
            TestEnv.Init();
            string root = NewDir();
            string sub = Path.Combine(root, "a", "b");
            CFile writer = new CFile();
            // Start has to create the missing folders a and b on the way, since the later read
            // from sub depends on them.
            Assert.True(writer.Start("log.txt", sub));
            writer.WriteFile("text");
            // Byte 33 is '!', so the text and the raw byte, appended in order, read back as
            // "text!".
            writer.WriteFile(new byte[] { 33 });
            writer.CloseStreamWriter();
            Assert.Equal("text!", File.ReadAllText(Path.Combine(sub, "log.txt")));

            string data = Path.Combine(root, "a", "data.bin");
            CFile.WriteAllBytes(data, new byte[] { 1, 2, 3 });
            Assert.True(CFile.ReadAllBytes(data, out byte[] read));
            Assert.Equal(new byte[] { 1, 2, 3 }, read);
            string moved = Path.Combine(root, "moved.bin");
            CFile.Move(data, moved);
            Assert.False(CFile.Exists(data));
            Assert.True(CFile.Exists(moved));
            CFile.Delete(moved);
            Assert.False(CFile.Exists(moved));

            // DeleteFiles removes the files and every folder up to and including root, which holds
            // no '$' folder here.
            Assert.True(CFile.DeleteFiles(root));
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public void FileRulesAndErrorPaths()
        {
            TestEnv.Init();
            string root = NewDir();
            Directory.CreateDirectory(root);
            string src = Path.Combine(root, "src.bin");
            string dst = Path.Combine(root, "dst.bin");
            // Writes 2 bytes starting at offset 1, so the file holds {2, 3}.
            CFile.WriteAllBytes(src, new byte[] { 1, 2, 3, 4 }, 1, 2);
            CFile.WriteAllBytes(dst, new byte[] { 9 });
            // Move replaces an existing target; a missing source does nothing.
            CFile.Move(src, dst);
            Assert.True(CFile.ReadAllBytes(dst, out byte[] read));
            Assert.Equal(new byte[] { 2, 3 }, read);
            CFile.Move(src, dst);
            Assert.True(CFile.Exists(dst));
            Assert.False(CFile.ReadAllBytes(src, out read));
            Assert.Null(read);

            // A second Start on an open writer, or a directory that is a file, fails.
            CFile writer = new CFile();
            Assert.True(writer.Start("w.txt", root));
            Assert.False(writer.Start("w2.txt", root));
            writer.Destroy();
            CFile bad = new CFile();
            Assert.False(bad.Start("x.txt", dst));
            // Must not throw, although Start failed and no stream is open.
            bad.WriteFile("ignored");

            Assert.False(CFile.DeleteFiles(Path.Combine(root, "missing")));
            // Folders with '$' in the name are kept, so the root cannot go either.
            Directory.CreateDirectory(Path.Combine(root, "$keep"));
            Assert.False(CFile.DeleteFiles(root));
            Assert.True(Directory.Exists(Path.Combine(root, "$keep")));
            Assert.False(CFile.Exists(dst));
            Directory.Delete(root, true);
        }
    }
}
