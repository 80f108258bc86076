/*
 * Reads an update scheme XML through the UpdateScheme singleton and checks the results. It covers
 * project fields with escaped text, lookup by index and name, district allow and limit rules, the
 * scheme version chosen by district, variable expansion, and a save and re-read round trip. It
 * also checks how a missing required item and a non-XML file are handled. Prepare must run before
 * Read, because it installs a fresh engine and writes the scheme file. Each test puts back the
 * previous engine and deletes the file in its finally block.
 */
using System;
using System.IO;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.UpdateEngine
{
    public class SchemeTests
    {
        /// <summary>
        /// The first project sets every item and uses &amp;amp;, &amp;quot; and &amp;lt; so that
        /// reading must decode them. Its two callback elements become the execute list in order.
        /// The second project has only the required items and a comma-separated district_limit.
        /// </summary>
        private const string SCHEME = "<update_scheme><project name=\"base\" alias=\"main\" showname=\"A &amp; B\">" +
            "<remote_version url=\"http://h/l?a=1&amp;b=2\"/><backup_url url=\"bak\"/><local_version ver=\"3\" torrent=\"t\"/>" +
            "<verified_version ver=\"2\"/><temp_dir dir=\"dl/\"/><banner url=\"b\"/><version_info url=\"v\"/><district_allow name=\"north\"/>" +
            "<callback command=\"checkfile &quot;a b&quot; 1 &quot;remove &lt;x&gt;&quot;\"/><callback command=\"exec g\"/></project>" +
            "<project name=\"extra\"><remote_version url=\"u\"/><local_version ver=\"7\"/><temp_dir dir=\"x/\"/>" +
            "<district_limit name=\"north,east\"/></project></update_scheme>";

        /// <summary>
        /// xUnit builds a new instance for each test, so this holds the engine that was in place
        /// before that test.
        /// </summary>
        private object m_oldEngine = Api.GetUpdateEngine();

        // the scheme singleton on a file of its own in the work dir; its reader reports to an engine
        private string Prepare(string xml)
        {
            TestEnv.Init();
            Api.SetUpdateEngine(new CUpdateEngine());
            Singleton<UpdateScheme>.Instance.SetUpdateSchemeName("ue7_scheme", EMUpdateSchemeType.enOther);
            string path = Api.GetWorkDir() + "/ue7_scheme.xml";
            File.WriteAllText(path, xml);
            return path;
        }

        private static bool Read()
        {
            bool? result = null;
            // The callback result stays null unless Read invokes it before returning, and then
            // .Value throws and the test fails.
            Singleton<UpdateScheme>.Instance.Read(b => result = b);
            return result.Value;
        }

        private static string Dump(UPDATE_PROJECT p)
        {
            // Fields are joined with "|" in a fixed order, so an empty string shows as two
            // adjacent bars, and the execute list is joined with "#".
            return string.Join("|", p.strName, p.strAlias, p.strShowName, p.strRemoteUrl, p.strBackupUrl, p.nLocalVersion, p.strTorrentFile,
                p.nVerifiedVersion, p.strTempDir, p.strBannerUrl, p.strVersionInfo, p.strDistrictAllow, p.strDistrictLimit,
                p.nNeedCheckVersion, string.Join("#", p.strExecuteList));
        }

        [Fact]
        public void ReadsProjectsAnswersByDistrictExpandsVariablesAndSavesWhatItReadsBack()
        {
            string path = Prepare(SCHEME);
            // The district from the ini is kept so the finally block can restore it after the two
            // SetString calls below.
            string district = Singleton<UpdateIni>.Instance.GetString("Login", "District", "");
            try
            {
                UpdateScheme scheme = Singleton<UpdateScheme>.Instance;
                Assert.True(Read());
                Assert.Equal(2, scheme.GetProjectNum());
                UPDATE_PROJECT main = scheme.GetProjectInfo(0), extra = scheme.GetProjectInfo("extra");
                // The decoded text shows up as "A & B" and "a=1&b=2". The empty district limit
                // gives "north||", and nNeedCheckVersion reads 3, the same as local_version,
                // although the XML has no item for it.
                Assert.Equal("base|main|A & B|http://h/l?a=1&b=2|bak|3|t|2|dl/|b|v|north||3|checkfile \"a b\" 1 \"remove <x>\"#exec g", Dump(main));
                // Index 1 and the name "extra" return the same object, and index 2 is past the two
                // projects, which gives null.
                Assert.Same(scheme.GetProjectInfo(1), extra);
                Assert.Null(scheme.GetProjectInfo(2));

                // allow: the district must be in the list; limit: it must not; either needs a district
                Assert.Equal("True False False", string.Join(" ", scheme.NeedUpdate(main, "north"), scheme.NeedUpdate(main, "south"), scheme.NeedUpdate(main, "")));
                // For extra's limit "north,east", south passes, east is excluded, and an empty
                // district fails just as it does under allow.
                Assert.Equal("True False False", string.Join(" ", scheme.NeedUpdate(extra, "south"), scheme.NeedUpdate(extra, "east"), scheme.NeedUpdate(extra, "")));
                // the scheme version is that of the first project the player's district takes
                Singleton<UpdateIni>.Instance.SetString("Login", "District", "south");
                // With "south", main (allow north) is skipped, so extra's local version 7 is
                // taken. With "north", main comes first and gives 3.
                Assert.Equal(7, scheme.GetUpdateSchemeVer(true));
                Singleton<UpdateIni>.Instance.SetString("Login", "District", "north");
                Assert.Equal(3, scheme.GetUpdateSchemeVer(false));

                scheme.SetDownloadDir("/dl/");
                scheme.SetSchemeVar("%GAME%", "/g");
                string line = "%GAME%/%DOWNLOAD_DIR%x %UNSET%";
                scheme.ReplaceVariables(ref line);
                // %GAME% becomes "/g" and %DOWNLOAD_DIR% becomes "/dl/", joined by the literal
                // slash into "/g//dl/x". The double slash is kept, and the unknown %UNSET% is left
                // as written.
                Assert.Equal("/g//dl/x %UNSET%", line);

                // GetProjectInfo returned the stored object, so this edit changes what Save
                // writes.
                main.nLocalVersion = main.nNeedCheckVersion = 4;
                string[] before = { Dump(main), Dump(extra) };
                Assert.True(scheme.Save());
                Assert.True(Read());
                // The reloaded projects must dump exactly as before saving, including the changed
                // 4s and the escaped text.
                Assert.Equal(before, new[] { Dump(scheme.GetProjectInfo(0)), Dump(scheme.GetProjectInfo(1)) });
            }
            finally
            {
                Singleton<UpdateIni>.Instance.SetString("Login", "District", district);
                Api.SetUpdateEngine(m_oldEngine);
                File.Delete(path);
            }
        }

        [Fact]
        public void AMissingRequiredItemIsReportedAndEndsTheProjectList()
        {
            // Only the second project loses local_version, so the first is read before the error
            // stops the list.
            string path = Prepare(SCHEME.Replace("<local_version ver=\"7\"/>", ""));
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            try
            {
                // The load error is written to the console, so standard output is captured to
                // check it.
                Console.SetOut(log);
                Assert.True(Read());
                Assert.Equal(1, Singleton<UpdateScheme>.Instance.GetProjectNum());
                // The scheme name and the detail are joined with no separator.
                Assert.Contains("Load update scheme failed!ue7_scheme" + "miss 'local_version' attribute.", log.ToString());

                // a file that is not XML, with no place to download another from: the read fails
                File.WriteAllText(path, "not xml");
                Assert.False(Read());
                // The failed read also leaves no projects from the earlier successful read.
                Assert.Equal(0, Singleton<UpdateScheme>.Instance.GetProjectNum());
            }
            finally
            {
                Console.SetOut(console);
                Api.SetUpdateEngine(m_oldEngine);
                File.Delete(path);
            }
        }
    }
}
