/*
 * Drives the update engine end to end against UpdateHost, which serves schemes, version lists and
 * packages over HTTP and records requests and shown events. Each test sets the shipped and
 * working-copy schemes, publishes versions and calls Start. It then steps the engine with
 * RunToEnd, or with Pump until a condition holds. Results are read from the engine, from files
 * under Game and WorkingCopy, and from variables that scheme callbacks set. Some tests pause a
 * download with GatePath and Gate, so an engine call can be made while that request is still
 * pending.
 */
using System.IO;
using calrivio.Common;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.Start
{
    /// <summary>
    /// The jobs of the start (issue 8): the engine created, stepped and read as the example does it,
    /// against an update server on 127.0.0.1.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Game is the install folder; WorkingCopy is the scheme the engine writes back, separate
        /// from the shipped Base + "UpdateScheme.xml".
        /// </summary>
        private static readonly string Game = UpdateHost.Base + UpdateHost.DIR + "game/";
        private static readonly string WorkingCopy = UpdateHost.Base + UpdateHost.DIR + "UpdateScheme.xml";

        /// <summary>
        /// Builds an outer package with readme.txt reading "v" plus the version and a data.mpk
        /// holding one entry; Patch(3, "b.txt") gives readme "v3" and b.txt inside data.mpk.
        /// </summary>
        private static byte[] Patch(int nVer, string szInner)
        {
            return UpdateHost.Package("readme.txt", "v" + nVer, "data.mpk", UpdateHost.Package(szInner, "file " + szInner));
        }

        /// <summary>
        /// Expands a %NAME% through the scheme's variables, reading values that callback commands
        /// set with setvar.
        /// </summary>
        private static string Var(string name)
        {
            Singleton<UpdateScheme>.Instance.ReplaceVariables(ref name);
            return name;
        }

        [Fact]
        public void Job1_UpdateRunInstallsVersions2And3SavesTheSchemeAndRunsTheCallback()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // The local version is 1, so versions 2 and 3 are both fetched and applied in
                // order.
                host.Schemes(1);
                host.Publish(2, Patch(2, "a.txt"));
                host.Publish(3, Patch(3, "b.txt"));
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.True(host.Engine.IsUpdateOK());
                Assert.Equal(C_ERROR_CODE._NO_ERROR, host.Engine.GetLastError());
                Assert.True(host.Requested("2.mpk") && host.Requested("3.mpk"));
                Assert.Equal("v3", File.ReadAllText(Game + "readme.txt"));
                // 2's data.mpk was put in place, 3's merged into it
                Assert.Contains("a.txt", UpdateHost.PackageFiles(Game + "data.mpk"));
                Assert.Contains("b.txt", UpdateHost.PackageFiles(Game + "data.mpk"));
                // The saved working copy records the last version installed.
                Assert.Contains("<local_version ver=\"3\"", File.ReadAllText(WorkingCopy));
                // The scheme's callback ran, setting %CALLBACK_RAN% to yes.
                Assert.Equal("yes", Var("%CALLBACK_RAN%"));
            }
        }

        [Fact]
        public void Job2_NothingNewRunsTheCallbackAndDownloadsNothing()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // The local version already equals the newest, so the callback runs but no package
                // is fetched and Game is never created.
                host.Schemes(3);
                host.Publish(2, Patch(2, "a.txt"));
                host.Publish(3, Patch(3, "b.txt"));
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.True(host.Engine.IsUpdateOK());
                Assert.Equal("yes", Var("%CALLBACK_RAN%"));
                Assert.False(host.Requested("2.mpk") || host.Requested("3.mpk"));
                Assert.False(Directory.Exists(Game));
            }
        }

        [Fact]
        public void Job3_FirstStartRunsTheInitFlowDownloadsTheSchemeThenUpdates()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // Called with false, the engine has to download the scheme served here, which is
                // its first request.
                host.Schemes(1, false);
                host.Serve("UpdateScheme.xml", host.Scheme(1));
                host.Publish(2, Patch(2, "a.txt"));
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.Contains(UpdateDef.UPDATE_MSG_INIT_INSTALL, host.Shown);
                Assert.Equal("UpdateScheme.xml", host.Requests[0]);
                Assert.True(host.Requested("2.mpk"));
                Assert.Contains("<local_version ver=\"2\"", File.ReadAllText(WorkingCopy));
                // The scheme version read is 1, the version of the scheme served here.
                Assert.Equal(1, Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(true));
            }
        }

        [Fact]
        public void ANewerShippedSchemeRestartsOnceAndTheNextStartUpdates()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // A shipped scheme newer than the working copy makes the engine ask for a restart
                // before any version list request.
                File.WriteAllText(UpdateHost.Base + "UpdateScheme.xml", host.Scheme(2));
                File.WriteAllText(WorkingCopy, host.Scheme(1));
                host.Publish(3, Patch(3, "b.txt"));
                host.Start();
                string szRestart = "1,26," + EMMessageType.EMMessageType_MessageBox_ReStart;
                Assert.True(host.Pump(() => host.Events.Contains(szRestart)));
                Assert.False(host.Requested("version_list.xml"));

                // the player restarts: an ordinary start from the shipped scheme
                ((calrivio.DownloadEngine.CDownloadEngine)host.Engine.GetDownloadEngine()).Release();
                host.Engine.Release();
                host.Events.Clear();
                host.Start();
                Assert.True(host.RunToEnd());
                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.DoesNotContain(szRestart, host.Events);
                Assert.Contains("<local_version ver=\"3\"", File.ReadAllText(WorkingCopy));
            }
        }

        [Fact]
        public void Job4_MissingPackageEndsWithTheDownloadError()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                host.Publish(2, Patch(2, "a.txt"));
                // With 2.mpk no longer served its download fails, and a yes/no message box
                // follows.
                host.Files.Remove("2.mpk");
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.False(host.Engine.IsUpdateOK());
                Assert.NotEqual(C_ERROR_CODE._NO_ERROR, host.Engine.GetLastError());
                Assert.StartsWith(string.Format(UpdateDef.UPDATE_MSG_DOWNLOAD_ERROR, ""), host.Engine.GetLastErrorMsg());
                Assert.Contains("1,26," + EMMessageType.MBT_YESNO, host.Events);
            }
        }

        [Fact]
        public void ADownloadFailingWhenThereIsNoRemoteVersionEndsWithTheDownloadError()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                host.Publish(2, Patch(2, "a.txt"));
                host.Files.Remove("2.mpk");
                // The gate holds the 2.mpk request, so the remote version is cleared while the
                // download is pending; the failure must still report the download error.
                host.GatePath = "2.mpk";
                host.Start();
                Assert.True(host.Pump(() => host.Requested("2.mpk")));
                host.Engine.SetRemoteVersion(null);
                host.Gate.Set();
                Assert.True(host.RunToEnd());
                Assert.StartsWith(string.Format(UpdateDef.UPDATE_MSG_DOWNLOAD_ERROR, ""), host.Engine.GetLastErrorMsg());
            }
        }

        [Fact]
        public void AVersionWithATorrentEndsWithAnError()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                // A version with a torrent attribute ends with UPDATE_MSG_FAILED and its package
                // is never requested.
                host.Publish(2, Patch(2, "a.txt"), "torrent=\"2.torrent\"");
                host.Start();
                Assert.True(host.RunToEnd());
                Assert.Equal(UpdateDef.UPDATE_MSG_FAILED, host.Engine.GetLastErrorMsg());
                Assert.False(host.Requested("2.mpk"));
            }
            // the same after the size prompt is confirmed
            using (UpdateHost host = new UpdateHost("ReleaseVer=1\n"))
            {
                host.Schemes(1);
                host.Publish(2, Patch(2, "a.txt"), "torrent=\"2.torrent\"");
                host.Start();
                Assert.True(host.Pump(() => host.Engine.GetCurrentFlow() is UpdateFlow_CheckConfirm));
                host.Engine.SetCheckConfirmFlag();
                Assert.True(host.RunToEnd());
                Assert.Equal(UpdateDef.UPDATE_MSG_FAILED, host.Engine.GetLastErrorMsg());
                Assert.False(host.Requested("2.mpk"));
            }
        }

        [Fact]
        public void UnreachableVersionListOrSchemeEndsWithItsError()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // No version list is published, so the error names the full URL of
                // version_list.xml.
                host.Schemes(1);
                host.Start();
                Assert.True(host.RunToEnd());
                Assert.Equal(string.Format(UpdateDef.UPDATE_MSG_GET_LAST_ERROR, host.Url + "version_list.xml"), host.Engine.GetLastErrorMsg());
            }
            // first start, and the scheme cannot be downloaded either
            using (UpdateHost host = new UpdateHost())
            {
                // Neither a working copy nor a served scheme exists, giving
                // UPDATE_MSG_READ_SCHEME_FAILED.
                host.Schemes(1, false);
                host.Start();
                Assert.True(host.RunToEnd());
                Assert.Equal(UpdateDef.UPDATE_MSG_READ_SCHEME_FAILED, host.Engine.GetLastErrorMsg());
            }
        }

        [Fact]
        public void Job5_BlockDownloadAppliesTheBlockSchemeAndStopStopsIt()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(2);
                host.Publish(3, Patch(3, "b.txt"));
                host.Start();
                Assert.True(host.RunToEnd());
                // With no block download running, stopping returns false.
                Assert.False(host.Engine.StopBlockDownload());

                // The block scheme points at its own list, block_list.xml, where version 5 is
                // published; SetBlockinfo gives the engine the host's base URL.
                host.Serve("block.xml", host.Scheme(0, "block_list.xml"));
                host.Publish(5, UpdateHost.Package("block.txt", "block"), "", "block_list.xml");
                host.Engine.SetBlockinfo(host.Url);
                Assert.True(host.Engine.RequestBlockDownload("block"));
                // the bytes of the update before are not counted again
                Assert.Equal(0, host.Engine.GetTotalProgress());
                Assert.True(host.RunToEnd());
                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.Equal("block", File.ReadAllText(Game + "block.txt"));
                // The block scheme is saved next to WorkingCopy with its new version.
                Assert.Contains("<local_version ver=\"5\"", File.ReadAllText(UpdateHost.Base + UpdateHost.DIR + "block.xml"));

                // stopped while its package is on the way: nothing more is installed or saved
                host.Serve("block2.xml", host.Scheme(0, "block2_list.xml"));
                host.Publish(7, UpdateHost.Package("block2.txt", "block2"), "", "block2_list.xml");
                // The gate holds the 7.mpk request so the stop lands while the package is on its
                // way.
                host.GatePath = "7.mpk";
                Assert.True(host.Engine.RequestBlockDownload("block2"));
                Assert.True(host.Pump(() => host.Requested("7.mpk")));
                Assert.True(host.Engine.StopBlockDownload());
                host.Gate.Set();
                // The condition is never true, so this only lets pending work run for 1500 ms
                // before the checks.
                host.Pump(() => false, 1500);
                Assert.False(host.Engine.IsUpdateOK());
                Assert.Null(host.Engine.GetCurrentFlow());
                Assert.False(File.Exists(Game + "block2.txt"));
                Assert.Contains("<local_version ver=\"0\"", File.ReadAllText(UpdateHost.Base + UpdateHost.DIR + "block2.xml"));

                // asked again, it goes on from the block scheme it keeps; the list entry in use is not zeroed
                Assert.True(host.Engine.RequestBlockDownload("block2"));
                // The remote version list entry at 7 still holds version 7.
                Assert.Equal(7, host.Engine.GetRemoteVersionList()[7].nVersion);
                Assert.True(host.RunToEnd());
                Assert.Equal("block2", File.ReadAllText(Game + "block2.txt"));
            }
        }

        [Fact]
        public void Job6_CheckNewVersionSwitchVersionUrlPopMessageAndSizes()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                byte[] patch = Patch(2, "a.txt");
                host.Publish(2, patch);
                host.Start();
                Assert.True(host.RunToEnd());
                // The size text comes from FormatByteValue of the one patch's length; at the end
                // the finished size equals it, progress reads 99, and no update is pending.
                Assert.Equal(host.Engine.FormatByteValue((ulong)patch.Length), host.Engine.GetNeedDownloadSize());
                Assert.Equal(host.Engine.GetNeedDownloadSize(), host.Engine.GetFinishDownloadSize());
                Assert.Equal(99, host.Engine.GetTotalProgress());
                Assert.False(host.Engine.GetNeedUpdate());

                // a newer version is published: the check fetches the list only
                host.Publish(3, Patch(3, "b.txt"));
                bool bCalled = false;
                // CheckNewVersion reports through its callback, so Pump waits for the flag.
                host.Engine.CheckNewVersion(() => bCalled = true);
                Assert.True(host.Pump(() => bCalled));
                Assert.True(host.Engine.GetNeedUpdate());
                Assert.False(host.Requested("3.mpk"));

                // Each call toggles between host.Url + "Buff/version_list.xml" and the plain list
                // URL and saves the working copy.
                host.Engine.SwitchVersionUrl();
                Assert.Contains(host.Url + "Buff/version_list.xml", File.ReadAllText(WorkingCopy));
                host.Engine.SwitchVersionUrl();
                Assert.Contains("\"" + host.Url + "version_list.xml", File.ReadAllText(WorkingCopy));

                host.Engine.PopMessage("hello");
                // PopMessage sends an OK/Cancel event of type SHOW_CONFIRM_ERROR_MESSAGE.
                Assert.Contains("1," + (byte)UpdateMessageType.SHOW_CONFIRM_ERROR_MESSAGE + "," + EMMessageType.OK_CANCEL, host.Events);
                // Values are shown with two decimals: 3 << 30 is 3 GB, and 3 << 19 = 1,572,864
                // bytes is 1.5 MB.
                Assert.Equal("3.00GB", host.Engine.FormatByteValue(3UL << 30));
                Assert.Equal("1.50MB", host.Engine.FormatByteValue(3UL << 19));
            }
        }

        [Fact]
        public void Job6_ConfirmFlowWaitsUntilSetCheckConfirmFlag()
        {
            using (UpdateHost host = new UpdateHost("ReleaseVer=1\n"))
            {
                host.Schemes(1);
                host.Publish(2, Patch(2, "a.txt"));
                host.Start();
                // With ReleaseVer=1 the engine shows an OK message and stops in
                // UpdateFlow_CheckConfirm; another second of pumping confirms nothing is
                // downloaded before the flag.
                Assert.True(host.Pump(() => host.Events.Contains("2,26," + EMMessageType.MBT_OK) && host.Engine.GetCurrentFlow() is UpdateFlow_CheckConfirm));
                host.Pump(() => false, 1000);
                Assert.False(host.Requested("2.mpk"));

                host.Engine.SetCheckConfirmFlag();
                Assert.True(host.RunToEnd());
                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.True(host.Requested("2.mpk"));
            }
        }

        [Fact]
        public void PackageAlreadyDownloadedWithItsHashIsNotFetchedAgain()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                byte[] patch2 = Patch(2, "a.txt");
                byte[] patch3 = Patch(3, "b.txt");
                host.Publish(2, patch2);
                host.Publish(3, patch3);
                // temp/2.mpk holds patch2 and is used as is, while temp/3.mpk also holds patch2,
                // does not match version 3 and is fetched, so only patch3's length counts as
                // download.
                Directory.CreateDirectory(UpdateHost.Base + UpdateHost.DIR + "temp");
                File.WriteAllBytes(UpdateHost.Base + UpdateHost.DIR + "temp/2.mpk", patch2);
                File.WriteAllBytes(UpdateHost.Base + UpdateHost.DIR + "temp/3.mpk", patch2);
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.False(host.Requested("2.mpk"));
                Assert.True(host.Requested("3.mpk"));
                Assert.Equal((ulong)patch3.Length, host.Engine.GetTotalBytesNeedDownload());
                Assert.Equal("v3", File.ReadAllText(Game + "readme.txt"));
            }
        }

        [Fact]
        public void VersionsAreFilteredByTheStoredDistrict()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                // Version 2 is skipped by district_not_allow and version 3 is installed through
                // district_allow, a space-separated list naming the same district.
                host.Publish(2, Patch(2, "a.txt"), "district_not_allow=\"龙腾\"");
                host.Publish(3, Patch(3, "b.txt"), "district_allow=\"内测区 龙腾\"");
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.False(host.Requested("2.mpk"));
                Assert.True(host.Requested("3.mpk"));
                Assert.Contains("<local_version ver=\"3\"", File.ReadAllText(WorkingCopy));
            }
        }

        [Fact]
        public void ForcedVersionRunsWithoutDownloadAndForceUpdateVerStopsLaterOnes()
        {
            using (UpdateHost host = new UpdateHost())
            {
                host.Schemes(1);
                // force="1" runs version 2's execute command without fetching its package, and
                // force_update_ver="2" keeps version 3 from being applied.
                host.Serve("version_list.xml", "<version_list force_update_ver=\"2\"><version ver=\"2\" force=\"1\"><http url=\"" + host.Url + "2.mpk\"/>"
                    + "<execute command=\"setvar %FORCED% yes\"/></version><version ver=\"3\"><http url=\"" + host.Url + "3.mpk\"/></version></version_list>");
                host.Start();
                Assert.True(host.RunToEnd());

                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.Equal("yes", Var("%FORCED%"));
                Assert.False(host.Requested("2.mpk") || host.Requested("3.mpk"));
                Assert.Contains("<local_version ver=\"2\"", File.ReadAllText(WorkingCopy));
            }
        }

        [Fact]
        public void TheExampleHostRunsUpdateDirCommandsInItsOwnFolder()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // The callback removes a.txt from data.mpk under %UPDATE_DIR%, while the current
                // folder is moved to the temp path, so the command must resolve to the example's
                // own folder.
                string szCallback = "RemoveFile %UPDATE_DIR%game/data.mpk a.txt";
                File.WriteAllText(UpdateHost.Base + "UpdateScheme.xml", host.Scheme(1, "version_list.xml", szCallback));
                File.WriteAllText(WorkingCopy, host.Scheme(1, "version_list.xml", szCallback));
                host.Publish(2, Patch(2, "a.txt"));
                string cwd = Directory.GetCurrentDirectory();
                TextWriter output = System.Console.Out;
                Directory.SetCurrentDirectory(Path.GetTempPath());
                try
                {
                    Assert.Equal(0, calrivio.Example.Program.Main(new string[0]));
                }
                finally
                {
                    Directory.SetCurrentDirectory(cwd);
                    // Console output is restored along with the current folder, whatever Main did
                    // to them.
                    System.Console.SetOut(output);
                }
                // No entries remain in data.mpk, so the callback removed a.txt.
                Assert.Equal("", calrivio.Tests.UpdateEngine.CommandEngineScope.Entries(Game + "data.mpk"));
            }
        }

        [Fact]
        public void RunInTheCallbackListGoesOnWithTheCommandsAfterItAndLaterFlowsStillRun()
        {
            using (UpdateHost host = new UpdateHost())
            {
                // callbacks: run Game.exe, then setvar %CALLBACK_RAN% yes
                string szScheme = host.Scheme(2).Replace("<callback ", "<callback command=\"run Game.exe\"/><callback ");
                File.WriteAllText(UpdateHost.Base + "UpdateScheme.xml", szScheme);
                File.WriteAllText(WorkingCopy, szScheme);
                host.Publish(2, Patch(2, "a.txt"));
                host.Start();
                Assert.True(host.RunToEnd());
                Assert.True(host.Engine.IsUpdateOK(), host.Engine.GetLastErrorMsg());
                Assert.Equal("yes", Var("%CALLBACK_RAN%"));

                bool bCalled = false;
                host.Engine.CheckNewVersion(() => bCalled = true);
                Assert.True(host.Pump(() => bCalled));
            }
        }
    }
}
