/*
 * Runs an execute flow whose list starts with a setup command that installs a patch package into a
 * game folder. The flow returns at once, so each test pumps updates until the final setvar changes
 * %UE7DONE% or an error is recorded. The tests then check the installed files, how the inner
 * package merged with the local one, and whether the scheme was saved at the new version. The
 * failing cases check the error text and that the list went no further.
 */
using System.IO;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.UpdateEngine
{
    public class SetupTests
    {
        // an execute flow whose list installs a patch package (plain files and an inner package, inner, merged
        // into the local one, or written over localData, kept as localName), then goes on through an exec to a setvar
        private static void Install(CommandEngineScope scope, string localData, string localName = "data.mpk", string inner = "data.mpk")
        {
            string dir = scope.m_dir;
            Directory.CreateDirectory(dir + "/game");
            // With no local data, a real package is made with entries old=old and keep=old, so the
            // merge has something to override and keep.
            if (localData == null)
                scope.Package("game/data.mpk", "old", "old", "keep", "old");
            else
                File.WriteAllText(dir + "/game/" + localName, localData);
            Directory.CreateDirectory(dir + "/patch/sub");
            // The inner package brings keep=new and added=added. Package returns its path, which
            // is moved into the patch folder under the inner name.
            File.Move(scope.Package(inner, "keep", "new", "added", "added"), dir + "/patch/" + inner);
            File.WriteAllText(dir + "/patch/readme", "r");
            File.WriteAllText(dir + "/patch/sub/conf", "c");
            CommandEngineScope.PackDir(dir + "/patch", dir + "/patch.mpk");

            // The trailing slash makes "%DOWNLOAD_DIR%patch.mpk" expand to the patch.mpk packed
            // just above.
            Singleton<UpdateScheme>.Instance.SetDownloadDir(dir + "/");
            // The marker starts at "no" and changes only if the list's last command runs.
            Singleton<UpdateScheme>.Instance.SetSchemeVar("%UE7DONE%", "no");
            scope.m_engine.SetCurrentProject(0);
            REMOTE_VERSION ver = new REMOTE_VERSION();
            ver.nVersion = 2;
            ver.strExecuteList.AddRange(new[] { "setup %DOWNLOAD_DIR%patch.mpk " + dir + "/game", "exec %CALLBACK_DIR%Game.exe updateok", "setvar %UE7DONE% yes" });
            scope.m_engine.SetRemoteVersion(ver);
            // Run returns true before the setup finishes, which is why callers pump coroutines
            // afterward.
            Assert.True(new UpdateFlow_Execute(0).Run());
        }

        private static string Done()
        {
            string done = "%UE7DONE%";
            Singleton<UpdateScheme>.Instance.ReplaceVariables(ref done);
            return done;
        }

        [Fact]
        public void SetupInstallsFilesMergesTheInnerPackageAndResumesTheFlow()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            // The stored value is kept so the finally block can put back whatever the run leaves
            // there.
            int firstRun = IniHelper.PlayerPrefGetInt("AppFristRun", 0);
            try
            {
                Install(scope, null);
                CommandEngineScope.Pump(() => Done() == "yes");
                string game = scope.m_dir + "/game/";
                Assert.Equal("r c", File.ReadAllText(game + "readme") + " " + File.ReadAllText(game + "sub/conf"));
                // The local keep=old is overwritten by the inner keep=new, added is added, and old
                // stays, giving the sorted entries shown.
                Assert.Equal("added=added,keep=new,old=old", CommandEngineScope.Entries(game + "data.mpk"));
                Assert.Equal(0, scope.m_engine.GetLastError());
                // the list ended by saving the scheme at the new version
                Assert.Equal(2, Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(false));
            }
            finally
            {
                IniHelper.PlayerPrefSetInt("AppFristRun", firstRun);
            }
        }

        [Fact]
        public void AFailedMergeEndsTheInstallWithItsErrorAndDoesNotResumeTheFlow()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            // The local data.mpk is plain text, so merging the inner package into it fails.
            Install(scope, "not a package");
            CommandEngineScope.Pump(() => scope.m_engine.GetLastError() != 0);
            // Twenty extra updates after the error give the flow the chance to continue. "no"
            // afterward therefore shows the list stopped rather than ran late.
            for (int i = 0; i < 20; i++)
            {
                CoroutineManager.Instance.Update();
            }
            Assert.Contains(scope.m_dir + "/game/data.mpk", scope.m_engine.GetLastErrorMsg());
            Assert.Equal("no", Done());
            // The scheme stays at version 1 because the list never reached the point of saving it.
            Assert.Equal(1, Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(false));
        }

        [Fact]
        public void ASyncMarkerWhereAPatchPackageGoesEndsTheInstallWithItsError()
        {
            using CommandEngineScope scope = new CommandEngineScope();
            // An empty data.nm! sits in the game folder, and the inner package is named
            // data_patch.mpk.
            Install(scope, "", "data.nm!", "data_patch.mpk");
            CommandEngineScope.Pump(() => scope.m_engine.GetLastError() != 0);
            for (int i = 0; i < 20; i++)
            {
                CoroutineManager.Instance.Update();
            }
            Assert.Contains("[" + scope.m_dir + "/game/data_patch.mpk]", scope.m_engine.GetLastErrorMsg());
            // The patch package that failed is not left in the game folder.
            Assert.False(File.Exists(scope.m_dir + "/game/data_patch.mpk"));
            Assert.Equal("no", Done());

            // the same check over the application base
            string marker = calrivio.Api.GetWorkDir() + "/ue7.nm!";
            Assert.False(new SetupMPK().has_nm_file());
            File.WriteAllText(marker, "");
            try
            {
                // An empty ue7.nm! in the work dir is enough to make has_nm_file answer true.
                Assert.True(new SetupMPK().has_nm_file());
            }
            finally
            {
                File.Delete(marker);
            }
        }
    }
}
