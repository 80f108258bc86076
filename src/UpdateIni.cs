/*
 * Stores settings as named values through IniHelper's player-pref calls, keyed by section and key
 * joined together. Constructing the singleton points a shared static path at PlayerPref.ini in the
 * work directory, which GetConfigPath returns and SetPath replaces.
 */
namespace calrivio
{
    public class UpdateIni : Singleton<UpdateIni>
    {
        /// <summary>
        /// Static, so every instance shares one path, and the latest constructor or SetPath call
        /// decides its value.
        /// </summary>
        static string m_ConfigFile;

        public UpdateIni()
        {
            string szPath = string.Empty;
            string szDir = GetGamePath();
            // With work directory "C:/Game" the path becomes "C:/Game//PlayerPref.ini", since the
            // format string itself holds the doubled slash.
            szPath = string.Format("{0}//PlayerPref.ini", szDir);
            SetPath(szPath);
        }

        ///<summary>
        ///得到游戏目录
        ///<summary>
        public string GetGamePath()
        {
            return Api.GetWorkDir();
        }
        ///<summary>
        ///获取配置文件路径
        ///<summary>
        public string GetConfigPath()
        {
            return m_ConfigFile;
        }
        ///<summary>
        ///设置配置文件路径
        ///<summary>
        public void SetPath(string szValue)
        {
            m_ConfigFile = szValue;
        }
        ///<summary>
        ///写入Ini文件
        /// @value  secName键名称
        /// @value  secKey键名称
        /// @value  inputValue键值
        ///<summary>
        public void SetString(string szSection, string szKey, string szValue)
        {
            // Section and key are joined with no separator, so "Audio"+"Volume" and
            // "Aud"+"ioVolume" both address "AudioVolume".
            IniHelper.PlayerPrefSetString(szSection + szKey, szValue);
        }
        ///<summary>
        ///写入Ini文件
        /// @value  secName键名称
        /// @value  secKey键名称
        /// @value  inputValue键值
        ///<summary>
        public void SetInt(string szSection, string szKey, int nValue)
        {
            IniHelper.PlayerPrefSetInt(szSection + szKey, nValue);
        }
        ///<summary>
        ///读取Ini文件
        /// @value  secName键名称
        /// @value  secKey键名称
        ///<summary>
        public int GetInt(string szSection, string szKey, int nDefault)
        {
            // Builds the same joined key as SetInt, so a value written there under a section and
            // key is read here.
            return IniHelper.PlayerPrefGetInt(szSection + szKey, nDefault);
        }
        public string GetString(string szSection, string szKey, string def)
        {
            // Reads under the same joined key that SetString writes, passing def on to IniHelper.
            return IniHelper.PlayerPrefGetString(szSection + szKey, def);
        }
    }
}
