/*
 * Checks that UpdateIni and GameIni values survive a reread of their file and that a section and
 * key are stored as one concatenated key. It also checks that missing or unparsable values give
 * the caller's default.
 */
using System.IO;
using Xunit;

namespace calrivio.Tests.Core
{
    public class SettingsTests
    {
        [Fact]
        public void UpdateIniValuesPersistInThePlayerPrefFile()
        {
            TestEnv.Init();
            Singleton<UpdateIni>.Instance.SetInt("Login", "District", 7);
            Singleton<UpdateIni>.Instance.SetString("Login", "service_entry", "http://127.0.0.1/entry");
            Assert.Equal(7, Singleton<UpdateIni>.Instance.GetInt("Login", "District", 0));

            // A new store over the same file sees what was written: the section and key form one key.
            GameIni reread = new GameIni(Singleton<UpdateIni>.Instance.GetConfigPath());
            // "Login" plus "District" gives the flat key "LoginDistrict", which a plain GameIni
            // reads directly.
            Assert.Equal(7, reread.GetInt("LoginDistrict", 0));
            Assert.Equal("http://127.0.0.1/entry", IniHelper.PlayerPrefGetString("Loginservice_entry", ""));
            Assert.Equal(3, new UpdateIni().GetInt("Login", "Missing", 3));
        }

        [Fact]
        public void GameIniGetSetAndSectionedSet()
        {
            string path = Path.Combine(Path.GetTempPath(), "calrivio_gameini_test.ini");
            File.Delete(path);
            GameIni ini = new GameIni(path);
            Assert.Equal(-1, ini.GetInt("StopLogConfig", -1));
            ini.SetInt("StopLogConfig", 2);
            ini.SetString("Net", "PartnerID", "12");

            GameIni reread = new GameIni(path);
            Assert.Equal(2, reread.GetInt("StopLogConfig", -1));
            // The value was written as the string "12" and still reads back as an int.
            Assert.Equal(12, reread.GetInt("NetPartnerID", 0));
            Assert.Equal("def", reread.GetString("Missing", "def"));
            File.WriteAllText(path, "ReleaseVer=notanumber\n");
            // Open reads the file again, so the rewritten content replaces what was loaded before;
            // "notanumber" does not parse, so the default 5 comes back.
            reread.Open();
            Assert.Equal(5, reread.GetInt("ReleaseVer", 5));
        }
    }
}
