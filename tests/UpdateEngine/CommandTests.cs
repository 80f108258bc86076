/*
 * Runs the update engine's commands from their text lines through CommandFactory, inside a
 * CommandEngineScope that created the engine and registered them. The first test runs the
 * registered commands against a scratch folder and the application's scripts and Managed folders.
 * It checks the files, package entries, settings, scheme version and player messages that result.
 * The second test checks that bad lines fail to parse or execute and report their messages. The
 * first test changes process-wide state, so its finally block restores it.
 */
using System;
using System.IO;
using calrivio.Common;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.UpdateEngine
{
    public class CommandTests
    {
        /// <summary>
        /// Parses, asserts that Execute returned expected, and returns the command so the caller
        /// can read GetError.
        /// </summary>
        private static ICommand Run(string line, bool expected = true)
        {
            return CommandEngineScope.Run(line, expected);
        }

        [Fact]
        public void EachRegisteredCommandRunsFromItsLineThroughTheFactory()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            string dir = scope.m_dir, app = Api.GetWorkDir();
            // Saved so that the finally block can undo the change made by setuptype 1.
            int setupType = Singleton<UpdateIni>.Instance.GetInt("Update", "SetupType", 3);
            string[] dlls = ResourceConfigManager.m_RequiredDllNames;
            // Only folders that are missing are created, so the finally block deletes just those.
            string[] made = Array.FindAll(new[] { app + "/scripts", app + "/Managed" }, d => !Directory.Exists(d));
            Array.ForEach(made, d => Directory.CreateDirectory(d));
            try
            {
                // %UE7PKG% is defined through %UE7%, so variables inside setvar values are
                // expanded.
                Run("setvar %UE7% " + dir);
                Run("setvar %UE7PKG% %UE7%/p.mpk");
                // As the asserts show, two words after the section write GameIni key Ue7Key, and a
                // trailing 1 writes section Ue7 of UpdateIni.
                Run("setconfig Ue7 Key game");
                Run("setconfig Ue7 Key update 1");
                Run("setuptype 1");
                Assert.Equal("game", Singleton<GameIni>.Instance.GetString("Ue7Key", ""));
                Assert.Equal("update", Singleton<UpdateIni>.Instance.GetString("Ue7", "Key", ""));
                Assert.Equal(1, Singleton<UpdateIni>.Instance.GetInt("Update", "SetupType", 3));

                foreach (string name in new[] { "gone", "keep", "other" })
                {
                    File.WriteAllText(dir + "/" + name, "");
                }
                Run("remove %UE7%/gone");
                // With 1, the quoted command runs only if the file exists: none is missing so keep
                // survives, keep exists so other is removed.
                Run("checkfile %UE7%/none 1 \"remove %UE7%/keep\"");
                Run("checkfile %UE7%/keep 1 \"remove %UE7%/other\"");
                Assert.Equal(new[] { dir + "/keep" }, Directory.GetFiles(dir));

                scope.Package("p.mpk", "a/1", "1", "a/2", "2", "b", "b", "c", "c");
                scope.Package("q.mpk", "b", "q", "q", "q");
                Directory.CreateDirectory(dir + "/add/in");
                File.WriteAllText(dir + "/add/in/f", "f");
                // After removing dir a and file b and renaming c to d, only d=c is left.
                Run("RemoveDir %UE7PKG% a");
                Run("RemoveFile %UE7PKG% b");
                Run("Rename %UE7PKG% c d");
                Assert.Equal("d=c", CommandEngineScope.Entries(dir + "/p.mpk"));
                Run("AddDir %UE7PKG% %UE7%/add sub");
                Run("AddFile %UE7PKG% %UE7%/add/in/f y");
                // Merging q.mpk replaces b with q and adds q, next to sub/in/f from AddDir and y
                // from AddFile.
                Run("MergeMPK %UE7PKG% %UE7%/q.mpk");
                Run("CleanFragment %UE7PKG%");
                Assert.Equal("b=q,d=c,q=q,sub/in/f=f,y=f", CommandEngineScope.Entries(dir + "/p.mpk"));

                // scripts/<name>.data over Managed/<name>.dll, after which the game must restart
                ResourceConfigManager.m_RequiredDllNames = new[] { "ue7lib" };
                File.WriteAllText(app + "/scripts/ue7lib.data", "new");
                File.WriteAllText(app + "/Managed/ue7lib.dll", "old");
                Run("replace");
                Assert.Equal("new", File.ReadAllText(app + "/Managed/ue7lib.dll"));
                Assert.True(scope.m_engine.GetNeedReStart());

                // Changed only in memory, so it is save_scheme that moves the scheme version to 4.
                Singleton<UpdateScheme>.Instance.GetProjectInfo(0).nLocalVersion = 4;
                Run("save_scheme");
                Assert.Equal(4, Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(false));

                // messages to the player; messageex only below its version
                Assert.Equal("hello", Run("message hello 1 0").GetError());
                // a quoted value may hold spaces, and the value after it is read whole
                Assert.Equal("update ready", Run("message \"update ready\" 1 0").GetError());
                Run("setvar \"%UE7Q%\" \"%UE7%/a b\"");
                string quoted = "%UE7Q%";
                Singleton<UpdateScheme>.Instance.ReplaceVariables(ref quoted);
                Assert.Equal(dir + "/a b", quoted);
                // The local version is 4: old at 4 sends nothing, while new at 5 is sent with its
                // URL and bQuit true.
                Run("messageex old 1 1 0 http://127.0.0.1:1/n 4");
                Run("messageex new 1 1 0 http://127.0.0.1:1/n 5");
                Run("exit");
                // Each message is flattened to type, text, URL, bQuit and bLoc; an empty URL
                // leaves two spaces.
                Assert.Equal(new[] { "EMMessageType_Message hello  False True", "EMMessageType_Message update ready  False True",
                    "EMMessageType_Message new http://127.0.0.1:1/n True False",
                    "EMMessageType_ReStart 游戏更新完成请重新登录游戏  False False" },
                    scope.m_messages.ConvertAll(m => string.Join(" ", m.Type, m.szMessage, m.szUrl, m.bQuit, m.bLoc)));

                int start = Environment.TickCount;
                Run("wait 60");
                Assert.True(Environment.TickCount - start >= 60);

                // help lists each registered name followed by two tabs, and help with a name gives
                // that command's usage.
                string help = Run("help").GetError();
                foreach (string name in CommandFactory.GetCommandFactory().GetCommandList().Keys)
                {
                    Assert.Contains(name + "\t\t", help);
                }
                Assert.Contains("setvar (key) (value) ", Run("help setvar").GetError());
            }
            finally
            {
                Singleton<UpdateIni>.Instance.SetInt("Update", "SetupType", setupType);
                ResourceConfigManager.m_RequiredDllNames = dlls;
                File.Delete(app + "/scripts/ue7lib.data");
                File.Delete(app + "/Managed/ue7lib.dll");
                Array.ForEach(made, d => Directory.Delete(d));
            }
        }

        [Fact]
        public void ALineWithAMissingOrExtraArgumentFailsParseWithItsMessage()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            // One argument is too few for setvar; each CreateCommand call returns a new instance.
            ICommand cmd = CommandFactory.Instance.CreateCommand("setvar onlykey");
            Assert.False(cmd.Parse("setvar onlykey"));
            Assert.Equal("Parameter not enough!", cmd.GetError());
            Assert.NotSame(cmd, CommandFactory.Instance.CreateCommand("setvar onlykey"));
            // wait takes exactly one numeric argument, so an extra argument or a non-number fails.
            Assert.False(CommandFactory.Instance.CreateCommand("wait").Parse("wait 10 20"));
            Assert.False(CommandFactory.Instance.CreateCommand("wait").Parse("wait abc"));
            // An unknown command name yields null rather than a command.
            Assert.Null(CommandFactory.Instance.CreateCommand("nosuch 1"));

            // A failed Execute still returns the command, and its GetError holds the reason.
            Assert.Equal("The command not exist!", Run("help nosuch", false).GetError());
            Assert.Equal("打开游戏资源文件失败!", Run("RemoveFile " + scope.m_dir + "/none.mpk b", false).GetError());
        }
    }
}
