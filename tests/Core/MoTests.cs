/*
 * Builds a small BCMO translation catalogue in memory, points locale.ini in the work folder at it
 * and reloads the shared mo translator. It then checks lookups through Api, through the mo
 * methods, and through an update-engine command's error text. With no catalogue, a lookup returns
 * its key unchanged. The finally block deletes both files and reloads the translator, so later
 * tests again run without a catalogue.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace calrivio.Tests.Core
{
    public class MoTests
    {
        // A BCMO catalogue: 32-byte header, 9-byte nodes, then each string section after a separator.
        private static byte[] Catalogue(params (byte flags, string id, string str)[] entries)
        {
            MemoryStream ids = new MemoryStream(), strs = new MemoryStream();
            MemoryStream nodes = new MemoryStream();
            BinaryWriter nw = new BinaryWriter(nodes);
            foreach (var e in entries)
            {
                nw.Write(e.flags);
                nw.Write((uint)ids.Length);
                nw.Write((uint)strs.Length);
                byte[] b = Encoding.UTF8.GetBytes(e.id + "\0");
                ids.Write(b, 0, b.Length);
                b = Encoding.UTF8.GetBytes(e.str + "\0");
                strs.Write(b, 0, b.Length);
            }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            uint tag = System.BitConverter.ToUInt32(Encoding.ASCII.GetBytes("BCMO"), 0);
            // The header is the tag, 1, 0, the entry count, the two section lengths and two zero
            // words: eight uints in all.
            w.Write(tag); w.Write(1u); w.Write(0u); w.Write((uint)entries.Length);
            w.Write((uint)ids.Length); w.Write((uint)strs.Length); w.Write(0u); w.Write(0u);
            w.Write(nodes.ToArray());
            w.Write(tag); w.Write(ids.ToArray());
            w.Write(tag); w.Write(strs.ToArray());
            return ms.ToArray();
        }

        [Fact]
        public void CatalogueIsLoadedAndAnswersAndAMissingOneIsNotAnError()
        {
            TestEnv.Init();
            string dir = Api.GetWorkDir();
            // Removes files the translator could load, so the new mo starts with no catalogue.
            File.Delete(Path.Combine(dir, "locale.ini"));
            File.Delete(Path.Combine(dir, "888888"));
            mo missing = new mo();
            Assert.Equal("hello", missing.getText("hello"));

            File.WriteAllBytes(Path.Combine(dir, "test.mo"), Catalogue((1, "hello", "bonjour"), (2, "cancel", "annuler"),
                (4, "ok", "d'accord"), (1, "打开游戏资源文件失败!", "cannot open the package")));
            File.WriteAllText(Path.Combine(dir, "locale.ini"), "[Intl]\nmofile=" + Path.Combine(dir, "test.mo") + "\n");
            // the program's translator, loaded again as the catalogue is now in place
            mo text = Singleton<mo>.Instance;
            text.Release();
            text.Init();
            try
            {
                Assert.Equal("bonjour", Api._GT("hello"));
                // The same entry gives its translation for 6, but the next line shows it falling
                // back to the key for 5.
                Assert.Equal("annuler", Api.getText("cancel", 6, 2));
                Assert.Equal("cancel", text.getText("cancel", 5, 2));
                Assert.Equal("d'accord", text.gettext_utf8("ok", int.MaxValue, 1));
                Assert.Equal("other", text.gettext_ucs2("other"));

                // the engine's own messages
                calrivio.UpdateEngine.Command_RemoveFile cmd = new calrivio.UpdateEngine.Command_RemoveFile();
                Assert.True(cmd.Parse("RemoveFile " + dir + "/none.mpk b"));
                Assert.False(cmd.Execute());
                // The command's failure message is looked up in the catalogue, whose last entry
                // maps it to this text.
                Assert.Equal("cannot open the package", cmd.GetError());
            }
            finally
            {
                File.Delete(Path.Combine(dir, "locale.ini"));
                File.Delete(Path.Combine(dir, "test.mo"));
                text.Release();
                text.Init();
            }
        }
    }
}
